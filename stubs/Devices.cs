// Stand-in for the phone's privacy settings (Windows.Devices.Enumeration): the Location access state is read from
// the environment variable LOCATION_ACCESS: Allowed (when unset), DeniedByUser, DeniedBySystem or Unspecified.
using System;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        Location
    }

    public enum DeviceAccessStatus
    {
        Unspecified,
        Allowed,
        DeniedByUser,
        DeniedBySystem
    }

    public sealed class DeviceAccessInformation
    {
        public static DeviceAccessInformation CreateFromDeviceClass(DeviceClass deviceClass)
        {
            // The device class argument is ignored here.
            return new DeviceAccessInformation();
        }

        public DeviceAccessStatus CurrentStatus => Enum.Parse<DeviceAccessStatus>(Environment.GetEnvironmentVariable("LOCATION_ACCESS") ?? "Allowed");
    }
}
