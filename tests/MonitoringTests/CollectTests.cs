using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AgentStandIn;
using Mimerex.Monitoring;
using Mimerex.Monitoring.Protocol;
using Xunit;

namespace MonitoringTests
{
    /// <summary>CompileComputerBackgroundWorker always calls port 7230.</summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection { }

    /// <summary>Collecting a computer's data from the agent stand-in.</summary>
    [Collection("Agent")]
    public class CollectTests : IClassFixture<StandIn>, IDisposable
    {
        readonly StandIn _db;
        /// <summary>
        /// The folder is not created here, so the tests that store nothing can assert that it does
        /// not exist.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "mimerex-collect-" + Guid.NewGuid().ToString("N"));
        readonly string _dataFile = Path.GetTempFileName();

        public CollectTests(StandIn db)
        {
            _db = db;
            using (FileStream file = File.Create(_dataFile))
            {
                // This header's version "1.2.3" is the sComputerMonitoringAgentVersion that the
                // pool test expects in the row.
                new FileHeader("1.2.3", 1).Save(file);
                new UserLogin { Name = @"DOMAIN\user", SessionStart = DateTime.Now.AddHours(-1), SessionStop = DateTime.Now }.Save(file);
                new ProcessStarted { User = @"DOMAIN\user", PathName = @"C:\app.exe", StartTime = DateTime.Now.AddHours(-1), ProcessId = 42 }.Save(file);
            }
        }

        public void Dispose()
        {
            File.Delete(_dataFile);
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The fixture is shared by the class's tests, so rows pile up and MAX picks the row just
        /// inserted.
        /// </summary>
        CompileComputerBackgroundWorker NewWorker(int timeout = 5 * 60)
        {
            _db.Exec("INSERT INTO tComputer (sComputer) VALUES ('localhost')");
            return new CompileComputerBackgroundWorker(Convert.ToInt32(_db.Exec("SELECT MAX(iComputerId) FROM tComputer")), _db.ConnectionString, _folder, timeout);
        }

        bool Row(int computerId, string condition)
        {
            // The condition must hold for exactly this one row, whose id is passed as @p0.
            return Convert.ToInt32(_db.Exec("SELECT COUNT(*) FROM tComputer WHERE iComputerId = @p0 AND " + condition, computerId)) == 1;
        }

        /// <summary>Runs the worker alone. Workers start with no SynchronizationContext, as in a console program.</summary>
        static RunWorkerCompletedEventArgs Run(BackgroundWorker worker)
        {
            RunWorkerCompletedEventArgs result = null;
            using (var done = new ManualResetEventSlim())
            {
                worker.RunWorkerCompleted += (s, e) => { result = e; done.Set(); };
                // With no context, RunWorkerCompleted is raised on a pool thread, so the Wait
                // below does not block its own completion.
                SynchronizationContext.SetSynchronizationContext(null);
                worker.RunWorkerAsync();
                Assert.True(done.Wait(60000));
            }
            return result;
        }

        [Fact]
        public void PoolCollectsCompressedDataIntoNewFiles()
        {
            var pool = new BackgroundWorkerPool { MaxThreadCount = 0 };
            pool.Workers.Add(NewWorker());
            pool.Workers.Add(NewWorker());
            var results = new ConcurrentQueue<PoolRunWorkerCompletedEventArgs>();
            using (var agent = new Agent(_dataFile))
            using (var completed = new CountdownEvent(2))
            {
                agent.Start();
                pool.Completed += (s, e) => { results.Enqueue(e); completed.Signal(); };
                SynchronizationContext.SetSynchronizationContext(null);
                pool.Run();
                Assert.True(completed.Wait(60000));
            }

            // Success means neither an exception nor a BackgroundWorkerNotCompleted result.
            Assert.All(results, e => Assert.Null(e.Error ?? e.Result));
            foreach (CompileComputerBackgroundWorker worker in pool.Workers)
            {
                string[] files = Directory.GetFiles(_folder, worker.ComputerId + "_localhost_*.dat");
                Assert.Single(files);
                // The stored file must match the agent's source file byte for byte.
                Assert.Equal(File.ReadAllBytes(_dataFile), File.ReadAllBytes(files[0]));
                Assert.True(Row(worker.ComputerId, "sComputerMonitoringAgentVersion = '1.2.3' AND dComputerMonitoringAgentLastDataTransition IS NOT NULL AND dComputerMonitoringAgentLastDataTransitionTry IS NULL"));
            }
        }

        [Fact]
        public void AgentWithNoDataGivesNoFile()
        {
            var worker = NewWorker();
            using (var agent = new Agent(null))
            {
                agent.Start();
                var e = Run(worker);
                Assert.Null(e.Error ?? e.Result);
            }
            Assert.True(worker.Connected);
            Assert.False(Directory.Exists(_folder));
            Assert.True(Row(worker.ComputerId, "dComputerMonitoringAgentLastDataTransitionTry IS NOT NULL AND dComputerMonitoringAgentLastDataTransition IS NULL"));
        }

        [Fact]
        public void ComputerThatDoesNotAnswerGivesNoFile()
        {
            var worker = NewWorker();
            // Nothing listens on 7230, which gives a BackgroundWorkerNotCompleted result rather
            // than an Error.
            Assert.IsType<BackgroundWorkerNotCompleted>(Run(worker).Result);
            Assert.False(worker.Connected);
            Assert.False(Directory.Exists(_folder));
            Assert.True(Row(worker.ComputerId, "dComputerMonitoringAgentLastDataTransitionTry IS NOT NULL"));
        }

        /// <summary>Runs the worker against an agent that answers SendData with the given reply; gives the worker's result and what it sent then.</summary>
        RunWorkerCompletedEventArgs Scripted(Action<Stream> reply, out string sent, int timeout = 5 * 60)
        {
            var worker = NewWorker(timeout);
            // The port is fixed because the worker always calls 7230; ReuseAddress lets each test
            // rebind it while the last test's socket lingers.
            var listener = new TcpListener(IPAddress.Loopback, 7230);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            try
            {
                Task<string> agent = Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        string objects = "";
                        // Consumes the worker's request before the scripted reply is written.
                        MonProtocolReader.Read(client.GetStream());
                        reply(client.GetStream());
                        // Records every object the worker sends until CloseConnection or the end
                        // of the stream.
                        for (MonProtocolObject o; (o = MonProtocolReader.Read(client.GetStream())) != null && !(o is CloseConnection); )
                            objects += o.GetType().Name + " ";
                        return objects + "CloseConnection";
                    }
                });
                var result = Run(worker);
                // Waits for the scripted agent, so sent is complete before the asserts.
                sent = agent.Result;
                return result;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void UncompressedDataLandsAsSent()
        {
            byte[] data = File.ReadAllBytes(_dataFile);
            string sent;
            Assert.Null(Scripted(s => { new Data(SendData.DataMode.NotCompressed, data.Length).Save(s); s.Write(data, 0, data.Length); }, out sent).Result);
            Assert.Equal("DataCommit CloseConnection", sent);
            Assert.Equal(data, File.ReadAllBytes(Assert.Single(Directory.GetFiles(_folder))));
        }

