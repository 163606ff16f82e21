/*
 * Checks that the shared transfer-rate timer finishes a whole round even when a new transfer
 * starts during that round. The start is held open from inside the first item's rate handler, and
 * the second item's handler then records what the first item was rated.
 */
using Midanix.Plus.Models.Core;
using System.Threading;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class TransferRateTests
    {
        /// <summary>
        /// A transfer starting while the rate timer goes through the running ones (here from a
        /// rate handler, for a moment) does not cut that round short: the next one is rated in it.
        /// </summary>
        [Fact]
        public void ATransferStartingWhileRatesAreTakenLeavesTheRoundWhole()
        {
            var first = new FileItem { State = ItemInfoState.Transfering };
            var second = new FileItem { State = ItemInfoState.Transfering };
            var third = new FileItem();
            Thread start = null;
            // On the first rate change only, the third transfer is started from another thread.
            // The handler waits up to 300 ms, which holds the round while the start is pending.
            first.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "TransferRate" && start == null)
                {
                    start = new Thread(() => TransferRateHelper.StartCalculateTransferRate(third));
                    start.Start();
                    start.Join(300);
                }
            };
            // -1 marks that the second item's handler has not yet run.
            long firstRate = -1;
            var rated = new ManualResetEventSlim();
            second.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "TransferRate")
                {
                    // Reading the first item's rate when the second is rated shows that both were
                    // rated in the same round.
                    firstRate = first.TransferRate;
                    rated.Set();
                }
            };
            TransferRateHelper.StartCalculateTransferRate(first);
            TransferRateHelper.StartCalculateTransferRate(second);
            // Both items report 100 bytes, so the first item is expected to be rated at 100.
            first.TransferBytes = second.TransferBytes = 100;

            Assert.True(rated.Wait(5000));
            TransferRateHelper.StopCalculateTransferRate(first);
            TransferRateHelper.StopCalculateTransferRate(second);
            // The start thread is joined before the third item is stopped, so its start has
            // finished before the stop.
            start.Join();
            TransferRateHelper.StopCalculateTransferRate(third);
            Assert.Equal(100, firstRate);
        }
    }
}
