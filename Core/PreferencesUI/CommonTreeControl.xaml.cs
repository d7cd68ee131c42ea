/*
 * Hosts a tree list of folder view models where checking a box or expanding a node shows a busy
 * overlay, does the slow work on a thread-pool thread and sends view-model updates back through
 * the Dispatcher. Model and BusyIndicatorOverlay are dependency properties the host sets after
 * loading, and both handlers use them as they are. Children enter the tree only when a node first
 * expands, and a custom sort puts top-level Home, Shared and Favorite nodes ahead of the others.
 * The automation peer classes add each cell's visual descendants to UI automation and keep one
 * cell peer per column for each row.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Automation;
using DevExpress.Xpf.Grid.TreeList;
using PreferencesUI.Controls;
using PreferencesUI.ViewModel;
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PreferencesUI
{
    /// <summary>
    /// Interaction logic for CommonTreeControl.xaml
    /// </summary>
    public partial class CommonTreeControl : UserControl
    {
        //Define how Properties are exposed
        //Need to use both View Button Click and View Expanding
        public static readonly DependencyProperty ModelProperty = DependencyProperty
               .Register("Model", typeof(PreferencesViewModel), typeof(CommonTreeControl));


        /// <summary>
        /// Overlay shown while background work runs; the hosting window or control assigns it after
        /// its data has loaded, next to Model.
        /// </summary>
        public static readonly DependencyProperty BusyIndicatorOverlayProperty = DependencyProperty
            .Register("BusyIndicatorOverlay", typeof(ProgressOverlay), typeof(CommonTreeControl));



        public CommonTreeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// View model that receives job folder changes, size recalculations and selection notices
        /// from the click handler; it is null until the host assigns it.
        /// </summary>
        public PreferencesViewModel Model
        {
            get { return (PreferencesViewModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public ProgressOverlay BusyIndicatorOverlay
        {
            get { return (ProgressOverlay)GetValue(BusyIndicatorOverlayProperty); }
            set { SetValue(BusyIndicatorOverlayProperty, value); }
        }

        /// <summary>
        /// Copies the clicked checkbox state onto the row's tree node model. Unless the model then
        /// reports ChangeCancelled, it queues work on a pool thread that updates shared job
        /// folders, recalculates the total size, propagates the check value and reports the
        /// selection.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            CheckBox cb = e.OriginalSource as CheckBox;
            GridCellData cellData = cb.DataContext as GridCellData;
            // Level 0 is a top-level node; the value is taken here, before the work is queued, and
            // is used by AddSubLevelJobFolder and the level > 1 test below.
            int level = cellData.RowData.Level;
            if (cellData != null && cellData.RowData != null && cellData.RowData.Row != null)
            {
                var treenodemodel = cellData.RowData.Row as TreeViewItemViewModel;
                if (treenodemodel != null)
                {  
                    trace.Log("Item name clicked - {0}. Current treemodel state is {1} Checkbox Control state is {2}",
                        treenodemodel.ItemName, treenodemodel.IsChecked == true ? "Checked" : (treenodemodel.IsChecked == null)? "null" : "Unchecked",
                        cb.IsChecked == true ? "Checked" : (cb.IsChecked == null) ? "null" : "Unchecked");
                    // The model state is taken from the checkbox after the click, and
                    // ChangeCancelled is read only after this assignment.
                    treenodemodel.IsChecked = cb.IsChecked;
                    trace.Log("Item name clicked - {0}. Updated treemodel state is {1}",
                        treenodemodel.ItemName, treenodemodel.IsChecked == true ? "Checked" : (treenodemodel.IsChecked == null) ? "null" : "Unchecked");
                    if (!treenodemodel.ChangeCancelled)
                    {
                        // The overlay is shown on the UI thread before queuing, and the pool
                        // thread hides it through the Dispatcher once recalculation and
                        // propagation have run.
                        BusyIndicatorOverlay.Visibility = Visibility.Visible;
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate (object arg)
                        {
                            // Only Shared folders keep sub-level job folder entries; other folder
                            // types go straight to the size recalculation.
                            if (treenodemodel.NodeFolderType == FolderType.Shared)
                            {
                                if (treenodemodel.IsChecked == true)
                                {
                                    // A checked shared folder becomes a job entry that carries its
                                    // size and the ids of its ancestor folders.
                                    var jobInfo = new DataModel.JobFolderSizeInfo
                                    {
                                        SizeInBytes = treenodemodel.SizeInBytes,
                                        BreadCrumbFolderIds = new System.Collections.Generic.List<string>()
                                    };
                                    // Walks up the parents while they are FolderViewModel
                                    // instances and inserts each id at the front, so the list runs
                                    // from the outermost folder down to the direct parent. For
                                    // example, direct parent B inside A first gives [B], then [A,
                                    // B].
                                    TreeViewItemViewModel folderVM = treenodemodel.Parent;
                                    while (folderVM != null && folderVM as FolderViewModel != null)
                                    {
                                        jobInfo.BreadCrumbFolderIds.Insert(0, folderVM.FolderID);
                                        folderVM = folderVM.Parent;
                                    }
                                    this.Dispatcher.Invoke(() => {
                                        Model.AddSubLevelJobFolder(treenodemodel.FolderID, jobInfo, level);
                                    });
                                }

                                else if (treenodemodel.PreviousUICheckState == true && treenodemodel.IsChecked == false && level > 1)
                                {
                                    // A nested folder (level above 1) that was fully checked and
                                    // is now unchecked removes only its own job folder entry.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        Model.RemoveSubLevelJobFolder(treenodemodel.FolderID, false);
                                    });
                                }
                                else if (treenodemodel.PreviousUICheckState == null && treenodemodel.IsChecked == false)
                                {
                                    // A folder that was in the indeterminate (null) state and is
                                    // now unchecked drops every sub-level job folder entry under
                                    // its id.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        Model.RemoveAllSubLevelJobFolders(treenodemodel.FolderID);
                                    });
                                }

                            }
                            // Size recalculation runs for every folder type and always goes
                            // through the UI thread.
                            this.Dispatcher.Invoke(() =>
                                {
                                    Model.RecalculateTotalSizeByChange(treenodemodel);
                                });
                            // Propagation runs on the pool thread itself, so the overlay stays
                            // visible until it returns.
                            treenodemodel.PropagateCheckValue(true, true);
                            this.Dispatcher.Invoke(() =>
                                {
                                    BusyIndicatorOverlay.Visibility = Visibility.Collapsed;
                                });
                            //Notify the model that selection has changed so the update Done button can be enabled.
                            if (treenodemodel.IsChecked != null)
                            {
                                // An indeterminate (null) result sends no notice; true or false is
                                // passed on as the new selection state.
                                this.Dispatcher.Invoke(() =>
                                {
                                    Model.RaiseTreeSelectionModified((bool)treenodemodel.IsChecked);
                                });
                            }

                        });
                    }

                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Fills a node's children when it expands. IsExpanded is set on a pool thread, then each
        /// child view model is wrapped in a TreeListNode on the UI thread. A node whose model
        /// already reports IsExpanded is skipped, so a later expansion does not add the children
        /// again.
        /// </summary>
        private void treeListView_NodeExpanding(object sender, DevExpress.Xpf.Grid.TreeList.TreeListNodeAllowEventArgs e)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            TreeListNode Node = e.Node;
            if (Node.Content is TreeViewItemViewModel)
            {
                var nodeModel = Node.Content as TreeViewItemViewModel;
                if (!nodeModel.IsExpanded)
                {
                    BusyIndicatorOverlay.Visibility = Visibility.Visible;
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate(object arg)
                    {
                        // IsExpanded is set before Children is read on the UI thread, so the child
                        // list is read only after this setter returns.
                        nodeModel.IsExpanded = true;
                        this.Dispatcher.Invoke(() =>
                        {
                            // BeginDataUpdate batches the node additions so the tree refreshes
                            // once, at EndDataUpdate.
                            treeList.BeginDataUpdate();
                            foreach (TreeViewItemViewModel childModel in nodeModel.Children)
                            {
                                TreeListNode child = new TreeListNode
                                {
                                    Content = childModel
                                };
                                // The expand arrow shows only for children that have children of
                                // their own; their nodes are filled in when they in turn expand.
                                child.IsExpandButtonVisible = childModel.Children.Count > 0 ? DevExpress.Utils.DefaultBoolean.True : DevExpress.Utils.DefaultBoolean.False;
                                Node.Nodes.Add(child);
                            }
                            BusyIndicatorOverlay.Visibility = Visibility.Collapsed;
                            treeList.EndDataUpdate();
                        });
                    });
                }
            }
            trace.Exit();

        }

        /// <summary>
        /// Compares Node1 with Node2 into e.Result (negative, zero or positive) and marks the event
        /// handled, so the grid uses this result.
        /// </summary>
        private void view_CustomColumnSort(object sender, TreeListCustomColumnSortEventArgs e)
        {
            // A missing column or node compares equal, and Handled is not set on this path.
            if (e.Column == null || e.Node1 == null || e.Node2 == null)
            {
                e.Result = 0;
                return;
            }
            var nodeModel1 = e.Node1.Content as TreeViewItemViewModel;
            var nodeModel2 = e.Node2.Content as TreeViewItemViewModel;
            //Special cases for Home, Shared, Favorite - always sort them in that order - expecting only one of each type
            if (e.Node1.Level == 0 || e.Node2.Level == 0)
            {
                // When either node is top level, Home comes first, then Shared, then Favorite, and
                // the sign flips for descending order. For example, Home as Node1 gives -1
                // ascending and 1 descending.
                if (nodeModel1.NodeFolderType == FolderType.Home)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? -1 : 1;
                    e.Handled = true;
                    return;
                }
                else if (nodeModel2.NodeFolderType == FolderType.Home)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? 1 : -1;
                    e.Handled = true;
                    return;
                }
                if (nodeModel1.NodeFolderType == FolderType.Shared)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? -1 : 1;
                    e.Handled = true;
                    return;
                }
                else if (nodeModel2.NodeFolderType == FolderType.Shared)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? 1 : -1;
                    e.Handled = true;
                    return;
                }
                if (nodeModel1.NodeFolderType == FolderType.Favorite)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? -1 : 1;
                    e.Handled = true;
                    return;
                }
                else if (nodeModel2.NodeFolderType == FolderType.Favorite)
                {
                    e.Result = e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? 1 : -1;
                    e.Handled = true;
                    return;
                }
                // Two top-level nodes of none of these three types compare equal.
                e.Result = 0;
                e.Handled = true;
                return;
            }

            // Below the top level, the column picks the key. For ItemName, names are compared with
            // string.CompareTo, which is culture-sensitive, and a missing model or name counts as
            // an empty string.
            if (e.Column.FieldName == "ItemName")
            {
                // do custom sort
                if (e.Node1.Level > 0 )
                {
                    String item1Name = "";
                    String item2Name = "";
                    if (nodeModel1 != null && nodeModel1.ItemName != null)
                        item1Name = nodeModel1.ItemName;
                    if (nodeModel2 != null && nodeModel2.ItemName != null)
                        item2Name = nodeModel2.ItemName;
                    e.Result = item1Name.CompareTo(item2Name);
                }
            }
            else if (e.Column.FieldName == "Size")
            {
                // Size compares SizeInBytes numerically as -1, 0 or 1; a missing first model sorts
                // before a present second one.
                if (nodeModel1 != null)
                {
                    e.Result = (nodeModel1.SizeInBytes == nodeModel2.SizeInBytes) ? 0 : ((nodeModel1.SizeInBytes > nodeModel2.SizeInBytes) ? 1 : -1); 
                }
                else if (nodeModel2 != null)
                {
                    e.Result = -1;
                }
                else
                {
                    e.Result = 0;
                }
            }
            else
            {
                // Any other column compares the Owner strings, using an empty string for a missing
                // model.
                String ownerName1 = "";
                String ownerName2 = "";
                if (nodeModel1 != null)
                    ownerName1 = nodeModel1.Owner;
                if (nodeModel2 != null)
                    ownerName2 = nodeModel2.Owner;
                e.Result = ownerName1.CompareTo(ownerName2);
            }
            // comparison is handled, no more processing
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tree list control that supplies the custom automation peer below and makes its current peer
    /// reachable through GetPeer.
    /// </summary>
    public class MyTreeListControl : TreeListControl
    {
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new MyTreeListControlAutomationPeer(this);
        }


        /// <summary>
        /// Makes the control's AutomationPeer value reachable from outside the class.
        /// </summary>
        public AutomationPeer GetPeer()
        {
            return this.AutomationPeer;
        }
    }

    public class MyTreeListControlAutomationPeer : TreeListControlAutomationPeer
    {
        public MyTreeListControlAutomationPeer(TreeListControl tlc) : base(tlc) { }

        /// <summary>
        /// Each row gets the custom row peer, so its cells use MyGridCellAutomationPeer.
        /// </summary>
        protected override AutomationPeer CreateRowPeer(int rowHandle)
        {
            return new MyTreeListRowAutomationPeer(rowHandle, TreeListControl);
        }
    }

    public class MyTreeListRowAutomationPeer : GridRowAutomationPeer
    {
        /// <summary>
        /// Cache of cell peers by column index. Each peer is created on first request and reused
        /// afterwards, so repeated queries for a column return the same instance.
        /// </summary>
        Dictionary<int, MyGridCellAutomationPeer> cellPeers;
        public MyTreeListRowAutomationPeer(int rowHandle, DataControlBase dataControl)
            : base(rowHandle, dataControl)
        {
            cellPeers = new Dictionary<int, MyGridCellAutomationPeer>();
        }
        /// <summary>
        /// The force flag is not consulted; a cached peer is returned whenever one exists.
        /// </summary>
        protected override GridCellAutomationPeer GetCellPeer(int columnIndex, bool force = false)
        {
            MyGridCellAutomationPeer peer = null;
            if (!cellPeers.TryGetValue(columnIndex, out peer))
            {
                peer = new MyGridCellAutomationPeer(this.RowHandle, columnIndex, this.DataControl);
                cellPeers[columnIndex] = peer;
            }
            return peer;
        }
    }

    public class MyGridCellAutomationPeer : GridCellAutomationPeer
    {
        public MyGridCellAutomationPeer(int rowHandle, int columnIndex, DataControlBase dataControl)
            : base(rowHandle, columnIndex, dataControl)
        {
        }
        private delegate bool IteratorCallback(AutomationPeer peer);

        /// <summary>
        /// Adds the automation peers of the cell element's visual descendants to the base children.
        /// The callback always returns false, so the walk never stops early.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore()
        {
            List<AutomationPeer> children = base.GetChildrenCore();
            Iterate(((TreeListControl)DataControl).View.GetCellElementByRowHandleAndColumn(RowHandle, Column),
                new IteratorCallback(delegate(AutomationPeer peer)
                    {
                        children.Add(peer);
                        return false;
                    })
                );


            return children;
        }

        /// <summary>
        /// Depth-first walk below parent. A child that yields an automation peer is passed to the
        /// callback and its subtree is skipped; a child without a peer is searched recursively. A
        /// true result from the callback at any depth ends the whole walk and is returned; a null
        /// parent returns false.
        /// </summary>
        private static bool Iterate(DependencyObject parent, IteratorCallback callback)
        {
            bool processed = false;

            if (parent != null)
            {
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count && !processed; i++)
                {
                    DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                    AutomationPeer peer;
                    if (child != null)
                    {
                        if (child is UIElement)
                        {
                            if ((peer = UIElementAutomationPeer.CreatePeerForElement((UIElement)child)) != null)
                            {
                                processed = callback(peer);
                                continue;
                            }
                        }
                        if (child is UIElement3D)
                        {
                            if ((peer = UIElement3DAutomationPeer.CreatePeerForElement((UIElement3D)child)) != null)
                            {
                                processed = callback(peer);
                                continue;
                            }
                        }
                    }
                    processed = Iterate(child, callback);
                }
            }

            return processed;
        }
    }
}
