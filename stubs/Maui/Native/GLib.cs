// Stand-in for GLib's main loop (GirCore's GLib.MainContext, GLib.MainLoop, GLib.Functions.IdleAdd):
// one loop on one thread runs posted work, timers, the 60 Hz frame clock's tick callbacks and idle
// sources; it is also the SynchronizationContext, so async continuations come back to it.
using System.Diagnostics;

namespace GLib
{
    public delegate bool SourceFunc();

    public static class Functions
    {
        /// <summary>
        /// The priority argument is ignored in this stub, so idle sources run in the order they
        /// were added, whereas GLib dispatches its sources by priority.
        /// </summary>
        public static uint IdleAdd(int priority, SourceFunc function) => MainContext.Default.AddIdle(function);
    }

    public sealed class MainContext
    {
        internal const int FrameMilliseconds = 16;

        private readonly object _gate = new();
        private readonly Queue<Action> _posted = new();
        private readonly List<(long Due, long Order, Action Action)> _timers = new();
        private readonly List<(uint Id, SourceFunc Function)> _idles = new();
        private readonly List<(uint Id, Func<bool> Tick)> _ticks = new();
        private readonly AutoResetEvent _wake = new(false);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private uint _nextId;
        private long _timerOrder;
        private long _lastFrame = -FrameMilliseconds;

        public MainContext()
        {
            SynchronizationContext = new LoopSynchronizationContext(this);
            Dispatcher = new Microsoft.Maui.Dispatching.LoopDispatcher(this);
        }

        // The runner starts every application on a fresh context, so work left by an earlier one never runs.
        public static MainContext Default { get; internal set; } = new();

        public SynchronizationContext SynchronizationContext { get; }
        internal Microsoft.Maui.Dispatching.IDispatcher Dispatcher { get; }
        internal int OwnerThreadId { get; private set; } = Environment.CurrentManagedThreadId;
        internal long Now => _clock.ElapsedMilliseconds;

        // Makes the calling thread the loop's thread, as gtk_init does for GTK's main thread.
        public void Acquire()
        {
            // This stub always takes ownership and returns nothing, unlike g_main_context_acquire,
            // which returns false when another thread already owns the context.
            OwnerThreadId = Environment.CurrentManagedThreadId;
            System.Threading.SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        }

        public void Invoke(Action action)
        {
            // This stub always queues the work, even when called on the owning thread, whereas
            // g_main_context_invoke calls the function at once when the caller already owns the
            // context.
            lock (_gate) _posted.Enqueue(action);
            _wake.Set();
        }

        internal void InvokeDelayed(TimeSpan delay, Action action)
        {
            lock (_gate) _timers.Add((Now + (long)Math.Max(0, delay.TotalMilliseconds), _timerOrder++, action));
            _wake.Set();
        }

        internal uint AddIdle(SourceFunc function)
        {
            lock (_gate)
            {
                _idles.Add((++_nextId, function));
                _wake.Set();
                return _nextId;
            }
        }

        internal uint AddTick(Func<bool> tick)
        {
            lock (_gate)
            {
                _ticks.Add((++_nextId, tick));
                return _nextId;
            }
        }

        internal void RemoveTick(uint id)
        {
            lock (_gate) _ticks.RemoveAll(t => t.Id == id);
        }

        internal void Wake() => _wake.Set();

        // Runs what is due once: timers, posted work, a frame of tick callbacks, then idle sources
        // when nothing else ran. With mayBlock it first waits until something is due.
        public bool Iteration(bool mayBlock)
        {
            if (mayBlock) _wake.WaitOne(MillisecondsUntilDue());
            Acquire();

            var work = new List<Action>();
            List<(uint Id, Func<bool> Tick)>? frame = null;
            lock (_gate)
            {
                var now = Now;
                foreach (var timer in _timers.Where(t => t.Due <= now).OrderBy(t => t.Due).ThenBy(t => t.Order).ToList())
                {
                    _timers.Remove(timer);
                    work.Add(timer.Action);
                }
                while (_posted.Count > 0) work.Add(_posted.Dequeue());
                if (_ticks.Count > 0 && now - _lastFrame >= FrameMilliseconds)
                {
                    _lastFrame = now;
                    frame = _ticks.ToList();
                }
            }

            foreach (var action in work) Run(action);
            foreach (var (id, tick) in frame ?? new())
            {
                if (!Run(tick)) RemoveTick(id);
            }
            if (work.Count > 0 || frame is not null) return true;

            List<(uint Id, SourceFunc Function)> idles;
            lock (_gate) idles = _idles.ToList();
            foreach (var (id, function) in idles)
            {
                if (!Run(() => function()))
                    lock (_gate) _idles.RemoveAll(i => i.Id == id);
            }
            return idles.Count > 0;
        }

        private int MillisecondsUntilDue()
        {
            lock (_gate)
            {
                if (_posted.Count > 0 || _idles.Count > 0) return 0;
                long wait = 1000;
                if (_timers.Count > 0) wait = Math.Min(wait, _timers.Min(t => t.Due) - Now);
                if (_ticks.Count > 0) wait = Math.Min(wait, _lastFrame + FrameMilliseconds - Now);
                return (int)Math.Max(0, wait);
            }
        }

        private static void Run(Action action) => Run(() => { action(); return true; });

        private static bool Run(Func<bool> callback)
        {
            try
            {
                return callback();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MAIN LOOP] unhandled {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        private sealed class LoopSynchronizationContext : SynchronizationContext
        {
            private readonly MainContext _context;

            public LoopSynchronizationContext(MainContext context) => _context = context;

            public override void Post(SendOrPostCallback d, object? state) => _context.Invoke(() => d(state));
        }
    }

    public sealed class MainLoop
    {
        private volatile bool _running;

        public MainContext Context { get; } = MainContext.Default;

        public void Run()
        {
            _running = true;
            while (_running) Context.Iteration(true);
        }

        public void Quit()
        {
            _running = false;
            Context.Wake();
        }
    }
}
