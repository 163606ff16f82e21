/*
 * Store of AutoSyncProperty items that supports add or replace, lookup and removal by id string or
 * by item, plus an AutoSyncPropertyChanged event for listeners.
 */
using System;
using System.Collections.Generic;

namespace Midanix.Plus.Models.Interface
{
    public interface IAutoSyncCollection
    {
        IEnumerable<AutoSyncProperty> AutoSyncProperties { get; }
        void AddOrUpdate(AutoSyncProperty property);
        AutoSyncProperty Get(string id);
        void Remove(string id);
        void Remove(AutoSyncProperty property);
        event Action<AutoSyncProperty> AutoSyncPropertyChanged;
    }
}
