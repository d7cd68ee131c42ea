using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// ApiV3 call to fetch User information for any user by id.
    /// </summary>
    public class UserGetByIdCall : IApiCall<User, UserGetByIdResponse>
    {
        /// <summary>
        /// The id of the user whose Id you require.
        /// </summary>
        public string Id { get; set; }

        /// <inheritdoc />
        public IQuery<User> Query(IInternalMeldaRixClient api)
        {
            // The reply is trimmed to id and user name, the only fields Result reads.
            return api.Users
                .Get(Id, null)
                // all the fields we need from the complete API response.
                .Select(user => user.Id)
                .Select(user => user.Username);
        }

        /// <inheritdoc />
        public UserGetByIdResponse Result(User result)
        {
            return new UserGetByIdResponse
            {
                UserName = result.Username,
                Id = result.Id
            };
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            // parameter is optional
            return true;
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            // The Id is not written to the log line.
            return $"ApiCall UserGetById";
        }
    }
}
