// Stand-in for Silverlight's UI thread: one thread that runs a queue of work (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();
    }

    public class Dispatcher
    {
        readonly Queue<(Delegate Work, object[] Args, DispatcherOperation Operation)> queue = new Queue<(Delegate, object[], DispatcherOperation)>();
        readonly Thread thread;
        int busy;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess() { return Thread.CurrentThread == thread; }

        public DispatcherOperation BeginInvoke(Action a) { return BeginInvoke((Delegate)a); }

        /// <summary>
        /// A null delegate is queued here and fails only later, on the UI thread, when it runs,
        /// unlike Silverlight, which throws ArgumentNullException from BeginInvoke itself.
        /// </summary>
        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            var operation = new DispatcherOperation();
            lock (queue)
            {
                queue.Enqueue((d, args, operation));
                Monitor.PulseAll(queue);
            }
            return operation;
        }

        /// <summary>Runs the work on the UI thread and waits for it (used by the phone program and tests).</summary>
        internal T Invoke<T>(Func<T> work)
        {
            if (CheckAccess()) return work();
            T result = default(T);
            Exception error = null;
            var operation = BeginInvoke(() => { try { result = work(); } catch (Exception e) { error = e; } });
            operation.Done.Wait();
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        /// <summary>True when no work is queued or running.</summary>
        internal bool IsIdle { get { lock (queue) return queue.Count == 0 && busy == 0; } }

        void Run()
        {
            while (true)
            {
                (Delegate Work, object[] Args, DispatcherOperation Operation) item;
                lock (queue)
                {
                    while (queue.Count == 0) Monitor.Wait(queue);
                    item = queue.Dequeue();
                    busy = 1;
                }
                try
                {
                    item.Work.DynamicInvoke(item.Args);
                }
                catch (Exception e)
                {
                    Application.RaiseUnhandled(e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                }
                finally
                {
                    lock (queue) busy = 0;
                    item.Operation.Done.Set();
                }
            }
        }
    }
}
