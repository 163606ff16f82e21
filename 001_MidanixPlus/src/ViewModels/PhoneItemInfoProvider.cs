/*
 * Serves phone item counts and pages to callers through callbacks, carried over a CoreContext
 * request and its reply events. Each request stores its callback in a concurrent dictionary under
 * a key of browse type and path, plus an item offset for pages. The matching reply handler then
 * removes that entry and invokes it. When no connected mobile device is present, the callback is
 * queued on the thread pool with a count of 0 or an empty list. Either way, callbacks run on a
 * thread other than the caller's.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using System;
using System.Threading;

namespace Midanix.Plus.ViewModels
{

    public class PhoneItemInfoProvider:IItemInfoProvider
    {
        /// <summary>
        /// Size is the page length. GetItemsAsync treats startIndex as a page number, so page 2
        /// asks for items 50 to 74.
        /// </summary>
        public int Size { get; } = 25;
        /// <summary>
        /// These keys are structs with no custom equality. Their fields decide equality, so
        /// requests with the same type and path, and the same offset for pages, share one entry.
        /// </summary>
        public  struct  PhoneItemsCountKey
        {
            public  BrowseType Type { get; set; }
            public  string Path { get; set; }
        }
        public  struct  PhoneItemsKey
        {
            public  BrowseType Type { get; set; }
            public string Path { get; set; }
            public int Index { get; set; }
            
        }
        /// <summary>
        /// Indexer assignment overwrites, so a second request for the same key before its reply
        /// replaces the first callback, and only the later one is called.
        /// </summary>
        private ConcurrentDictionary<PhoneItemsCountKey, Action<BrowseType, string, int>> PhoneItemsCountDic =
            new ConcurrentDictionary<PhoneItemsCountKey, Action<BrowseType, string, int>>();

        private ConcurrentDictionary<PhoneItemsKey, Action<BrowseType, string, int,IList<PhoneItemInfo>>> PhoneItemsDic =
            new ConcurrentDictionary<PhoneItemsKey, Action<BrowseType, string, int, IList<PhoneItemInfo>>>();

        
        private CoreContext context;
        /// <summary>
        /// The setter moves both reply subscriptions from the old context to the new one. Setting
        /// null stops replies without cancelling the callbacks already stored.
        /// </summary>
        public CoreContext Context {
            set {
                if (context != null)
                {
                    context.PhoneItemsCountReceived -= CoreContext_PhoneItemsCountReceived;
                    context.PhoneItemsReceived -= CoreContext_PhoneItemsReceived;
                }
                context = value;
                if (context != null)
                {
                    context.PhoneItemsCountReceived += CoreContext_PhoneItemsCountReceived;
                    context.PhoneItemsReceived += CoreContext_PhoneItemsReceived;
                }
            }
        }

        public void GetCountAsync(BrowseType type,string relativePath,Action<BrowseType,string,int> callback)
        {
            // All four checks must pass before a request is sent. A missing, disconnected or
            // non-mobile device takes the fallback path.
            if (context != null && context.State==ContextState.Connected && context.TargetDevice!=null && context.TargetDevice.Type==DeviceType.Mobile)
            {
                PhoneItemsCountDic[new PhoneItemsCountKey() {Type = type, Path = relativePath}] = callback;
                context.GetPhoneItemsCount(type, relativePath);
            }
            else
            {
                // The fallback passes a count of 0 on a pool thread, not inline.
                ThreadPool.QueueUserWorkItem(o=> {
                    callback?.Invoke(type, relativePath, 0);
                });
               
            }
        }

        public void GetItemsAsync(int startIndex,BrowseType type, string relativePath, Action<BrowseType, string, int, IList<PhoneItemInfo>> callback)
        {
            if (context != null && context.State == ContextState.Connected && context.TargetDevice != null && context.TargetDevice.Type == DeviceType.Mobile)
            {
                // The key holds the item offset, not the page number. For example, page 3 is
                // stored as index 75, and the reply handler turns 75 back into 75 / 25 = 3.
                PhoneItemsDic[new PhoneItemsKey() {Type = type, Path = relativePath, Index = startIndex *Size}] = callback;
                context.GetPhoneItems(type, startIndex * Size, Size, relativePath);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(o => {
                    // The fallback hands back startIndex unchanged, so callers get a page number
                    // in both paths.
                    callback?.Invoke(type, relativePath, startIndex,new List<PhoneItemInfo>());
                });
            }
        }

        private void CoreContext_PhoneItemsReceived(BrowseType type, string path, int index, List<PhoneItemInfo> phoneItems)
        {
            Action<BrowseType, string, int, IList<PhoneItemInfo>> callback;
            // Replies with no matching key are ignored. An entry is taken out by its reply.
            if (PhoneItemsDic.TryRemove(new PhoneItemsKey()
                {Type = type, Path = path, Index = index},out callback))
            {
                // The index from the context is an item offset. Dividing by Size restores the page
                // number the caller asked for.
                callback(type, path,index / Size, phoneItems);
            }
        }

        private void CoreContext_PhoneItemsCountReceived(BrowseType type, string path, int count)
        {
            Action<BrowseType, string, int> callback;
            if (PhoneItemsCountDic.TryRemove(new PhoneItemsCountKey()
                {Type = type, Path = path }, out callback))
            {
                callback(type, path, count);
            }
            
        }
    }
}
