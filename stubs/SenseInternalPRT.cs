// Stand-in for the client of the phone's Sense service, reached over RPC (SenseInternalPRT). The running service's
// version is read from SENSE_SERVICE_VERSION; unset, the service does not answer and InitializeRPC fails. The passive
// group's state is read from SENSE_PASSIVE: UserEnabled, or UserPaused (when unset). 0 is success.
using System;

namespace SenseInternalPRT
{
    public enum SensorGroupAccess
    {
        UserEnabled,
        UserPaused
    }

    public enum ENUM_Group : byte
    {
        Passive
    }

    public sealed class APIVersion
    {
        public string ServiceVersion { get; set; }
    }

    public sealed class SenseInterface
    {
        // The error RPC gives when the server is unavailable
        private const int RPC_S_SERVER_UNAVAILABLE = 1722;

        private bool connected;

        public int InitializeRPC()
        {
            connected = ServiceVersion() != null;
            return connected ? 0 : RPC_S_SERVER_UNAVAILABLE;
        }

        public int DeinitializeRPC()
        {
            connected = false;
            return 0;
        }

        public int GetGroupState(byte group, out SensorGroupAccess state)
        {
            // The group argument is ignored; every group reports SENSE_PASSIVE's state.
            state = Enum.Parse<SensorGroupAccess>(Environment.GetEnvironmentVariable("SENSE_PASSIVE") ?? "UserPaused");
            return connected ? 0 : RPC_S_SERVER_UNAVAILABLE;
        }

        public int GetAPIVersion(out APIVersion version)
        {
            version = new APIVersion { ServiceVersion = ServiceVersion() };
            return connected ? 0 : RPC_S_SERVER_UNAVAILABLE;
        }

        private static string ServiceVersion()
        {
            return Environment.GetEnvironmentVariable("SENSE_SERVICE_VERSION");
        }
    }
}
