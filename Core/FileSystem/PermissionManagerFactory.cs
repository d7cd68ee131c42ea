using System.Security.AccessControl;

namespace JalvaRa.FileSystem
{
    /// <summary>
    /// Class to generalize platform dependent and independent implementations of permissions use inside
    /// of the sync engine.
    /// </summary>
    public static class PermissionManagerFactory
    {
        /// <summary>
        /// Factory method for retrieving a singleton implamentation of a permission manager.
        /// </summary>
        /// <returns>IPermissionManager</returns>
        static public IPermissionManager GetPermissionManager()
		{
			// Returns the shared Instance for the runtime, so every caller on one platform gets
			// the same manager object.
			if (Utils.CommonUtils.IsMono)
				return JalvaRa.FileSystem.Mono.PermissionManager.Instance;
			
			return Windows.PermissionManager.Instance;
        }
    }
}