        [Fact]
        public void UnknownReplyGivesNoFile()
        {
            string sent;
            // A DataCommit is no Data object, so the worker sends only CloseConnection and stores
            // nothing.
            Assert.IsType<BackgroundWorkerNotCompleted>(Scripted(s => new DataCommit().Save(s), out sent).Result);
            Assert.Equal("CloseConnection", sent);
            Assert.False(Directory.Exists(_folder));
        }

        [Fact]
        public void StalledAgentEndsTheWorkerAtItsTimeout()
        {
            string sent;
            // An empty reply leaves the worker reading until its timeout of 1, and that surfaces
            // as an IOException in Error.
            Assert.IsAssignableFrom<IOException>(Scripted(s => { }, out sent, 1).Error);
            Assert.False(Directory.Exists(_folder));
        }
    }

    /// <summary>BackgroundWorkerPool.</summary>
    public class PoolTests
    {
        [Fact]
        public void PoolRunsAtMostMaxThreadCountAndCompletesAll()
        {
            int max = 0, progress = 0;
            var pool = new BackgroundWorkerPool { MaxThreadCount = 2 };
            for (int i = 0; i < 5; i++)
            {
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.DoWork += (s, e) =>
                {
                    lock (pool)
                        max = Math.Max(max, pool.RunningThreadCount);
                    ((BackgroundWorker)s).ReportProgress(50);
                    // The sleep keeps workers overlapping, so the pool has to reach its limit of
                    // 2.
                    Thread.Sleep(100);
                };
                pool.Workers.Add(worker);
            }
            pool.ProgressChanged += (s, e) => Interlocked.Increment(ref progress);
            using (var completed = new CountdownEvent(5))
            {
                pool.Completed += (s, e) => completed.Signal();
                SynchronizationContext.SetSynchronizationContext(null);
                pool.Run();
                Assert.True(completed.Wait(30000));
            }
            Assert.Equal(2, max);
            Assert.Equal(5, progress);
            Assert.True(pool.IsStopped);
        }

        [Fact]
        public void StopCancelsRunningWorkersAndStartsNoMore()
        {
            int started = 0, cancelled = 0;
            var pool = new BackgroundWorkerPool { MaxThreadCount = 2 };
            for (int i = 0; i < 3; i++)
            {
                var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
                worker.DoWork += (s, e) =>
                {
                    Interlocked.Increment(ref started);
                    while (!((BackgroundWorker)s).CancellationPending)
                        Thread.Sleep(10);
                    e.Cancel = true;
                };
                pool.Workers.Add(worker);
            }
            pool.Completed += (s, e) => { if (e.Cancelled) Interlocked.Increment(ref cancelled); };
            SynchronizationContext.SetSynchronizationContext(null);
            pool.Run();
            Assert.True(SpinWait.SpinUntil(() => started > 0, 10000));

            pool.Stop();
            // Stop must return only once the running workers have finished.
            Assert.All(pool.Workers, w => Assert.False(w.IsBusy));
            // The third worker never starts, because both slots were taken when Stop came.
            Assert.Equal(2, started);
            Assert.True(SpinWait.SpinUntil(() => cancelled == 2, 10000));
            Assert.True(pool.IsStopped);
        }
    }
}
