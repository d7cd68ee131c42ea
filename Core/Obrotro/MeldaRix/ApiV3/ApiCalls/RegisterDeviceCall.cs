/*
 * Registers this sync tool as a device of the current user and returns the device id that the
 * service recorded.
 */
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Entities.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class DeviceRegisterCall : IApiCall<DeviceUser, DeviceRegisterResponse>
    {
        public string CurrentUserId { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string SyncVersion { get; set; }
        
        public IQuery<DeviceUser> Query(IInternalMeldaRixClient api)
        {
            var currentUserIdAlias = api.Users.CreateAlias(CurrentUserId);
            var deviceUserToRegister = new DeviceUser
            {
                DeviceType = SFTool.Sync,
                FriendlyName = DeviceName,
                Device = new Device
                {
                    Id = string.IsNullOrEmpty(DeviceId) ? Guid.NewGuid().ToString():DeviceId,
                    Tool = SFTool.Sync,
                    ToolRaw = "Sync",
                    ToolVersion = SyncVersion,
                    IsRemoteWipeReady = true
                }
            };

            return api.Devices.CreateByUser(currentUserIdAlias, deviceUserToRegister);
        }

        public DeviceRegisterResponse Result(DeviceUser result)
        {
            // Takes the id from the server's answer, which also covers the generated-GUID case.
            return new DeviceRegisterResponse
            {
                DeviceId = result.Device.Id
            };
        }

        public bool ValidateParameters()
        {
            // Nothing is checked, including CurrentUserId.
            return true;
        }

        public string ParametersToString()
        {
            return string.Format("CurrentUserId: '{0}'\tDeviceName: '{1}'", CurrentUserId, DeviceName);
        }
    }

    public class DeviceRegisterResponse
    {
        public string DeviceId { get; internal set; }
    }
}
