/*
 * Gives the host one worker thread and a queue: BeginInvoke and Invoke put delegates on the queue,
 * and Run takes them off in the order added and calls them there. An exception from a delegate is
 * printed to standard error and the loop goes on.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

namespace CanExample
{
    // The host's synchronizing object: runs what it is handed, in turn, on a thread of its own.
    public class SynchronizingThread : ISynchronizeInvoke
    {
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public SynchronizingThread()
        {
            _thread = new Thread(Run);
            // Background, so the process can end while Run waits on an empty queue.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool InvokeRequired
        {
            get { return Thread.CurrentThread != _thread; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            _work.Add(delegate () { method.DynamicInvoke(args); });
            return null;
        }

        public object Invoke(Delegate method, object[] args)
        {
            object result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            _work.Add(delegate () { try { result = method.DynamicInvoke(args); } finally { done.Set(); } });
            // Waits until the worker has run the delegate; one that threw yields null, since Run
            // catches the exception. Called from the worker itself, this would wait forever on
            // work queued behind it.
            done.WaitOne();
            return result;
        }

        public object EndInvoke(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        private void Run()
        {
            // Blocks while the queue is empty; nothing calls CompleteAdding, so the loop never
            // ends.
            foreach (Action action in _work.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }
}
