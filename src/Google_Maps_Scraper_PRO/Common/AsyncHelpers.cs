using System;
using System.Threading.Tasks;

namespace Google_Maps_Scraper_PRO.Common
{
    /// <summary>
    /// Runs an async call to its end from synchronous code. The task runs on the thread pool, so
    /// waiting for it on the UI thread does not deadlock on the UI's synchronization context.
    /// </summary>
    public static class AsyncHelpers
    {
        public static void RunSync(Func<Task> task)
        {
            Task.Run(task).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
