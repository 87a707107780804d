// Stands in for an asynchronous operation of the Microsoft Store (Windows.Services.Store), which this machine lacks.
using System.Threading.Tasks;

namespace BelriLia.Sdk
{
    /// <summary>A running Store request; MicrosoftStore.Wait returns its result.</summary>
    public class StoreAsyncOperation
    {
        private StoreAsyncOperation(Task<object> task)
        {
            this.Task = task;
        }

        internal Task<object> Task { get; }

        internal static StoreAsyncOperation Completed(object result)
        {
            return new StoreAsyncOperation(System.Threading.Tasks.Task.FromResult(result));
        }
    }
}
