/*
 * Backs a preferences dialog for a folder sync client, joining two sources: sync jobs read from
 * the local engine through DirectAPI, and folder listings read from the server API through
 * ExecuteCall. LoadAndInitializeAllData builds a checkbox tree with up to three top branches
 * (personal, shared, favorite) and totals the bytes of the selected folders. While the user edits
 * the tree, RecalculateTotalSizeByChange keeps that total current. GetAndValidateTreeChanges then
 * turns the dirty nodes into job and exclusion lists, and ApplyChanges sends those lists to the
 * engine. The cached job lists, the sub-level job dictionary and SelectedFolderSizeInBytes are
 * shared by almost every method. In setup mode the engine is never queried, and paths built from
 * the root folder take the place of the stored settings paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using DevExpress.Mvvm;

using global::PreferencesUI.DataModel;
using global::PreferencesUI.Properties;
using global::PreferencesUI.Utils;

using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;

using Obrotro.MeldaRixSync.UI.Utilities;

using JalvaRa;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;

using Obrotro.MeldaRixSync.PasswordConfig;

using Obrotro.Sync.Service.Authentication;

using SyncCommon.Settings;

using SyncEngineDirectAPI;

using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services;
using Obrotro.MeldaRix.Sync.ProxyConfig;

namespace PreferencesUI.ViewModel
{
    /// <summary>
    /// Implements INotifyPropertyChanged so WPF bindings refresh. Most setters raise the event with
    /// a literal property name, so renaming a property means changing that string too, or the
    /// binding silently stops updating.
    /// </summary>
    public class PreferencesViewModel : INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// Opened by PrivacyPolicyCommandHandler through Process.Start, which hands the value to
        /// the shell to open.
        /// </summary>
        private const string PrivacyPolicyUrl = @"http://www.filesync.example/privacy";

        // fundamental stuff
        private IProgramCallback _program;
        /// <summary>
        /// Null means the engine has not been asked yet, and several methods call
        /// GetSyncJobsFromEngine lazily when they see null. In setup mode it stays null, because
        /// GetSyncJobsFromEngine returns nulls there. RemoveJob removes entries from this list as
        /// jobs are deleted.
        /// </summary>
        private List<SyncJobModel> _sharedJobs;
        /// <summary>
        /// Replaced by the set that RemoveStaleJobs returns after the shared tree loads. It holds
        /// only jobs that were actually removed from the engine, and it is exposed to callers as a
        /// copy through StaleSharedJobs.
        /// </summary>
        private HashSet<SyncJobModel> _staleSharedJobs = new HashSet<SyncJobModel>();
        /// <summary>
        /// Favorite jobs from the engine, fetched lazily in the same way as _sharedJobs and used
        /// for the favorite branch checks and removals.
        /// </summary>
        private List<SyncJobModel> _favJobs;
        /// <summary>
        /// Favorite-side counterpart of _staleSharedJobs, set by PopulateFavoriteFoldersTreeView
        /// and read through StaleFavoriteJobs.
        /// </summary>
        private HashSet<SyncJobModel> _staleFavJobs = new HashSet<SyncJobModel>();
        /// <summary>
        /// Personal jobs from the engine. Only the first element is ever used, as the single
        /// personal job whose exclusions are read and changed.
        /// </summary>
        private List<SyncJobModel> _homeJobs;
        private object _lockObj;

        /// <summary>
        /// Static, so every instance shares these values and the most recent GetTopFolderNames call
        /// overwrites them. Each one stays empty when the server's top-level listing has no
        /// matching entry.
        /// </summary>
        private static string _homeFolderName = string.Empty;
        private static string _sharedFolderParentName = string.Empty;
        private static string _favFoldersParentName = string.Empty;

        // tree data
        private Dictionary<string, JobFolderSizeInfo> _SubLevelAndInactiveEnforcedJobFolderSizeInfos;
        /// <summary>
        /// Both dictionaries are keyed by folder ID. The one above holds every active shared job
        /// (registered by GetSyncJobsFromEngine), enforced folders that are not yet synced, and
        /// sub-level selections. This one holds active job entries whose folders the user
        /// deselected this session; ApplyChanges removes those jobs, and AddSubLevelJobFolder moves
        /// them back if the user reselects.
        /// </summary>
        private Dictionary<string, JobFolderSizeInfo> _DeletedSubLevelActiveJobs;

        //  meldarix data
        private ISyncAuthenticationService _authService;
        /// <summary>
        /// Passed to a new provider on each ExecuteCall to obtain an API instance. When no instance
        /// can be had, every server call returns an error response.
        /// </summary>
        private IMeldaRixClientProvider _sfClientProvider;
        /// <summary>
        /// Local sync engine interface, used for job listing, job add and remove, exclusion changes
        /// and the network check.
        /// </summary>
        private SyncEngineDirectAPI.DirectAPI _directApi;
        /// <summary>
        /// Passed only to the password dialog that ExecuteCall opens on a zone authentication
        /// failure.
        /// </summary>
        private ISyncEventService _eventService;

        // Private fields that have matching public properties.
        private RootViewModel _TreeRoot;
        /// <summary>
        /// Folder IDs taken from policy in the constructor and replaced by an empty list when
        /// policy has none, so Count and Contains can be called on it without a null check.
        /// </summary>
        private List<string> _EnforceSharedFolderIDs;
        /// <summary>
        /// Set by AddEnforcedSubLevelFolderInfo the first time an inactive enforced folder is
        /// recorded, and never cleared. ProcessInactiveEnforcedFolders returns nothing while it is
        /// false.
        /// </summary>
        private bool _inactiveEnforcedFoldersPresent;

        private string _UserName;
        private string _CompanyName;

        private string _HomeDir;

        /// <summary>
        /// Running byte total of checked folders, sub-level jobs and enforced folders. The
        /// displayed figure is this value plus RootFolderFileSizeInBytes, formatted into
        /// SelectedFolderSize.
        /// </summary>
        private double _SelectedFolderSizeInBytes;
        private string _SelectedFolderSize;
        /// <summary>
        /// Bytes of files that sit directly in the personal root rather than in any child folder.
        /// PopulateHomeFoldersTreeView computes it, and it is always added to the displayed total.
        /// </summary>
        private double _RootFolderFileSizeInBytes;

        private string _ErrorString;
        private bool _ErrorState;
        private bool _DialogBusy;
        private bool _FoldersLoading;

        private bool _LinkToLatestVersionOfFile;
        private int _DiskSpaceUsed;
        private int _DiskSpaceFree;
        private int _DiskSpaceMeldaRix;
        private string _MeldarixVersion;

        /// <summary>
        /// Must be one of the objects held in LinkDurations, because the selection is matched by
        /// reference when GetCurrentLinkExpirationValue picks it.
        /// </summary>
        private NamedEnumValue<LinkAcessExpiration> _SelectedLinkDuration;
        private ObservableCollection<NamedEnumValue<LinkAcessExpiration>> _LinkDurations;
        private bool _LinkDurationEnabled;

        /// <summary>
        /// Set to true only after both the shared and the favorite branches load without failure.
        /// </summary>
        private bool _ModelInitialised;
        /// <summary>
        /// Read only in setup mode, where SyncFolderRoot returns this value instead of reading
        /// settings.
        /// </summary>
        private string _SyncFolderRoot;
        /// <summary>
        /// Root folder joined with the personal top folder's display name, or empty when the
        /// account has no personal folder; the two fields below are built the same way for shared
        /// and favorites.
        /// </summary>
        private string _PersonalFolderRootConstructed;
        private string _SharedFolderRootConstructed;
        private string _FavoriteFolderRootConstructed;
        /// <summary>
        /// True when the server lists a personal top folder but the engine has no personal job with
        /// a path, so the personal branch is shown unchecked.
        /// </summary>
        private bool _HomeJobNotSyncing;
        /// <summary>
        /// True when the folder name of the local shared root differs, ignoring case, from the
        /// shared top folder name the server now reports.
        /// </summary>
        private bool _SharedFolderNameChangedOnWebApp;
        #endregion

        #region Properties
        // Public properties with backing fields.
        public RootViewModel TreeRoot
        {
            get { return _TreeRoot; }
            // Raising the change event lets the bound tree control pick up the replacement
            // RootViewModel built on each load.
            set { _TreeRoot = value; OnPropertyChanged("TreeRoot"); }
        }

        public List<string> EnforceSharedFolderIDs
        {
            get { return _EnforceSharedFolderIDs; }
            // Raises no change event, because only code reads this list; the UI never binds to it.
            set { _EnforceSharedFolderIDs = value; }
        }

        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; OnPropertyChanged("UserName"); }
        }

        public string CompanyName
        {
            get { return _CompanyName; }
            set { _CompanyName = value; OnPropertyChanged("CompanyName"); }
        }

        public string HomeDir
        {
            get { return _HomeDir; }
            set { _HomeDir = value; OnPropertyChanged("HomeDir"); }
        }

        public double SelectedFolderSizeInBytes
        {
            get { return _SelectedFolderSizeInBytes; }
            // Raises no change event. Callers set SelectedFolderSize afterwards to refresh the
            // displayed figure.
            set { _SelectedFolderSizeInBytes = value; }
        }

        public string SelectedFolderSize
        {
            get { return _SelectedFolderSize; }
            set { _SelectedFolderSize = value; OnPropertyChanged("SelectedFolderSize"); }
        }

        public double RootFolderFileSizeInBytes
        {
            get { return _RootFolderFileSizeInBytes; }
            set { _RootFolderFileSizeInBytes = value; OnPropertyChanged("RootFolderFileSizeInBytes"); }
        }

        public List<SyncJobModel> StaleSharedJobs
        {
            // Returns a new list on each call, so callers cannot change the stored set.
            get { return _staleSharedJobs.ToList(); }
        }

        public List<SyncJobModel> StaleFavoriteJobs
        {
            get { return _staleFavJobs.ToList(); }
        }

        public string ErrorString
        {
            get { return _ErrorString; }
            set { _ErrorString = value; OnPropertyChanged("ErrorString"); }
        }

        public bool ErrorState
        {
            get { return _ErrorState; }
            // ApplyEnabled is computed from this flag, so its change event is raised here as well.
            set { _ErrorState = value; OnPropertyChanged("ErrorState"); OnPropertyChanged("ApplyEnabled"); }
        }

        public bool ApplyEnabled
        {
            // Has no backing field. Both the ErrorState and DialogBusy setters raise its change
            // event, so a new input to this formula must do the same.
            get { return !(ErrorState || DialogBusy); }
        }

        public bool DialogBusy
        {
            get { return _DialogBusy; }
            set { _DialogBusy = value; OnPropertyChanged("DialogBusy"); OnPropertyChanged("ApplyEnabled"); }
        }

        public bool FoldersLoading
        {
            get { return _FoldersLoading; }
            set { _FoldersLoading = value; OnPropertyChanged("FoldersLoading"); }
        }

        public bool LinkToLatestVersionOfFile
        {
            get { return _LinkToLatestVersionOfFile; }
            set { _LinkToLatestVersionOfFile = value; OnPropertyChanged("LinkToLatestVersionOfFile"); }
        }

        /// <summary>
        /// Picks a message for the engine result, always wrapped in the PreferencesErrorBase
        /// format. It then disables the link duration control and sets ErrorState, which also
        /// disables Apply. EnumerateFolder and the load error path call it.
        /// </summary>
        private void SetErrorString(JalvaRa.SyncEngine.SfResult error)
        {
            switch (error)
            {
                case SfResult.HRESULT_WININET_CANNOT_CONNECT:
                    // The network message is formatted without the error code; the other branches
                    // pass it in.
                    ErrorString = string.Format(Resources.PreferencesErrorBase, string.Format(Resources.PreferencesError_NetworkError));
                    break;
                case SfResult.E_AUTHCREDNOTDECRYPTABLE:
                // Both credential decryption results share the logon failure message.
                case SfResult.E_AUTHCREDNOTDECRYPTABLE_GLOBAL:
                    ErrorString = string.Format(Resources.PreferencesErrorBase, string.Format(Resources.PreferencesError_LogonFailed, error));
                    break;
                case SfResult.E_STATUS_PERMISSION_DENIED_USER_BLOCKED:
                    ErrorString = string.Format(Resources.PreferencesErrorBase, string.Format(Resources.PreferencesError_SyncDisabled, error));
                    break;
                default:
                    ErrorString = string.Format(Resources.PreferencesErrorBase, string.Format(Resources.PreferencesError_General, error));
                    break;
            }

            LinkDurationEnabled = false;
            ErrorState = true;
        }


        public bool CanSyncLocationChange
        {
            // Policy can fix the local sync folder. When it does, the location cannot be changed
            // in the dialog.
            get { return !SyncCommon.Settings.Settings.Policy.EnforceLocalSyncFolder; }
        }

        public int DiskSpaceUsed
        {
            get { return _DiskSpaceUsed; }
            set { _DiskSpaceUsed = value; OnPropertyChanged("DiskSpaceUsed"); }
        }

        public int DiskSpaceFree
        {
            get { return _DiskSpaceFree; }
            set { _DiskSpaceFree = value; OnPropertyChanged("DiskSpaceFree"); }
        }

        public int DiskSpaceMeldaRix
        {
            get { return _DiskSpaceMeldaRix; }
            set { _DiskSpaceMeldaRix = value; OnPropertyChanged("DiskSpaceMeldaRix"); }
        }

        public string MeldarixVersion
        {
            get { return _MeldarixVersion; }
            set { _MeldarixVersion = value; OnPropertyChanged("MeldarixVersion"); }
        }

        public NamedEnumValue<LinkAcessExpiration> SelectedLinkDuration
        {
            get { return _SelectedLinkDuration; }
            set { _SelectedLinkDuration = value; OnPropertyChanged("SelectedLinkDuration"); }
        }

        public ObservableCollection<NamedEnumValue<LinkAcessExpiration>> LinkDurations
        {
            get { return _LinkDurations; }
            set { _LinkDurations = value; OnPropertyChanged("LinkDurations"); }
        }

        public bool LinkDurationEnabled
        {
            get { return _LinkDurationEnabled; }
            set { _LinkDurationEnabled = value; OnPropertyChanged("LinkDurationEnabled"); }
        }

        private HashSet<TreeViewItemViewModel> _TreeModelsChanged;

        public HashSet<TreeViewItemViewModel> TreeModelsChanged
        {
            get { return _TreeModelsChanged; }
            set { _TreeModelsChanged = value; }
        }

        private bool _SetupMode;
        public bool SetupMode
        {
            get { return _SetupMode; }
            set { _SetupMode = value; }
        }

        public bool ModelInitialised
        {
            get { return _ModelInitialised; }
            private set { _ModelInitialised = value; }
        }

        public string SyncFolderRoot
        {
            // Outside setup mode the value is read from settings on every access. When that is
            // empty, the getter tries to rebuild it from the engine's jobs, and it can still
            // return null if that fails.
            get
            {
                if (SetupMode)
                {
                    return _SyncFolderRoot;
                }

                string rootFolder = SyncCommon.Settings.Settings.Folders.RootLocation;
                if (string.IsNullOrEmpty(rootFolder))
                {
                    // RestoreRootFolderRegistryKey catches its own exceptions and leaves
                    // rootFolder null on failure.
                    RestoreRootFolderRegistryKey(_directApi, out rootFolder);
                }

                return rootFolder;
            }
            // Stored only for setup mode; in normal mode the getter ignores this value.
            set { _SyncFolderRoot = value; }
        }

        private string _PersonalFoldersRootFromRegistry
        {
            // Read fresh on each access, so values written during LoadAndInitializeAllData are
            // seen at once by later steps.
            get { return SyncCommon.Settings.Settings.Folders.Personal; }
        }

        /// <summary>
        /// LoadAndInitializeAllData overwrites this field, so a value set before loading is lost.
        /// It has to be set afterwards to take effect.
        /// </summary>
        public void SetSharedFolderRoot(string sharedRootPath)
        {
            _SharedFolderRootConstructed = sharedRootPath;
        }

        private string _SharedFolderRootFromRegistry
        {
            // Shared root as stored in settings. AddSharedFolderJob, RemoveSharedJob and the
            // shared tree load use it outside setup mode.
            get { return SyncCommon.Settings.Settings.Folders.Shared; }
        }

        private string _FavoriteFolderRootFromRegistry
        {
            get { return SyncCommon.Settings.Settings.Folders.Favorites; }
        }

        /// <summary>
        /// Filled by GetTopFolderNames from the top-level entry whose ID starts with the personal
        /// prefix. It stays empty when the account has no such folder, and ApplyChanges uses it
        /// when adding or removing the personal job.
        /// </summary>
        public string PersonalFoldersId = string.Empty;
        #endregion

        #region Event Interfaces
        public delegate void TreeSelectionModifiedHandler(bool isChecked);
        /// <summary>
        /// Raised by RaiseTreeSelectionModified with the new check value; nothing in this class
        /// subscribes to it.
        /// </summary>
        public event TreeSelectionModifiedHandler TreeSelectionModified;
        /// <summary>
        /// Does nothing when the event has no subscribers.
        /// </summary>
        public void RaiseTreeSelectionModified(bool checkValue)
        {
            // If there are subscribers, call the event handler.
            if (this.TreeSelectionModified != null)
                this.TreeSelectionModified(checkValue);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a subclass can add work on property change. It sends nothing when no listener
        /// is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the services and sets the initial state without contacting the server, so
        /// LoadAndInitializeAllData must run before the tree or sizes are used. The link durations
        /// have to be filled before GetCurrentLinkExpirationValue picks a selection from them.
        /// </summary>
        public PreferencesViewModel(IProgramCallback program, ISyncAuthenticationService authService, ISyncEventService eventService, IMeldaRixClientProvider sfClientProvider, DirectAPI directApi, bool setupMode)
        {

            // Each traced method enters here and calls Exit on every return path, which keeps
            // trace nesting balanced.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _program = program;
            _authService = authService;
            _eventService = eventService;

            _sfClientProvider = sfClientProvider;
            _directApi = directApi;

            // A fresh lock object per instance.
            _lockObj = new object();

            _sharedJobs = null;
            _favJobs = null;
            _homeJobs = null;

            // Clearing ErrorState here also raises ApplyEnabled, so the Apply button starts
            // enabled.
            ErrorState = false;
            ErrorString = string.Empty;

            // Both dictionaries must exist before the first GetSyncJobsFromEngine call, which adds
            // shared jobs to the first one.
            _SubLevelAndInactiveEnforcedJobFolderSizeInfos = new Dictionary<string, JobFolderSizeInfo>();
            _DeletedSubLevelActiveJobs = new Dictionary<string, JobFolderSizeInfo>();

            MeldarixVersion = program.ApplicationVersion;

            PopulateLinkDurationsObservableCollection();
            // Reads as true unless the setting exists and is false. Not stored gives true, stored
            // as true gives true, stored as false gives false.
            LinkToLatestVersionOfFile = !(SyncCommon.Settings.Settings.ContextMenu.DoesLinkToLatestVersionOfFileExists && !SyncCommon.Settings.Settings.ContextMenu.LinkToLatestVersionOfFile);

            // DelegateCommand wraps each parameterless handler, so the view can bind its buttons
            // to these commands.
            ConfigureProxyCommand = new DelegateCommand(ConfigProxyButtonCommandHandler);
            EndUserAgreementCommand = new DelegateCommand(EndUserAgreementCommandHandler);
            PrivacyPolicyCommand = new DelegateCommand(PrivacyPolicyCommandHandler);

            // Policy may return null; the empty-list fallback below lets later code call Count and
            // Contains without checks.
            EnforceSharedFolderIDs = SyncCommon.Settings.Settings.Policy.FolderIds;
            if (EnforceSharedFolderIDs == null)
            {
                EnforceSharedFolderIDs = new List<string>();
            }

            // Set last, because nothing above reads SetupMode.
            SetupMode = setupMode;

            trace.Exit();
        }
        #endregion

        #region Initialisation


        /// <summary>
        /// The order of steps matters. Top folder names must be known before paths are built, and
        /// jobs before settings are written. Top nodes must exist before the branches fill, and
        /// enforced folders must be recorded before the shared branch checks them. Only
        /// SyncEngineException is caught, turning it into an error message; other exceptions reach
        /// the caller.
        /// </summary>
        public void LoadAndInitializeAllData()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Resets the totals so a second load does not add to the first.
            SelectedFolderSizeInBytes = 0;
            SelectedFolderSize = "--";

            // Given a new empty set on each load.
            TreeModelsChanged = new HashSet<TreeViewItemViewModel>();

            try
            {
                if (!SetupMode)
                {
                    UserName = SyncCommon.Settings.Settings.User.UserName;
                    CompanyName = SyncCommon.Settings.Settings.User.CompanyName;
                }

                HomeDir = SyncFolderRoot;

                // Also sets PersonalFoldersId, which GetFolderTags uses below for the personal top
                // node.
                GetTopFolderNames(out _homeFolderName, out _sharedFolderParentName, out _favFoldersParentName);

                // Path.Combine would ignore an empty name and return the root itself, so an empty
                // personal name gives an empty path instead.
                _PersonalFolderRootConstructed = string.IsNullOrEmpty(_homeFolderName) ? string.Empty : Path.Combine(SyncFolderRoot, _homeFolderName);
                _SharedFolderRootConstructed = Path.Combine(SyncFolderRoot, _sharedFolderParentName);
                _FavoriteFolderRootConstructed = Path.Combine(SyncFolderRoot, _favFoldersParentName);

                if (!SetupMode)
                {
                    // Besides filling the three lists, this registers every shared job in the
                    // sub-level dictionary that the size and enforcement logic reads.
                    GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);

                    string _personalFolderRootLocation = (_homeJobs != null && _homeJobs.Count > 0) ? _homeJobs[0].LocalFolderPath : "";

                    // For example, a server personal folder named "Docs" with no personal job in
                    // the engine sets this flag. The branch then shows unchecked and paths are
                    // built rather than read from settings.
                    _HomeJobNotSyncing = !SetupMode && !string.IsNullOrEmpty(_homeFolderName) && string.IsNullOrEmpty(_personalFolderRootLocation);
                    
                    // Takes the last directory name of the first shared job's path, or of the
                    // stored shared root when there are no shared jobs, or empty when neither
                    // exists.
                    var _rootSharedFolderLocation = (_sharedJobs != null && _sharedJobs.Count > 0) ? new DirectoryInfo(_sharedJobs[0].LocalFolderPath).Name : (string.IsNullOrEmpty(_SharedFolderRootFromRegistry) ? string.Empty : new DirectoryInfo(_SharedFolderRootFromRegistry).Name);

                    // Both names must be non-empty. A job path ending in "Old Shared" while the
                    // server reports "Shared" sets the flag; the same name in another case does
                    // not.
                    _SharedFolderNameChangedOnWebApp = !string.IsNullOrEmpty(_sharedFolderParentName) && !string.IsNullOrEmpty(_rootSharedFolderLocation) && !_sharedFolderParentName.Equals(_rootSharedFolderLocation, StringComparison.OrdinalIgnoreCase);

                    // Writes the personal setting only when it is empty, the account has a
                    // personal folder and that folder is actually syncing.
                    if (string.IsNullOrEmpty(_PersonalFoldersRootFromRegistry) && !string.IsNullOrEmpty(_homeFolderName) && !_HomeJobNotSyncing)
                    {
                        SyncCommon.Settings.Settings.Folders.Personal = _PersonalFolderRootConstructed;

                        trace.Log(string.Format("Set PersonalFoldersRootLocation in Registry to '{0}'", _PersonalFolderRootConstructed));
                    }

                    // shared folders
                    if (string.IsNullOrEmpty(_SharedFolderRootFromRegistry))
                    {
                        // After a rename the first shared job's real path is kept, so new shared
                        // jobs go beside the existing ones rather than into a folder with the new
                        // name.
                        if (_SharedFolderNameChangedOnWebApp)
                        {
                            SyncCommon.Settings.Settings.Folders.Shared = _sharedJobs[0].LocalFolderPath;
                            trace.Log(string.Format("Set SharedFoldersRootLocation in Registry to '{0}'", _sharedJobs[0].LocalFolderPath));
                        }
                        else
                        {
                            SyncCommon.Settings.Settings.Folders.Shared = _SharedFolderRootConstructed;
                            trace.Log(string.Format("Set SharedFoldersRootLocation in Registry to '{0}'", _SharedFolderRootConstructed));
                        }
                    }

                    // The favorites root is stored as built from the server name, but only when no
                    // value is stored yet.
                    if (string.IsNullOrEmpty(_FavoriteFolderRootFromRegistry))
                    {
                        SyncCommon.Settings.Settings.Folders.Favorites = _FavoriteFolderRootConstructed;
                        trace.Log(string.Format("SetFavoriteFoldersRootLocation in Registry to '{0}'", _FavoriteFolderRootConstructed));
                    }
                }

                //Create 3 top root nodes
                TopNode[] rootFolders;
                // The personal node is created only when the server listed a personal folder. Its
                // tag data comes from a separate server lookup on PersonalFoldersId under the root
                // folder.
                if (_homeFolderName.Length > 0)
                {
                    rootFolders = new[] {
                     new TopNode(_homeFolderName, FolderType.Home, GetFolderTags(PersonalFoldersId, SyncFolderRoot))
                    , new TopNode(_sharedFolderParentName, FolderType.Shared)  
                    , new TopNode(_favFoldersParentName, FolderType.Favorite) };
                }
                else
                {
                    rootFolders = new[] {   new TopNode(_sharedFolderParentName, FolderType.Shared)  
                                            , new TopNode(_favFoldersParentName, FolderType.Favorite) };
                }

                // The tree gets a reference to this model, so its nodes can call back into it for
                // size updates and sub-level bookkeeping.
                TreeRoot = new RootViewModel(rootFolders, this);

                // Runs after the tree exists and before the branches fill. A server failure here
                // only logs and leaves the duration control enabled.
                GetCurrentLinkExpirationValue();
                // Its result is always E_NONE and is not checked; a personal branch that fails to
                // list stays empty.
                PopulateHomeFoldersTreeView();

                // Inactive enforced folders must be in the dictionary before the shared branch
                // loads, so HasEnforcedSharedFolderIds can find them through breadcrumbs.
                if (EnforceSharedFolderIDs.Count > 0)
                {
                    FindInactiveEnforceSharedJobs();
                }

                // The && means favorites are not loaded when the shared branch fails. Sizes are
                // then left unsummed and ModelInitialised stays false.
                if (PopulateSharedFoldersTreeView() && PopulateFavoriteFoldersTreeView())
                {
                    // Each list can be null in setup mode or after an engine failure, so empty
                    // lists stand in for them.
                    var allJobs = (_homeJobs ?? new List<SyncJobModel>()).Concat(_sharedJobs ?? new List<SyncJobModel>()).Concat(_favJobs ?? new List<SyncJobModel>());

                    //Calculate size of subLevels
                    CalculateSizeOfSubLevelJobFolders(allJobs);


                    // For example, 5 GB of selected folders plus 200 MB of root files are
                    // formatted together as one display string.
                    SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);

                    _ModelInitialised = true;
                }
            }
            catch (SyncEngineException ex)
            {
                // The engine's error code is cast to SfResult to pick the message.
                SfResult error = (SfResult)ex.Error;

                // A failed network check takes priority over the engine's own code, so the user
                // sees the network message.
                if (!NetworkIsAvailable())
                {
                    SetErrorString(SfResult.HRESULT_WININET_CANNOT_CONNECT);
                }
                else
                {
                    SetErrorString(error);
                }

                trace.Error("SyncEngine exception caught while attempting to initialize data - Preferences will run in reduced functionality mode.  Error = {0}", error);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns true when the check itself throws, so an engine error is then reported as is
        /// rather than as a network failure.
        /// </summary>
        private bool NetworkIsAvailable()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                return _directApi.NetworkIsAvailable();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return true;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// In setup mode every enforced ID is recorded, since no jobs are read. Otherwise only IDs
        /// without a matching shared job are recorded, and if the engine cannot be read nothing is
        /// added.
        /// </summary>
        public void FindInactiveEnforceSharedJobs()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (SetupMode)
            {
                foreach (var shareFolderId in EnforceSharedFolderIDs)
                {
                    AddEnforcedSubLevelFolderInfo(shareFolderId);
                }
            }
            else
            {
                if (_sharedJobs == null)
                {
                    GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
                }
                if (_sharedJobs != null)
                {
                    foreach (var shareFolderId in EnforceSharedFolderIDs)
                    {
                        if (_sharedJobs.FirstOrDefault(x => x.FolderId == shareFolderId) == null)
                        {
                            AddEnforcedSubLevelFolderInfo(shareFolderId);
                        }
                    }
                }
                else
                {
                    trace.Log("GetSyncJobsFromEngine rturned _sharedjobs - null.");
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// GetFolderTags returns null on an API error or when the user can neither download nor
        /// upload, and that case is only logged. An ID already in the dictionary is left as it is,
        /// so repeated calls add nothing.
        /// </summary>
        private void AddEnforcedSubLevelFolderInfo(string shareFolderId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The folder data is built against the shared root so that ApplyChanges can later
            // create a job from it with the right local path.
            var folderTag = GetFolderTags(shareFolderId, SetupMode ? _SharedFolderRootConstructed : _SharedFolderRootFromRegistry, HasEnforcedSharedFolderIds);

            if (folderTag != null)
            {
                if (!_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(shareFolderId))
                {
                    _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Add(shareFolderId, new JobFolderSizeInfo
                    {
                        IsActiveJob = false,
                        IsEnforcedJob = true,
                        InactiveEnforcedJobFolderData = folderTag,
                        SizeInBytes = folderTag.SizeInBytes
                    });


                    _inactiveEnforcedFoldersPresent = true;
                }
            }
            else
            {
                trace.Error("Info for enforced FolderId {0} could not be retrieved.", shareFolderId);
            }
            trace.Exit();
        }

        /// <summary>
        /// Always returns E_NONE. If the children cannot be listed, an empty branch is shown
        /// instead of an error. The top node's check state is set last, from the counts gathered in
        /// the loop.
        /// </summary>
        internal SfResult PopulateHomeFoldersTreeView()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            TopViewModel topHomeNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Home);
            if (topHomeNode == null)
            {
                trace.Log("Home Folder not present for account");

                return SfResult.E_NONE;
            }

            List<FolderNodeData> subDirs;
            try
            {
                // In setup mode, or when the personal job is not syncing, no stored path can be
                // trusted, so the path built from the server name is used.
                string defaultPersonalFolder = SetupMode || _HomeJobNotSyncing ? _PersonalFolderRootConstructed : _PersonalFoldersRootFromRegistry;
                subDirs = GetChildFolderTags(PersonalFoldersId, defaultPersonalFolder);
            }
            catch
            {
                // GetChildFolderTags throws when enumeration fails, and this catch keeps the
                // dialog usable with an empty personal branch.
                subDirs = new List<FolderNodeData>();
            }

            int selected = 0, unselected = 0;
            long accountedFilesSize = 0;
            // When policy forbids selective sync, every personal child is forced checked and
            // cannot be changed.
            bool syncOneFolderMode = SyncCommon.Settings.Settings.Policy.PreventSelectiveSync;

            //Before getting child jobs, make sure if 1 folder sync is set, Exclusions have been removed so that UI shows everything's checked
            if (_homeJobs == null)
            {
                // Loads the jobs here if this method runs before any other fetch.
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
            }
            // Clears the personal job's exclusions on the engine and starts a sync, so local state
            // matches the all-checked tree. A failure is logged and loading goes on.
            if (!SetupMode && syncOneFolderMode)
            {
                try
                {
                    if(_homeJobs != null && _homeJobs.Count > 0 && _homeJobs[0].GetAllExcludedFolders().Length > 0)
                    {
                        _directApi.RemoveAllExcludedFolderForJob(_homeJobs[0].Id);
                        _directApi.RunSyncJob((int)_homeJobs[0].Id);
                    }
                }
                catch
                {
                    trace.Error(string.Format("RemoveAllExcludedFolderForJob failed for path '{0}'. Continue with UI Loading.", _homeJobs[0].LocalFolderPath));
                }
            }

            // Each child's size counts toward the root-file calculation; only checked children
            // count toward the selected total.
            foreach (FolderNodeData subDir in subDirs)
            {
                FolderViewModel folder = new FolderViewModel(subDir, FolderType.Home, topHomeNode, this);
                accountedFilesSize += folder.SizeInBytes;
                // Every child counts as selected and its checkbox is disabled, so the user cannot
                // exclude it.
                if (syncOneFolderMode)
                {
                    selected++;
                    SelectedFolderSizeInBytes += folder.SizeInBytes;
                    folder.SetIsChecked(true, false, false, true);
                    folder.FolderData.IsDisabledSelectiveSync = true; //Don't sum size when iterating this node parent later
                    folder.CheckBoxEnabled = false;
                }
                else
                {
                    //Should not load child state from regsitry: if UI is loading because user clicked on Personal Folder check box, 
                    //Exclusions are gone so child folders below Personal Folder root will be checked UI; 
                    //remember IsChecked state is set when user click Setting icon
                    if(_HomeJobNotSyncing)
                    {
                        // With no personal job, stored exclusions mean nothing, so every child
                        // starts unchecked.
                        folder.SetIsChecked(false, false, false, true);
                    }
                    else
                    {
                        // Otherwise a child is checked unless the personal job lists its folder ID
                        // as excluded.
                        folder.SetIsChecked(!IsFolderExcluded(subDir.FolderId), false, false, true);
                    }                    
                    if (folder.IsChecked == true)
                    {
                        selected++;
                        SelectedFolderSizeInBytes += folder.SizeInBytes;
                    }
                    else
                    {
                        unselected++;
                    }
                }
                topHomeNode.Children.Add(folder);
            }

            // The top node's size covers everything beneath it. Subtracting its children leaves
            // the root files, so a 10 GB top with 7 GB of children gives 3 GB.
            long rootFolderFileSize = topHomeNode.SizeInBytes - accountedFilesSize;
            // Child sizes that add up to more than the top node's size would make the result
            // negative, so it is clamped to zero.
            if (rootFolderFileSize < 0)
            {
                trace.Error("Wrong sizes: {0} - {1} < 0, using 0 instead", topHomeNode.SizeInBytes, accountedFilesSize);
                rootFolderFileSize = 0;
            }
            this.RootFolderFileSizeInBytes = rootFolderFileSize;

            // Not syncing gives unchecked, any unchecked child gives the partial state, and
            // otherwise the node is checked. In one-folder mode the unselected count stays zero,
            // so the node is always checked.
            if(!syncOneFolderMode && _HomeJobNotSyncing)
            {
                topHomeNode.SetIsChecked(false, false, false, true);
            }
            else if (unselected > 0)
            {
                topHomeNode.SetIsChecked(null, false, false, true);
            }
            else
            {
                topHomeNode.SetIsChecked(true, false, false, true);
            }
            var result = SfResult.E_NONE;

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Runs when a top node becomes checked. For the personal branch it adds the size of each
        /// child that still reads unchecked at that moment; the other branches leave the total as
        /// it is.
        /// </summary>
        private void RecalculateTotalSizeByTopSelection(TopViewModel tmod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //Home folder is already included in overall size calculation; no need to recalculate
            if (tmod.NodeFolderType == FolderType.Home)
            {
                foreach (TreeViewItemViewModel folder in tmod.Children)
                {
                    if (folder.IsChecked == false)
                    {
                        SelectedFolderSizeInBytes += folder.SizeInBytes;
                    }
                }
                SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);
            }

            trace.Exit();
        }

        /// <summary>
        /// Mirror of the selection case: subtracts each personal child that still reads checked
        /// when the top node is unchecked.
        /// </summary>
        private void RecalculateTotalSizeByTopDeSelection(TopViewModel tmod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //Home folder is already included in overall size calculation; no need to recalculate
            if (tmod.NodeFolderType == FolderType.Home)
            {
                foreach (TreeViewItemViewModel folder in tmod.Children)
                {
                    if (folder.IsChecked == true)
                    {
                        SelectedFolderSizeInBytes -= folder.SizeInBytes;
                    }
                }
                SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);
            }

            trace.Exit();
        }

        /// <summary>
        /// Adds the folder's whole size with no regard to its earlier state. Only the deselect path
        /// looks at the previous state.
        /// </summary>
        private void RecalculateTotalSizeByFolderSelection(FolderViewModel fmod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SelectedFolderSizeInBytes += fmod.SizeInBytes;

            SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);
            trace.Exit();
        }

        /// <summary>
        /// Subtracts only when the folder was fully checked before. Going from partial to unchecked
        /// leaves the total as it is, since a partial folder's size was never added.
        /// </summary>
        private void RecalculateTotalSizeByFolderDeSelection(FolderViewModel fmod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (fmod.PreviousUICheckState == true)
            {
                SelectedFolderSizeInBytes -= fmod.SizeInBytes;
            }
            SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);
            trace.Exit();
        }

        /// <summary>
        /// Called from the tree when a node's check state changes. A node that becomes partial
        /// (null) leaves the totals unchanged, and other node types are ignored.
        /// </summary>
        public void RecalculateTotalSizeByChange(TreeViewItemViewModel treemod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (treemod is TopViewModel)
            {
                if (treemod.IsChecked == true)
                {
                    RecalculateTotalSizeByTopSelection(treemod as TopViewModel);
                }
                else if (treemod.IsChecked == false)
                {
                    RecalculateTotalSizeByTopDeSelection(treemod as TopViewModel);
                }
            }
            else if (treemod is FolderViewModel)
            {
                if (treemod.IsChecked == true)
                {
                    RecalculateTotalSizeByFolderSelection(treemod as FolderViewModel);
                }
                else if (treemod.IsChecked == false)
                {
                    RecalculateTotalSizeByFolderDeSelection(treemod as FolderViewModel);
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// An unknown ID does nothing. With updateGlobalSize the size is taken from the backing
        /// field, so no change event fires and SelectedFolderSize is not reformatted. An active
        /// job's entry is moved to the deleted dictionary; since Dictionary.Add throws on a
        /// duplicate key, the ID must not already be there.
        /// </summary>
        public void RemoveSubLevelJobFolder(string folderId, bool updateGlobalSize = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(folderId))
            {
                if (updateGlobalSize)
                {
                    _SelectedFolderSizeInBytes -= _SubLevelAndInactiveEnforcedJobFolderSizeInfos[folderId].SizeInBytes;
                }

                if (_SubLevelAndInactiveEnforcedJobFolderSizeInfos[folderId].IsActiveJob)
                {
                    _DeletedSubLevelActiveJobs.Add(folderId,  _SubLevelAndInactiveEnforcedJobFolderSizeInfos[folderId]);
                }

                _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Remove(folderId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Removes every recorded sub-level job beneath folderId and subtracts its size. A failed
        /// breadcrumb lookup is logged and the call returns having removed nothing.
        /// </summary>
        public void RemoveAllSubLevelJobFolders(string folderId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                var children = FindSubLevelJobsInFolder(folderId);

                foreach (var child in children)
                {
                    RemoveSubLevelJobFolder(child, true);
                }
            }
            catch
            {
                trace.Error("Unable to remove all sublevel job folders for " + folderId);
            }

            trace.Exit();
        }

        /// <summary>
        /// First clears all recorded sub-level jobs beneath folderId and subtracts their sizes, so
        /// the selected folder replaces them. Only when level is greater than 1 is the folder
        /// itself recorded; otherwise the call only clears descendants.
        /// </summary>
        public void AddSubLevelJobFolder(string folderId, JobFolderSizeInfo info, int level)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<string> children;
            try
            {
                children = FindSubLevelJobsInFolder(folderId);
            }
            catch
            {
                children = new List<string>();
            }

            foreach (var child in children)
            {
                RemoveSubLevelJobFolder(child, true);
            }

            if (level > 1)
            {
                // If this folder's own active job was marked for removal earlier, moving the entry
                // back cancels that removal, so ApplyChanges keeps the job.
                if (_DeletedSubLevelActiveJobs.ContainsKey(folderId))
                {
                    if(!_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(folderId))
                    {
                        _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Add(folderId, _DeletedSubLevelActiveJobs[folderId]);
                    }
                    else
                    {
                        trace.Error("Folder Id {0} already present in _SubLevelJobFolderSizeInfos. ActiveJob is {1}. Only removing from DeletedSubLevelActiveJobs", folderId, _SubLevelAndInactiveEnforcedJobFolderSizeInfos[folderId].IsActiveJob);
                    }

                    _DeletedSubLevelActiveJobs.Remove(folderId);
                }
                else if (!_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(folderId))
                {
                    // A folder with no earlier entry is recorded with the caller's info, whose
                    // size CalculateSizeOfSubLevelJobFolders or the caller fills in.
                    _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Add(folderId, info);
                }
                else
                {
                    trace.Error("Folder Id {0} already present in _SubLevelJobFolderSizeInfos. ActiveJob is {1}.", folderId, _SubLevelAndInactiveEnforcedJobFolderSizeInfos[folderId].IsActiveJob);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Lists the shared children and gives each a check state from its jobs and from
        /// enforcement. Any failure in listing or building returns false, and
        /// LoadAndInitializeAllData then stops summing sizes. Stale jobs are removed only when the
        /// whole load succeeded, because an incomplete set of accessible folders would mark live
        /// jobs as stale.
        /// </summary>
        internal bool PopulateSharedFoldersTreeView()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            HashSet<string> accessibleFolders = new HashSet<string>();
            var loadData = true;
            try
            {
                // The enforcement callback is passed so each child's FolderNodeData records
                // whether it, or something beneath it, is enforced.
                List<FolderNodeData> subDirs = GetChildFolderTags("allshared", SetupMode ? _SharedFolderRootConstructed : _SharedFolderRootFromRegistry, HasEnforcedSharedFolderIds);

                TopViewModel topbNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Shared);
                int selected = 0;
                bool hasNonEnforcedDisableFolders = false;
                foreach (FolderNodeData subDir in subDirs)
                {
                    FolderViewModel folder = new FolderViewModel(subDir, FolderType.Shared, topbNode, this);
                    FolderType syncedAs;
                    // The out value is a set of bit flags, so one folder can be synced as more
                    // than one type; the return value is ignored here.
                    IsFolderSynced(subDir.FolderId, out syncedAs);
                    // A shared child that is also the personal job's folder: the personal job is
                    // removed without deleting its local folder, and the personal root setting is
                    // cleared.
                    if ((syncedAs & FolderType.Home) == FolderType.Home) {
                        trace.Log("'Home Folders' was disabled. Removing home job, but keeping local 'Personal Folders' folder...");
                        RemoveHomeJob(folder.FolderID, false);
                        trace.Log("Removing 'Personal Folders' root location from registry...");
                        SyncCommon.Settings.Settings.Folders.Remove("PersonalFolderRootLocation");
                    }
                    // A synced shared folder starts checked and its full size counts once here.
                    if ((syncedAs & FolderType.Shared) == FolderType.Shared)
                    {
                        folder.SetIsChecked(true, false, false, true);

                        SelectedFolderSizeInBytes += folder.SizeInBytes;

                        // Its sub-level entry is dropped unless IsInactiveEnforcedJob reports
                        // true, so CalculateSizeOfSubLevelJobFolders does not count the same
                        // folder's size a second time.
                        if (_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(folder.FolderID) && !_SubLevelAndInactiveEnforcedJobFolderSizeInfos[folder.FolderID].IsInactiveEnforcedJob())
                        {
                            _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Remove(folder.FolderID);
                        }

                        selected++;
                    }
                    else
                    {
                        try
                        {
                            // Collects every sub-level job beneath an unsynced folder. The folder
                            // shows partial, and those IDs are marked accessible so their jobs are
                            // not treated as stale.
                            List<string> childFolderIds = FindSubLevelJobsInFolder(subDir.FolderId, false);
                            if (childFolderIds.Count > 0)
                            {
                                folder.SetIsChecked(null, false, false, true);
                                hasNonEnforcedDisableFolders = true;
                                childFolderIds.ForEach(folderId =>
                                {
                                    accessibleFolders.Add(folderId);
                                });
                            }
                        }
                        catch (EntityNotFoundException e)
                        {
                            //FindSubLevelJobsInFolder - if EntityNotFoundException is thrown while trying to check if the folder has jobs under it,
                            //user does not have access to this folder e.g. user's access has been revoked from this folder
                            //Do nothing; this folder will not be synced and it will not be added to accesible folders. 
                            //Thus it will not be added to TreeViewItemViewModels list and it will not be dispayed to the user
                        }
                        catch(Exception e)
                        {
                            // A failed lookup for other reasons disables stale-job removal for
                            // this load but still adds the folder to the tree.
                            loadData = false;
                        }
                    }
                    // True means the folder itself is enforced and is forced checked. Null means
                    // something beneath it is enforced, so the folder shows at least partial.
                    bool? isEnforced = HasEnforcedSharedFolderIds(subDir.FolderId);
                    if (isEnforced == true)
                    {
                        folder.SetIsChecked(true, false, false, true);
                    }
                    else if (isEnforced == null)
                    {
                        if (folder.IsChecked != null && folder.IsChecked == false)
                        {
                            folder.SetIsChecked(null, false, false, true);
                        }
                        hasNonEnforcedDisableFolders = true;
                        // The null value is copied into the folder data so the node can tell that
                        // only part of its content is enforced.
                        folder.FolderData.IsEnforced = null;
                    }
                    topbNode.Children.Add(folder);
                    // Every listed child is accessible, whether or not it is synced.
                    accessibleFolders.Add(folder.FolderID);
                }

                // All children synced gives checked and some gives partial. With none synced, the
                // top node is partial only if some child has jobs or enforcement beneath it.
                if (selected > 0)
                {
                    if (selected == topbNode.Children.Count)
                    {
                        topbNode.SetIsChecked(true, false, false, true);
                    }
                    else
                    {
                        topbNode.SetIsChecked(null, false, false, true);
                    }
                }
                else if(hasNonEnforcedDisableFolders)
                {
                    // The top node shows partial even though no direct child is synced, because
                    // something beneath one of them is.
                    topbNode.SetIsChecked(null, false, false, true);

                }
            }
            catch(Exception ex)
            {
                // An exception anywhere above ends the load with false, before jobs are fetched or
                // stale jobs are removed.
                loadData = false;
                return false;
            }


            // Makes sure the shared list has been fetched before it is compared with the
            // accessible set.
            if (_sharedJobs == null)
            {
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
            }

            //Only remove stale jobs when loading data was a success
            if (loadData)
            {
                // Jobs whose folders were not listed are removed from the engine and their local
                // folders deleted; the returned set replaces the earlier one.
                _staleSharedJobs = RemoveStaleJobs(accessibleFolders, _sharedJobs);
            }


            trace.Exit();
            return true;
        }

        /// <summary>
        /// Same pattern as the shared branch, without enforcement or sub-level checks. The top node
        /// is checked when every child is synced, partial when some are, and left as it was when
        /// none are.
        /// </summary>
        internal bool PopulateFavoriteFoldersTreeView()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            HashSet<string> accessibleFolders = new HashSet<string>();
            var loadData = true;
            try
            {
                // Lists the children of the favorites container under the favorites root, with no
                // enforcement callback, so no favorite is marked enforced.
                List<FolderNodeData> subDirs = GetChildFolderTags("favorites", SetupMode ? _FavoriteFolderRootConstructed : _FavoriteFolderRootFromRegistry);
                TopViewModel topfNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Favorite);
                int selected = 0;

                foreach (FolderNodeData subDir in subDirs)
                {
                    FolderViewModel folder = new FolderViewModel(subDir, FolderType.Favorite, topfNode, this);
                    FolderType syncedAs;

                    IsFolderSynced(subDir.FolderId, out syncedAs);

                    // Only the favorite flag counts here; the same folder synced as shared does
                    // not check it in this branch.
                    if ((syncedAs & FolderType.Favorite) == FolderType.Favorite)
                    {
                        folder.SetIsChecked(true, false, false, true);

                        SelectedFolderSizeInBytes += folder.SizeInBytes;

                        selected++;
                    }

                    topfNode.Children.Add(folder);

                    accessibleFolders.Add(folder.FolderID);
                }

                if (selected > 0)
                {
                    if (selected == topfNode.Children.Count)
                    {
                        topfNode.SetIsChecked(true, false, false, true);
                    }
                    else
                    {
                        topfNode.SetIsChecked(null, false, false, true);
                    }
                }
            }
            catch (Exception ex) {
                loadData = false;
                return false;
            }

            if (_favJobs == null)
            {
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
            }

            //Only remove stale jobs when loading data in successfull
            if (loadData)
            {
                // Favorite jobs whose folders are no longer listed are removed from the engine and
                // their local folders deleted.
                _staleFavJobs = RemoveStaleJobs(accessibleFolders, _favJobs);
            }
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Determine the size of all existing job folders
        /// </summary>
        internal void CalculateSizeOfSubLevelJobFolders(IEnumerable<SyncJobModel> jobs)
        {
            // Adds each sub-level or enforced entry's size to the selected total and stores it on
            // the entry. The size comes from a matching engine job when one exists, and otherwise
            // from a server lookup.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Jobs without a known size are left out, and IDs are compared ignoring case. For a
            // folder with two sized jobs, the first one's size is used.
            ILookup<string, long> folderSizes = jobs.Where(job => job.SizeBytes.HasValue).ToLookup(job => job.FolderId, job => job.SizeBytes.Value, StringComparer.OrdinalIgnoreCase);

            foreach (var id in _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Keys)
            {
                long size = 0;

                if (folderSizes.Contains(id))
                {
                    size = folderSizes[id].First();
                }
                else
                {
                    // Each folder with no sized job costs one server call, made one at a time.
                    ApiResponse<ItemDisplayInfo> response = ExecuteCall(new FolderGetDisplayInfoCall() { FolderId = id });

                    // The first failed lookup ends the method. Sizes already added stay in the
                    // total, and later entries keep the size they had.
                    if (response.IsError)
                    {
                        trace.Error("Error trying to get info for folder {0}", id);
                        trace.Error("{0}:{1}", response.Error.CodeString, response.Error.Message);
                        trace.Exit();
                        return;
                    }

                    size = response.Value.SizeInBytes;
                }

                // Adds to the running total through the property, which raises no change event.
                // The caller reformats SelectedFolderSize afterwards.
                SelectedFolderSizeInBytes += size;
                _SubLevelAndInactiveEnforcedJobFolderSizeInfos[id].SizeInBytes = size;
            }

            trace.Exit();
        }

        /// <summary>
        /// Picks the link expiration to show and whether the user may change it. If the server call
        /// fails or returns nothing, the control stays enabled with no selection. If the server
        /// reports its lock flag, the control is disabled and the server default is shown;
        /// otherwise a locally stored value takes priority over the server default.
        /// </summary>
        internal void GetCurrentLinkExpirationValue()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            var expirationLocked = true;
            string linkExpiration = null;

            ApiResponse<Obrotro.MeldaRix.Services.OutlookPluginAccountSettings> response = ExecuteCall(new GetOutlookInformationCall());

            if (response.IsError)
            {
                trace.Error("There was an error trying to get OutlookInformation {0} ", response.Error.Message);
            }
            else if (response.Value == null)
            {
                trace.Error("OutlookInformation is null");
            }
            else if (response.Value.LinkExpirationLocked)
            {
                expirationLocked = false;
                if (!string.IsNullOrEmpty(response.Value.LinkExpirationDefault))
                {
                    linkExpiration = response.Value.LinkExpirationDefault;
                }
            }
            else
            {
                // The value saved by ApplyChanges from an earlier session is preferred, so the
                // user's last choice survives.
                string localLinkExpiration = SyncCommon.Settings.Settings.ContextMenu.DownloadExpiration;

                if (!string.IsNullOrEmpty(localLinkExpiration))
                {
                    linkExpiration = localLinkExpiration;
                }
                else if (!string.IsNullOrEmpty(response.Value.LinkExpirationDefault))
                {
                    linkExpiration = response.Value.LinkExpirationDefault;
                }
            }

            LinkAcessExpiration? selExpEnum = null;
            if (!string.IsNullOrEmpty(linkExpiration))
            {
                // The stored string is turned into an enum value and matched against
                // LinkDurations, so the selection is the same object the control already holds. A
                // value with no match leaves the selection unchanged.
                selExpEnum = NamedEnums.LinkAcessExpirationNamedEnum[linkExpiration];
                if (selExpEnum != null)
                {
                    var valToSel = LinkDurations.FirstOrDefault(x => x.Value == selExpEnum);
                    if (valToSel != null)
                    {
                        SelectedLinkDuration = valToSel;
                    }
                }
            }
            // ApplyChanges writes the selected duration only while this is true, so a locked
            // server value is never saved locally.
            LinkDurationEnabled = expirationLocked;

            trace.Exit();
        }

        /// <summary>
        /// Fills the choices in the named enum's own order. The constructor calls it before any
        /// selection is made.
        /// </summary>
        private void PopulateLinkDurationsObservableCollection()
        {
            LinkDurations = new ObservableCollection<NamedEnumValue<LinkAcessExpiration>>();

            foreach (var item in NamedEnums.LinkAcessExpirationNamedEnum)
            {
                LinkDurations.Add(item);
            }
        }

        /// <summary>
        /// True when some active job marked for removal has FolderID in its breadcrumb trail,
        /// meaning a job inside this folder is about to be removed. It relies on trails already
        /// cached by the breadcrumb lookups.
        /// </summary>
        internal bool DeletedChildJobsPresent(string FolderID)
        {
            foreach(var info in _DeletedSubLevelActiveJobs.Values)
            {
                foreach(var id in info.BreadCrumbFolderIds)
                {
                    if(id == FolderID)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Combines flags for every job kind that targets folderId. A shared job marked for removal
        /// still makes the method return true but does not add the shared flag. Only when the
        /// engine cannot be read does it return false with None.
        /// </summary>
        internal bool IsFolderSynced(string folderId, out FolderType syncedAs)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool folderIdFound = false;
            syncedAs = FolderType.None;

            if (_sharedJobs == null)
            {
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
                if (_homeJobs == null && _sharedJobs == null && _favJobs == null)
                {
                    return false;
                }
            }

            // Only the first personal job is compared, since there is only one personal job.
            if (_homeJobs != null && _homeJobs.Count > 0 && folderId == _homeJobs[0].FolderId)
            {
                folderIdFound = true;
                trace.Log(string.Format("Folder Id '{0}' has a Home sync job with Path '{1}'", folderId, _homeJobs[0].LocalFolderPath));
                syncedAs |= FolderType.Home;
            }

            foreach (SyncJobModel sync_job in _sharedJobs)
            {
                if (folderId == sync_job.FolderId)
                {
                    folderIdFound = true;
                    // A shared job marked for removal in this session is reported as not shared,
                    // so its node loads unchecked.
                    if (!_DeletedSubLevelActiveJobs.ContainsKey(folderId))
                    {
                        trace.Log("Folder Id {0} has a Shared sync job with Path {1}.", sync_job.FolderId, sync_job.LocalFolderPath);
                        syncedAs |= FolderType.Shared;
                    }
                    else
                    {
                        trace.Log("Active Shared Sync job in folder has been marked for removal in the current session");
                    }

                }
            }

            // Favorites are matched after the shared check, so one folder can carry both flags.
            foreach (SyncJobModel sync_job in _favJobs)
            {
                if (folderId == sync_job.FolderId)
                {
                    folderIdFound = true;
                    trace.Log("Folder has a Favorite sync job.");
                    syncedAs |= FolderType.Favorite;
                }
            }

            trace.Exit();
            return folderIdFound;
        }

        /// <summary>
        /// Returns false when the personal jobs are unknown, so children show checked by default in
        /// setup mode.
        /// </summary>
        internal bool IsFolderExcluded(string folderId)
        {
            if (_homeJobs == null)
            {
                return false;
            }

            return _homeJobs.FirstOrDefault(job => job.IsFolderExcluded(folderId)) != null;
        }

        /// <summary>
        /// The node must be a FolderViewModel, or the cast throws. A local path at or over the
        /// configured maximum length is rejected: a message box appears, the node is unchecked and
        /// disabled, and its size is subtracted. For example, with a limit of 200, a path of
        /// exactly 200 characters is rejected.
        /// </summary>
        private bool CheckAddedFolderNameSize(TreeViewItemViewModel folder)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FolderNodeData folderData = ((FolderViewModel)folder).FolderData;
            if (folderData != null && folderData.LocalFullPath != null && folderData.LocalFullPath.Length >= SyncCommon.Settings.Settings.FileSystem.MaxFolderLength)
            {
                string strMessage = Resources.SelectedFolderPathTooLong;
                string strCaption = Resources.ProductName;
                ShowMessageBox(strMessage, strCaption, true);


                folder.SetIsChecked(false, false, true, true);
                SelectedFolderSizeInBytes -= folder.SizeInBytes;
                SelectedFolderSize = Utils.Converters.ByteSizeToDisplayString(SelectedFolderSizeInBytes + RootFolderFileSizeInBytes);
                folder.CheckBoxEnabled = false;
                trace.Error(string.Format("The Selected Directory Path {0} is too long", folderData.LocalFullPath));

                trace.Exit();
                return false;
            }

            trace.Exit();

            return true;
        }

        /// <summary>
        /// Allows Apply for a checked or partial top node. An unchecked or missing node gives
        /// false.
        /// </summary>
        private bool AllowedToApplyChanges(TopViewModel topNode)
        {
            if (topNode != null)
            {
                if (topNode.IsChecked != null && (Boolean)topNode.IsChecked == false)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        #endregion

        #region TreeView Changes

        /// <summary>
        /// Builds the full change list before anything is applied, so a path-length rejection
        /// leaves the engine untouched. closePreferencesUI becomes false only on that rejection; an
        /// engine failure returns false but still lets the dialog close.
        /// </summary>
        internal bool GetAndValidateTreeChanges(out TreeChanges treeChanges, out bool closePreferencesUI)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            treeChanges = null;
            closePreferencesUI = true;

            if (_homeJobs == null && _sharedJobs == null && _favJobs == null)
            {
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
            }
            if (_homeJobs == null && _sharedJobs == null && _favJobs == null)
            {
                trace.Error("There was a problem trying to get job data from the sync engine. Aborting...");

                trace.Exit();
                return false;
            }

            TreeChanges changes = new TreeChanges();

            changes.TopSharedNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Shared);
            changes.TopFavoriteNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Favorite);

            // The personal branch is handled first, filling job additions, job removals and both
            // exclusion lists.
            ProcessDirtyHomeFolders(changes.JobsToAdd, changes.ExcludedFolderToAdd, changes.JobsToRemove, changes.ExcludedFolderToRemove);
            // Add folder checks for excluded folders
            foreach (var removeFolder in changes.ExcludedFolderToRemove)
            {
                // Folders taken out of the exclusion list will be downloaded, so their local path
                // lengths are checked.
                if (!CheckAddedFolderNameSize(removeFolder))
                {
                    closePreferencesUI = false;
                    trace.Exit();
                    return false;
                }
            }
            
            if (changes.TopSharedNode != null)
            {
                // Dirty shared and favorite nodes become job additions or removals; partial nodes
                // are searched further down the tree.
                ProcessDirtyChildFolders(changes.TopSharedNode.Children, changes.JobsToAdd, changes.JobsToRemove);
            }
            if (changes.TopFavoriteNode != null)
            {
                ProcessDirtyChildFolders(changes.TopFavoriteNode.Children, changes.JobsToAdd, changes.JobsToRemove);
            }

            // Add folder checks for folders
            foreach (var addFolder in changes.JobsToAdd)
            {
                // The personal top node can sit in this list as a TopViewModel, which
                // CheckAddedFolderNameSize cannot cast, so it is skipped.
                if (addFolder.NodeFolderType != FolderType.Home)
                {
                    if (!CheckAddedFolderNameSize(addFolder))
                    {
                        closePreferencesUI = false;
                        trace.Exit();
                        return false;
                    }
                }
            }
            treeChanges = changes;
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Applies the lists in a fixed order: save the link duration, remove jobs, remove pending
        /// sub-level jobs, add jobs, create jobs for inactive enforced folders, reload jobs, then
        /// change exclusions. Exclusions come last because a newly added personal job only has an
        /// engine ID after the reload. A failure in one item is logged and the rest continue.
        /// </summary>
        internal void ApplyChanges(TreeChanges treeChanges)
        {

            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());


            // A locked duration, shown as a disabled control, is never written to local settings.
            if (SelectedLinkDuration != null && LinkDurationEnabled)
            {
                SyncCommon.Settings.Settings.ContextMenu.DownloadExpiration = SelectedLinkDuration.InternalString;
            }

            if (_homeJobs == null && _sharedJobs == null && _favJobs == null)
            {
                GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);
            }
            if (_homeJobs == null && _sharedJobs == null && _favJobs == null)
            {
                trace.Error("There was a problem trying to get job data from the sync engine. Aborting...");

                trace.Exit();
                return;
            }

            trace.Log("Removing jobs");
            //Remove jobs that should be removed
            foreach (TreeViewItemViewModel folder in treeChanges.JobsToRemove)
            {
                switch (folder.NodeFolderType)
                {
                    case FolderType.Favorite:
                        trace.Log(string.Format("Removing favorites job {0}", folder.FolderID));
                        if (!RemoveFavoritesJob(folder.FolderID))
                        {
                            trace.Error("Unable to remove favorite folder job.");
                        }
                        break;
                    case FolderType.Shared:
                        trace.Log(string.Format("Removing Shared job {0}", folder.FolderID));
                        if (!RemoveSharedJob(folder.FolderID))
                        {
                            trace.Error("Unable to remove shared folder job.");
                        }
                        // Clearing the pending entry keeps the loop below from trying to remove
                        // the same job again.
                        _DeletedSubLevelActiveJobs.Remove(folder.FolderID);
                        break;
                    case FolderType.Home:
                        trace.Log(string.Format("Removing home job {0}", PersonalFoldersId));
                        // The personal job is always found by PersonalFoldersId, not by the node's
                        // own ID.
                        if (!RemoveHomeJob(PersonalFoldersId))
                        {
                            trace.Error("Unable to remove home folder job.");
                        }
                        break;
                    default:
                        break;
                }
            }

            foreach (var deletedSubLevelActiveJob in _DeletedSubLevelActiveJobs)
            {
                trace.Log("Removing Shared job");
                // These are deselected sub-level jobs. If a parent removal above already took one,
                // RemoveSharedJob finds nothing and logs a failure.
                if (!RemoveSharedJob(deletedSubLevelActiveJob.Key))
                {
                    trace.Error("Unable to remove shared folder job.");
                }
            }


            //Add jobs that should be added
            foreach (TreeViewItemViewModel folder in treeChanges.JobsToAdd)
            {
                switch (folder.NodeFolderType)
                {
                    case FolderType.Favorite:
                        trace.Log("Adding favorites job");
                        if (!AddFavoriteFolderJob(((FolderViewModel)folder).FolderData))
                        {
                            trace.Error("Unable to add favorite folder job.");
                        }
                        break;

                    case FolderType.Shared:
                        trace.Log("Adding Shared job");
                        if (!AddSharedFolderJob(((FolderViewModel)folder).FolderData))
                        {
                            trace.Error("Unable to add shared folder job.");
                        }
                        break;
                    case FolderType.Home:
                        trace.Log("Adding home job");
                        // The new personal job goes to the path built from the server name, and it
                        // receives the unchecked children as exclusions from the start.
                        SyncJobModel homeJob = new SyncJobModel() { FolderId = PersonalFoldersId, FolderType = RootFolderType.MySyncFolder, LocalFolderPath = _PersonalFolderRootConstructed };

                        if (!AddHomeJob(homeJob, treeChanges.ExcludedFolderToAdd))
                        {
                            trace.Error("Unable to add home folder job.");
                        }
                        break;
                    default:
                        break;
                }
            }

            // Enforced folders that had no job get one now. AddJob skips any folder that already
            // has a job in the cached shared list.
            var inactiveFolders = ProcessInactiveEnforcedFolders();

            if (inactiveFolders != null && inactiveFolders.Count > 0)
            {
                foreach (var folder in inactiveFolders)
                {
                    AddSharedFolderJob(folder);
                }
            }

            // Reload so the exclusion steps below see the current personal job and its engine ID.
            GetSyncJobsFromEngine(out _homeJobs, out _sharedJobs, out _favJobs);

            foreach (TreeViewItemViewModel folder in treeChanges.ExcludedFolderToRemove)
            {
                // With no personal job, exclusion changes have nothing to act on, so the loop
                // ends.
                if (_homeJobs == null || _homeJobs.Count == 0)
                {
                    break;
                }

                FolderNodeData folderData = ((FolderViewModel)folder).FolderData;
                trace.Log("Remove existing excluded folder - folder Id: {0}", folderData.FolderId);
                try
                {
                    // Removing an exclusion also needs the local path. Each failure is logged and
                    // the loop goes on.
                    _directApi.RemoveExcludedFolderForJob(_homeJobs[0].Id, folderData.FolderId, folderData.LocalFullPath);
                }
                catch (Exception e)
                {
                    trace.Error("There was an error. Error: {0}", e.Message);
                }
            }

            foreach (TreeViewItemViewModel folder in treeChanges.ExcludedFolderToAdd)
            {
                if (_homeJobs == null || _homeJobs.Count == 0)
                {
                    break;
                }

                FolderNodeData folderData = ((FolderViewModel)folder).FolderData;
                trace.Log("Add an excluded folder - folder Id: {0}", folderData.FolderId);
                try
                {
                    _directApi.AddExcludedFolderForJob(_homeJobs[0].Id, folderData.FolderId, folderData.LocalFullPath);
                }
                catch (Exception e)
                {
                    trace.Error("There was an error. Error: {0}", e.Message);
                }
            }

            trace.Log("All done with the change list.");

            trace.Exit();
        }

        /// <summary>
        /// Determine if enforced jobs for folders are actually present or if they need to be created
        /// </summary>
        public List<FolderNodeData> ProcessInactiveEnforcedFolders()
        {
            // Returns the stored folder data for every recorded folder that is enforced, inactive
            // and has data, ready for AddSharedFolderJob. It returns an empty list until an
            // inactive enforced folder has been recorded.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<FolderNodeData> ret = new List<FolderNodeData>();

            if (_inactiveEnforcedFoldersPresent)
            {
                foreach (var idInfo in _SubLevelAndInactiveEnforcedJobFolderSizeInfos)
                {
                    if (!idInfo.Value.IsActiveJob && idInfo.Value.IsEnforcedJob && idInfo.Value.InactiveEnforcedJobFolderData != null)
                    {
                        trace.Log("Adding inactive enforced folderId {0}", idInfo.Key);
                        ret.Add(idInfo.Value.InactiveEnforcedJobFolderData);
                    }
                }
            }

            trace.Exit();

            return ret;
        }

        /// <summary>
        /// Recursive function to go through all nodes underneat the node given to determine which nodes need to have jobs added or removed.
        /// </summary>
        /// <param name="nodesTocheck">The list of nodes to check for updates</param>
        /// <param name="jobsToAdd">List where nodes which need a job to be added are tracked</param>
        /// <param name="jobsToRemove">List where nodes which need to have jobs removed are tracked</param>
        public void ProcessDirtyChildFolders(ObservableCollection<TreeViewItemViewModel> nodesTocheck, List<TreeViewItemViewModel> jobsToAdd, List<TreeViewItemViewModel> jobsToRemove = null)
        {
            // A dirty checked node becomes a job and its subtree is skipped, since the parent job
            // covers it. A dirty unchecked node has its subtree searched first and is then queued
            // for removal. A partial or clean node is searched further, and a dirty partial node
            // is also queued for removal. With jobsToRemove null, only additions are collected.
            if (nodesTocheck == null || nodesTocheck.Count == 0)
            {
                return;
            }

            foreach (var node in nodesTocheck)
            {
                if (node.IsDirty && node.IsChecked != null)
                {
                    if (node.IsChecked == true)
                    {
                        jobsToAdd.Add(node);
                        continue;
                    }

                    // A node with a dummy child was never expanded, so it has no real children to
                    // search.
                    if (!node.HasDummyChild)
                    {
                        ProcessDirtyChildFolders(node.Children, jobsToAdd, jobsToRemove);
                    }

                    if (jobsToRemove != null)
                    {
                        jobsToRemove.Add(node);
                    }
                    continue;
                }

                if (!node.HasDummyChild)
                {
                    // A dirty partial node loses its own job; its children are searched next so
                    // that they can take its place.
                    if (jobsToRemove != null && node.IsDirty && node.IsChecked == null)
                    {
                        jobsToRemove.Add(node);
                    }

                    ProcessDirtyChildFolders(node.Children, jobsToAdd, jobsToRemove);
                }
            }
        }

        public void ProcessDirtyHomeFolders(List<TreeViewItemViewModel> jobsToAdd, List<TreeViewItemViewModel> excludedFolderToAdd, List<TreeViewItemViewModel> jobsToRemove = null, List<TreeViewItemViewModel> excludedFolderToRemove = null)
        {
            // Covers three cases: no personal node, no personal job, and an existing personal job.
            // Any exception is logged and swallowed, so the lists may be only partly filled when
            // it returns.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                TopViewModel topNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Home);
                if (topNode == null)
                {
                    //Personal Folders (Home Folders) was disabled and is now removed
                    if (!string.IsNullOrEmpty(_PersonalFoldersRootFromRegistry))
                    {
                        // The personal branch is gone from the server. The stored personal root is
                        // cleared only when no personal job remains that uses it.
                        if(_homeJobs == null || _homeJobs.Count == 0)
                        {
                            trace.Log("'Home Folders' is disabled. There is no 'Personal Folders' job. Removing 'Personal Folders' root location from registry...");
                            SyncCommon.Settings.Settings.Folders.Remove("PersonalFolderRootLocation");
                        }
                    }
                    return;
                }

                // With no personal job, the current tree describes a new one. Unchecked means
                // nothing to do. Partial turns each unchecked child into an exclusion, and the top
                // node is then queued to be added.
                if (_homeJobs == null || _homeJobs.Count == 0)
                {
                    if (topNode.IsChecked == false)
                    {
                        //Not checked at top level home folder
                        //Configuration is not kept with ConfigViewModel's lifetime,
                        //but shared/favourites config is kept.
                        //We are in effect throwing away any fined tuned home folder config.
                        //So do not do anything
                        return;
                    }
                    if (topNode.IsChecked != true) //not all of the jobs are excluded
                    {
                        //Home directory has been enabled, make jobs according to refreshed sub tree
                        foreach (TreeViewItemViewModel node in topNode.Children)
                        {
                            if (node.IsChecked == false)
                            {
                                excludedFolderToAdd.Add(node);
                            }
                            //We should not lose on any explicit settings.
                            //Child is manually disabled?, lets add it as an excluded child.
                            //IsChecked == null (partial selection) here would mean that child's decendants
                            //had both excluded and included folders..
                            //We cannot make a representative exclude job for the child.. which is partial != false..
                            //So leave it out!!! Eject!!! Eject!!!
                        }
                    }
                    if (jobsToAdd != null)
                    {
                        jobsToAdd.Add(topNode);
                    }
                }
                else
                {
                    // With a personal job present, an unchecked top node removes the whole job and
                    // its exclusions are not examined.
                    if (topNode.IsChecked == false)
                    {
                        //Remove all jobs
                        if (jobsToRemove != null)
                        {
                            jobsToRemove.Add(topNode);
                        }
                        return;
                    }

                    // Only dirty children matter: checked removes their exclusion and unchecked
                    // adds one. Partial children are left alone, because a single exclusion cannot
                    // express them.
                    foreach (TreeViewItemViewModel node in topNode.Children)
                    {
                        if (!node.IsDirty)
                        {
                            continue;
                        }
                        if (node.IsChecked == true)
                        {
                            //All of the excluded folders under node need to be removed:
                            if (excludedFolderToRemove != null)
                            {
                                excludedFolderToRemove.Add(node);
                            }
                        }
                        else if (node.IsChecked == false)
                        {
                            //Add a new excluded folder for this node.
                            excludedFolderToAdd.Add(node);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            finally
            {
                trace.Exit();
            }
        }
        #endregion

        #region Job Handling

        /// <summary>
        /// Retrieves all jobs from the sync engine.
        /// </summary>
        private void GetSyncJobsFromEngine(out List<SyncJobModel> homeFolderJobs, out List<SyncJobModel> sharedFolderJobs, out List<SyncJobModel> favFolderJobs)
        {
            // All three lists come back null in setup mode or when the engine cannot be read, and
            // all three are non-null otherwise. As a side effect, each shared job is registered in
            // the sub-level dictionary. Because that dictionary persists between calls, a shared
            // job whose folder ID is already a key is left out of the returned list.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            homeFolderJobs = null;
            sharedFolderJobs = null;
            favFolderJobs = null;


            if (SetupMode)
            {
                return;
            }

            List<SyncJobModel> allJobs = null;

            //cache home dir

            string personalDir = _PersonalFoldersRootFromRegistry;

            try
            {
                // The three result lists are created only after the engine call succeeds, which is
                // how callers tell a failure from an empty engine.
                allJobs = _directApi.GetSyncJobs();
                homeFolderJobs = new List<SyncJobModel>();
                sharedFolderJobs = new List<SyncJobModel>();
                favFolderJobs = new List<SyncJobModel>();
            }
            catch (Exception e)
            {
                trace.Error("There was an error trying to get the jobs from the engine: {0}", e.Message);
                trace.Exit();
                return;
            }

            foreach (SyncJobModel job in allJobs)
            {
                if (job.FolderType == RootFolderType.Unknown)
                {
                    // Jobs stored without a type are classified from their local path, so older
                    // jobs still land in the right list.
                    job.FolderType = _directApi.GetJobFolderTypeFromPath(job.LocalFolderPath);
                }

                if (job.FolderType == RootFolderType.Shared)
                {
                    trace.Log(string.Format("Shared folder job found.  '{0}'", job.LocalFolderPath));

                    //_SubLevelAndInactiveEnforcedJobFolderSizeInfos can already have data for this job's folder: this job might be already removed from treee view as its superlevel job is removed and similary removed
                    //from _SubLevelAndInactiveEnforcedJobFolderSizeInfos
                    if (!_SubLevelAndInactiveEnforcedJobFolderSizeInfos.ContainsKey(job.FolderId))
                    {
                        sharedFolderJobs.Add(job);

                        _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Add(job.FolderId, new JobFolderSizeInfo
                        {
                            IsActiveJob = true,
                            IsEnforcedJob = EnforceSharedFolderIDs.Contains(job.FolderId)
                        });
                    }
                    else
                    {
                        trace.Log(string.Format("Duplicate folderID '{0}' found for job. Ignoring", job.FolderId));
                    }
                }
                else if (job.FolderType == RootFolderType.FavoriteItemsFolder)
                {
                    trace.Log(string.Format("Favorite folder job found.  '{0}'", job.LocalFolderPath));
                    favFolderJobs.Add(job);
                }
                else if (job.FolderType == RootFolderType.MySyncFolder)
                {
                    trace.Log(string.Format("Home folder job found.  '{0}'", job.LocalFolderPath));
                    homeFolderJobs.Add(job);
                }
                else
                {
                    trace.Log(string.Format("Job with FolderType Unknown: id '{0}', local path '{1}', skipping...", job.Id, job.LocalFolderPath));
                }
            }

            // A missing personal job is only logged here; callers treat an empty list as no
            // personal job.
            if (homeFolderJobs.Count == 0)
            {
                trace.Log("Home folder job is not found. Could be an error or a SMB without home folder.");
                trace.Log(string.Format("Expected home folder at '{0}'", personalDir ?? "null"));
            }

            trace.Exit();
        }

        /// <summary>
        /// The exclusions are attached before the job is registered, so the engine never syncs the
        /// excluded folders. The personal root setting is written only when it is empty. Any
        /// exception returns false.
        /// </summary>
        public bool AddHomeJob(SyncJobModel homeJob, List<TreeViewItemViewModel> excludedFolderToAdd)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                foreach (TreeViewItemViewModel folder in excludedFolderToAdd)
                {
                    // Each unchecked child's folder ID becomes an exclusion on the new job.
                    homeJob.AddAnExcludedFolder(folder.FolderID);
                }

                CreateJobFolder(homeJob);

                _directApi.AddSyncJob(homeJob);

                if (string.IsNullOrEmpty(SyncCommon.Settings.Settings.Folders.Personal))
                {
                    trace.Log("Setting 'Personal Folders' job location in Registry.");
                    SyncCommon.Settings.Settings.Folders.Personal = homeJob.LocalFolderPath;
                }

                return true;
            }
            catch (Exception e)
            {
                trace.Error("Exception thrown adding 'Personal Folders' job: ");
                trace.Except(e);

                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Creates the job's folder only if it is missing. The parent gets read, write and execute
        /// permission while the folder is created, and the folder itself then gets manage
        /// permission. A personal folder also gets its folder icon and is registered through
        /// SetCloudStorage. An existing folder returns true unchanged, and any failure returns
        /// false.
        /// </summary>
        private bool CreateJobFolder(SyncJobModel job)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string folderPath = job.LocalFolderPath;
            try
            {
                string parentPath = Path.GetDirectoryName(folderPath);

                var pm = PermissionManagerFactory.GetPermissionManager();
                if (!Directory.Exists(folderPath))
                {
                    using (pm.GuaranteeFolderPermissions(Permissions.Read | Permissions.Write | Permissions.Execute, parentPath, true))
                    {
                        Directory.CreateDirectory(folderPath);

                        //For adding home job and job's root folder is used as this Sync Root
                        //set cloud storage icon for this folder
                        if (job.FolderType == RootFolderType.MySyncFolder)
                        {
                            trace.Log("Setting proper Personal Folders root icon.");
                            JalvaRa.Utils.Utils.SetMeldaRixFolderIcon(folderPath, JalvaRa.Utils.Utils.GetShellLibraryHelperPath(), JalvaRa.Utils.Utils.MeldaRixFolderIcon.PersonalFolders);

                            _program.SetCloudStorage(job);
                        }

                        trace.Log(string.Format("Setting proper permissions for '{0}' folder job directory.", folderPath));
                        pm.SetFolderPermissions(Permissions.Manage, folderPath);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                trace.Error(string.Format("An exception occurred while trying to create '{0}' folder.", folderPath));
                trace.Except(e);

                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Removes jobs of shared folders beneath this one before adding it, since the new job
        /// covers their content. FindChildSharedJobs costs one or two server calls per existing
        /// shared job.
        /// </summary>
        public bool AddSharedFolderJob(FolderNodeData folderData)
        {

            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //First, remove jobs for all children of this folder
            var jobs = FindChildSharedJobs(folderData.FolderId);

            foreach (var job in jobs)
            {
                RemoveSharedJob(job.ID);
            }

            var ret = AddJob(folderData, _sharedJobs, SetupMode ? _SharedFolderRootConstructed : _SharedFolderRootFromRegistry, RootFolderType.Shared);

            trace.Exit();

            return ret;
        }

        private bool AddFavoriteFolderJob(FolderNodeData folderData)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Favorites use the same AddJob path with their own root and job type.
            var ret = AddJob(folderData, _favJobs, SetupMode ? _FavoriteFolderRootConstructed : _FavoriteFolderRootFromRegistry, RootFolderType.FavoriteItemsFolder);

            trace.Exit();

            return ret;
        }

        /// <summary>
        /// Returns true at once when the cached list already has a job for the folder. Otherwise
        /// the folder must enumerate on the server, its local path is chosen and created, and the
        /// engine registers the job. The folder's file count is copied onto the job.
        /// </summary>
        private bool AddJob(FolderNodeData folderData, List<SyncJobModel> existingJobs, string rootPath, RootFolderType folderType)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            var pm = PermissionManagerFactory.GetPermissionManager();

            if (existingJobs.FindAll(sfsj => sfsj.FolderId == folderData.FolderId).Count > 0)
            {
                trace.Log("Job already exists, no need to add it.");

                trace.Exit();

                return true;
            }

            // EnumerateFolder returns null on an API error and also sets the dialog's error state.
            if (EnumerateFolder(folderData.FolderId) == null)
            {
                trace.Error("AddJob cancelled because failed to enumerate folder - ID: {0}, Name: {1}", folderData.FolderId, folderData.FileName);
                trace.Exit();

                return false;
            }

            SyncJobModel jobModel = new SyncJobModel();
            jobModel.FolderId = folderData.FolderId;
            jobModel.FileCount = folderData.FileCount;
            jobModel.FolderType = folderType;

            jobModel.LocalFolderPath = DetermineJobPath(folderData, rootPath);

            // Its result is not checked, so the engine is asked to add the job even when the
            // folder could not be created.
            CreateJobFolder(jobModel);

            try
            {
                _directApi.AddSyncJob(jobModel);
            }
            catch (Exception e)
            {
                trace.Error("There was an error adding the job. Error: ");
                trace.Except(e);

                trace.Exit();

                return false;
            }

            trace.Exit();

            return true;
        }

        /// <summary>
        /// Picks a local folder name that does not clash: the parent-style display name when policy
        /// asks for it, otherwise the file name with a creator suffix on a clash, and finally a
        /// numbered suffix. A rename shows a message box.
        /// </summary>
        public string DetermineJobPath(FolderNodeData folderData, string rootPath)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string jobPath = null;

            if (folderData.DisplayName != folderData.FileName)
            {
                // Used only when the display name differs from the file name. Policy set to show
                // the parent switches the format; a missing policy value counts as the standard
                // format.
                if ((SyncCommon.Settings.Settings.Policy.BubbleFolderNameFormat ?? MeldaRixFolderNameBubbleFormat.Standard) == MeldaRixFolderNameBubbleFormat.ShowParent)
                {
                    char[] invalidCharacters = { '.', '/' };

                    trace.Log(string.Format("ShowParent Bubble Name Formatting {0}", folderData.DisplayName));

                    // Leading dots and slashes are trimmed, then the remaining slashes become
                    // dashes; "/Team/Docs" becomes "Team-Docs".
                    string bubbleDisplayName = folderData.DisplayName.TrimStart(invalidCharacters);

                    bubbleDisplayName = bubbleDisplayName.Replace('/', '-');

                    jobPath = Path.Combine(rootPath, bubbleDisplayName);

                    trace.Log(string.Format("Bubble Name Formatted to {0}", jobPath));
                }
            }

            if (string.IsNullOrEmpty(jobPath))
            {
                // Standard format uses the file name. If that folder already exists, the creator's
                // name is appended through the resource format.
                jobPath = Path.Combine(rootPath, folderData.FileName);

                // match SAH
                if (Directory.Exists(jobPath))
                {
                    trace.Log(string.Format("Standard Name Formatting {0}", folderData.FileName));

                    string formattedName = folderData.FileName + string.Format(Resources.SharedFolderNameSuffix, " by " + folderData.CreatorFirstName + " " + folderData.CreatorLastName);

                    jobPath = Path.Combine(rootPath, formattedName);

                    trace.Log(string.Format("Standard Name Formatted to {0}", jobPath));
                }
            }

            // Tries " (2)", " (3)" and so on until a free name is found: with "X" and "X (2)" both
            // present, the job gets "X (3)".
            if (Directory.Exists(jobPath))
            {
                trace.Log(string.Format("Folder already exists {0}, finding a name which does not exist.", jobPath));

                string alternativeName;

                int extra = 2;

                do
                {
                    alternativeName = string.Format("{0} ({1})", jobPath, extra++);
                } while (Directory.Exists(alternativeName));

                ShowMessageBox(string.Format(Resources.SharedFolderRootRenamed, alternativeName), Resources.ProductName, false);

                jobPath = alternativeName;
            }

            trace.Exit();

            return jobPath;
        }

        /// <summary>
        /// Deletes the local folder by default; the shared branch load passes false to keep the
        /// personal folder on disk.
        /// </summary>
        private bool RemoveHomeJob(string folderId, bool deleteLocalFolder = true)
        {
            return RemoveJob(folderId, _homeJobs, _PersonalFoldersRootFromRegistry, deleteLocalFolder);
        }

        private bool RemoveSharedJob(string folderId)
        {
            return RemoveJob(folderId, _sharedJobs, _SharedFolderRootFromRegistry);
        }

        private bool RemoveFavoritesJob(string folderId)
        {
            return RemoveJob(folderId, _favJobs, _FavoriteFolderRootFromRegistry);
        }

        /// <summary>
        /// Removes every cached job for folderId from the engine and from the cached list, then
        /// optionally deletes the local folder. It returns false when the list is null, nothing
        /// matches, or any engine call fails. A failure ends the loop, while jobs already removed
        /// stay removed.
        /// </summary>
        private bool RemoveJob(string folderId, List<SyncJobModel> existingJobs, string parentFolder, bool deleteLocalFolder = true)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (existingJobs == null)
            {
                trace.Log("Existing jobs are null, returning false");
                return false;
            }

            List<SyncJobModel> foundJobs = existingJobs.FindAll(sfsj => sfsj.FolderId == folderId);

            if (foundJobs.Count < 1)
            {
                trace.Log(string.Format("No jobs with job id {0} were found, nothing to remove.", folderId));

                trace.Exit();

                return false;
            }

            foreach (SyncJobModel jobToRemove in foundJobs)
            {
                try
                {
                    _directApi.RemoveSyncJob(jobToRemove.Id);

                    existingJobs.Remove(jobToRemove);

                    if (deleteLocalFolder)
                    {
                        string deletePath = jobToRemove.LocalFolderPath;

                        //last job; should move PersonalFolders folder contained in another job root location 
                        if (parentFolder.Equals(_PersonalFoldersRootFromRegistry) && existingJobs.Count() == 0)
                        {
                            // When the last personal job goes, the whole personal root is deleted
                            // rather than only the job's own folder.
                            deletePath = parentFolder;
                        }

                        //Home folders does not have a parent folder
                        if (deletePath.Equals(_PersonalFoldersRootFromRegistry))
                        {
                            // When the personal root is deleted, its parent directory is used for
                            // the permission grant.
                            parentFolder = Path.GetDirectoryName(deletePath);
                        }

                        // An empty parent path skips the deletion entirely.
                        if (!string.IsNullOrEmpty(parentFolder))
                        {
                            var pm = PermissionManagerFactory.GetPermissionManager();
                            using (pm.GuaranteeFolderPermissions(Permissions.Read | Permissions.Write | Permissions.Execute, parentFolder, true))
                            {
                                // Write and execute permission are set on the target first, so the
                                // recycle or delete call can remove it.
                                pm.SetFolderPermissions(Permissions.Write | Permissions.Execute, deletePath);

                                _program.MoveFileToRecycleBinOrDelete(deletePath, true);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.Error("There was an error trying to remove job with id {0}: {1}", jobToRemove.Id, e.Message);
                    return false;
                }
            }

            trace.Exit();

            return true;
        }
        #endregion

        #region Data Retrieval /

        private void GetTopFolderNames(out string personalFolderName, out string sharedFolderName, out string favoriteFolderName)
        {
            // Each name stays empty when the listing fails or lacks that entry, and a listing
            // failure becomes an empty list instead of an exception.
            personalFolderName = string.Empty;
            sharedFolderName = string.Empty;
            favoriteFolderName = string.Empty;

            List<FolderNodeData> subDirs;

            try
            {
                subDirs = GetChildFolderTags("top", SyncFolderRoot);
            }
            catch
            {
                subDirs = new List<FolderNodeData>();
            }

            // The shared and favorites containers are matched by fixed IDs, the personal folder by
            // an ID prefix. If more than one entry matches the prefix, the last one wins.
            foreach (FolderNodeData subDir in subDirs)
            {
                if (subDir != null)
                {
                    switch (subDir.FolderId)
                    {
                        case "allshared":
                            sharedFolderName = subDir.DisplayName;
                            break;
                        case "favorites":
                            favoriteFolderName = subDir.DisplayName;
                            break;
                        default:
                                if (subDir.FolderId.StartsWith("foh", StringComparison.OrdinalIgnoreCase))
                                {
                                    personalFolderName = subDir.DisplayName;
                                    PersonalFoldersId = subDir.FolderId;
                                }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an error response without calling the server when no API instance can be had. A
        /// zone authentication failure opens the password dialog and retries for as long as the
        /// user saves a password. Cancelling returns the last failure.
        /// </summary>
        private ApiResponse<SyncModel> ExecuteCall<ApiModel, SyncModel>(IApiCall<ApiModel, SyncModel> call) where ApiModel : class
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            MeldaRixApi sfApi = null;
            if (!new MeldaRixApiProvider(_sfClientProvider).TryGet(ApiUsage.UI, out sfApi))
            {
                var errMsg = "No valid authentication token available";
                trace.Error(errMsg);
                var err = new ApiError() { Code = ApiErrorCode.InvalidOperation, Message = errMsg };
                return ApiResponse.Err<SyncModel>(err);
            }

            trace.Log("Executing API call: ", call.ParametersToString());

            ApiResponse<SyncModel> response = sfApi.ExecuteCall(call);
            var firstTry = true;

            // Only web authentication errors that carry a WebAuthenticationException lead to a
            // retry; every other error is returned at once.
            while (response.IsError && (response.Error.Code == ApiErrorCode.WebAuthenticationError && response.Error.InnerException is WebAuthenticationException))
            {
                Uri zoneuri = ((WebAuthenticationException)response.Error.InnerException).RequestUri;
                string ZKProxyUri = zoneuri.ToString();

                if (firstTry)
                {
                    // The first failure is logged as information, since a password prompt is
                    // expected; repeated failures are logged as errors.
                    trace.Log("Error code: ZoneAuthFailed; error message: {0}", response.Error.Message);
                }
                else
                {
                    trace.Error("Error code: ZoneAuthFailed; error message: {0}", response.Error.Message);
                }

                trace.Log("Launching PasswordConfig dialog for Zone: ", ZKProxyUri);

                bool saved = ZonePasswordSaved(firstTry, ZKProxyUri);

                firstTry = false;
                if (saved)
                {
                    // Credentials are added for the URI that failed, then the same call is sent
                    // again.
                    sfApi.AddCredentialsForRedirection(zoneuri);
                    trace.Log("Executing API call: ", call.ParametersToString());
                    response = sfApi.ExecuteCall(call);
                }
                else
                {
                    trace.Log("User cancelled the password config dialog.");
                    break;
                }
            }

            trace.Exit();

            return response;
        }

        /// <summary>
        /// Returns null for an empty ID or on an API error, and in the error case also puts the
        /// dialog into the error state, which disables Apply. On success the result holds every
        /// child item, files included.
        /// </summary>
        public List<Obrotro.MeldaRix.Services.DirectoryEntry4> EnumerateFolder(string id)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<Obrotro.MeldaRix.Services.DirectoryEntry4> returnVal = null;
            if (string.IsNullOrEmpty(id))
            {
                trace.Error(string.Format("{0} called with null/empty folderId", "EnumerateFolder"));
                return returnVal;
            }
            else
            {
                ApiResponse<IList<Obrotro.MeldaRix.Services.DirectoryEntry4>> response = ExecuteCall(new FolderGetChildrenCall() { FolderId = id, FoldersOnly = false });

                if (response.IsError) {
                    // Network errors get the network message; every other failure gets the general
                    // API failure message.
                    var err = response.Error.Code == ApiErrorCode.NetworkError ? SfResult.HRESULT_WININET_CANNOT_CONNECT : SfResult.E_APICALLFAILED;
                    SetErrorString(err);
                    trace.Error("There was an error trying to enumerate folder {0} from the main app: {1}:{2}", id, response.Error.CodeString, response.Error.Message);
                }
                else
                {
                    // The listing can include the folder itself, so the entry with the requested
                    // ID is filtered out.
                    returnVal = new List<Obrotro.MeldaRix.Services.DirectoryEntry4>(response.Value.Where(item => item.ID != id));

                }
            }

            trace.Exit();

            return returnVal;
        }

        /// <summary>
        /// Returns null on an API error, or when the user can neither download nor upload.
        /// Exceptions are not caught here; the finally block only closes the trace.
        /// </summary>
        internal FolderNodeData GetFolderTags(string folderId, string parentLocalPath, Func<string, bool?> funcHasEnforcedSharedFolderIds = null)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {

                ApiResponse<Obrotro.MeldaRix.Services.DirectoryEntry4> response = ExecuteCall(new ItemGetCall() { Id = folderId });

                if (response.IsError)
                {
                    trace.Error("Error trying to get info for folder {0}", folderId);
                    trace.Error("{0}:{1}", response.Error.CodeString, response.Error.Message);
                }
                else if (response.Value.CanDownload == true || response.Value.CanUpload == true)
                {
                    // Without a callback the enforcement flag is false; with one, its result,
                    // possibly null, is passed through.
                    return new FolderNodeData(response.Value.Name, response.Value, parentLocalPath, funcHasEnforcedSharedFolderIds == null ? false : funcHasEnforcedSharedFolderIds(folderId));
                }
                else
                {
                    trace.Log("User has no access to folder {0}", folderId);
                }
            }
            finally
            {
                trace.Exit();
            }

            return null;
        }

        /// <summary>
        /// Throws InvalidOperationException when the folder cannot be enumerated, so callers decide
        /// how to handle it. Only entries of folder type are kept, names that clash get numbered,
        /// and the result is sorted by file name.
        /// </summary>
        internal List<FolderNodeData> GetChildFolderTags(string folderId, string parentLocalPath, Func<string, bool?> funcHasEnforcedSharedFolderIds = null)
        {
            Dictionary<string, Obrotro.MeldaRix.Services.DirectoryEntry4> tempList = new Dictionary<string, Obrotro.MeldaRix.Services.DirectoryEntry4>();

            List<FolderNodeData> returnValue = new List<FolderNodeData>();

            var childItems = EnumerateFolder(folderId);

            if (childItems == null)
            {
                throw new InvalidOperationException("unable to enumerate folder " + folderId);
            }

            if (childItems.Count > 0)
            {
                foreach (Obrotro.MeldaRix.Services.DirectoryEntry4 entry in childItems.Where(entry => entry.Type.Equals("Folder", StringComparison.OrdinalIgnoreCase)))
                {
                    // gives folders which have the same name a distinct numbered name
                    if (tempList.ContainsKey(entry.Name))
                    {
                        // A repeated name gets the lowest free number with no space before the
                        // bracket; three folders named "Docs" become "Docs", "Docs(2)" and
                        // "Docs(3)".
                        int i;
                        for (i = 2; tempList.ContainsKey(entry.Name + "(" + i + ")"); i++)
                        {
                            ;
                        }

                        tempList.Add(entry.Name + "(" + i + ")", entry);
                    }
                    else
                    {
                        tempList.Add(entry.Name, entry);
                    }
                }

                // Returns the name unchanged, so the numbered key becomes the node's name.
                Func<string, Obrotro.MeldaRix.Services.DirectoryEntry4, string> nameNode = (folderName, item) => folderName;

                returnValue = tempList.Select(folder =>
                {
                    return new FolderNodeData(

                        nameNode(folder.Key, folder.Value),

                        folder.Value, parentLocalPath, funcHasEnforcedSharedFolderIds == null ? false : funcHasEnforcedSharedFolderIds(folder.Value.ID)

                    );
                }).OrderBy(folder => folder.FileName).ToList();
            }

            return returnValue;
        }

        private List<Obrotro.MeldaRix.Services.DirectoryEntry4> FindChildSharedJobs(string folderId)
        {
            // Searches only the cached shared jobs.
            return FindChildJobs(folderId, _sharedJobs);
        }

        /// <summary>
        /// Returns the IDs of all 'sub-level' jobs;
        /// </summary>
        public List<string> FindSubLevelJobsInFolder(string folderId, bool checkPresenceOnly = false)
        {
            // Runs one thread-pool work item per recorded sub-level entry, each checking whether
            // folderId appears in that entry's breadcrumb trail. The calling thread blocks until
            // every item has reported, or, with checkPresenceOnly, until the first match. The
            // first recorded exception is rethrown after the wait.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<string> children = new List<string>();

            object childrenLock = new object();

            // With no entries, no work item would ever signal the event, so the method returns
            // before waiting.
            if (_SubLevelAndInactiveEnforcedJobFolderSizeInfos == null || _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Count == 0)
            {
                trace.Log("No sub-level jobs to check");

                trace.Exit();
                return children;
            }
            int subJobCounter = 0;

            var subJobBarrier = new AutoResetEvent(false);
            bool done = false;

            //Schedule a worker thread for each subjob

            FindSubLevelJobsInFolderNotification notification = child =>
            {
                // Once done is set, later reports are ignored.
                if (done)
                {
                    return;
                }

                lock (childrenLock)
                {
                    if (child != null)
                    {
                        children.Add(child);
                    }
                }

                // In presence-only mode the first match wakes the caller at once and stops further
                // reports.
                if (checkPresenceOnly)
                {
                    if (children.Count > 0)
                    {
                        subJobBarrier.Set();
                        done = true;
                        return;
                    }
                }

                // Every work item must report exactly once, by match, miss or failure, or the
                // count never reaches the entry total and WaitOne blocks forever.
                if (Interlocked.Increment(ref subJobCounter) == _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Count)
                {
                    subJobBarrier.Set(); //Signal finish
                }
            };

            List<Exception> exceptions = new List<Exception>();

            foreach( var jobFolderSizeInfo in _SubLevelAndInactiveEnforcedJobFolderSizeInfos)

            {
                // Each work item captures its own entry; the breadcrumb list it caches is stored
                // on that shared entry object and reused on later calls.
                ThreadPool.QueueUserWorkItem(threadContext =>
                {
                    try
                    {
                        DoFindSubLevelJobsInFolder(folderId, jobFolderSizeInfo, trace, ref done, notification);
                    }
                    // expected exceptions --- do not try other prarallel task if super pareent folder does not exist anymore ...
                    catch (EntityNotFoundException e)
                    {
                        // Missing-folder errors go to the end of the list, so any unexpected error
                        // inserted at the front is the one rethrown.
                        lock (exceptions)
                        {
                            exceptions.Add(e);
                        }
                        notification.Invoke(null);
                    }
                    // unexpected exceptions - raise immediately to top level ...
                    catch (Exception e)
                    {
                        lock (exceptions)
                        {
                            exceptions.Insert(0, e);
                        }
                        notification.Invoke(null);
                    }
                });
            }
            

            // Blocks the calling thread, often the UI thread, until all breadcrumb lookups finish.
            subJobBarrier.WaitOne();//wait for all worker threads to finish or for cancellation signal

            lock (exceptions)
            {
                if (exceptions.Count > 0)
                {
                    throw exceptions.First();
                }
            }

            trace.Exit();

            lock (childrenLock)
            {
                // Returns a copy, since late work items in presence-only mode could still touch
                // the original list.
                return new List<string>(children);
            }
        }

        private void DoFindSubLevelJobsInFolder(string folderId, KeyValuePair<string, JobFolderSizeInfo> jobFolderSizeInfo, FunctionTrace trace, ref bool done, FindSubLevelJobsInFolderNotification notification)
        {
            // Breadcrumbs are fetched once and cached on the entry. An empty list is stored before
            // the call, so after a failure later searches see no trail and do not fetch again.
            if (jobFolderSizeInfo.Value.BreadCrumbFolderIds == null)
            {
                trace.Log("Loading Breadcrumbs for {0}", jobFolderSizeInfo.Key);

                jobFolderSizeInfo.Value.BreadCrumbFolderIds = new List<string>();
                // A search already finished by another item returns here without reporting,
                // because the event has been signaled.
                if (done)
                {
                    return;
                }

                ApiResponse<IList<ItemDisplayInfo>> breadcrumbs = ExecuteCall(new ItemGetBreadcrumbsCall() { ItemId = jobFolderSizeInfo.Key });

                if (breadcrumbs.IsError)
                {
                    trace.Error("Error trying to get breadcrumbs for folder {0}", jobFolderSizeInfo.Key);
                    trace.Error("{0}:{1}", breadcrumbs.Error.CodeString, breadcrumbs.Error.Message);
                    trace.Exit();

                    // A missing folder becomes EntityNotFoundException, which the caller records
                    // as an expected error; other failures become InvalidOperationException.
                    if (breadcrumbs.Error.Code == ApiErrorCode.EntityNotFound)
                    {
                        throw new EntityNotFoundException();
                    }

                    throw new InvalidOperationException("Error trying to get breadcrumbs for folder " + jobFolderSizeInfo.Key);
                }

                foreach (ItemDisplayInfo crumb in breadcrumbs.Value)
                {
                    jobFolderSizeInfo.Value.BreadCrumbFolderIds.Add(crumb.Id);
                }
            }

            foreach (string crumbFolderId in jobFolderSizeInfo.Value.BreadCrumbFolderIds)
            {
                if (crumbFolderId == folderId)
                {
                    notification.Invoke(jobFolderSizeInfo.Key);
                    return;
                }
            }

            // No match is reported as null, so the count still advances.
            notification.Invoke(null);
        }

        //Returns true if folderId was enforced, null if any of its 'sub-level' folders were enforced
        public bool? HasEnforcedSharedFolderIds(string folderId)
        {
            // Checks the enforced list directly, then the breadcrumb trails of enforced entries
            // one at a time. Unlike the parallel search, a failed breadcrumb lookup only skips
            // that entry, and its empty cached trail means it is never fetched again.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // With no enforced IDs at all, the answer is always false and no server calls are
            // made.
            if (EnforceSharedFolderIDs.Count > 0)
            {
                if (EnforceSharedFolderIDs.Contains(folderId))
                {
                    trace.Log("The FolderID is enforced");

                    trace.Exit();

                    return true;
                }

                if (_SubLevelAndInactiveEnforcedJobFolderSizeInfos == null || _SubLevelAndInactiveEnforcedJobFolderSizeInfos.Count == 0)
                {
                    trace.Log("No sub-level jobs to check");

                    trace.Exit();
                    return false;
                }

                foreach (var jobFolderSizeInfo in _SubLevelAndInactiveEnforcedJobFolderSizeInfos)
                {
                    if (jobFolderSizeInfo.Value.IsEnforcedJob)
                    {

                        if (jobFolderSizeInfo.Value.BreadCrumbFolderIds == null)
                        {
                            trace.Log("Loading Breadcrumbs for {0}", jobFolderSizeInfo.Key);

                            jobFolderSizeInfo.Value.BreadCrumbFolderIds = new List<string>();

                            ApiResponse<IList<ItemDisplayInfo>> breadcrumbs = ExecuteCall(new ItemGetBreadcrumbsCall() { ItemId = jobFolderSizeInfo.Key });

                            if (breadcrumbs.IsError)
                            {
                                trace.Error("Error trying to get breadcrumbs for folder {0}", jobFolderSizeInfo.Key);
                                trace.Error("{0}:{1}", breadcrumbs.Error.CodeString, breadcrumbs.Error.Message);
                                continue;
                            }

                            foreach (ItemDisplayInfo crumb in breadcrumbs.Value)
                            {
                                jobFolderSizeInfo.Value.BreadCrumbFolderIds.Add(crumb.Id);
                            }

                        }

                        foreach (string crumbFolderId in jobFolderSizeInfo.Value.BreadCrumbFolderIds)
                        {
                            if (crumbFolderId == folderId)
                            {
                                trace.Log("The Child of FolderID is enforced");

                                trace.Exit();

                                return null;
                            }
                        }
                    }
                }
            }
            trace.Exit();

            return false;
        }

        /// <summary>
        /// Returns all child folders that are, or are a child of, 'root' of job-paths in 'jobs'.
        /// </summary>
        private List<Obrotro.MeldaRix.Services.DirectoryEntry4> FindChildJobs(string folderId, List<SyncJobModel> jobs)
        {
            // Costs one breadcrumb call per job plus one item call per match. For a job at A/B/C,
            // searching for A or B returns C's details. Failed calls are logged and the job is
            // skipped.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<Obrotro.MeldaRix.Services.DirectoryEntry4> children = new List<Obrotro.MeldaRix.Services.DirectoryEntry4>();
            foreach (SyncJobModel job in jobs)
            {
                ApiResponse<IList<ItemDisplayInfo>> breadcrumbs = ExecuteCall(new ItemGetBreadcrumbsCall() { ItemId = job.FolderId });

                if (breadcrumbs.IsError)
                {
                    trace.Error("Error trying to get breadcrumbs for folder {0}", job.FolderId);
                    trace.Error("{0}:{1}", breadcrumbs.Error.CodeString, breadcrumbs.Error.Message);
                    continue;
                }

                foreach (ItemDisplayInfo crumb in breadcrumbs.Value)
                {
                    if (crumb.Id == folderId)
                    {
                        ApiResponse<Obrotro.MeldaRix.Services.DirectoryEntry4> child = ExecuteCall(new ItemGetCall() { Id = job.FolderId });

                        if (child.IsError)
                        {
                            trace.Error("Error trying to get info for folder {0}", job.FolderId);
                            trace.Error("{0}:{1}", child.Error.CodeString, child.Error.Message);
                            break;
                        }

                        children.Add(child.Value);

                        break;
                    }
                }
            }
            trace.Exit();

            return children;
        }
        #endregion

        #region events interface

        /// <summary>
        /// Each work item calls it once, with the matching child ID or with null.
        /// </summary>
        private delegate void FindSubLevelJobsInFolderNotification(string child);

        /// <summary>
        /// Shows the Windows Forms password dialog modally and maps only an OK result to
        /// MessageBoxResult.OK; everything else counts as cancel.
        /// </summary>
        internal MessageBoxResult LaunchPasswordConfig(bool firstTry, string ZKProxyUri)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            PasswordSettings pwconfigForm = new PasswordSettings(firstTry, ZKProxyUri, _eventService);
            if (pwconfigForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                trace.Exit("MessageBoxResult.OK");
                return MessageBoxResult.OK;
            }
            else
            {
                return MessageBoxResult.Cancel;
            }
        }

        /// <summary>
        /// Whether the password was saved. This and ShowMessageBox keep WPF's types out of the
        /// model's other methods, which run where WPF is missing (Mono) as long as no box is shown.
        /// </summary>
        private bool ZonePasswordSaved(bool firstTry, string ZKProxyUri)
        {
            return LaunchPasswordConfig(firstTry, ZKProxyUri) == MessageBoxResult.OK;
        }

        private static void ShowMessageBox(string message, string caption, bool error)
        {
            // Blocks until the user closes the box; errors use the hand icon and everything else
            // the information icon.
            MessageBox.Show(message, caption, MessageBoxButton.OK, error ? MessageBoxImage.Hand : MessageBoxImage.Information);
        }

        /// <summary>
        /// Assigned in the constructor with DelegateCommand; the public setters let the view or
        /// tests replace them.
        /// </summary>
        public ICommand ConfigureProxyCommand { get; set; }

        public ICommand EndUserAgreementCommand { get; set; }

        public ICommand PrivacyPolicyCommand { get; set; }

        private void PrivacyPolicyCommandHandler()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // A failure to open the address is logged and the dialog stays open.
                Process.Start(PrivacyPolicyUrl);
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        private void EndUserAgreementCommandHandler()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // The agreement address comes from resources; a failure to open it is only logged.
                Process.Start(Resources.SETTINGSFORM_EUSAURL);
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        private void ConfigProxyButtonCommandHandler()
        {
            // Opens the proxy settings dialog modally and ignores its result.
            ProxySettings proxyForm = new ProxySettings();
            
            proxyForm.ShowDialog();
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// True when at least one top node is checked or partial. With every node unchecked or
        /// missing it is false, which tells the caller nothing is selected to sync.
        /// </summary>
        public bool ValidateFolderTree()
        {
            TopViewModel topHomeNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Home);
            TopViewModel topSharedNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Shared);
            TopViewModel topFavoritesNode = TreeRoot.TopNodes.FirstOrDefault(x => x.NodeFolderType == FolderType.Favorite);

            if (AllowedToApplyChanges(topHomeNode)
                || AllowedToApplyChanges(topSharedNode)
                || AllowedToApplyChanges(topFavoritesNode))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Safety measure for corrupting and improperly overwriting existing jobs.
        /// </summary>
        /// <param name="directApi">An instantiated version of the sync engine</param>
        /// <param name="rootFolder">Local root folder for all jobs</param>
        public static void RestoreRootFolderRegistryKey(DirectAPI directApi, out string rootFolder)
        {
            // Static, so it can run before a model exists. Failures are logged and leave
            // rootFolder null, which SyncFolderRoot then returns.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            rootFolder = null;

            try
            {
                // The engine's job list is handed to the restorer, which rebuilds the root
                // location from it.
                RegistryValuesResumer.RestoreSyncRootLocationRegistryKey(directApi.GetSyncJobs(), out rootFolder);
            }
            catch (Exception e)
            {
                trace.Error("There was an exception trying to restore RootFolderLocation Registry Key: ");
                trace.Except(e);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Removes all jobs whose folders are not among the accessible folders
        /// </summary>
        private HashSet<SyncJobModel> RemoveStaleJobs(HashSet<string> accessibleFolders, List<SyncJobModel> jobs)
        {
            // Treats every job whose folder ID is not accessible as stale. Each one is removed
            // from the engine and its local folder deleted. A job the engine refuses to remove is
            // dropped from the result, so the returned set holds only removed jobs. The cached
            // jobs list is left unchanged, and an empty accessible set makes every job stale,
            // which is why callers call this only after a full load.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if ((jobs == null) || (accessibleFolders == null))
            {
                return new HashSet<SyncJobModel>();
            }

            HashSet<SyncJobModel> staleJobs = new HashSet<SyncJobModel>(jobs);

            foreach (SyncJobModel job in jobs)
            {
                foreach (string accessibleFolder in accessibleFolders)
                {
                    if (string.Equals(job.FolderId, accessibleFolder))
                    {
                        staleJobs.Remove(job);
                    }
                }
            }

            foreach (SyncJobModel staleJob in staleJobs.ToList())
            {
                string staleJobPath = staleJob.LocalFolderPath;
                try
                {
                    _directApi.RemoveSyncJob(staleJob.Id);
                    trace.Log(FunctionTraceLevel.Info, "Removed stale job {0}", staleJob.Id);
                }
                catch
                {
                    trace.Log(FunctionTraceLevel.Info, "Failed to remove stale job {0}", staleJob.Id);
                    staleJobs.Remove(staleJob);
                    continue;
                }
                // Write and execute permission are set on the folder before it goes to the recycle
                // bin or is deleted; a failed move is only logged.
                PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.Write | Permissions.Execute, staleJobPath);

                if (!_program.MoveFileToRecycleBinOrDelete(staleJobPath, true))
                {
                    trace.Log(FunctionTraceLevel.Info, "Unable to move {0} to the recycle bin", staleJobPath);
                }
            }

            trace.Exit();
            return staleJobs;
        }
    }
}
