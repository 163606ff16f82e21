/*
 * Connects the metrics consent screens to the saved configuration and the metric manager, and
 * decides which page comes next. IsCollelctMetrics reads and writes the configuration flag.
 * Turning it off sets isSetting and opens the RecomfirmRecordMetrics page. Accept turns collection
 * on in both the configuration and the manager. It then goes to About when isSetting is set, and
 * otherwise to WhatNew or ConfigureChannel. Decline either opens the reconfirm page or shuts the
 * application down.
 */
using System.Windows;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Resources;
using Midanix.Plus.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Midanix.Plus.ViewModels
{
    public class MetricsViewModel : ViewModelBase
    {
        public MetricsViewModel(Configuration configuration, MetricManager metricManager)
        {
            this.metricManager = metricManager;
            this.configuration = configuration;
        }

        /// <summary>
        /// Only a false value navigates. A true value just stores the flag and leaves the metric
        /// manager as it is.
        /// </summary>
        public bool IsCollelctMetrics
        {
            get { return configuration.IsCollelctMetrics; }
            set
            {
                configuration.IsCollelctMetrics = value;
                if (!configuration.IsCollelctMetrics)
                {
                    // Nothing in this class clears this flag, so every later Accept on this
                    // instance goes to About.
                    isSetting = true;
                    NavigationHelper.Navigate(UriBase.GetPage(nameof(UriBase.RecomfirmRecordMetrics)));
                }
            }
        }

        public bool IsOpenWhatNewPage
        {
            get
            {
                return configuration.IsOpenWhatNewPage;
            }
        }

        /// <summary>
        /// The command is created on first read and reused after that. Running it marks WhatNew as
        /// opened and saves, so Accept's non-settings route then picks ConfigureChannel.
        /// </summary>
        public  RelayCommand OpenWhatNewPage => openWhatNewPage ?? (openWhatNewPage = new RelayCommand(() =>
        {
            configuration.IsOpenWhatNewPage = true;
            configuration.Save();

        }));

        /// <summary>
        /// Accept writes the flag to configuration but does not call Save here.
        /// </summary>
        public RelayCommand Accept => accept ?? (accept = new RelayCommand(() =>
       {
           configuration.IsCollelctMetrics = true;
           metricManager.IsEnabled = true;
           if (!isSetting)
           {
               if (!configuration.IsOpenWhatNewPage)
               {
                   NavigationHelper.Navigate(UriBase.GetPage(nameof(UriBase.WhatNew)));
               }
               else
               {
                   NavigationHelper.Navigate(UriBase.GetPage(nameof(UriBase.ConfigureChannel)));
               }
           }
           else
           {     
               NavigationHelper.Navigate(UriBase.GetPage(nameof(UriBase.About)));               
           }
       }));
   

        /// <summary>
        /// The bool comes from the command parameter. True opens the reconfirm page, and false ends
        /// the application at once.
        /// </summary>
        public RelayCommand <bool> Decline => decline ?? (decline = new RelayCommand<bool>(isFirst =>
       {
           if (isFirst)
           {
               NavigationHelper.Navigate(UriBase.GetPage(nameof(UriBase.RecomfirmRecordMetrics)));
           }
           else
           {
               Application.Current.Shutdown();
           }
       }));

        Models.Metrics.MetricManager metricManager;
        Midanix.Plus.Models.Setting.Configuration configuration;
        RelayCommand accept;
        RelayCommand openWhatNewPage;
        private RelayCommand<bool> decline;
        private bool isSetting;
    }
}
