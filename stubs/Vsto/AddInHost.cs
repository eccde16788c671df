// Stands for the VSTO runtime's loader: what Office does to start an add-in and to pass a user's ribbon click to it.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    public static class AddInHost
    {
        /// <summary>
        /// Constructs the add-in on the host application, initialises it (which raises Startup),
        /// then creates its ribbons and raises their Load.
        /// </summary>
        public static T Load<T>(object application) where T : AddInBase
        {
            var factory = new Factory();
            var addIn = (T)Activator.CreateInstance(typeof(T), factory, new HostServices(application));
            addIn.Initialize();
            addIn.FinishInitialization();
            foreach (var ribbon in addIn.CreateRibbonObjects())
            {
                ribbon.PerformLoad();
            }
            return addIn;
        }

        /// <summary>Raises Shutdown, as Office does when it unloads the add-in.</summary>
        public static void Unload(AddInBase addIn)
        {
            addIn.OnShutdown();
        }

        /// <summary>
        /// What a user's click does to the add-in's ribbon control named <paramref name="controlName"/>:
        /// a button raises Click, a toggle button flips and raises Click, a combo box takes
        /// <paramref name="text"/> and raises TextChanged. Like Office's UI thread, it runs the
        /// handler and everything it posts back (async continuations) until the handler is done;
        /// a handler's exception comes out of this call.
        /// </summary>
        public static void Click(AddInBase addIn, string controlName, string text = null)
        {
            var control = addIn.AddInFactory.GetRibbonFactory().Ribbons
                .Select(r => r.FindControl(controlName)).FirstOrDefault(c => c != null);
            if (control == null)
            {
                throw new ArgumentException("No ribbon control named " + controlName, nameof(controlName));
            }

            var previous = SynchronizationContext.Current;
            var context = new UiThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                context.OperationStarted();
                try
                {
                    if (control is RibbonComboBox comboBox)
                    {
                        comboBox.PerformTextChanged(text);
                    }
                    else
                    {
                        ((RibbonButton)control).PerformClick();
                    }
                }
                finally
                {
                    context.OperationCompleted();
                }
                context.RunUntilIdle();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class HostServices : IServiceProvider
        {
            private readonly object _application;

            public HostServices(object application)
            {
                _application = application;
            }

            public object GetService(Type serviceType) => serviceType.IsInstanceOfType(_application) ? _application : null;
        }

        /// <summary>
        /// The UI thread's message queue: posted callbacks run on the clicking thread, and async
        /// void handlers count as running operations until they finish.
        /// </summary>
        private sealed class UiThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
            private readonly Thread _thread = Thread.CurrentThread;
            private int _operations;

            public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _thread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    _queue.Add(() =>
                    {
                        try { d(state); }
                        catch (Exception ex) { error = ex; }
                        finally { done.Set(); }
                    });
                    done.Wait();
                    if (error != null) throw error;
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            public override void OperationStarted() => Interlocked.Increment(ref _operations);

            public override void OperationCompleted()
            {
                if (Interlocked.Decrement(ref _operations) == 0)
                {
                    _queue.Add(() => { });
                }
            }

            public void RunUntilIdle()
            {
                while (Volatile.Read(ref _operations) > 0 || _queue.Count > 0)
                {
                    _queue.Take()();
                }
            }
        }
    }
}
