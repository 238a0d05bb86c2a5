using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using iolib;

namespace IxvaNo.Classes
{
    /// <summary>
    /// A device of the user's list: the searcher's description with its serial, whether its cable is
    /// connected or it was registered locally, and what the session read from it.
    /// </summary>
    public class DeviceDecriptionExtended : DeviceDescription, INotifyPropertyChanged
    {
        public string Serial { get; set; }
        public bool IsLocalAdded { get; set; }
        public bool CabelConnected { get; set; }

        public string CabelConnectedString
        {
            get { return CabelConnected ? "+" : "-"; }
        }

        public string Version { get; set; }
        public Version Protocol { get; set; }
        public IEnumerable<ActivationInfo> ActivationInfo { get; set; }
        public bool IsActive { get; set; }
        public bool IsBlocked { get; set; }

        public string ActivationInfoString
        {
            get
            {
                if (ActivationInfo == null) return string.Empty;
                return string.Join(";", ActivationInfo.Select(info => string.Format("{0:00} {1:dd.MM.yyyy HH.mm}", info.Index, info.Date)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
