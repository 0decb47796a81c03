/*
 * STAND-IN for the Windows Runtime surface that the monitor and the updates component use (a
 * Windows-only host). Asynchronous operations wrap a Task; the extension methods mirror the
 * System.WindowsRuntimeSystemExtensions helpers.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Asynchronous operations here only wrap a Task. Unlike the Windows Runtime, AsTask accepts
    /// nothing but operations made by AsAsyncOperation and throws InvalidCastException for any
    /// other.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    public interface IAsyncAction
    {
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        internal TaskOperation(Task<TResult> task) { Task = task; }
        internal Task<TResult> Task { get; }
        public TResult GetResults() => Task.Result;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> task) => new TaskOperation<TResult>(task);

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) => ((TaskOperation<TResult>)operation).Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) => operation.AsTask().GetAwaiter();
    }
}
