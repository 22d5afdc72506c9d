// Stands in for the VS shell's UI thread: one thread that pumps a queue of posted work (its
// SynchronizationContext) for the whole process, and the JoinableTaskContext bound to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace HostShell
{
    public sealed class UiThread : SynchronizationContext
    {
        private static readonly Lazy<UiThread> _instance = new Lazy<UiThread>(() => new UiThread());
        public static UiThread Instance => _instance.Value;

        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public Thread Thread { get; }
        public JoinableTaskContext JoinableTaskContext { get; private set; }
        public TaskScheduler Scheduler { get; private set; }

        private UiThread()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var a in _queue.GetConsumingEnumerable()) Run(a);
            }) { IsBackground = true, Name = "UI thread" };
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
            Invoke(() =>
            {
                JoinableTaskContext = new JoinableTaskContext(Thread, this);
                Scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            });
        }

        private static void Run(Action a)
        {
            try { a(); }
            catch (Exception ex) { Console.Error.WriteLine("UI thread: unhandled " + ex); }
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;

        public void Invoke(Action a) => Invoke<object>(() => { a(); return null; });

        /// <summary>Runs f on the UI thread and waits for it.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (Thread.CurrentThread == Thread) return f();
            var tcs = new TaskCompletionSource<T>();
            _queue.Add(() => { try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); } });
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>On the UI thread: runs posted work until done() or the timeout.</summary>
        public bool PumpUntil(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                if (_queue.TryTake(out var a, 10)) Run(a);
            }
            return true;
        }

        /// <summary>Waits until the queue has been drained once (work posted before this call has run).</summary>
        public void Settle()
        {
            for (int i = 0; i < 3; i++) Invoke(() => { });
        }
    }
}
