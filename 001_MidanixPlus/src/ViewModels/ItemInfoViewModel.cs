/*
 * Declares IItemInfoProvider and three enums for navigation menus, context views and transfer
 * direction. Provider requests return nothing: GetCountAsync and GetItemsAsync each take a
 * callback whose parameters repeat the BrowseType and path, then add either the count or the start
 * index with a list of PhoneItemInfo items.
 */
using Midanix.Plus.Resources;
using System;
using System.Collections.Generic;
using System.Windows;
using Midanix.Plus.Models.Channel;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Views;
using GalaSoft.MvvmLight;
using System.Windows.Controls;
using Midanix.Plus.Util;

namespace Midanix.Plus.ViewModels
{
	public interface IItemInfoProvider
	{
		void GetCountAsync(BrowseType type, String RelativePath, Action<BrowseType, String, Int32> callback);
		void GetItemsAsync(Int32 startIndex, BrowseType type, String RelativePath, Action<BrowseType, String, Int32, IList<PhoneItemInfo>> callback);
		Int32 Size { get; }
	}

    public enum NavigateMenuType
    {
        Home,
        FileTransfers,
        AutoSync,
        SMS,
        AllTransfers,
        Settings
    }

    public enum ShowContextType
    {
        ShowSaveSettings,
        ShowSync
    }

    public enum TransferOpeationType
    {
        None,
        ToPhone,
        FormPhone,
        ToPC
    }
}
