/*
 * Implements IPolicy by forwarding each call unchanged to the static Policy class, so these
 * settings can be read through an instance.
 */
using JalvaRa.Policies;

namespace Obrotro.Sync.Service.Authentication
{
    class PolicyWrapper : IPolicy
    {
        public string GetCustomSharedSecret()
        {
            // Always passes false as the only argument to the static call.
            return Policy.GetCustomSharedSecret(false);
        }

        public Policy.AuthType? GetAuthType()
        {
            return Policy.GetAuthType();
        }

        public string GetSamlProvider()
        {
            return Policy.GetSamlProvider();
        }

        public string GetSyncAccount()
        {
            return Policy.GetSyncAccount();
        }
    }
}
