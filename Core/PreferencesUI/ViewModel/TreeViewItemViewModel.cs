/*
 * View models for a folder tree in which each node has a three-state checkbox for picking which
 * folders sync. RootViewModel wraps each TopNode in a TopViewModel, and FolderViewModel nodes fill
 * in their children from the PreferencesViewModel when first expanded. Every check change goes
 * through SetIsChecked. PropagateCheckValue then pushes a definite value down through
 * SetCheckStateFromParent and recomputes ancestors through SetCheckStateFromChildren. User changes
 * arrive through the IsChecked setter, which may warn before an uncheck. Each node compares user
 * changes with a baseline recorded by programmatic sets and raises IsDirty when they differ.
 */
using PreferencesUI.DataModel;
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace PreferencesUI.ViewModel
{
    /// <summary>
    /// Holds lists of nodes for jobs and excluded folders to add or remove, together with the
    /// shared and favorite top nodes.
    /// </summary>
    internal class TreeChanges
    {
        public List<TreeViewItemViewModel> JobsToRemove { get; } = new List<TreeViewItemViewModel>();
        public List<TreeViewItemViewModel> JobsToAdd { get; } = new List<TreeViewItemViewModel>();
        public List<TreeViewItemViewModel> ExcludedFolderToRemove { get; } = new List<TreeViewItemViewModel>();
        public List<TreeViewItemViewModel> ExcludedFolderToAdd { get; } = new List<TreeViewItemViewModel>();
        public TreeViewItemViewModel TopSharedNode { get; set; }
        public TreeViewItemViewModel TopFavoriteNode { get; set; }
    }

    public class RootViewModel
    {
        readonly ReadOnlyCollection<TopViewModel> _topNodes;

        /// <summary>
        /// Creates one TopViewModel per TopNode in input order, using each node's TopNodeType as
        /// its folder type.
        /// </summary>
        public RootViewModel(TopNode[] topNodes, PreferencesViewModel prefModel)
        {
            _topNodes = new ReadOnlyCollection<TopViewModel>(
                (from topNode in topNodes
                 select new TopViewModel(topNode, topNode.TopNodeType, prefModel)
                    ).ToList());
        }

        public ReadOnlyCollection<TopViewModel> TopNodes
        {
            get { return _topNodes; }
        }
    }

    public class TopViewModel : TreeViewItemViewModel
    {
        readonly TopNode _topNode;

        /// <summary>
        /// A top node has no parent and no placeholder child, so expanding it loads nothing through
        /// LoadChildren.
        /// </summary>
        public TopViewModel(TopNode topNode, FolderType fNodeType, PreferencesViewModel prefModel)
            : base(null, fNodeType, false, prefModel)
        {

            _topNode = topNode;
            // Only the Home top node is affected by the PreventSelectiveSync policy, and only Home
            // can get an enabled checkbox here, as long as the policy is off. Shared and Favorite
            // top nodes stay disabled.
            bool isDisableSelfService = ((this.NodeFolderType == FolderType.Home) && SyncCommon.Settings.Settings.Policy.PreventSelectiveSync);
            this.CheckBoxEnabled = ((this.NodeFolderType == FolderType.Home) && (!isDisableSelfService));
            if (_topNode.FolderData != null)
            {
                // The policy result is stored on the folder data so DisableCheckboxReason and
                // ShouldDisplayCheckboxToolTip can report it.
                _topNode.FolderData.IsDisabledSelectiveSync = isDisableSelfService;
            }
        }

        public override long SizeInBytes
        {
            get
            {
                long size = 0;
                // Home reads its size from its own folder data, or 0 when it has none; other top
                // nodes add up their children's sizes.
                if (this.NodeFolderType == FolderType.Home)
                {
                    size = (_topNode.FolderData != null) ? _topNode.FolderData.SizeInBytes : 0;
                }
                else
                {
                    foreach (TreeViewItemViewModel fm in this.Children)
                    {
                        size += fm.SizeInBytes;
                    }

                }
                return size;
            }
        }

        public override string Size
        {
            get
            {
                return Utils.Converters.ByteSizeToDisplayString(this.SizeInBytes);
            }
        }

        public override string ItemName
        {
            get
            {
                return _topNode.TopNodeName;
            }
        }

        public override string DisableCheckboxReason
        {
            get
            {
                string reason = string.Empty;

                if ((_topNode.FolderData != null) && _topNode.FolderData.IsDisabledSelectiveSync)
                {
                    reason = Properties.Resources.ToolTip_EnforcedFolderSync;
                }
                return reason;
            }
        }
        public override bool ShouldDisplayCheckboxToolTip
        {
            get
            {
                return _topNode.FolderData != null && _topNode.FolderData.IsDisabledSelectiveSync;
            }
        }
    }

    public class FolderViewModel : TreeViewItemViewModel
    {
        readonly FolderNodeData _folder;

        /// <summary>
        /// Only shared folders start with a placeholder child and load children on expand. The
        /// checkbox is enabled only when the folder is neither view-only nor enforced; the setter
        /// checks CanEnableCheckbox, which applies the same test.
        /// </summary>
        public FolderViewModel(FolderNodeData folder, FolderType fNodeType, TreeViewItemViewModel parentTop, PreferencesViewModel prefModel)
            : base(parentTop, fNodeType, fNodeType == FolderType.Shared ? true : false, prefModel)
        {
            _folder = folder;
            CheckBoxEnabled = !_folder.IsViewOnly && !IsEnforcedSelfOrChild();
        }

        public override string ItemName
        {
            get { return _folder.DisplayName; }
        }

        public override string Owner
        {
            get { return _folder.CreatorGetFullName(); }
        }

        public override string Size
        {
            get { return _folder.SizeString; }
        }

        public override long SizeInBytes
        {
            get { return _folder.SizeInBytes; }
        }

        public override int FileCount
        {
            get { return _folder.FileCount; }
        }

        public override string FolderID
        {
            get { return _folder.FolderId; }
        }

        public override bool CanEnableCheckbox
        {
            get
            {
                return !_folder.IsViewOnly && !IsEnforcedSelfOrChild();
            }
        }

        /// <summary>
        /// IsEnforced has three states: true means enforced, false means not, and null marks a
        /// subfolder that counts as enforced. So null gives true, false gives false, and a missing
        /// folder gives false.
        /// </summary>
        internal bool IsEnforcedSelfOrChild()
        {
            if (_folder != null)
            {
                if (_folder.IsEnforced.HasValue)
                {
                    return _folder.IsEnforced.HasValue ? _folder.IsEnforced.Value : false;
                }

                // is sub child, disable it
                return true;
            }

            return false;
        }

        public override string DisableCheckboxReason
        {
            get
            {
                string reason;
                // Reasons are checked in order: view-only, disabled by policy, subfolder of an
                // enforced folder (IsEnforced null), enforced. If none applies, the checkbox is
                // taken to be disabled because a parent is selected.
                if (this.IsViewOnly)
                {
                    reason = Properties.Resources.ToolTip_ViewOnlyFolder;
                }
                else if (_folder != null && _folder.IsDisabledSelectiveSync)
                {
                    reason = Properties.Resources.ToolTip_EnforcedFolderSync;
                }
                else if (_folder != null && _folder.IsEnforced == null)
                {
                    reason = Properties.Resources.ToolTip_SubFolderEnforcedSync;
                }
                else if (_folder != null && _folder.IsEnforced.HasValue && _folder.IsEnforced.Value)
                {
                    reason = Properties.Resources.ToolTip_EnforcedFolderSync;
                }
                else
                {
                    reason = Properties.Resources.ToolTip_ParentFolderSelected;
                }
                return reason;
            }
        }

        public override bool ShouldDisplayCheckboxToolTip
        {
            get
            {
                // The tooltip shows only while the checkbox is disabled and one of the reasons
                // holds; the checked test covers the parent-selected case.
                return !this.CheckBoxEnabled && (this.IsViewOnly || this.IsEnforcedSelfOrChild() || (_folder != null && _folder.IsDisabledSelectiveSync) || (this.IsChecked.HasValue ? this.IsChecked.Value : false));
            }
        }

        public override bool IsViewOnly
        {
            get
            {
                return _folder.IsViewOnly;
            }
        }

        public FolderNodeData FolderData
        {
            get
            {
                return _folder;
            }
        }

        /// <summary>
        /// Invoked when we expand a node, look for one level down.
        /// </summary>
        protected override void LoadChildren()
        {
            // Only shared folders pass the enforcement lookup to the child query; other types pass
            // null.
            Func<string, bool?> hasEnforcedSharedFolderIds = null;
            if (NodeFolderType == FolderType.Shared)
            {
                hasEnforcedSharedFolderIds = _prefModel.HasEnforcedSharedFolderIds;
            }

            List<FolderNodeData> folderList;

            // If the query fails, the node gets no children. The placeholder was already removed
            // in IsExpanded, so the node stays empty and is not queried again.
            try
            {
                folderList = _prefModel.GetChildFolderTags(_folder.FolderId, FolderData.LocalFullPath, hasEnforcedSharedFolderIds);
            }
            catch
            {
                folderList = new List<FolderNodeData>();
            }

            foreach (FolderNodeData folder in folderList)
            {
                FolderViewModel child = new FolderViewModel(folder, this.NodeFolderType, this, _prefModel);

                // if the parent folder is checked, just mark the child as checked
                // but disable it
                if (this.IsChecked ?? false)
                {
                    child.SetIsChecked(true, false, false);
                    child.CheckBoxEnabled = false;
                }
                else
                {
                    FolderType folderType;
                    // The child is checked when the synced type flags include every bit of this
                    // node's type.
                    _prefModel.IsFolderSynced(folder.FolderId, out folderType);
                    if ((folderType & this.NodeFolderType) == this.NodeFolderType)
                    {
                        child.SetIsChecked(true, false, false);
                    }
                    else
                    {
                        // if the user has *any* subfolder checked, make the tree node bold  by making the
                        // checkbox "maybe" checked
                        if (this.NodeFolderType == FolderType.Shared)
                        {
                            try
                            {
                                // A shared folder with sub-level jobs shows as partially checked.
                                // Errors from the lookup are ignored and leave the child
                                // unchecked.
                                if (_prefModel.FindSubLevelJobsInFolder(folder.FolderId, true).Count > 0)
                                {
                                    child.SetIsChecked(null, false, false);
                                }
                            }
                            catch { }
                        }
                    }

                    // enforced
                    if (this.NodeFolderType == FolderType.Shared)
                    {
                        // Enforcement overrides the sync state. True forces the child to checked.
                        // Null turns an unchecked child into a partial one and sets IsEnforced to
                        // null, so CanEnableCheckbox then refuses later attempts to enable this
                        // child's checkbox.
                        bool? ret = _prefModel.HasEnforcedSharedFolderIds(folder.FolderId);
                        if ((ret != null) && ret.Value)
                        {
                            child.SetIsChecked(true, false, false);
                        }
                        else if (ret == null)
                        {
                            if (child.IsChecked != null && !child.IsChecked.Value)
                            {
                                child.SetIsChecked(null, false, false);
                            }
                            child.FolderData.IsEnforced = null;
                        }
                    }
                }
                // Children are added without updating the parent, so this node's own state is not
                // recomputed while loading.
                this.Children.Add(child);
            }
        }

        protected override bool DeletedChildJobsPresent()
        {
           // Only shared folders ask the preferences model. The answer decides whether the uncheck
           // warning appears again after the node is dirty.
           return (this.NodeFolderType == FolderType.Shared ? _prefModel.DeletedChildJobsPresent(this.FolderID) : false);
        }

        protected override void SetCheckStateFromChildren()
        {
            // Any checked or partial child makes this folder partial, and all unchecked children
            // make it unchecked, so children alone never make it fully checked. For example,
            // [false, true] gives null, and [true, true] also gives null. The result is stored as
            // the baseline and passed on to the parent.
            bool? checkState = false; ;
            for (int i = 0; i < base.Children.Count; ++i)
            {
                bool? current = base.Children[i].IsChecked;
                // Any child that is checked or partially checked makes this node partially checked.
                if (current != false)
                {
                    checkState = null;
                    break;
                }
            }
            SetIsChecked(checkState, false, true);
        }
    }

    public class TreeViewItemViewModel : INotifyPropertyChanged
    {
        #region Data
        /// <summary>
        /// One shared placeholder is used by every lazily loaded node, and HasDummyChild detects it
        /// by reference.
        /// </summary>
        static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel();
        readonly ObservableCollection<TreeViewItemViewModel> _children;
        readonly TreeViewItemViewModel _parent;
        bool _isExpanded;
        bool _isSelected;
        protected readonly PreferencesViewModel _prefModel;
        FolderType _NodeFolderType;
        bool _CheckBoxEnabled;
        private bool? _previousUICheckState = false;
        private bool? _isChecked = false;
        /// <summary>
        /// Passing true for lazyLoadChildren adds the placeholder so the tree shows an expander
        /// before any real children are loaded.
        /// </summary>
        protected TreeViewItemViewModel(TreeViewItemViewModel parent, FolderType fNodeType, bool lazyLoadChildren, PreferencesViewModel prefModel)
        {
            _parent = parent;
            _NodeFolderType = fNodeType;
            _children = new ObservableCollection<TreeViewItemViewModel>();
            this.IsDirty = false;
            this.ChangeCancelled = false;
            _prefModel = prefModel;
            
            if (lazyLoadChildren)
            {
                _children.Add(DummyChild);
            }
        }

        // This is used to create the DummyChild instance.
        private TreeViewItemViewModel()
        {
            this.IsDirty = false;
            this.ChangeCancelled = false;
            _prefModel = null;
        }
        
        #endregion // Data

        #region Presentation Members

        public ObservableCollection<TreeViewItemViewModel> Children
        {
            get { return _children; }
        }

        public bool HasDummyChild
        {
            get { return Children.Count == 1 && Children[0] == DummyChild; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Expanding marks every ancestor as expanded up to the root. Children load on any set
            // while the placeholder is present, even a set to false. The placeholder is removed
            // before LoadChildren so that HasDummyChild is false during loading.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;

                // Lazy load the child items, if necessary.
                if (this.HasDummyChild)
                {
                    this.Children.Remove(DummyChild);
                    this.LoadChildren();
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        protected virtual void LoadChildren()
        {
        }

        public TreeViewItemViewModel Parent
        {
            get { return _parent; }
        }
        #endregion // Presentation Members

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The setter raises a change notification even when the value is the same.
        /// </summary>
        public FolderType NodeFolderType
        {
            get { return _NodeFolderType; }
            set { _NodeFolderType = value; OnPropertyChanged("NodeFolderType"); }
        }
        public bool ChangeCancelled { get; set; }

        public virtual string ItemName
        {
            get { return string.Empty; }
        }
        public virtual string Owner
        {
            get { return string.Empty; }
        }
        public virtual string Size
        {
            get { return string.Empty; }
        }
        public virtual long SizeInBytes
        {
            get { return 0; }
        }
        public virtual int FileCount
        {
            get { return 0; }
        }
        public virtual string FolderID
        {
            get { return string.Empty; }
        }
        public virtual bool CanEnableCheckbox
        {
            get { return true; }
        }

        public virtual string DisableCheckboxReason
        {
            get { return string.Empty; }
        }

        public virtual bool ShouldDisplayCheckboxToolTip
        {
            get { return false; }
        }

        public virtual bool IsViewOnly
        {
            get { return false; }
        }

        /// <summary>
        /// The switch matches exact enum values only. Home, and any value that is not Favorite or
        /// Shared, gets the personal icon.
        /// </summary>
        public virtual string IconImagePath
        {
            get
            {
                string image;

                switch (this.NodeFolderType)
                {
                    case FolderType.Favorite:
                        image = @"resources\favorites_folder.ico";
                        break;
                    case FolderType.Shared:
                        image = @"resources\shared_folder.ico";
                        break;
                    default:
                        image = @"resources\personal_folder.ico";
                        break;
                }
                return image;
            }
        }

        protected virtual bool DeletedChildJobsPresent()
        {
            return false;
        }
        #endregion

        #region INotify Handlers
        public bool CheckBoxEnabled
        {
            get
            {
                return _CheckBoxEnabled;
            }
            set
            {
                // Disabling is always allowed, but enabling needs CanEnableCheckbox. A refused set
                // keeps the old value and raises no notification. The tooltip flag is notified as
                // well because it depends on this value.
                if (this.CanEnableCheckbox || !value)
                {
                    _CheckBoxEnabled = value;
                    OnPropertyChanged("CheckBoxEnabled");
                    OnPropertyChanged("ShouldDisplayCheckboxToolTip");
                }

            }
        }

        public bool? PreviousUICheckState
        {
            get { return _previousUICheckState; }
            set { _previousUICheckState = value; }
        }

        /// <summary>
        /// Only a definite value goes down, and only to loaded children, so a partial state never
        /// reaches the children. The parent recomputes its state from all of its children.
        /// </summary>
        public void PropagateCheckValue(bool updateChildren, bool updateParent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Ensure that we dont propagate the dummy children
            if (updateChildren && _isChecked.HasValue && !this.HasDummyChild)
            {
                foreach (TreeViewItemViewModel child in this.Children)
                    child.SetCheckStateFromParent(_isChecked.Value);
            }

            if (updateParent && _parent != null)
                _parent.SetCheckStateFromChildren();
            trace.Exit();
        }

        /// <summary>
        /// updateChildren is true, so the value cascades through the whole loaded subtree. It is
        /// not stored as the baseline, so a node whose original value differs becomes dirty.
        /// Non-Home nodes lock their checkbox while the parent is checked; Home locks only when it
        /// is checked and the policy is on.
        /// </summary>
        protected virtual void SetCheckStateFromParent(bool parentCheckState)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log("Parent Check State is {0}", parentCheckState);
            SetIsChecked(parentCheckState, true, false, false);
            if (this.NodeFolderType != FolderType.Home)
            {
                CheckBoxEnabled = !parentCheckState;
            }
            else
            {
                if (parentCheckState && SyncCommon.Settings.Settings.Policy.PreventSelectiveSync)
                {
                    CheckBoxEnabled = false;
                }
                else
                {
                    CheckBoxEnabled = true;
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// This is the baseline from programmatic sets, and the IsDirty test compares user changes
        /// against it.
        /// </summary>
        private bool? OriginalIsChecked
        {
            get;
            set;
        }

        // Gets/sets the state of the associated UI toggle (ex. CheckBox).
        public bool? IsChecked
        {
            get { return _isChecked; }
            // In normal (non-setup) mode, an uncheck warns when the node is not yet dirty, or when
            // it is a shared folder with deleted child jobs. Cancel or closing the box cancels the
            // change and re-notifies IsChecked so the binding shows the stored value again.
            // Setting true or null never warns. An accepted change is stored without propagation;
            // PropagateCheckValue is the public step that propagates.
            set
            {
                FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

                this.ChangeCancelled = false;
                if (!_prefModel.SetupMode)
                {
                    // if dirty is false, then the user has not interacted with the tree yet. otherwise, user has made some changes
                    // so show the warning
                    if ((this.IsDirty == false) || this.DeletedChildJobsPresent())
                    {
                        // if we are unchecking, show a warning to the user
                        if ((value == false ))
                        {
                            MessageBoxResult res = WPFCustomMessageBox.CustomMessageBox.ShowOKCancel(Properties.Resources.TreeUncheck_Warning,
                                Properties.Resources.ProductName, Properties.Resources.Button_Continue,
                                Properties.Resources.Button_Cancel, MessageBoxImage.Warning);
                            if (res == MessageBoxResult.Cancel || res == MessageBoxResult.None)
                            {
                                // skip change
                                this.ChangeCancelled = true;
                            }
                        }
                    }
                }

                if (!this.ChangeCancelled)
                {
                    // This keeps the state from before the accepted change.
                    this.PreviousUICheckState = this.IsChecked;
                    SetIsChecked(value, false, false, false);
                }
                else
                {
                    // Notify UI
                    OnPropertyChanged("IsChecked");
                }
                trace.Exit();
            }

        }

        /// <summary>
        /// A view-only node refuses a true value but still accepts null or false. The baseline or
        /// dirty flag is updated before the no-change exit, so a repeated value can still move the
        /// baseline. Propagation runs before this node's IsChecked notification.
        /// </summary>
        public void SetIsChecked(bool? value, bool updateChildren=false, bool updateParent=false, bool SetAsOriginalValue=true)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            trace.Log("Setting value to {0}", !value.HasValue? "null" : value.Value ? "true" : "false");
            if (this.IsViewOnly && value != null && value.Value)
            {
                trace.Log("Folder is view only");
                trace.Exit();
                return;
            }

            if (SetAsOriginalValue)
            {
                this.OriginalIsChecked = value;
            }
            else 
            {
                // We are setting the user selection. Mark this one as dirty
                if (value != this.OriginalIsChecked)
                {
                    this.IsDirty = true;
                }
            }

            // Nothing to do
            if (value == _isChecked)
            {
                trace.Log("Folder check is already same as value. Ignoring");
                trace.Exit();
                return;
            }

            _isChecked = value;

            PropagateCheckValue(updateChildren, updateParent);
            OnPropertyChanged("IsChecked");
            trace.Exit();
        }

        /// <summary>
        /// All children with the same state give that state, a mix gives null, and no children
        /// gives null. For example, [true, true] gives true, and [true, false] gives null. The
        /// result becomes the baseline and moves on up to the parent.
        /// </summary>
        protected virtual void SetCheckStateFromChildren()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool? checkState = null;

            // Iterate over all children to see if they are all checked or none are checked, which determines the 
            // tristate check state of this node.
            for (int i = 0; i < this.Children.Count; ++i)
            {
                bool? current = this.Children[i].IsChecked;
                if (i == 0)
                    checkState = current;
                else if (checkState != current)
                {
                    // If any child is different state than another, set to null.
                    checkState = null;
                    break;
                }
            }

            // If every child of the Home top node is unchecked, Home still shows as partial.
            if (checkState == false && this.NodeFolderType == FolderType.Home)
            {
                //this is the top node (Home) - we want it to turn blue even if all folders are unchecked!
                checkState = null;
            }

            // update our state and cascade it to our parent.
            SetIsChecked(checkState, false, true);
            trace.Exit();
        }
        #endregion

        /// <summary>
        /// This is set to true only in SetIsChecked for non-baseline changes. In these classes it
        /// goes back to false only in the constructors.
        /// </summary>
        public bool IsDirty { get; set; }
    }
}
