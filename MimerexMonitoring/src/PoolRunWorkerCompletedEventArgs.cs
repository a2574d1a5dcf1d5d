using System.ComponentModel;

namespace Mimerex.Monitoring
{
    public class PoolRunWorkerCompletedEventArgs : RunWorkerCompletedEventArgs
    {
        BackgroundWorker _worker;

        //e.Result throws when the run failed or was cancelled
        public PoolRunWorkerCompletedEventArgs(BackgroundWorker worker, RunWorkerCompletedEventArgs e)
            : base(e.Error == null && !e.Cancelled ? e.Result : null, e.Error, e.Cancelled)
        {
            _worker = worker;
        }

        public BackgroundWorker BackgroundWorker
        {
            get { return _worker; }
        }
    }

    public class PoolProgressChangedEventArgs : ProgressChangedEventArgs
    {
        BackgroundWorker _worker;

        public PoolProgressChangedEventArgs(BackgroundWorker worker, ProgressChangedEventArgs e)
            : base(e.ProgressPercentage, e.UserState)
        {
            _worker = worker;
        }

        public BackgroundWorker BackgroundWorker
        {
            get { return _worker; }
        }
    }
}
