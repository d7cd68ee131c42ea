namespace Obrotro.MeldaRix.GarsaVan.Properties
{
    using System.Globalization;
    using System.Resources;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.MeldaRix.GarsaVan.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AccessDeniedErrorMessage => ResourceManager.GetString("AccessDeniedErrorMessage", resourceCulture);

        internal static string DLPRestrictedErrorMessage => ResourceManager.GetString("DLPRestrictedErrorMessage", resourceCulture);

        internal static string FileConflictErrorMessage => ResourceManager.GetString("FileConflictErrorMessage", resourceCulture);

        internal static string FileExceedsMaxSizeErrorMessage => ResourceManager.GetString("FileExceedsMaxSizeErrorMessage", resourceCulture);

        internal static string FileIOFailureErrorMessage => ResourceManager.GetString("FileIOFailureErrorMessage", resourceCulture);

        internal static string FileIsTooLargeErrorMessage => ResourceManager.GetString("FileIsTooLargeErrorMessage", resourceCulture);

        internal static string FileLockedErrorMessage => ResourceManager.GetString("FileLockedErrorMessage", resourceCulture);

        internal static string FileNameIsTooLongErrorMessage => ResourceManager.GetString("FileNameIsTooLongErrorMessage", resourceCulture);

        internal static string FileReplaceIOErrorMessage
        {
            get
            {
                return ResourceManager.GetString("FileReplaceIOErrorMessage", resourceCulture);
            }
        }

        internal static string FolderNameConflictResolveTemplate => ResourceManager.GetString("FolderNameConflictResolveTemplate", resourceCulture);

        internal static string PathIsTooLongErrorMessage
        {
            get
            {
                return ResourceManager.GetString("PathIsTooLongErrorMessage", resourceCulture);
            }
        }

        internal static string RenameJobFolderLockedErrorMessage => ResourceManager.GetString("RenameJobFolderLockedErrorMessage", resourceCulture);

        internal static string SyncConflictFilePostscript => ResourceManager.GetString("SyncConflictFilePostscript", resourceCulture);

        internal static string UnableToDeleteItemRemotelyNotificationMessage => ResourceManager.GetString("UnableToDeleteItemRemotelyNotificationMessage", resourceCulture);

        internal static string UnableToDeleteRemotelyFileCOByOthersNotificationMessage => ResourceManager.GetString("UnableToDeleteRemotelyFileCOByOthersNotificationMessage", resourceCulture);

        internal static string UnableToGetInformationErrorMessage => ResourceManager.GetString("UnableToGetInformationErrorMessage", resourceCulture);
    }
}
