/*
 * Holds one CoreContext per ContextID in a single shared instance reached through Default. Adding
 * under an existing ID replaces the stored context. If both contexts share the device RunToken,
 * the newcomer first merges the old one; otherwise the old context's ongoing transfers are
 * cancelled. Lookups and removals of an absent ID return null or do nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Midanix.Plus.Models.Interface;

namespace Midanix.Plus.Models.Core
{
    public class ContextCollection : IContextCollection
    {
        private static ContextCollection _instance;
        private readonly IDictionary<string, CoreContext> contexts;

        private ContextCollection()
        {
            this.contexts = new ConcurrentDictionary<string, CoreContext>();
        }

        public static ContextCollection Default
        {
            get
            {
                // Creates the instance on first read; the private constructor makes this the only
                // way to get one.
                return _instance ?? (_instance = new ContextCollection());
            }
        }

        public int Count
        {
            get { return this.contexts?.Count ?? 0; }
        }

        public void Add(CoreContext context)
        {
            if (this.contexts != null)
            {
                if (this.contexts.ContainsKey(context.ContextID))
                {
                    // A matching RunToken lets the new context carry over the old one's state; a
                    // different token stops the old context's transfers before it is replaced.
                    if (this.contexts[context.ContextID].TargetDevice.RunToken == context.TargetDevice.RunToken)
                    {
                        context.MergeOtherContext(this.contexts[context.ContextID]);
                    }
                    else
                    {
                        this.contexts[context.ContextID].CancelAllOngoingTransferItems();
                    }

                    this.contexts[context.ContextID] = context;
                }
                else
                {
                    this.contexts.Add(context.ContextID, context);
                }
            }
        }

        /// <summary>
        /// True only when a context is stored under deviceId and its device RunToken is non-null
        /// and equal to runToken; an unknown ID gives false.
        /// </summary>
        public bool IsReconnectedDevice(string deviceId, string runToken)
        {
            if (this.contexts.ContainsKey(deviceId) && this.contexts[deviceId].TargetDevice.RunToken != null && 
                this.contexts[deviceId].TargetDevice.RunToken.Equals(runToken))
            {
                return true;
            }

            return false;
        }

        public void Remove(string id)
        {
            if (this.contexts != null && this.contexts.ContainsKey(id))
            {
                this.contexts.Remove(id);
            }
        }

        public void Remove(CoreContext context)
        {
            if (this.contexts != null && context.ContextID != null && this.contexts.ContainsKey(context.ContextID))
            {
                this.contexts.Remove(context.ContextID);
            }
        }

        public CoreContext GetContext(string id)
        {
            if (this.contexts != null && this.contexts.ContainsKey(id))
            {
                return this.contexts[id];
            }

            return null;
        }
    }
}
