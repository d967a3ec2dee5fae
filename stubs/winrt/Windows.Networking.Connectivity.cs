/*
 * Stand-in for the WinRT namespace Windows.Networking.Connectivity (Windows SDK contracts), with
 * only the members StartupManager calls for per-app network use. It is compiled only where the
 * contracts are not available (see src/ZaldeMex.csproj); there, no connection profile exists, so
 * the history tab shows that Windows has no per-app network data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Networking.Connectivity
{
    internal static class NetworkInformation
    {
        internal static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        {
            return new ConnectionProfile[0];
        }
    }

    internal sealed class ConnectionProfile
    {
        private ConnectionProfile() { }

        internal Task<IReadOnlyList<AttributedNetworkUsage>> GetAttributedNetworkUsageAsync(DateTimeOffset startTime, DateTimeOffset endTime, NetworkUsageStates states)
        {
            return Task.FromResult<IReadOnlyList<AttributedNetworkUsage>>(new AttributedNetworkUsage[0]);
        }
    }

    internal sealed class AttributedNetworkUsage
    {
        internal string AttributionName { get; private set; }
        internal ulong BytesSent { get; private set; }
        internal ulong BytesReceived { get; private set; }
    }

    internal struct NetworkUsageStates
    {
    }
}
