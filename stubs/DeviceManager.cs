// Stand-in for the platform's device manager (Kodak.RetailPlatform.DeviceManager): one instance
// per process that makes a device when it is enabled and hands it out by name afterwards. The
// only device it knows is the receipt print exporter.
using System;
using System.Collections.Generic;
using Kodak.RetailPlatform.Device;
using Kodak.RetailPlatform.Logging;

namespace Kodak.RetailPlatform.DeviceManager
{
    public class DeviceManager
    {
        private static readonly DeviceManager mInstance = new DeviceManager();
        private LoggingHelper mLog = new LoggingHelper("DeviceManager");
        private Dictionary<string, IDevice> mEnabledDevices = new Dictionary<string, IDevice>(StringComparer.OrdinalIgnoreCase);

        public static DeviceManager Instance2
        {
            get { return mInstance; }
        }

        public void EnableDevice(string name)
        {
            lock (mEnabledDevices)
            {
                if (mEnabledDevices.ContainsKey(name))
                    return;
                if (string.Equals(name, ReceiptPrintExporterDevice.ReceiptPrintExporterDevice.DeviceName, StringComparison.OrdinalIgnoreCase))
                    mEnabledDevices[name] = new ReceiptPrintExporterDevice.ReceiptPrintExporterDevice();
                else
                    mLog.LogErr("EnableDevice: unknown device {0}", name);
            }
        }

        // null when the device was never enabled
        public IDevice GetDevice(string name)
        {
            lock (mEnabledDevices)
            {
                IDevice device;
                mEnabledDevices.TryGetValue(name, out device);
                return device;
            }
        }
    }
}
