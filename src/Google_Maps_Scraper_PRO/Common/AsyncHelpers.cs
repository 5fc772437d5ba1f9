using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google_Maps_Scraper_PRO.Common
{
    /// <summary>
    /// Runs an async call to its end from synchronous code. The call starts on the calling thread,
    /// so it may touch that thread's controls; its continuations run on the thread pool, so
    /// blocking the UI thread here does not deadlock on the UI's synchronization context.
    /// </summary>
    public static class AsyncHelpers
    {
        public static void RunSync(Func<Task> task)
        {
            RunSync(async () => { await task().ConfigureAwait(false); return true; });
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            SynchronizationContext CallerContext = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(null);
                return task().GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(CallerContext);
            }
        }
    }
}
