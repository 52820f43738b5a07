// Stand-in for MAUI Essentials' MainThread: one main thread with a dispatcher queue, run by the host (and the tests).
using System.Collections.Concurrent;

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        static Thread FThread;
        static BlockingCollection<Action> FQueue = new();
        static int FBusy;
        static int FOperations;

        /// <summary> True on the main thread (also before the main thread runs, so start-up code runs inline) </summary>
        public static bool IsMainThread => FThread == null || Thread.CurrentThread == FThread;

        /// <summary> Nothing queued and nothing running on the main thread </summary>
        public static bool IsIdle => FQueue.Count == 0 && Volatile.Read(ref FBusy) == 0;

        /// <summary> An async void method started on the main thread (an event handler, a page's OnAppearing) has not ended yet </summary>
        public static bool HasOperations => Volatile.Read(ref FOperations) > 0;

        public static void BeginInvokeOnMainThread(Action AAction)
        {
            if (FThread == null) AAction();
            else try { FQueue.Add(AAction); } catch (InvalidOperationException) { }
        }

        public static Task InvokeOnMainThreadAsync(Action AAction) => InvokeOnMainThreadAsync(() => { AAction(); return true; });
        public static Task InvokeOnMainThreadAsync(Func<Task> AFunc) => InvokeOnMainThreadAsync(async () => { await AFunc(); return true; });
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> AFunc) => InvokeOnMainThreadAsync(() => Task.FromResult(AFunc()));

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> AFunc)
        {
            if (IsMainThread) return AFunc();
            var oTcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(async () =>
            {
                try { oTcs.SetResult(await AFunc()); }
                catch (Exception ex) { oTcs.SetException(ex); }
            });
            return oTcs.Task;
        }

        /// <summary> Makes the calling thread the main thread and runs its queue until Stop </summary>
        internal static void Run(Action AStart)
        {
            FQueue = new BlockingCollection<Action>();
            FOperations = 0;
            FThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            FQueue.Add(AStart);
            foreach (Action oAction in FQueue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref FBusy);
                try { oAction(); }
                catch (Exception ex) { Console.WriteLine($"[main thread] {ex}"); }
                finally { Interlocked.Decrement(ref FBusy); }
            }
            FThread = null;
        }

        internal static void Stop() => FQueue.CompleteAdding();

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => BeginInvokeOnMainThread(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else InvokeOnMainThreadAsync(() => d(state)).Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public override void OperationStarted() => Interlocked.Increment(ref FOperations);
            public override void OperationCompleted() => Interlocked.Decrement(ref FOperations);
        }
    }
}
