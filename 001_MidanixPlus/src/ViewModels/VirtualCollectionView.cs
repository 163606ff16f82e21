/*
 * Presents a remote item list as a read-only list that loads lazily in pages, fetching through an
 * IItemInfoProvider. Reading Count starts an asynchronous count request, and reading an index
 * starts a request for the page holding it. Both return placeholders (0 or null) until the
 * provider's callback arrives. Callbacks whose type and path no longer match the current filters
 * are ignored. Accepted ones raise CollectionChanged on the synchronization context captured at
 * construction. Changing either filter calls Reset, which drops the cached count and pages so that
 * later reads fetch again.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Midanix.Plus.ViewModels
{
    public class VirtualCollectionView : IList<PhoneItemInfo>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private BrowseType fileTypeFilter = BrowseType.Image;

        private bool isLoading;

        private string relativePathFilter;

        /// <summary>
        /// Captured on the constructing thread. When it is null, load callbacks still store their
        /// data but raise no CollectionChanged.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;

        private readonly IItemInfoProvider provider;

        /// <summary>
        /// -1 means the count is unknown and must be requested. 0 is also the value shown while
        /// that request is pending.
        /// </summary>
        private int count = -1;

        /// <summary>
        /// Keyed by page index. A null value marks a page whose request is in flight, so that page
        /// is not requested twice.
        /// </summary>
        private readonly Dictionary<int, IList<PhoneItemInfo>> pages = new Dictionary<int, IList<PhoneItemInfo>>();

        public VirtualCollectionView(IItemInfoProvider provider)
        {
            synchronizationContext = SynchronizationContext.Current;
            this.provider = provider;
        }

        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                if (isLoading != value)
                {
                    isLoading = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsLoading"));
                }
            }
        }

        public BrowseType FileTypeFilter
        {
            get { return fileTypeFilter; }
            set
            {
                if (fileTypeFilter != value)
                {
                    fileTypeFilter = value;

                    OnPropertyChanged(new PropertyChangedEventArgs("FileTypeFilter"));

                    // Changing the type also clears the path filter. Both fields are updated
                    // before Reset, so the reload and the callback checks both see the new values.
                    relativePathFilter = null;
                    OnPropertyChanged(new PropertyChangedEventArgs("RelativePathFilter"));

                    Reset();
                }
            }
        }

        public string RelativePathFilter
        {
            get
            {
                return relativePathFilter;
            }
            set
            {
                // string.Compare treats two nulls as equal, so assigning null over null does
                // nothing.
                if (string.Compare(relativePathFilter, value) != 0)
                {
                    relativePathFilter = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RelativePathFilter"));
                    Reset();
                }
            }
        }

        public int Count
        {
            get
            {
                // The first read sets count to 0 inside LoadCount and returns 0 at once. The real
                // value arrives later, together with a Reset notification.
                if (count == -1)
                {
                    LoadCount();
                }
                return count;
            }
        }

        public PhoneItemInfo this[int index]
        {
            get
            {
                // With a Size of 50, index 123 maps to page 2, item 23.
                int pageIndex = index / provider.Size;
                int itemIndex = index % provider.Size;
                LoadPage(pageIndex);
                // The result is null while the page is still loading. It is also null for a
                // position past the end of a page shorter than Size.
                if (pages[pageIndex] == null) return null;
                if (itemIndex >= pages[pageIndex].Count) return null;
                return pages[pageIndex][itemIndex];
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public void Add(PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Items are never searched: Contains always reports false and IndexOf always returns -1,
        /// in both the generic and the IList forms.
        /// </summary>
        public bool Contains(PhoneItemInfo value)
        {
            return false;
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public int IndexOf(PhoneItemInfo value)
        {
            return -1;
        }

        public void Insert(int index, PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        public bool Remove(PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(PhoneItemInfo[] array, int index)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<PhoneItemInfo> GetEnumerator()
        {
            // Count is re-read on each pass and every item goes through the indexer. Enumerating
            // therefore starts page loads and yields null for pages not yet loaded.
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        int IList.Add(object value)
        {
            throw new NotImplementedException();
        }

        bool IList.Contains(object value)
        {
            return Contains((PhoneItemInfo)value);
        }

        int IList.IndexOf(object value)
        {
            return IndexOf((PhoneItemInfo)value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotImplementedException();
        }

        void IList.Remove(object value)
        {
            throw new NotImplementedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        private void LoadCount()
        {
            count = 0;
            // IsLoading is a single flag shared by count and page requests. Any accepted callback
            // clears it, even while other requests are still pending.
            IsLoading = true;
            // Inside the callback, count names the provider's result and this.count names the
            // field.
            provider.GetCountAsync(FileTypeFilter, relativePathFilter, (type, path, count) =>
            {
                // A reply for filters that have since changed is dropped, so it cannot overwrite
                // the state of the newer request.
                if (type != FileTypeFilter || path != RelativePathFilter) return;
                this.count = count;
                IsLoading = false;
                // A count of zero raises no Reset, because views have already been shown 0.
                if (this.count != 0 && synchronizationContext != null)
                {
                    synchronizationContext.Send(state =>
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)), null);
                }
            });
        }

        private void LoadPage(int index)
        {
            if (!pages.ContainsKey(index))
            {
                // The null placeholder is stored before the request is made. Repeated indexer
                // reads of the same page during loading then find the key and start no new
                // request.
                pages.Add(index, null);
                IsLoading = true;
                provider.GetItemsAsync(index, FileTypeFilter, relativePathFilter,
                               (type, path, pageIndex, items) =>
                                   {
                                       if (type != FileTypeFilter || path != RelativePathFilter) return;
                                       // Stores under the page index the provider passes back, not
                                       // the one captured when the request was made.
                                       pages[pageIndex] = items;
                                       IsLoading = false;
                                       if (synchronizationContext != null)
                                       {
                                           synchronizationContext.Send(state =>
                                                   {
                                                       // Index of the page's first item. Page 2 with a Size
                                                       // of 50 starts at 100. These items are already in
                                                       // Count, so each replaces the null shown until now.
                                                       int itemIndex = pageIndex * provider.Size;
                                                       for (int i = 0; i < items.Count; i++)
                                                       {
                                                           OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                                               NotifyCollectionChangedAction.Replace, items[i], null,
                                                               itemIndex + i));
                                                       }

                                                   }, null);
                                       }
                                   });
            }
        }

        public void Reset()
        {
            // Setting -1 makes the next Count read request a fresh count, and clearing pages
            // forces every page to be fetched again. The Reset event makes bound views re-read
            // both.
            count = -1;
            pages.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
