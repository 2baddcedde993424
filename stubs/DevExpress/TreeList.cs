// Stand-in for the DevExpress TreeList control (DevExpress.XtraTreeList with its Columns and Nodes
// namespaces): a model of columns and nodes, either bound to a DataTable (hierarchy from the key
// and parent fields, cells written through to the rows) or filled unbound with AppendNode, with
// selection, focused node and their events. It is shown through an inner ListView in Details view
// (children indented under expanded parents; double-click edits an editable cell).
namespace DevExpress.XtraTreeList
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using DevExpress.Utils;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraTreeList.Columns;
    using DevExpress.XtraTreeList.Nodes;

    public enum ShowButtonModeEnum
    {
        Default,
        ShowAlways,
        ShowForFocusedRow,
        ShowForFocusedCell,
        ShowOnlyInEditor
    }

    public enum DrawFocusRectStyle
    {
        None,
        CellFocus,
        RowFocus,
        RowFullFocus
    }

    public class FocusedNodeChangedEventArgs : EventArgs
    {
        public FocusedNodeChangedEventArgs(TreeListNode oldNode, TreeListNode node)
        {
            OldNode = oldNode;
            Node = node;
        }

        public TreeListNode OldNode { get; }

        public TreeListNode Node { get; }
    }

    public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);

    /// <summary>
    /// Stored only: nothing in this stub reads AutoMoveRowFocus or MoveOnEdit, so they change no
    /// navigation here, unlike DevExpress, where these flags control how focus moves between cells
    /// and rows.
    /// </summary>
    public class TreeListOptionsNavigation
    {
        public bool AutoMoveRowFocus { get; set; }
        public bool MoveOnEdit { get; set; } = true;
    }

    /// <summary>
    /// Behaviour options; the older AutoMoveRowFocus/MoveOnEdit names share OptionsNavigation's values.
    /// </summary>
    public class TreeListOptionsBehavior
    {
        private readonly TreeListOptionsNavigation navigation;

        internal TreeListOptionsBehavior(TreeListOptionsNavigation navigation)
        {
            this.navigation = navigation;
        }

        public bool Editable { get; set; } = true;
        /// <summary>
        /// ResizeNodes is stored only and never read here; DevExpress uses it to let the user
        /// resize node heights.
        /// </summary>
        public bool ResizeNodes { get; set; } = true;

        public bool AutoMoveRowFocus
        {
            get { return navigation.AutoMoveRowFocus; }
            set { navigation.AutoMoveRowFocus = value; }
        }

        public bool MoveOnEdit
        {
            get { return navigation.MoveOnEdit; }
            set { navigation.MoveOnEdit = value; }
        }
    }

    /// <summary>
    /// No context menus exist in this stub, so these flags have no effect; DevExpress uses them to
    /// enable the column header and footer menus.
    /// </summary>
    public class TreeListOptionsMenu
    {
        public bool EnableColumnMenu { get; set; } = true;
        public bool EnableFooterMenu { get; set; } = true;
    }

    public class TreeListOptionsSelection
    {
        /// <summary>
        /// EnableAppearanceFocusedCell is never read here, since cells are not drawn one by one;
        /// DevExpress uses it to paint the focused cell apart from its row.
        /// </summary>
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool MultiSelect { get; set; }
    }

    public class TreeListOptionsLayout
    {
        public bool AddNewColumns { get; set; } = true;
    }

    /// <summary>
    /// View options; the older ShowFocusedFrame maps onto FocusRectStyle.
    /// </summary>
    public class TreeListOptionsView
    {
        /// <summary>
        /// Of the view options, only these are read: ShowColumns (header visibility), ShowHorzLines
        /// (the list view's grid lines, which also draw vertical lines), AutoWidth and the even/odd
        /// row flags. Indicator, buttons, root lines, preview and focus rectangle settings have no
        /// effect here, whereas DevExpress honours them all.
        /// </summary>
        public bool AutoCalcPreviewLineCount { get; set; }
        public bool AutoWidth { get; set; } = true;
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
        public DrawFocusRectStyle FocusRectStyle { get; set; } = DrawFocusRectStyle.CellFocus;
        public bool ShowButtons { get; set; } = true;
        public bool ShowColumns { get; set; } = true;
        public bool ShowHorzLines { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
        public bool ShowPreview { get; set; }
        public bool ShowRoot { get; set; } = true;
        public bool ShowVertLines { get; set; } = true;

        public bool ShowFocusedFrame
        {
            get { return FocusRectStyle != DrawFocusRectStyle.None; }
            set { FocusRectStyle = value ? DrawFocusRectStyle.CellFocus : DrawFocusRectStyle.None; }
        }
    }

    /// <summary>
    /// Only the back colours of Empty, EvenRow and OddRow are applied; every other appearance, and
    /// all fonts and fore colours, are ignored here. DevExpress paints each of these elements from
    /// its appearance.
    /// </summary>
    public class TreeListAppearanceCollection
    {
        public AppearanceObject Empty { get; } = new AppearanceObject();
        public AppearanceObject EvenRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedCell { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject FooterPanel { get; } = new AppearanceObject();
        public AppearanceObject GroupButton { get; } = new AppearanceObject();
        public AppearanceObject GroupFooter { get; } = new AppearanceObject();
        public AppearanceObject HideSelectionRow { get; } = new AppearanceObject();
        public AppearanceObject HorzLine { get; } = new AppearanceObject();
        public AppearanceObject OddRow { get; } = new AppearanceObject();
        public AppearanceObject Preview { get; } = new AppearanceObject();
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject SelectedRow { get; } = new AppearanceObject();
        public AppearanceObject TreeLine { get; } = new AppearanceObject();
        public AppearanceObject VertLine { get; } = new AppearanceObject();
    }

    /// <summary>
    /// The selected nodes. Without MultiSelect, Add replaces the selection.
    /// </summary>
    public class TreeListMultiSelection : IEnumerable<TreeListNode>
    {
        private readonly TreeList owner;
        private readonly List<TreeListNode> nodes = new List<TreeListNode>();

        internal TreeListMultiSelection(TreeList owner)
        {
            this.owner = owner;
        }

        public int Count => nodes.Count;

        public TreeListNode this[int index] => nodes[index];

        public bool Contains(TreeListNode node) => nodes.Contains(node);

        public void Add(TreeListNode node)
        {
            if (node == null || nodes.Contains(node))
            {
                return;
            }
            if (!owner.OptionsSelection.MultiSelect)
            {
                nodes.Clear();
            }
            nodes.Add(node);
            owner.SelectionModified();
        }

        public void Remove(TreeListNode node)
        {
            if (nodes.Remove(node))
            {
                owner.SelectionModified();
            }
        }

        public void Clear()
        {
            if (nodes.Count > 0)
            {
                nodes.Clear();
                owner.SelectionModified();
            }
        }

        /// <summary>
        /// Replaces the content without raising events; true when it changed.
        /// </summary>
        internal bool Set(IEnumerable<TreeListNode> newNodes)
        {
            var list = newNodes.Where(n => n != null).Distinct().ToList();
            if (list.SequenceEqual(nodes))
            {
                return false;
            }
            nodes.Clear();
            nodes.AddRange(list);
            return true;
        }

        public IEnumerator<TreeListNode> GetEnumerator() => nodes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The tree list control.
    /// </summary>
    public class TreeList : Control, ISupportInitialize
    {
        private readonly ListView view;
        private readonly List<TreeListNode> shown = new List<TreeListNode>();
        private readonly Dictionary<DataRow, TreeListNode> rowNodes = new Dictionary<DataRow, TreeListNode>();
        private List<TreeListColumn> shownColumns = new List<TreeListColumn>();
        private object dataSource;
        private DataTable table;
        private string keyFieldName = "ID";
        private string parentFieldName = "ParentID";
        private TreeListNode focusedNode;
        private TextBox editor;
        private int lockCount;
        private bool dataDirty;
        private bool syncing;
        private bool syncPending;
        private int nextNodeId;

        public TreeList()
        {
            Columns = new TreeListColumnCollection(this);
            Nodes = new TreeListNodes(this, null);
            Selection = new TreeListMultiSelection(this);
            OptionsBehavior = new TreeListOptionsBehavior(OptionsNavigation);
            view = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            view.SelectedIndexChanged += OnViewSelectedIndexChanged;
            view.KeyDown += (sender, e) => OnKeyDown(e);
            view.MouseDoubleClick += OnViewMouseDoubleClick;
            view.Resize += (sender, e) => FitColumns();
            Controls.Add(view);
            Size = new Size(200, 150);
        }

        public event FocusedNodeChangedEventHandler FocusedNodeChanged;

        public event EventHandler SelectionChanged;

        public TreeListColumnCollection Columns { get; }

        /// <summary>
        /// The root nodes, in display (sorted) order.
        /// </summary>
        public TreeListNodes Nodes { get; }

        public TreeListMultiSelection Selection { get; }

        public TreeListOptionsNavigation OptionsNavigation { get; } = new TreeListOptionsNavigation();
        public TreeListOptionsBehavior OptionsBehavior { get; }
        public TreeListOptionsMenu OptionsMenu { get; } = new TreeListOptionsMenu();
        public TreeListOptionsSelection OptionsSelection { get; } = new TreeListOptionsSelection();
        public TreeListOptionsView OptionsView { get; } = new TreeListOptionsView();
        public TreeListOptionsLayout OptionsLayout { get; } = new TreeListOptionsLayout();
        public TreeListAppearanceCollection Appearance { get; } = new TreeListAppearanceCollection();
        /// <summary>
        /// ShowButtonMode is stored only; DevExpress uses it to decide when cell editor buttons are
        /// displayed.
        /// </summary>
        public ShowButtonModeEnum ShowButtonMode { get; set; }

        /// <summary>
        /// An ImageList whose images the nodes' ImageIndex picks.
        /// </summary>
        public object SelectImageList { get; set; }

        /// <summary>
        /// The inner ListView that shows the nodes (stand-in only; lets tests click rows).
        /// </summary>
        public ListView InnerListView => view;

        public string KeyFieldName
        {
            get { return keyFieldName; }
            set
            {
                keyFieldName = value;
                RebuildFromTable();
            }
        }

        public string ParentFieldName
        {
            get { return parentFieldName; }
            set
            {
                parentFieldName = value;
                RebuildFromTable();
            }
        }

        /// <summary>
        /// A row whose parent field holds this value (or names no row) is a root node.
        /// </summary>
        public object RootValue { get; set; } = 0;

        /// <summary>
        /// The bound field that gives each node its ImageIndex.
        /// </summary>
        public string ImageIndexFieldName { get; set; } = "ImageIndex";

        /// <summary>
        /// A DataTable (or DataView). Binding creates one column per data column when Columns is
        /// empty (key, parent and image fields hidden) and one node per row; later row additions,
        /// removals and changes in the table are followed.
        /// </summary>
        public object DataSource
        {
            get { return dataSource; }
            set
            {
                Unbind();
                dataSource = value;
                // Only a DataTable or a DataView binds, and a DataView's RowFilter and Sort are
                // ignored because rows are read from its Table. Any other source, such as a list
                // or BindingSource that DevExpress can bind, leaves this tree unbound and empty,
                // which also drops nodes added with AppendNode.
                table = value as DataTable ?? (value as DataView)?.Table;
                if (table != null)
                {
                    table.RowChanged += OnTableRowChanged;
                    table.RowDeleted += OnTableRowChanged;
                    table.TableCleared += OnTableCleared;
                    if (Columns.Count == 0)
                    {
                        PopulateColumns();
                    }
                    RebuildFromTable();
                }
                else
                {
                    Nodes.ClearInternal();
                    PruneSelection(new HashSet<TreeListNode>());
                    RefreshView();
                }
            }
        }

        public TreeListNode FocusedNode
        {
            get { return focusedNode; }
            set
            {
                if (value != focusedNode)
                {
                    ChangeFocus(value, true);
                }
            }
        }

        /// <summary>
        /// Adds an unbound node; nodeData may be an object[] of cell values in column order.
        /// </summary>
        public TreeListNode AppendNode(object nodeData, TreeListNode parentNode)
        {
            if (table != null)
            {
                // This stub throws in bound mode, whereas DevExpress AppendNode on a bound tree
                // adds a new record to the data source.
                throw new InvalidOperationException("AppendNode is for unbound mode; add a row to the DataSource instead.");
            }
            var node = new TreeListNode(this, null);
            if (nodeData is object[] cells)
            {
                for (var i = 0; i < cells.Length && i < Columns.Count; i++)
                {
                    node.Values[KeyOf(Columns[i])] = cells[i];
                }
            }
            node.ParentNode = parentNode;
            (parentNode?.Nodes ?? Nodes).AddInternal(node);
            RefreshView();
            return node;
        }

        /// <summary>
        /// Makes these nodes the selection (only the first without MultiSelect) and focuses the
        /// first unless the focused node is among them; raises the events once (stand-in helper).
        /// </summary>
        public void SelectNodes(IEnumerable<TreeListNode> nodes)
        {
            var list = nodes.Where(n => n != null).Take(OptionsSelection.MultiSelect ? int.MaxValue : 1).ToList();
            var selectionChanged = Selection.Set(list);
            var old = focusedNode;
            if (list.Count > 0 && !list.Contains(focusedNode))
            {
                focusedNode = list[0];
            }
            ShowSelection();
            if (old != focusedNode)
            {
                OnFocusedNodeChanged(new FocusedNodeChangedEventArgs(old, focusedNode));
            }
            if (selectionChanged)
            {
                OnSelectionChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Removes every node (and the data binding).
        /// </summary>
        public void ClearNodes()
        {
            Unbind();
            dataSource = null;
            Nodes.ClearInternal();
            PruneSelection(new HashSet<TreeListNode>());
            RefreshView();
        }

        public void ExpandAll()
        {
            foreach (var node in GetNodeList())
            {
                node.SetExpanded(true);
            }
            RefreshView();
        }

        /// <summary>
        /// All nodes, depth first in display order.
        /// </summary>
        public IList<TreeListNode> GetNodeList()
        {
            var list = new List<TreeListNode>();
            Collect(Nodes, list, false);
            return list;
        }

        /// <summary>
        /// The text a cell shows (images show as empty text).
        /// </summary>
        public string GetNodeDisplayText(TreeListNode node, object column)
        {
            var value = GetNodeValue(node, column);
            return value == null || value == DBNull.Value || value is Image ? string.Empty : Convert.ToString(value);
        }

        public void BeginUnboundLoad() => BeginUpdate();

        public void EndUnboundLoad() => EndUpdate();

        public void BeginInit() => BeginUpdate();

        public void EndInit() => EndUpdate();

        public void BeginUpdate()
        {
            lockCount++;
        }

        public void EndUpdate()
        {
            if (lockCount > 0 && --lockCount == 0)
            {
                if (dataDirty)
                {
                    RebuildFromTable();
                }
                else
                {
                    RefreshView();
                }
            }
        }

        protected virtual void OnFocusedNodeChanged(FocusedNodeChangedEventArgs e)
        {
            FocusedNodeChanged?.Invoke(this, e);
        }

        protected virtual void OnSelectionChanged(EventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (focusedNode != null && focusedNode.HasChildren && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
            {
                focusedNode.Expanded = e.KeyCode == Keys.Right;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncOptions();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Unbind();
            }
            base.Dispose(disposing);
        }

        #region Values

        internal int NextNodeId() => nextNodeId++;

        /// <summary>
        /// The key under which an unbound cell is kept: the field name, or the column itself.
        /// </summary>
        private object KeyOf(object column)
        {
            if (column is int index)
            {
                column = Columns[index];
            }
            if (column is TreeListColumn col)
            {
                return string.IsNullOrEmpty(col.FieldName) ? (object) col : col.FieldName;
            }
            return column as string;
        }

        internal object GetNodeValue(TreeListNode node, object column)
        {
            var key = KeyOf(column);
            if (key is string field && node.Row != null && node.Row.Table.Columns.Contains(field))
            {
                return node.Row.RowState == DataRowState.Detached || node.Row.RowState == DataRowState.Deleted
                    ? null : node.Row[field];
            }
            return key != null && node.Values.TryGetValue(key, out var value) ? value : null;
        }

        internal void SetNodeValue(TreeListNode node, object column, object value)
        {
            var key = KeyOf(column) ?? throw new ArgumentException("Unknown column.", nameof(column));
            if (key is string field && node.Row != null && node.Row.Table.Columns.Contains(field))
            {
                var dataColumn = node.Row.Table.Columns[field];
                if (value == null || (value is string text && text.Length == 0 && dataColumn.DataType != typeof(string)))
                {
                    value = DBNull.Value;
                }
                else if (value != DBNull.Value && !dataColumn.DataType.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, dataColumn.DataType);
                }
                // The table's RowChanged event updates the shown row.
                node.Row[field] = value;
                return;
            }
            node.Values[key] = value;
            UpdateNodeView(node);
        }

        #endregion

        #region Data binding

        private void Unbind()
        {
            if (table != null)
            {
                table.RowChanged -= OnTableRowChanged;
                table.RowDeleted -= OnTableRowChanged;
                table.TableCleared -= OnTableCleared;
                table = null;
                rowNodes.Clear();
                Nodes.ClearInternal();
            }
        }

        private void PopulateColumns()
        {
            foreach (DataColumn dataColumn in table.Columns)
            {
                var name = dataColumn.ColumnName;
                Columns.Add(new TreeListColumn
                {
                    FieldName = name,
                    Caption = dataColumn.Caption,
                    Name = "col" + name,
                    Visible = name != KeyFieldName && name != ParentFieldName && name != ImageIndexFieldName
                });
            }
        }

        private void OnTableRowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (e.Action == DataRowAction.Change && rowNodes.TryGetValue(e.Row, out var node))
            {
                UpdateNodeView(node);
            }
            else if (e.Action == DataRowAction.Add || e.Action == DataRowAction.Delete
                || e.Action == DataRowAction.Rollback)
            {
                RebuildFromTable();
            }
        }

        private void OnTableCleared(object sender, DataTableClearEventArgs e) => RebuildFromTable();

        /// <summary>
        /// Rebuilds the hierarchy from the table's rows, keeping the node object of each row.
        /// </summary>
        private void RebuildFromTable()
        {
            if (table == null)
            {
                return;
            }
            if (lockCount > 0)
            {
                dataDirty = true;
                return;
            }
            dataDirty = false;
            var old = new Dictionary<DataRow, TreeListNode>(rowNodes);
            rowNodes.Clear();
            Nodes.ClearInternal();
            var hasKey = table.Columns.Contains(KeyFieldName ?? string.Empty);
            var hasParent = table.Columns.Contains(ParentFieldName ?? string.Empty);
            var hasImage = table.Columns.Contains(ImageIndexFieldName ?? string.Empty);
            var byKey = new Dictionary<object, TreeListNode>();
            var ordered = new List<TreeListNode>();
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }
                if (!old.TryGetValue(row, out var node))
                {
                    node = new TreeListNode(this, row);
                }
                node.Nodes.ClearInternal();
                node.ParentNode = null;
                rowNodes[row] = node;
                ordered.Add(node);
                if (hasImage && row[ImageIndexFieldName] != DBNull.Value)
                {
                    node.ImageIndex = Convert.ToInt32(row[ImageIndexFieldName]);
                }
                if (hasKey && row[KeyFieldName] != DBNull.Value && !byKey.ContainsKey(row[KeyFieldName]))
                {
                    byKey.Add(row[KeyFieldName], node);
                }
            }
            foreach (var node in ordered)
            {
                TreeListNode parent = null;
                if (hasKey && hasParent)
                {
                    var parentValue = node.Row[ParentFieldName];
                    if (parentValue != DBNull.Value && !Equals(parentValue, RootValue)
                        && byKey.TryGetValue(parentValue, out var found) && found != node)
                    {
                        parent = found;
                    }
                }
                node.ParentNode = parent;
                (parent?.Nodes ?? Nodes).AddInternal(node);
            }
            PruneSelection(new HashSet<TreeListNode>(ordered));
            RefreshView();
        }

        /// <summary>
        /// Drops selected and focused nodes that are no longer in the tree, raising the events.
        /// </summary>
        private void PruneSelection(HashSet<TreeListNode> alive)
        {
            var selectionChanged = Selection.Set(Selection.Where(alive.Contains));
            if (focusedNode != null && !alive.Contains(focusedNode))
            {
                var old = focusedNode;
                focusedNode = null;
                OnFocusedNodeChanged(new FocusedNodeChangedEventArgs(old, null));
            }
            if (selectionChanged)
            {
                OnSelectionChanged(EventArgs.Empty);
            }
        }

        #endregion

        #region Selection and focus

        internal void SelectionModified()
        {
            ShowSelection();
            OnSelectionChanged(EventArgs.Empty);
        }

        private void ChangeFocus(TreeListNode node, bool select)
        {
            var old = focusedNode;
            focusedNode = node;
            var selectionChanged = select && node != null && Selection.Set(new[] { node });
            ShowSelection();
            if (old != node)
            {
                OnFocusedNodeChanged(new FocusedNodeChangedEventArgs(old, node));
            }
            if (selectionChanged)
            {
                OnSelectionChanged(EventArgs.Empty);
            }
        }

        private void OnViewSelectedIndexChanged(object sender, EventArgs e)
        {
            if (syncing || syncPending)
            {
                return;
            }
            // One click can change several items; the model is updated once, after the click.
            syncPending = true;
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(SyncFromView));
            }
            else
            {
                SyncFromView();
            }
        }

        private void SyncFromView()
        {
            syncPending = false;
            if (IsDisposed)
            {
                return;
            }
            var picked = view.SelectedIndices.Cast<int>().Where(i => i < shown.Count).Select(i => shown[i]).ToList();
            var selectionChanged = Selection.Set(picked);
            var item = view.FocusedItem;
            var focus = item != null && item.Index < shown.Count && item.Selected ? shown[item.Index] : picked.FirstOrDefault();
            if (focus != null && focus != focusedNode)
            {
                ChangeFocus(focus, false);
            }
            if (selectionChanged)
            {
                OnSelectionChanged(EventArgs.Empty);
            }
        }

        private void ShowSelection()
        {
            if (lockCount > 0)
            {
                return;
            }
            syncing = true;
            try
            {
                for (var i = 0; i < shown.Count; i++)
                {
                    view.Items[i].Selected = Selection.Contains(shown[i]);
                }
                var index = focusedNode == null ? -1 : shown.IndexOf(focusedNode);
                if (index >= 0)
                {
                    view.FocusedItem = view.Items[index];
                    view.Items[index].EnsureVisible();
                }
            }
            finally
            {
                syncing = false;
            }
        }

        #endregion

        #region View

        private void SyncOptions()
        {
            view.MultiSelect = OptionsSelection.MultiSelect;
            view.HeaderStyle = OptionsView.ShowColumns ? ColumnHeaderStyle.Nonclickable : ColumnHeaderStyle.None;
            view.GridLines = OptionsView.ShowHorzLines;
            // Only a Windows Forms ImageList is shown; an ImageCollection, which the DevExpress
            // SelectImageList also accepts, gives no images in this stub.
            view.SmallImageList = SelectImageList as ImageList;
            view.BackColor = Appearance.Empty.Options.UseBackColor ? Appearance.Empty.BackColor : SystemColors.Window;
        }

        private static void Collect(TreeListNodes nodes, List<TreeListNode> list, bool expandedOnly)
        {
            foreach (var node in nodes)
            {
                list.Add(node);
                if (!expandedOnly || node.Expanded)
                {
                    Collect(node.Nodes, list, expandedOnly);
                }
            }
        }

        private void ApplySort(TreeListNodes nodes, List<TreeListColumn> sortColumns)
        {
            nodes.SortInternal((a, b) =>
            {
                foreach (var column in sortColumns)
                {
                    var result = ValueComparison.Compare(a.GetValue(column), b.GetValue(column));
                    if (result != 0)
                    {
                        return column.SortOrder == SortOrder.Descending ? -result : result;
                    }
                }
                return 0;
            });
            foreach (var node in nodes)
            {
                ApplySort(node.Nodes, sortColumns);
            }
        }

        /// <summary>
        /// Sorts the nodes by the columns' SortOrder and refills the inner list view.
        /// </summary>
        internal void RefreshView()
        {
            if (lockCount > 0 || IsDisposed)
            {
                return;
            }
            CloseEditor(false);
            var sortColumns = Columns.Where(c => c.SortOrder != SortOrder.None).ToList();
            if (sortColumns.Count > 0)
            {
                ApplySort(Nodes, sortColumns);
            }
            SyncOptions();
            shownColumns = Columns.Where(c => c.Visible)
                .OrderBy(c => c.VisibleIndex >= 0 ? c.VisibleIndex : int.MaxValue)
                .ThenBy(c => c.AbsoluteIndex).ToList();
            shown.Clear();
            Collect(Nodes, shown, true);
            syncing = true;
            view.BeginUpdate();
            try
            {
                view.Items.Clear();
                view.Columns.Clear();
                foreach (var column in shownColumns)
                {
                    view.Columns.Add(string.IsNullOrEmpty(column.Caption) ? column.FieldName : column.Caption, column.Width);
                }
                var items = new ListViewItem[shown.Count];
                for (var i = 0; i < shown.Count; i++)
                {
                    items[i] = new ListViewItem(CellTexts(shown[i]));
                    if (view.SmallImageList != null)
                    {
                        // Every node shows its ImageIndex, and SelectImageIndex is never read;
                        // DevExpress shows SelectImageIndex for the focused node and ImageIndex
                        // for the others.
                        items[i].ImageIndex = shown[i].ImageIndex;
                    }
                    var rowAppearance = i % 2 == 1 ? (OptionsView.EnableAppearanceEvenRow ? Appearance.EvenRow : null)
                        : (OptionsView.EnableAppearanceOddRow ? Appearance.OddRow : null);
                    if (rowAppearance != null && rowAppearance.Options.UseBackColor)
                    {
                        items[i].BackColor = rowAppearance.BackColor;
                    }
                }
                view.Items.AddRange(items);
            }
            finally
            {
                view.EndUpdate();
                syncing = false;
            }
            FitColumns();
            ShowSelection();
        }

        private string[] CellTexts(TreeListNode node)
        {
            var texts = shownColumns.Select(c => GetNodeDisplayText(node, c)).ToArray();
            if (texts.Length > 0 && (node.Level > 0 || node.HasChildren))
            {
                var mark = node.HasChildren ? (node.Expanded ? "- " : "+ ") : "  ";
                texts[0] = new string(' ', 4 * node.Level) + mark + texts[0];
            }
            return texts.Length > 0 ? texts : new[] { string.Empty };
        }

        private void UpdateNodeView(TreeListNode node)
        {
            if (lockCount > 0)
            {
                return;
            }
            if (Columns.Any(c => c.SortOrder != SortOrder.None))
            {
                RefreshView();
                return;
            }
            var index = shown.IndexOf(node);
            if (index < 0)
            {
                return;
            }
            var texts = CellTexts(node);
            var item = view.Items[index];
            for (var i = 0; i < texts.Length && i < item.SubItems.Count; i++)
            {
                item.SubItems[i].Text = texts[i];
            }
        }

        /// <summary>
        /// With OptionsView.AutoWidth, the shown columns are stretched to the view's width.
        /// </summary>
        private void FitColumns()
        {
            if (!OptionsView.AutoWidth || view.Columns.Count == 0 || view.ClientSize.Width <= 20)
            {
                return;
            }
            var total = shownColumns.Sum(c => Math.Max(c.Width, 1));
            var available = view.ClientSize.Width - 4;
            for (var i = 0; i < view.Columns.Count && i < shownColumns.Count; i++)
            {
                view.Columns[i].Width = Math.Max(Math.Max(shownColumns[i].Width, 1) * available / total, 10);
            }
        }

        #endregion

        #region In-place editing

        private void OnViewMouseDoubleClick(object sender, MouseEventArgs e)
        {
            var item = view.GetItemAt(e.X, e.Y);
            if (item == null || item.Index >= shown.Count)
            {
                return;
            }
            var node = shown[item.Index];
            var left = item.Bounds.Left;
            for (var i = 0; i < view.Columns.Count && i < shownColumns.Count; i++)
            {
                var width = view.Columns[i].Width;
                if (e.X >= left && e.X < left + width)
                {
                    var column = shownColumns[i];
                    if (CanEdit(node, column))
                    {
                        ShowEditor(node, column, new Rectangle(left, item.Bounds.Top, width, item.Bounds.Height));
                        return;
                    }
                    break;
                }
                left += width;
            }
            if (node.HasChildren)
            {
                node.Expanded = !node.Expanded;
            }
        }

        private bool CanEdit(TreeListNode node, TreeListColumn column)
        {
            return OptionsBehavior.Editable && column.OptionsColumn.AllowEdit && !column.OptionsColumn.ReadOnly
                && !(column.ColumnEdit is RepositoryItemPictureEdit) && !(node.GetValue(column) is Image);
        }

        private void ShowEditor(TreeListNode node, TreeListColumn column, Rectangle bounds)
        {
            CloseEditor(false);
            // A plain TextBox is used whatever ColumnEdit holds, so values are edited as text.
            // DevExpress opens the column's repository editor instead.
            editor = new TextBox { Bounds = bounds, Text = GetNodeDisplayText(node, column), Tag = Tuple.Create(node, column) };
            editor.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    CloseEditor(e.KeyCode == Keys.Enter);
                }
            };
            editor.LostFocus += (sender, e) => CloseEditor(true);
            view.Controls.Add(editor);
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>
        /// Removes the cell editor; with commit, its text becomes the cell value (a text that the
        /// column's type cannot take is dropped).
        /// </summary>
        private void CloseEditor(bool commit)
        {
            var box = editor;
            if (box == null)
            {
                return;
            }
            editor = null;
            var target = (Tuple<TreeListNode, TreeListColumn>) box.Tag;
            view.Controls.Remove(box);
            box.Dispose();
            if (commit)
            {
                try
                {
                    target.Item1.SetValue(target.Item2, box.Text);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException
                    || ex is OverflowException || ex is ArgumentException || ex is DataException)
                {
                }
            }
            view.Focus();
        }

        #endregion
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using DevExpress.XtraEditors.Repository;

    /// <summary>
    /// Cell editing reads only AllowEdit and ReadOnly. The focus, move, size, fixed-width and
    /// customization flags are stored but change nothing here, unlike DevExpress.
    /// </summary>
    public class TreeListOptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool AllowFocus { get; set; } = true;
        public bool AllowMove { get; set; } = true;
        public bool AllowMoveToCustomizationForm { get; set; } = true;
        public bool AllowSize { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowInCustomizationForm { get; set; } = true;
    }

    /// <summary>
    /// A tree list column; changes to what it shows refresh the tree.
    /// </summary>
    public class TreeListColumn
    {
        private string caption;
        private string fieldName;
        private int width = 75;
        private bool visible = true;
        /// <summary>
        /// Here a column with VisibleIndex -1 is still shown, after the indexed columns in
        /// collection order, and only Visible hides it. In DevExpress, a VisibleIndex of -1 hides
        /// the column.
        /// </summary>
        private int visibleIndex = -1;
        private SortOrder sortOrder = SortOrder.None;

        public TreeList TreeList { get; internal set; }

        public string Name { get; set; }

        /// <summary>
        /// ColumnEdit is read only to block editing when it is a RepositoryItemPictureEdit; the
        /// stub never draws images in cells, while DevExpress displays them through this editor.
        /// </summary>
        public RepositoryItem ColumnEdit { get; set; }

        public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();

        public int AbsoluteIndex => TreeList?.Columns.IndexOf(this) ?? -1;

        public string Caption
        {
            get { return caption; }
            set { caption = value; Changed(); }
        }

        public string FieldName
        {
            get { return fieldName; }
            set { fieldName = value; Changed(); }
        }

        public int Width
        {
            get { return width; }
            set { width = value; Changed(); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Changed(); }
        }

        /// <summary>
        /// Display position among the visible columns; -1 keeps the collection order.
        /// </summary>
        public int VisibleIndex
        {
            get { return visibleIndex; }
            set { visibleIndex = value; Changed(); }
        }

        /// <summary>
        /// Sorting applied to the node order (sibling nodes are sorted by this column's values).
        /// </summary>
        public SortOrder SortOrder
        {
            get { return sortOrder; }
            set { sortOrder = value; Changed(); }
        }

        /// <summary>
        /// Sets Width to fit the caption and the cell texts.
        /// </summary>
        public void BestFit()
        {
            if (TreeList == null)
            {
                return;
            }
            var font = TreeList.Font;
            var texts = TreeList.GetNodeList().Select(n => TreeList.GetNodeDisplayText(n, this))
                .Concat(new[] { Caption ?? FieldName ?? string.Empty });
            Width = texts.Max(t => TextRenderer.MeasureText(t, font).Width) + 16;
        }

        private void Changed() => TreeList?.RefreshView();
    }

    /// <summary>
    /// The columns of a tree list; the string indexer finds by FieldName; misses give null.
    /// </summary>
    public class TreeListColumnCollection : IEnumerable<TreeListColumn>
    {
        private readonly TreeList tree;
        private readonly List<TreeListColumn> list = new List<TreeListColumn>();

        internal TreeListColumnCollection(TreeList tree)
        {
            this.tree = tree;
        }

        public int Count => list.Count;

        public TreeListColumn this[int index] => index >= 0 && index < list.Count ? list[index] : null;

        public TreeListColumn this[string fieldName] => list.FirstOrDefault(c => c.FieldName == fieldName);

        public int IndexOf(TreeListColumn column) => list.IndexOf(column);

        public void Add(TreeListColumn column)
        {
            column.TreeList = tree;
            list.Add(column);
            tree.RefreshView();
        }

        public void AddRange(TreeListColumn[] columns)
        {
            foreach (var column in columns)
            {
                column.TreeList = tree;
                list.Add(column);
            }
            tree.RefreshView();
        }

        public void Clear()
        {
            foreach (var column in list)
            {
                column.TreeList = null;
            }
            list.Clear();
            tree.RefreshView();
        }

        public IEnumerator<TreeListColumn> GetEnumerator() => list.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// One node: bound nodes read and write their DataRow, unbound nodes keep their own cells.
    /// </summary>
    public class TreeListNode
    {
        private bool expanded;

        internal TreeListNode(TreeList tree, DataRow row)
        {
            TreeList = tree;
            Row = row;
            Id = tree.NextNodeId();
            Nodes = new TreeListNodes(tree, this);
        }

        public TreeList TreeList { get; }

        public int Id { get; }

        /// <summary>
        /// The bound row (null for unbound nodes); stand-in only.
        /// </summary>
        public DataRow Row { get; }

        public TreeListNode ParentNode { get; internal set; }

        public TreeListNodes Nodes { get; }

        public object Tag { get; set; }

        public int ImageIndex { get; set; } = -1;

        public int SelectImageIndex { get; set; } = -1;

        public int Level => ParentNode == null ? 0 : ParentNode.Level + 1;

        public bool HasChildren => Nodes.Count > 0;

        public bool Selected => TreeList.Selection.Contains(this);

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (expanded != value)
                {
                    expanded = value;
                    TreeList.RefreshView();
                }
            }
        }

        internal Dictionary<object, object> Values { get; } = new Dictionary<object, object>();

        /// <summary>
        /// The cell value of a column (a TreeListColumn, a field name or a column index).
        /// </summary>
        public object GetValue(object column) => TreeList.GetNodeValue(this, column);

        /// <summary>
        /// Sets a cell value; bound nodes write it to their DataRow (converted to the column's type).
        /// </summary>
        public void SetValue(object column, object value) => TreeList.SetNodeValue(this, column, value);

        internal void SetExpanded(bool value) => expanded = value;
    }

    /// <summary>
    /// The child nodes of a node, or the root nodes of a tree.
    /// </summary>
    public class TreeListNodes : IEnumerable<TreeListNode>
    {
        private List<TreeListNode> list = new List<TreeListNode>();

        internal TreeListNodes(TreeList tree, TreeListNode parent)
        {
            TreeList = tree;
            ParentNode = parent;
        }

        public TreeList TreeList { get; }

        public TreeListNode ParentNode { get; }

        public int Count => list.Count;

        public TreeListNode this[int index] => list[index];

        internal void AddInternal(TreeListNode node) => list.Add(node);

        internal void ClearInternal() => list.Clear();

        internal void SortInternal(Comparison<TreeListNode> comparison)
        {
            // A stable sort keeps equal nodes in their original order.
            list = list.OrderBy(n => n, Comparer<TreeListNode>.Create(comparison)).ToList();
        }

        public IEnumerator<TreeListNode> GetEnumerator() => list.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
