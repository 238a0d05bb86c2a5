using RdpCore.Host;

namespace IxvaNo.Classes.Tabs
{
    /// <summary>A device on the admin's service post.</summary>
    public class DeviceTabInfo
    {
        public string Serial { get; set; }
        public DeviceExtendedInfo ExtendedInfo { get; set; }
    }
}
