// Stand-in for the DevExpress WPF grid (commercial, served by no registry here): the tree list,
// its columns, nodes and events, and its UI Automation peers, with only the members that the
// preferences window's folder tree (002 CommonTreeControl) uses. It keeps the columns, the view
// and the nodes it is given; it draws no rows, so it raises no expanding or sorting of its own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Grid.TreeList;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True,
        False
    }
}

namespace DevExpress.Data
{
    public enum ColumnSortOrder
    {
        None,
        Ascending,
        Descending
    }

    public enum ColumnSortMode
    {
        Default,
        Custom
    }
}

namespace DevExpress.Xpf.Grid
{
    public class DataControlBase : Control
    {
        public DataControlBase()
        {
            Columns = new ObservableCollection<TreeListColumn>();
        }

        public ObservableCollection<TreeListColumn> Columns { get; }
    }

    [ContentProperty("View")]
    public class TreeListControl : DataControlBase
    {
        private int _dataUpdates;

        public TreeListView View { get; set; }

        protected AutomationPeer AutomationPeer
        {
            get { return UIElementAutomationPeer.CreatePeerForElement(this); }
        }

        /// <summary>
        /// Changes to the nodes between BeginDataUpdate and EndDataUpdate are shown together.
        /// </summary>
        public void BeginDataUpdate()
        {
            _dataUpdates++;
        }

        public void EndDataUpdate()
        {
            if (_dataUpdates > 0 && --_dataUpdates == 0)
            {
                InvalidateVisual();
            }
        }
    }

    public class TreeListColumn : DependencyObject
    {
        public string FieldName { get; set; }
        public ColumnSortMode SortMode { get; set; }
        public ColumnSortOrder SortOrder { get; set; }
        public DataTemplate CellTemplate { get; set; }
    }

    /// <summary>
    /// In DevExpress the view is a control in the visual tree, but here it is only a
    /// DependencyObject, so it has no template, layout or rendering of its own.
    /// </summary>
    public class TreeListView : DependencyObject
    {
        public TreeListView()
        {
            Nodes = new TreeListNodeCollection(null);
        }

        public TreeListNodeCollection Nodes { get; }
        public bool AutoWidth { get; set; }

        public event TreeListNodeAllowEventHandler NodeExpanding;
        public event TreeListCustomColumnSortEventHandler CustomColumnSort;

        /// <summary>
        /// The element that shows the cell: none, as the stand-in draws no rows.
        /// </summary>
        public FrameworkElement GetCellElementByRowHandleAndColumn(int rowHandle, TreeListColumn column)
        {
            // DevExpress gives the cell's element while that row is shown on screen, but this stub
            // returns null for every row and column, so code that uses the element has to allow
            // for null.
            return null;
        }
    }

    public class TreeListNode
    {
        public TreeListNode()
        {
            Nodes = new TreeListNodeCollection(this);
        }

        public object Content { get; set; }
        public TreeListNodeCollection Nodes { get; }
        public TreeListNode ParentNode { get; internal set; }
        public DefaultBoolean IsExpandButtonVisible { get; set; }

        /// <summary>
        /// 0 for a node of the view, one more for each parent above.
        /// </summary>
        public int Level
        {
            get { return ParentNode == null ? 0 : ParentNode.Level + 1; }
        }
    }

    public class TreeListNodeCollection : Collection<TreeListNode>
    {
        private readonly TreeListNode _owner;

        public TreeListNodeCollection(TreeListNode owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, TreeListNode item)
        {
            item.ParentNode = _owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// What a cell's template is bound to: the row's object and level.
    /// </summary>
    public class GridCellData
    {
        public RowData RowData { get; set; }
    }

    public class RowData
    {
        public object Row { get; set; }
        public int Level { get; set; }
    }

    public delegate void TreeListCustomColumnSortEventHandler(object sender, TreeListCustomColumnSortEventArgs e);

    public class TreeListCustomColumnSortEventArgs : EventArgs
    {
        public TreeListCustomColumnSortEventArgs(TreeListColumn column, TreeListNode node1, TreeListNode node2, ColumnSortOrder sortOrder)
        {
            Column = column;
            Node1 = node1;
            Node2 = node2;
            SortOrder = sortOrder;
        }

        public TreeListColumn Column { get; }
        public TreeListNode Node1 { get; }
        public TreeListNode Node2 { get; }
        public ColumnSortOrder SortOrder { get; }
        public int Result { get; set; }
        public bool Handled { get; set; }
    }
}

namespace DevExpress.Xpf.Grid.TreeList
{
    public delegate void TreeListNodeAllowEventHandler(object sender, TreeListNodeAllowEventArgs e);

    public class TreeListNodeAllowEventArgs : EventArgs
    {
        public TreeListNodeAllowEventArgs(TreeListNode node)
        {
            Node = node;
        }

        public TreeListNode Node { get; }
    }
}

namespace DevExpress.Xpf.Grid.Automation
{
    /// <summary>
    /// The tree list's peer: one row peer for each node of its view.
    /// </summary>
    public class TreeListControlAutomationPeer : FrameworkElementAutomationPeer
    {
        public TreeListControlAutomationPeer(TreeListControl treeListControl) : base(treeListControl)
        {
        }

        public TreeListControl TreeListControl
        {
            get { return (TreeListControl)Owner; }
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            var rows = new List<AutomationPeer>();
            for (int rowHandle = 0; TreeListControl.View != null && rowHandle < TreeListControl.View.Nodes.Count; rowHandle++)
            {
                rows.Add(CreateRowPeer(rowHandle));
            }

            return rows;
        }

        protected virtual AutomationPeer CreateRowPeer(int rowHandle)
        {
            return new GridRowAutomationPeer(rowHandle, TreeListControl);
        }
    }

    /// <summary>
    /// A row's peer: one cell peer for each column.
    /// </summary>
    public class GridRowAutomationPeer : FrameworkElementAutomationPeer
    {
        public GridRowAutomationPeer(int rowHandle, DataControlBase dataControl) : base(dataControl)
        {
            RowHandle = rowHandle;
        }

        public int RowHandle { get; }

        public DataControlBase DataControl
        {
            get { return (DataControlBase)Owner; }
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            var cells = new List<AutomationPeer>();
            for (int columnIndex = 0; columnIndex < DataControl.Columns.Count; columnIndex++)
            {
                cells.Add(GetCellPeer(columnIndex));
            }

            return cells;
        }

        protected virtual GridCellAutomationPeer GetCellPeer(int columnIndex, bool force = false)
        {
            return new GridCellAutomationPeer(RowHandle, columnIndex, DataControl);
        }
    }

    public class GridCellAutomationPeer : FrameworkElementAutomationPeer
    {
        public GridCellAutomationPeer(int rowHandle, int columnIndex, DataControlBase dataControl) : base(dataControl)
        {
            RowHandle = rowHandle;
            Column = dataControl.Columns[columnIndex];
        }

        public int RowHandle { get; }
        public TreeListColumn Column { get; }

        public DataControlBase DataControl
        {
            get { return (DataControlBase)Owner; }
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            return new List<AutomationPeer>();
        }
    }
}
