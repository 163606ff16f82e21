/*
 * Backs the settings page: its properties read and write the shared Configuration, and its
 * commands manage the trusted-device list. The path setters save the configuration at once, while
 * Name is only saved when the Save command runs, which also raises the user-info-changed
 * notification. TrustDevices is the page's own copy of the trusted-device collection; Load refills
 * it and Remove keeps both lists in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Setting;

using GalaSoft.MvvmLight.Command;

namespace Midanix.Plus.ViewModels
{
    public class SettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Bound list for the page, empty until the Load command runs.
        /// </summary>
        public ObservableCollection<TrustDevice> TrustDevices { get; } = new ObservableCollection<TrustDevice>();

        public SettingViewModel(Configuration configuration, ITrustDeviceCollection trustDevices)
        {
            this.configuration = configuration;
            this.trustDevicesCollection = trustDevices;
        }

        public String Name
        {
            get { return this.configuration.Name; }
            // Only changes the value in memory; the Save command persists it.
            set { this.configuration.Name = value; }
        }
        public string SavePath
        {
            get { return this.configuration.DefaultDir; }
            set
            {
                this.configuration.DefaultDir = value;
                this.configuration.Save();
            }
        }
        public string SavePicturesPath
        {
            get { return this.configuration.DefaultPicturesPath; }
            set
            {
                this.configuration.DefaultPicturesPath = value;
                this.configuration.Save();
            }
        }
        public string SaveMuscisPath
        {
            get { return this.configuration.DefaultMusicPath; }
            set
            {
                this.configuration.DefaultMusicPath = value;
                this.configuration.Save();
            }
        }
        public string SaveVideoPath
        {
            get { return this.configuration.DefaultVideosPath; }
            set
            {
                this.configuration.DefaultVideosPath = value;
                this.configuration.Save();
            }
        }
        public string SavePhoneFilesPath
        {
            get { return this.configuration.DefaultPhoneFilesPath; }
            set
            {
                this.configuration.DefaultPhoneFilesPath = value;
                this.configuration.Save();
            }
        }
        public string LowerChannel
        {
            get {
                // Null when no channel is configured.
                return this.configuration.Channel?.ToLowerInvariant();
            }
        }
        public RelayCommand Save
        {
            get
            {
                // The command is created on first access and then reused, so bindings always get
                // the same instance.
                return this.save ?? (this.save = new RelayCommand(() =>
                {
                    this.configuration.Save();
                    this.configuration.TriggerOnUserInfoChanged();
                }));
            }
        }

        public RelayCommand<TrustDevice> Remove
        {
            get
            {
                // Removes the device from both the bound list and the underlying collection, so
                // the page and the stored list agree.
                return this.remove ?? (this.remove = new RelayCommand<TrustDevice>((device) =>
                {
                    this.TrustDevices.Remove(device);
                    this.trustDevicesCollection.Remove(device);
                }));
            }
        }
        public string HeaderVersion
        {
            get
            {
                // Fills the header template with the app name and the executing assembly's
                // version.
                return String.Format(Resources.Strings.Settings.HeaderTitle, Resources.Strings.Common.AppName, System.Reflection.Assembly.GetExecutingAssembly().
                        GetName().Version.ToString());
            }
        }

        public RelayCommand Load { get
            {
                return this.load ?? (this.load = new RelayCommand(() =>
                {
                    // Clears the list first so repeated loads do not duplicate entries, then adds
                    // from a snapshot copy of the source list.
                    this.TrustDevices.Clear();
                    foreach (TrustDevice device in this.trustDevicesCollection.TrustDevices.ToList())
                    {
                        this.TrustDevices.Add(device);
                    }
                }));
            }
        }

        private Configuration configuration;
        private RelayCommand save;
        private RelayCommand load;
        private RelayCommand<TrustDevice> remove;
        private ITrustDeviceCollection trustDevicesCollection;
    }
}
