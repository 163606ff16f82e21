/*
 * A container item whose Children are files, used as a per-kind bucket of a sync. Adding a child
 * sets its Root to this container and adds its Length to the container's Length, keeping a running
 * total. The constructor rejects a null or empty name and marks the item as received.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Midanix.Plus.Models.Core
{
    public class SyncItem : ItemInfoBase
    {
        [JsonConstructor]
        public SyncItem(string fullName, string name, string id = null)
            : base(id)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            this.FullName = fullName;
            this.Name = name;
            this.Children = new List<ItemInfoBase>();
            this.IsReceived = true;
        }

        public List<ItemInfoBase> Children { get; private set; }

        public long Count
        {
            get { return Children?.Count ?? 0; }
        }

        public bool IsOngoing
        {
            // Looks only at the children's states; the container's own State is not consulted.
            get { return this.Children.Any(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.Pending); }
        }

        public override ItemInfoType Type
        {
            get
            {
                return ItemInfoType.AutoSync;
            }
        }

        public override long ActualLength
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override bool Exists
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// For example, adding files of 10 and 20 bytes to an empty bucket leaves its Length at 30.
        /// </summary>
        public void AddChildren(ItemInfoBase item)
        {
            item.Root = this;
            this.Length += item.Length;
            this.Children.Add(item);
        }

        public void AddChildren(List<ItemInfoBase> items)
        {
            items.ForEach(this.AddChildren);
        }

        /// <summary>
        /// A linear search that returns the first child with a matching FileId; the cast assumes
        /// that child is a FileItem.
        /// </summary>
        internal FileItem GetChildByID(string fileId)
        {
            foreach (var child in this.Children)
            {
                if (child != null && child.FileId == fileId)
                {
                    return (FileItem)child;
                }
            }

            return null;
        }

        /// <summary>
        /// Pushes a Cancel or SocketError state down to every child, but only for a top-level
        /// container (no Root) that has children; other states are not passed on.
        /// </summary>
        protected void ManagerChildStatus()
        {
            if (this.Root == null && this.Children.Count > 0)
            {
                if (this.State == ItemInfoState.Cancel || this.State == ItemInfoState.SocketError)
                {
                    this.Children.ForEach(o => o.State = State);
                }
            }
        }
    }
}
