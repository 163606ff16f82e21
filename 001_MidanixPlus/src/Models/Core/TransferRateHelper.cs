/*
 * Tracks active transfers and, once per second on a timer, sets each item's TransferRate to the
 * bytes it gained since the previous tick, which gives a bytes-per-second figure. Start adds an
 * item and starts the timer; Stop removes the item and stops the timer once the list is empty.
 * Every access to the list is locked, because Elapsed runs on a thread-pool thread.
 */
using System.Collections.Generic;
using System.Timers;

namespace Midanix.Plus.Models.Core
{
    internal static class TransferRateHelper
    {
        private const double TransferRateTimerInterval = 1000;

        private static Timer timer;

        private static List<ItemInfoBase> items;


        static TransferRateHelper()
        {
            items = new List<ItemInfoBase>();
            timer = new Timer(TransferRateTimerInterval);
            timer.Elapsed += (s, e) =>
            {
                CalculateTransferRate();
            };
        }

        public static void StartCalculateTransferRate(ItemInfoBase item)
        {
            lock (items)
            {
                items.Add(item);
                item.TransferRate = 0;
                // The baseline is set at start, so the first tick only counts bytes received after
                // this call. For example, if the item starts at 5000 bytes and has 5800 at the
                // tick, the rate is 800.
                item.PreTransferBytes = item.TransferBytes;
                if (!timer.Enabled)
                {
                    timer.Start();
                }
            }
        }

        public static void StopCalculateTransferRate(ItemInfoBase item)
        {
            lock (items)
            {
                items.Remove(item);
                if (items.Count == 0 && timer.Enabled)
                {
                    timer.Stop();
                }
            }
        }

        private static void CalculateTransferRate()
        {
            lock (items)
            {
                items.ForEach(item =>
                {
                    if (item.State == ItemInfoState.Transfering)
                    {
                        // Start always sets PreTransferBytes, so it is not null for any item in
                        // this list.
                        item.TransferRate = item.TransferBytes - item.PreTransferBytes.Value;
                    }
                    else
                    {
                        item.TransferRate = 0;
                    }

                    item.PreTransferBytes = item.TransferBytes;
                });
            }
        }
    }
}
