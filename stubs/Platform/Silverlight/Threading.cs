// Stand-in for Silverlight's System.Windows.Threading and System.Windows.Deployment: one UI thread
// that runs queued work in order, and timers whose ticks run on it.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
    }

    public class Dispatcher
    {
        static readonly object _gate = new object();
        static Dispatcher _ui;

        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        Thread _thread;

        /// <summary>
        /// The one UI dispatcher, whose thread is started on first use.
        /// </summary>
        internal static Dispatcher UI
        {
            get
            {
                lock (_gate)
                {
                    if (_ui == null)
                    {
                        _ui = new Dispatcher();
                        var thread = new Thread(_ui.Run) { IsBackground = true, Name = "UI thread" };
                        _ui._thread = thread;
                        thread.Start();
                    }
                    return _ui;
                }
            }
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    if (!Application.RaiseUnhandledException(ex))
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
                }
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            _queue.Add(a);
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        class DispatcherSynchronizationContext : SynchronizationContext
        {
            readonly Dispatcher _dispatcher;

            public DispatcherSynchronizationContext(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _dispatcher.BeginInvoke(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (_dispatcher.CheckAccess())
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    _dispatcher.BeginInvoke(() =>
                    {
                        try { d(state); }
                        finally { done.Set(); }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public class DispatcherTimer
    {
        readonly Dispatcher _dispatcher = Dispatcher.UI;
        Timer _timer;
        int _generation;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return _timer != null; } }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            int generation = ++_generation;
            long period = Math.Max(1, (long)Interval.TotalMilliseconds);
            _timer = new Timer(_ => _dispatcher.BeginInvoke(() =>
            {
                if (generation == _generation && _timer != null)
                {
                    var tick = Tick;
                    if (tick != null)
                        tick(this, EventArgs.Empty);
                }
            }), null, period, period);
        }

        public void Stop()
        {
            _generation++;
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    /// <summary>
    /// Only Current is given here. Silverlight's Deployment also exposes members such as Parts and
    /// EntryPointAssembly, which this stub does not have.
    /// </summary>
    public class Deployment : DependencyObject
    {
        static readonly Deployment _current = new Deployment();

        public static Deployment Current { get { return _current; } }
    }
}
