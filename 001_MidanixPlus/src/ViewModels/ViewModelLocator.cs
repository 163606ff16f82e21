/*
 * Exposes view models to XAML bindings. Each property asks the current service locator on every
 * read, so the locator must be configured before any view binds to these properties.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.ViewModels
{
    public class ViewModelLocator
    {
        public NavigationViewModel Navigation
        {
            get { return ServiceLocator.Current.GetInstance<NavigationViewModel>(); }
        }
        public MetricsViewModel Metrics
        {
            get { return ServiceLocator.Current.GetInstance<MetricsViewModel>(); }
        }

        public SettingViewModel Setting
        {
            get { return ServiceLocator.Current.GetInstance<SettingViewModel>(); }
        }

        public DiscoverViewModel Discover
        {
            get { return ServiceLocator.Current.GetInstance<DiscoverViewModel>(); }
        }

        public ConnectionViewModel Connection
        {
            get { return ServiceLocator.Current.GetInstance<ConnectionViewModel>(); }
        }
    }
}
