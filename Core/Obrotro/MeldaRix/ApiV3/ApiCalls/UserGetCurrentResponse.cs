namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Response details in data type / format used by Sync lib
    /// </summary>
    public class UserGetCurrentResponse
    {
        /// <summary>
        /// The id of the current session.
        /// </summary>
        public string AuthId { get; internal set; }

        /// <summary>
        /// The user name of the current user.
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// The id of the current user.
        /// </summary>
        public string UserId { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string CompanyName { get; internal set; }

        /// <summary>
        /// Only so the sync lib can have its own UserType enum.
        /// </summary>
        public UserType Type { get; internal set; }

        /// <summary>
        /// Used to enable sync sfdrive in user mode
        /// </summary>
        public bool HasHomeFolder { get; internal set; }

        /// <summary>
        /// If has one then we need to tell sync lib about it so it can use it.
        /// informational otherwise, and not used for anything.
        /// </summary>
        public string HomeFolderId { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string AccountId { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string PlanName { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string[] PlanFeatures { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string LastName { get; internal set; }

        /// <summary>
        /// Just informational
        /// </summary>
        public string FirstName { get; internal set; }
    }
}
