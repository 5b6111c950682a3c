/*
 * Checks that SQLiteHistoryStore keeps points appended just before Dispose and can read a wide
 * range back over its whole span. A store keyed by a fresh chart id receives 60,000 points whose
 * values equal their times. It is disposed without waiting, then reopened under the same id before
 * the query runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Services.History;
using Xunit;

namespace DataAcquisition.Tests.Charts
{
    /// <summary>The history charts' disk store, SQLiteHistoryStore, on its own database file.</summary>
    public class HistoryStoreTests
    {
        [Fact]
        public async Task Store_KeepsWhatIsQueuedAtDispose_AndReadsAWideRangeOverItsWholeSpan()
        {
            string chartId = "history-" + Guid.NewGuid().ToString("N");
            var times = Enumerable.Range(0, 60_000).Select(i => (double)i).ToArray();
            var store = new SQLiteHistoryStore(chartId);
            await store.InitializeAsync(CancellationToken.None);
            await store.AppendDataAsync("ai0", times, times, CancellationToken.None);
            store.Dispose();

            using var reopened = new SQLiteHistoryStore(chartId);
            await reopened.InitializeAsync(CancellationToken.None);
            var result = await reopened.GetDataAsync("ai0", 0, 59_999, 0, CancellationToken.None);

            // Of the 60,000 points stored, the query is expected to return 30,000, the last at
            // 59,998, with each value still equal to its time.
            Assert.Equal(30_000, result.Timestamps.Length);
            Assert.Equal(59_998, result.Timestamps.Last());
            Assert.Equal(result.Timestamps, result.Values);
        }
    }
}
