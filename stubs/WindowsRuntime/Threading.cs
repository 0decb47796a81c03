/*
 * STAND-IN for Windows.System.Threading (a Windows-only host): work items run on the .NET thread
 * pool.
 */
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System.Threading
{
    public enum WorkItemPriority
    {
        Low = -1,
        Normal = 0
    }

    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        public static IAsyncAction RunAsync(WorkItemHandler handler, WorkItemPriority priority)
        {
            var source = new TaskCompletionSource<bool>();
            var action = new TaskOperation<bool>(source.Task);
            Task.Run(() => handler(action)).ContinueWith(t => source.SetResult(true));
            return action;
        }
    }
}
