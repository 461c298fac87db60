/*
 * A command that holds its target weakly, so that a menu bound to it does not keep a closed
 * document alive; it cannot execute once the target is gone. CanExecuteChanged subscriptions are
 * handed to WeakTargetCommandManager, which the UI layer connects to its requery event.
 */
using System.Windows.Input;

namespace Essential
{
	public static class WeakTargetCommandManager
	{
		public static Action<EventHandler>? AddCanExecuteChanged;
		public static Action<EventHandler>? RemoveCanExecuteChanged;
	}

	public class WeakTargetCommand<T> : ICommand where T : class
	{
		readonly WeakReference<T> Target;
		readonly Action<T> ExecuteHandler;
		readonly Func<T, bool> CanExecuteHandler;

		public WeakTargetCommand(T target, Action<T> execute, Func<T, bool> canExecute)
		{
			Target = new WeakReference<T>(target);
			ExecuteHandler = execute;
			CanExecuteHandler = canExecute;
		}

		public event EventHandler? CanExecuteChanged {
			add { if (value != null) WeakTargetCommandManager.AddCanExecuteChanged?.Invoke(value); }
			remove { if (value != null) WeakTargetCommandManager.RemoveCanExecuteChanged?.Invoke(value); }
		}

		public bool CanExecute(object? parameter) => Target.TryGetTarget(out var target) && CanExecuteHandler(target);

		public void Execute(object? parameter)
		{
			if (Target.TryGetTarget(out var target)) {
				ExecuteHandler(target);
			}
		}
	}
}
