// Stand-in for the WPF application and its dispatcher: queued delegates run in order on one background thread.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Dispatcher = new Threading.Dispatcher();
            Current = this;
        }

        public static Application Current { get; private set; }

        public System.Windows.Threading.Dispatcher Dispatcher { get; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "Dispatcher" }.Start();
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            _queue.Add(() => method.DynamicInvoke(args));
        }

        private void Run()
        {
            foreach (Action work in _queue.GetConsumingEnumerable())
            {
                // An exception from a delegate is written to the error stream and the queue keeps
                // running, while in WPF an unhandled one raises DispatcherUnhandledException.
                try
                {
                    work();
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }
}
