/*
 * Looks up a device's status and keeps only the list of users whose data is to be wiped.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Entities.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class GetDeviceStatusCall : IApiCall<DeviceStatus, GetDeviceStatusResponse>
    {
        public string DeviceId { get; set; }
        public bool CheckAllControlPlanes { get; set; }

        public IQuery<DeviceStatus> Query(IInternalMeldaRixClient api)
        {
            var deviceIdAlias = api.Devices.CreateAlias(DeviceId);
            // The SDK receives the negation of CheckAllControlPlanes: setting it to true passes
            // false.
            return api.Devices.Status(deviceIdAlias, !CheckAllControlPlanes);
        }

        public GetDeviceStatusResponse Result(DeviceStatus result)
        {
            // All other status data from the service is dropped here.
            return new GetDeviceStatusResponse { UsersToWipe = result.UsersToWipe };
        }

        public bool ValidateParameters()
        {
            // Only non-emptiness is checked.
            return !string.IsNullOrEmpty(DeviceId);
        }

        public string ParametersToString()
        {
            return string.Format("DeviceId: '{0}", DeviceId);
        }
    }

    public class GetDeviceStatusResponse
    {
        public IEnumerable<DeviceUserWipe> UsersToWipe { get; internal set; }
    }
}
