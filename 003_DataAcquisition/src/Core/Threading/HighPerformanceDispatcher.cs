using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Threading;
namespace DataAcquisition.Core.Threading
{
    /// <summary>
    /// Dispatcher haute performance avec thread dédié
    /// </summary>
    public class HighPerformanceDispatcher : IDisposable
    {
        private readonly Thread _dedicatedThread;
        private readonly BlockingCollection<Action> _workQueue;
        private readonly CancellationTokenSource _cancellationToken;
        private Dispatcher _dispatcher;
        private bool _disposed = false;
        /// <summary>
        /// The constructor returns only once the thread has set _dispatcher, so the queue methods
        /// never see it null afterwards.
        /// </summary>
        public HighPerformanceDispatcher(string threadName = "HighPerfThread")
        {
            _workQueue = new BlockingCollection<Action>(1000);
            _cancellationToken = new CancellationTokenSource();
            // Création d'un thread dédié haute priorité
            var resetEvent = new ManualResetEventSlim(false);
            _dedicatedThread = new Thread(() =>
            {
                // Capture and signal before Dispatcher.Run, because Run blocks this thread until
                // InvokeShutdown.
                _dispatcher = Dispatcher.CurrentDispatcher;
                resetEvent.Set();
                Dispatcher.Run();
            })
            {
                Name = threadName,
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal // Haute priorité pour temps réel
            };
            // WPF objects created or used on this thread need an STA apartment.
            _dedicatedThread.SetApartmentState(ApartmentState.STA);
            _dedicatedThread.Start();
            resetEvent.Wait();
        }
        /// <summary>
        /// Enfile un travail avec priorité haute
        /// </summary>
        public void QueueWork(Action work)
        {
            if (_disposed) return;
            // Send is the highest dispatcher priority, so this work runs before any other item
            // pending on this thread. Calls after Dispose are dropped silently.
            _dispatcher.BeginInvoke(work, DispatcherPriority.Send);
        }
        /// <summary>
        /// Enfile un travail de manière asynchrone
        /// </summary>
        public async Task QueueWorkAsync(Action work)
        {
            if (_disposed) return;
            var tcs = new TaskCompletionSource<bool>();
            // An exception from work is passed to the awaiting caller rather than left unhandled
            // on the dedicated thread.
            var operation = _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    work();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }), DispatcherPriority.Send);
            // Work that a shut-down dispatcher will never run is dropped silently, as after Dispose.
            operation.Aborted += (s, e) => tcs.TrySetResult(true);
            if (operation.Status == DispatcherOperationStatus.Aborted) tcs.TrySetResult(true);
            await tcs.Task;
        }
        /// <summary>
        /// Libère les ressources
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _cancellationToken.Cancel();
            _workQueue?.Dispose();
            // Ends Dispatcher.Run so the dedicated thread can exit.
            _dispatcher?.InvokeShutdown();
        }
    }
}
