/*
 * Stand-in for Windows.Foundation (the Windows Runtime), for the net10.0 target: the typed event
 * delegate and awaitable async operations, backed by Tasks. Only what ISerialMP calls.
 */
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(Task<TResult> task) { Task = task; }
        public Task<TResult> Task { get; }
    }
}

namespace System
{
    /// <summary>Makes the stand-in async operations awaitable, as the Windows SDK projection does.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.Task;

        public static System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.Task.GetAwaiter();
    }
}
