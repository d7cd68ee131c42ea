/*
 * Requests the current session with a fixed list of fields, then turns the session's principal
 * into a UserGetCurrentResponse. Result classifies the user as Admin, Employee, Client or Unknown,
 * and builds a string array of plan features from that class and the home folder id. Result reads
 * only fields that Query selects, so the two lists must stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// ApiV3 call to fetch 'the currently logged in user'.
    /// </summary>
    public class UserGetCurrentCall : IApiCall<Session, UserGetCurrentResponse>
    {
        /// <inheritdoc />
        public IQuery<Session> Query(IInternalMeldaRixClient api)
        {
            // Each Select adds one field path to the request. The casts to User and AccountUser
            // let the selector reach fields declared on those subtypes. A field dropped here stays
            // unpopulated when Result reads it.
            return api.Sessions
                .Get()
                .Select(session => session.Id)
                .Select(session => session.Principal.Username)
                .Select(session => session.Principal.Id)
                .Select(session => ((User)session.Principal).LastName)
                .Select(session => ((User)session.Principal).FirstName)
                .Select(session => ((User)session.Principal).Roles)
                .Select(session => ((AccountUser)session.Principal).IsAdministrator)
                .Select(session => ((User)session.Principal).HomeFolder.Id)
                .Select(session => ((User)session.Principal).Account.CompanyName)
                .Select(session => ((User)session.Principal).Account.PlanName)
                .Select(session => ((User)session.Principal).Account.Id);
        }

        /// <inheritdoc />
        public UserGetCurrentResponse Result(Session result)
        {
            // Result requires the principal to be a User with Roles and Account present, since u
            // is used below without a null check.
            User u = result.Principal as User;
            UserType userType = UserType.Unknown;
            // The order of checks decides the type. An AccountUser flagged as administrator is
            // Admin even if its roles include Employee, and a null IsAdministrator counts as
            // false. A user with neither role stays Unknown.
            if (u is AccountUser && ((u as AccountUser).IsAdministrator ?? false))
            {
                userType = UserType.Admin;
            }
            else if (u.Roles.Contains(UserRole.Employee))
            {
                userType = UserType.Employee;
            }
            else if (u.Roles.Contains(UserRole.Client))
            {
                userType = UserType.Client;
            }

            // HomeFolderId is empty when there is no home folder, and the same value is passed to
            // CreateExpectedPlanFeatures.
            return new UserGetCurrentResponse
            {
                AuthId = result.Id,
                UserName = u.Username,
                LastName = u.LastName,
                FirstName = u.FirstName,
                UserId = u.Id,
                CompanyName = u.Account.CompanyName,
                Type = userType,
                HasHomeFolder = u.HomeFolder != null,
                HomeFolderId = u.HomeFolder != null ? u.HomeFolder.Id : string.Empty,
                AccountId = u.Account.Id,
                PlanName = u.Account.PlanName,
                PlanFeatures = CreateExpectedPlanFeatures(userType: userType, homeFolderId: u.HomeFolder != null ? u.HomeFolder.Id : string.Empty)
            };
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            // no parameters.
            return true;
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            return $"ApiCall UserGetCurrent";
        }

        /// <summary>
        /// Create features that we expect this plan to provide. Currently just reconstructed.
        /// </summary>
        /// <param name="userType"></param>
        /// <param name="homeFolderId"></param>
        /// <returns></returns>
        private string[] CreateExpectedPlanFeatures(UserType userType, string homeFolderId)
        {
            // For example, an Employee with home folder id abc yields IsEmployee and
            // HomeFolder=abc, while an Unknown user with no home folder yields an empty array.
            var planfeaturesList = new List<string>();
            // Unknown has no case, so it adds no role entry.
            switch (userType)
            {
                case UserType.Admin:
                    planfeaturesList.Add("IsAdmin");
                    break;
                case UserType.Employee:
                    planfeaturesList.Add("IsEmployee");
                    break;
                case UserType.Client:
                    planfeaturesList.Add("IsClient");
                    break;
            }
            // An empty id, which Result passes when there is no home folder, adds no HomeFolder
            // entry.
            if (!string.IsNullOrEmpty(homeFolderId))
            {
                planfeaturesList.Add("HomeFolder=" + homeFolderId);
            }
            return planfeaturesList.ToArray();
        }
    }
}
