/*
 * Builds the relative pack URIs of the XAML pages the main frame navigates to. Each field is
 * filled once, when the type is first used, by passing its own name to GetPage, so a field and its
 * page file share one name.
 */
using System;

namespace Midanix.Plus.Util
{
    /// <summary>
    /// Addresses of the pages the main frame shows. Each field is named after its page, so
    /// GetPage(nameof(UriBase.Home)) gives UriBase.Home.
    /// </summary>
    public static class UriBase
    {
        /// <summary>
        /// The field name reaches the URI through nameof, so renaming a field also renames the page
        /// it points at. The matching ...Page.xaml must be renamed along with it.
        /// </summary>
        public static readonly Uri Home = GetPage(nameof(Home));
        public static readonly Uri TransferEntrance = GetPage(nameof(TransferEntrance));
        public static readonly Uri ScanQR = GetPage(nameof(ScanQR));
        public static readonly Uri DeviceFound = GetPage(nameof(DeviceFound));
        public static readonly Uri PhoneTransfer = GetPage(nameof(PhoneTransfer));
        public static readonly Uri PCTransfer = GetPage(nameof(PCTransfer));
        public static readonly Uri BrowsePhone = GetPage(nameof(BrowsePhone));
        public static readonly Uri AllTransfer = GetPage(nameof(AllTransfer));
        public static readonly Uri AutoSync = GetPage(nameof(AutoSync));
        public static readonly Uri SMS = GetPage(nameof(SMS));
        public static readonly Uri Settings = GetPage(nameof(Settings));
        public static readonly Uri About = GetPage(nameof(About));
        public static readonly Uri ConfigureChannel = GetPage(nameof(ConfigureChannel));
        public static readonly Uri RecomfirmRecordMetrics = GetPage(nameof(RecomfirmRecordMetrics));
        public static readonly Uri WhatNew = GetPage(nameof(WhatNew));

        /// <summary>
        /// "Home" gives /Midanix+;component/Views/Pages/HomePage.xaml.
        /// </summary>
        public static Uri GetPage(string name)
        {
            // This is the component form of a WPF pack URI: the text before ;component is the
            // assembly's short name, and the rest is the path inside that assembly. No check is
            // made that the page exists, so GetPage("Foo") gives .../FooPage.xaml and fails only
            // when the frame navigates to it.
            return new Uri("/Midanix+;component/Views/Pages/" + name + "Page.xaml", UriKind.Relative);
        }
    }
}
