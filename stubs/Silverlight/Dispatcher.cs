// Stand-in of the Silverlight 2 plug-in runtime (System.Windows.Threading): the one UI thread and its
// queue of work. Not the real runtime.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action work)
        {
            queue.Add(work);
        }

        /// <summary>Runs the work on the UI thread and waits for it: how the host hands in what the person does.</summary>
        public void Invoke(Action work)
        {
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { work(); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
        }

        void Run()
        {
            // Completed events of WebClient come back through this context, onto this thread.
            SynchronizationContext.SetSynchronizationContext(new UIContext(this));
            foreach (Action work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    var e = new ApplicationUnhandledExceptionEventArgs(ex, false);
                    Application.Current?.OnUnhandledException(e);
                    if (!e.Handled)
                        throw;
                }
            }
        }

        class UIContext : SynchronizationContext
        {
            readonly Dispatcher dispatcher;

            public UIContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.BeginInvoke(() => d(state));
            }
        }
    }
}
