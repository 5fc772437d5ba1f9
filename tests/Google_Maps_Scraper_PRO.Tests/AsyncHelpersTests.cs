/*
 * Checks that AsyncHelpers.RunSync waits for an async delegate's value and rethrows the delegate's
 * exception.
 */
using Google_Maps_Scraper_PRO.Common;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Google_Maps_Scraper_PRO.Tests
{
    public class AsyncHelpersTests
    {
        [Fact]
        public void RunSyncWaitsForTheResultAndRethrows()
        {
            Assert.Equal(42, AsyncHelpers.RunSync(async () => { await Task.Delay(50); return 42; }));
            // Assert.Throws demands the exact type, so an InvalidOperationException wrapped in an
            // AggregateException would fail here.
            Assert.Throws<InvalidOperationException>(() => AsyncHelpers.RunSync(async () => { await Task.Delay(50); throw new InvalidOperationException(); }));
        }
    }
}
