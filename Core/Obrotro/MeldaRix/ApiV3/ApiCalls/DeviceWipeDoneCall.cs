/*
 * Tells the service that a wipe of the given device has finished, sending WipeReport along. It
 * returns no data, so it runs through the result-less ExecuteCall.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Entities.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class DeviceWipeDoneCall : IApiCall
    {
        public string DeviceId { get; set; }
        public DeviceWipeReport WipeReport { get; set; }
        
        public IQuery Query(IInternalMeldaRixClient api)
        {
            var deviceIdAlias = api.Devices.CreateAlias(DeviceId);
            return api.Devices.WipeDone(deviceIdAlias, WipeReport);
        }

        public bool ValidateParameters()
        {
            // Only DeviceId is checked; WipeReport is sent as given.
            return !string.IsNullOrEmpty(DeviceId);
        }

        public string ParametersToString()
        {
            return string.Format("DeviceId: '{0}", DeviceId);
        }
    }
}
