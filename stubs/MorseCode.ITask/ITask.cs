/*
 * Stand-in for the NuGet package MorseCode.ITask (not served): a covariant task interface ITask<out T> that
 * `async` methods can return and callers can await. Only what this repository uses.
 */
using System.Runtime.CompilerServices;

namespace MorseCode.ITask;

[AsyncMethodBuilder(typeof(AsyncITaskMethodBuilder<>))]
public interface ITask<out T> {
	ITaskAwaiter<T> GetAwaiter();
}

public interface ITaskAwaiter<out T> : INotifyCompletion {
	bool IsCompleted { get; }
	T GetResult();
}

sealed class TaskWrapper<T>(Task<T> task) : ITask<T>, ITaskAwaiter<T> {
	public ITaskAwaiter<T> GetAwaiter() => this;
	public bool IsCompleted => task.IsCompleted;
	public T GetResult() => task.GetAwaiter().GetResult();
	public void OnCompleted(Action continuation) => task.GetAwaiter().OnCompleted(continuation);
}

public struct AsyncITaskMethodBuilder<T> {
	AsyncTaskMethodBuilder<T> builder;

	public static AsyncITaskMethodBuilder<T> Create() => new() { builder = AsyncTaskMethodBuilder<T>.Create() };
	public ITask<T> Task => new TaskWrapper<T>(builder.Task);
	public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
	public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
	public void SetResult(T result) => builder.SetResult(result);
	public void SetException(Exception exception) => builder.SetException(exception);
	public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
	public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}
