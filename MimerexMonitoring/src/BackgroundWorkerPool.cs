using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;

namespace Mimerex.Monitoring
{
    public class BackgroundWorkerPool
    {
        private List<BackgroundWorker> _workers = new List<BackgroundWorker>();
        private List<BackgroundWorker>.Enumerator _workersEnumerator;

        int _maxThreadCount = 1;
        int _runningThreadCount = 0;
        bool _stopping;

        object _runningThreadsChangingLock = new object();
        object _runLock = new object();

        public List<BackgroundWorker> Workers
        {
            get { return _workers; }
        }

        /// <summary>
        /// True if pool is stopped (pool before start or after end)
        /// </summary>
        public bool IsStopped
        {
            get
            {
                lock (_runningThreadsChangingLock)
                {
                    return _runningThreadCount == 0;
                }
            }
        }

        public bool IsStopping
        {
            get { return _stopping; }
        }

        //maximum count of running threads, 0 means unlimited
        public int MaxThreadCount
        {
            get { return _maxThreadCount; }
            set { _maxThreadCount = value; }
        }

        public int RunningThreadCount
        {
            get { return _runningThreadCount; }
        }

        public BackgroundWorkerPool()
        {
        }

        ~BackgroundWorkerPool()
        {
            Stop();
        }

        private void AsyncStop(object o)
        {
            Stop();
        }

        private void RunWorkers()
        {
            while ((_maxThreadCount == 0 || _runningThreadCount < _maxThreadCount) && _workersEnumerator.MoveNext())
            {
                if (!_workersEnumerator.Current.IsBusy)
                {
                    _workersEnumerator.Current.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                    _workersEnumerator.Current.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                    _workersEnumerator.Current.RunWorkerAsync();
                    _runningThreadCount++;
                }
            }
        }

        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            OnProgressChanged(new PoolProgressChangedEventArgs((BackgroundWorker)sender, e));
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.ProgressChanged -= new ProgressChangedEventHandler(worker_ProgressChanged);

            lock (_runningThreadsChangingLock)
            {
                _runningThreadCount--;
                if (!_stopping)
                    RunWorkers();
            }

            OnCompleted(new PoolRunWorkerCompletedEventArgs(worker, e));
        }

        public event EventHandler<PoolProgressChangedEventArgs> ProgressChanged;
        public virtual void OnProgressChanged(PoolProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, e);
            }
        }

        public event EventHandler<PoolRunWorkerCompletedEventArgs> Completed;
        public virtual void OnCompleted(PoolRunWorkerCompletedEventArgs e)
        {
            if (Completed != null)
            {
                Completed(this, e);
            }
        }

        public void Run()
        {
            lock (_runLock)
            {
                _stopping = false;
                lock (_runningThreadsChangingLock)
                {
                    _workersEnumerator = _workers.GetEnumerator();
                    RunWorkers();
                }
            }

        }

        /// <summary>
        /// Stop all threads and wait (but only for finit time)
        /// </summary>
        public void Stop(TimeSpan timeout)
        {
            Thread thread = new Thread(AsyncStop);
            thread.Start();

            DateTime start = DateTime.Now;
            try
            {
                thread.Join(timeout);
                if (DateTime.Now - start > timeout)
                {
                    //timeout for stop thread
                    throw new TimeoutException();
                }
            }
            catch
            {
                thread.Abort();
                throw;
            }
        }

        /// <summary>
        /// Stop all threads and wait
        /// </summary>
        public void Stop()
        {
            lock (_runLock)
            {
                _stopping = true;
                BackgroundWorker[] workers = new BackgroundWorker[_workers.Count];
                _workers.CopyTo(workers);

                foreach (BackgroundWorker bw in workers)
                {
                    //for gracefull stop
                    if (bw.WorkerSupportsCancellation)
                        bw.CancelAsync();
                }

                foreach (BackgroundWorker bw in workers)
                {
                    while (bw.IsBusy)
                        System.Windows.Forms.Application.DoEvents();
                }
            }
        }


    }
}
