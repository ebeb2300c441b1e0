/*
 * Queues send jobs and runs them on background threads, logging each outcome for its company and
 * counting invoices sent. A Worker owns a BlockingCollection that its threads drain: AddJob feeds
 * it, Stop calls CompleteAdding so each thread's loop ends once the remaining jobs are done, and
 * IsStoppedAndCompleted reports when every thread has exited. SendFinvoice and SendGenericInvoice
 * each wrap one call on the core's SOAP proxy in a delegate and pass it to Send. Send turns a
 * false success flag or an exception into an error log entry, so neither escapes to the worker
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Threading;
using Pelrivel.PelrivelChicagoApi;

namespace Pelrivel.Queue
{
    /// <summary>
    /// Runs queued jobs on a fixed number of background threads.
    /// </summary>
    public class Worker<T> where T : AbstractJob
    {
        /// <summary>
        /// Unbounded, so AddJob never blocks. After Stop, Add throws InvalidOperationException.
        /// </summary>
        private BlockingCollection<T> _jobs = new BlockingCollection<T>();
        private Thread[] _threads;

        public Worker(int threads)
        {
            // Background threads don't keep the process alive. A negative count makes
            // Enumerable.Range throw, and a count of 0 leaves queued jobs unrun.
            _threads = Enumerable.Range(0, threads).Select(i => new Thread(Run) { IsBackground = true }).ToArray();
            foreach (var thread in _threads)
            {
                thread.Start();
            }
        }

        private void Run()
        {
            // Blocks while the queue is empty, and ends only after adding is completed and the
            // queue is drained. An exception escaping Execute is unhandled on this thread, so jobs
            // must report their own failures.
            foreach (T job in _jobs.GetConsumingEnumerable())
            {
                job.Execute();
            }
        }

        public void AddJob(T job)
        {
            _jobs.Add(job);
        }

        /// <summary>
        /// Takes no more jobs; the threads end once the queued ones are done.
        /// </summary>
        public void Stop()
        {
            _jobs.CompleteAdding();
        }

        public bool IsStoppedAndCompleted()
        {
            // False before Stop even when the worker is idle. It turns true only after every
            // thread has left Run.
            return _jobs.IsAddingCompleted && _threads.All(t => !t.IsAlive);
        }
    }

    public abstract class AbstractJob
    {
        /// <summary>
        /// Static, so one lock covers all jobs of every type and every worker thread.
        /// </summary>
        private static readonly object statsLock = new object();
        protected static ResourceManager strings = new ResourceManager("Pelrivel.Localization.resources", Assembly.GetExecutingAssembly());

        public abstract void Execute();

        /// <summary>
        /// Makes the call, logs its result for the company and counts a sent invoice in its stats.
        /// </summary>
        protected void Send(ApiKeys apiKeys, string name, Func<ApiResponse> call)
        {
            // Settings and logger are built per call for the company named in the keys.
            Settings settings = new Settings(apiKeys.company_uuid);
            Logger log = new Logger(settings);
            try
            {
                // The SOAP call runs synchronously on this worker thread. Network and SOAP faults,
                // and a null response at the next line, are caught below.
                ApiResponse response = call();
                // A refused send is logged as an error with the server's message and is not
                // counted.
                if (!response.success)
                {
                    log.AppendToLog(String.Format(strings.GetString("Sending {0} failed: {1}"), name, response.message), System.Diagnostics.EventLogEntryType.Error);
                    return;
                }
                log.AppendToLog(strings.GetString("Invoice send") + " (" + name + ")");
                lock (statsLock)
                {
                    // Created inside the lock, so reading, incrementing and SaveStats of the count
                    // all happen while no other job is in this block.
                    Settings stats = new Settings(apiKeys.company_uuid);
                    stats.CompanyInvoicesSent++;
                    stats.SaveStats();
                }
            }
            catch (Exception ex)
            {
                // The same message key serves both paths: here the exception text takes the place
                // of the server's message.
                log.AppendToLog(String.Format(strings.GetString("Sending {0} failed: {1}"), name, ex.Message), System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }

    public class SendFinvoice : AbstractJob
    {
        private Core core;
        private ApiKeys apiKeys;
        private FinvoiceTrx trx;

        public SendFinvoice(Core core, ApiKeys apiKeys, FinvoiceTrx trx)
        {
            this.core = core;
            this.apiKeys = apiKeys;
            this.trx = trx;
        }

        public override void Execute()
        {
            // filenames[0] names the whole transaction in the log. It is read before Send's try,
            // so an empty array throws out of Execute.
            Send(apiKeys, trx.filenames[0], () => core.m_server.send_finvoice(apiKeys, trx));
        }
    }

    public class SendGenericInvoice : AbstractJob
    {
        private Core core;
        private ApiKeys apiKeys;
        private FileAttachment file;

        public SendGenericInvoice(Core core, ApiKeys apiKeys, FileAttachment file)
        {
            this.core = core;
            this.apiKeys = apiKeys;
            this.file = file;
        }

        public override void Execute()
        {
            // file.filename is read before Send's try, so a null file throws out of Execute.
            Send(apiKeys, file.filename, () => core.m_server.send_file(apiKeys, file));
        }
    }
}
