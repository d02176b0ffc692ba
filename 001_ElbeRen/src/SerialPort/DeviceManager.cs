using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ElbeRen.SerialPort
{
    /// <summary>
    /// The serial devices (port names) known to the program and whether each is open.
    /// </summary>
    public class DeviceManager
    {
        private readonly Dictionary<string, DeviceStatus> devices = new Dictionary<string, DeviceStatus>();

        /// <summary>
        /// The known port names, in the order they were added, for the port selectors.
        /// </summary>
        public ObservableCollection<string> DeviceNames { get; } = new ObservableCollection<string>();

        public int DeviceCount
        {
            get { return devices.Count; }
        }

        public string CurrentDeviceName { get; set; } = string.Empty;

        public bool IsDeviceValid(string name)
        {
            return name != null && devices.ContainsKey(name);
        }

        /// <summary>
        /// False for an unknown or empty name.
        /// </summary>
        public bool IsDeviceOpen(string name)
        {
            return name != null && devices.TryGetValue(name, out DeviceStatus status) && status == DeviceStatus.Open;
        }

        /// <summary>
        /// Adds the device, or records the new status of a known one.
        /// </summary>
        public void AddDevice(string name, DeviceStatus status)
        {
            if (!devices.ContainsKey(name))
            {
                DeviceNames.Add(name);
            }
            devices[name] = status;
        }

        public void RemoveDevice(string name)
        {
            if (devices.Remove(name))
            {
                DeviceNames.Remove(name);
            }
        }
    }
}
