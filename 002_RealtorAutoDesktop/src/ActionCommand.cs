/*
 * Wraps an async action as a WPF command that refuses re-entry while it is running. It reports any
 * exception to the failure callback instead of throwing from async void. An optional semaphore
 * shared between commands runs them one at a time.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
namespace RealtorAuto.Desktop;
public sealed class ActionCommand(Func<object?, Task> action, Action<Exception> failure, SemaphoreSlim? queue = null, CancellationToken cancellationToken = default) : Notify, ICommand
{
	public ActionCommand(Func<Task> action, Action<Exception> failure, SemaphoreSlim? queue = null, CancellationToken cancellationToken = default) : this(_ => action(), failure, queue, cancellationToken) { }
	bool running, waiting;
	public bool IsRunning => running;
	public bool IsWaiting => waiting;
	internal void SetWaiting(bool value) => Set(ref waiting, value, nameof(IsWaiting));
	public event EventHandler? CanExecuteChanged;
	public bool CanExecute(object? parameter) => !running;
	public async void Execute(object? parameter) {
		if (running) return;
		Set(ref running, true, nameof(IsRunning)); CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		var acquired = false;
		// IsWaiting is set only when the semaphore is not immediately free. Yielding at Background
		// priority lets the UI draw the busy state before the action starts. Release runs only if
		// the wait succeeded.
		try { if (queue != null) { var wait = queue.WaitAsync(cancellationToken); SetWaiting(!wait.IsCompleted); await wait; acquired = true; SetWaiting(false); } if (SynchronizationContext.Current is DispatcherSynchronizationContext) await Dispatcher.Yield(DispatcherPriority.Background); await action(parameter); }
		catch (Exception e) { failure(e); }
		finally { if (acquired) queue!.Release(); Set(ref running, false, nameof(IsRunning)); SetWaiting(false); CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
	}
}
