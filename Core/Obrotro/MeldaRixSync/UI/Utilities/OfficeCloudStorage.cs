using Microsoft.Win32;
using Obrotro.MeldaRixSync.UI.Utilities;
using JalvaRa.Diagnostics;
using System;
using System.Reflection;
using SyncEngineDirectAPI;
using SyncCommon.Settings;

namespace Obrotro.MeldaRixSync.UI.Utilities
{
	/// <summary>
	/// 	Note: This file should be compatible with SF Sync .NET 2.0 to allow WiX setup configurations.
	/// </summary>
	public class OfficeCloudStorage
	{
		/// <summary>
		/// The two GUID keys are registered side by side so that both Office 2013 and Office 2016
		/// find the sync folder; the older one has no braces.
		/// </summary>
		private static readonly string _ocsRegistryLocation = @"Software\Microsoft\Office\Common\Cloud Storage\83EF0357-8FE7-4791-849A-5FDAF30B306C";
		private static readonly string _ocsRegistryLocationNew = @"Software\Microsoft\Office\Common\Cloud Storage\{3A55291B-4444-4D69-8F13-903575798AC6}";

		private static readonly string _officeRegistryLocation = @"Software\Microsoft\Office";
		private static readonly string _officeCommonRegistryLocation = @"Software\Microsoft\Office\Common";
		private static readonly string _officeCommonCloudStorageRegistryLocation = @"Software\Microsoft\Office\Common\Cloud Storage";
		
		/// <summary>
		/// 	Note: This method should be compatible with SF Sync .NET 2.0 to allow WiX setup configurations.
		/// </summary>
		public static void SetCloudStorage(SyncJobModel mainJob)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //Try to create each registry sub-key path. 
            try
            {
                // Each parent key is created in its own try so that one failure does not stop the
                // others or the cloud storage keys below.
                Registry.CurrentUser.CreateSubKey(_officeRegistryLocation);
            }
            catch{}

            // CreateSubKey opens the key if it exists, so running this again on an existing path
            // changes nothing.
            try
            {
                Registry.CurrentUser.CreateSubKey(_officeCommonRegistryLocation);
            }
            catch{}

            try
            {
                Registry.CurrentUser.CreateSubKey(_officeCommonCloudStorageRegistryLocation);
            }
            catch{}

            //Office 2013 Cloud Storage
            try
			{
                // Each Office version gets its own try, so a failure writing one GUID key still
                // lets the other be written.
                CreateCloudStorageGuidSubkey(_ocsRegistryLocation, mainJob);
            }
			catch (Exception ex)
			{
				ft.Error("An error has occurred while trying to modify the Office 2013 cloud storage.");
				ft.Except(ex);
			}

            //Office 2016 Cloud Storage
            try
            {
                CreateCloudStorageGuidSubkey(_ocsRegistryLocationNew, mainJob);
            }
            catch (Exception ex)
            {
                ft.Error("An error has occurred while trying to modify the Office 2016 cloud storage.");
                ft.Except(ex);
            }
            
            ft.Exit();
        }

		/// <summary>
		/// 	Creates the new registry sub-key and sets values to the specified registry path.
		/// </summary>
		public static void CreateCloudStorageGuidSubkey(string csRegistryLocation, SyncJobModel mainJob)
		{
			// CreateSubKey opens the key if it exists, so calling this again overwrites the values
			// in place rather than failing.
			RegistryKey officeCloudStorageRegKey = Registry.CurrentUser.CreateSubKey(csRegistryLocation);
            // The saved sync root wins; the main job's own folder is used only when no root has
            // been stored yet.
            if(!string.IsNullOrEmpty(Settings.Folders.RootLocation))
            {
                officeCloudStorageRegKey.SetValue("LocalFolderRoot", Settings.Folders.RootLocation);
            } 
            else
            {
                officeCloudStorageRegKey.SetValue("LocalFolderRoot", mainJob.LocalFolderPath);
            }

			//Replaces MeldaRixUrl (built from the user's subdomain and top-level domain)
			officeCloudStorageRegKey.SetValue("ManageURL", string.Format("https://{0}.{1}", Settings.User.Subdomain, Settings.User.Tld));
			
			//Registered display name
			officeCloudStorageRegKey.SetValue("DisplayName", "MeldaRix");

			//Registered description
			officeCloudStorageRegKey.SetValue("Description", "Easy, professional, and secure file sharing");
			
			// Using the default tld to get the default static location, where the images are actually stored.
			officeCloudStorageRegKey.SetValue("Url48x48", string.Format("http://static.{0}/icons/meldarix48.png",AppSettings.MeldaRix.DefaultTld));

			// Icons and this link point to the default static host rather than the user's
			// subdomain.
			officeCloudStorageRegKey.SetValue("LearnMoreURL","http://support.vendor-help.example/en_US/MeldaRix/help_files/SF020031?Title=Using+MeldaRix+Sync+for+Windows");

			// The thumbnail icons live under a Thumbnails child key, in sizes 16 to 48 pixels.
			RegistryKey officeCloudStorageThumbnailsRegKey = officeCloudStorageRegKey.CreateSubKey("Thumbnails");

            // Using the default tld to get the default static location, where the images are actually stored.
			officeCloudStorageThumbnailsRegKey.SetValue("Url16x16", string.Format("http://static.{0}/icons/meldarix16.png", AppSettings.MeldaRix.DefaultTld));
			officeCloudStorageThumbnailsRegKey.SetValue("Url20x20", string.Format("http://static.{0}/icons/meldarix20.png", AppSettings.MeldaRix.DefaultTld));
			officeCloudStorageThumbnailsRegKey.SetValue("Url24x24", string.Format("http://static.{0}/icons/meldarix24.png", AppSettings.MeldaRix.DefaultTld));
			officeCloudStorageThumbnailsRegKey.SetValue("Url32x32", string.Format("http://static.{0}/icons/meldarix32.png", AppSettings.MeldaRix.DefaultTld));
			officeCloudStorageThumbnailsRegKey.SetValue("Url40x40", string.Format("http://static.{0}/icons/meldarix40.png", AppSettings.MeldaRix.DefaultTld));
			officeCloudStorageThumbnailsRegKey.SetValue("Url48x48", string.Format("http://static.{0}/icons/meldarix48.png", AppSettings.MeldaRix.DefaultTld));
			
			// The child key is closed before its parent; if a SetValue above throws, neither key
			// is closed here.
			officeCloudStorageThumbnailsRegKey.Close();
			officeCloudStorageRegKey.Close();
		}
	}
}
