// Stand-in for the client framework's tree-list base (PELDEBEX.Library.BaseTreeList) and its
// argument interface (PELDEBEX.Client.Framework.BaseTreeList): a TreeList bound to a table that
// its host fills with one row per argument object; the list keeps the argument of each row, finds,
// selects and removes them, raises KeyDelete on the Delete key and AsyncSelectionChanged whenever
// the selection changes.
namespace PELDEBEX.Client.Framework.BaseTreeList
{
    /// <summary>
    /// An object shown as one row of a CtrlBaseTreeList.
    /// </summary>
    public interface IBaseTreeListArgs
    {
        int ImageIndex { get; }

        string ParentID { get; }

        /// <summary>
        /// The row key; unique within a list.
        /// </summary>
        string UID { get; }

        bool IfHighlight { get; set; }
    }
}

namespace PELDEBEX.Library.BaseTreeList
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows.Forms;
    using DevExpress.XtraTreeList;
    using DevExpress.XtraTreeList.Nodes;
    using PELDEBEX.Client.Framework.BaseTreeList;

    /// <summary>
    /// What a CtrlBaseTreeList asks its host for.
    /// </summary>
    public interface ITreeListHost<T> where T : IBaseTreeListArgs
    {
        string LogFile { get; }

        /// <summary>
        /// Loads the arguments (by calling AddArgsRange).
        /// </summary>
        void InitArgs();

        /// <summary>
        /// Fills the row of an argument; false leaves the argument out.
        /// </summary>
        bool GetDataRow(T args, DataRow row);

        /// <summary>
        /// The empty table, with the columns UID and ParentID.
        /// </summary>
        DataTable GetDataTable();

        void CustomizeColumns();

        bool IsArgsVisible(T args);

        bool IsFilteringAllowed();

        void AfterInit();
    }

    public delegate void KeyDeleteEventHandler<T>(object sender, IList<T> args, KeyEventArgs e);

    /// <summary>
    /// A tree list of argument objects, bound by UID (key) and ParentID (parent).
    /// </summary>
    public class CtrlBaseTreeList<T> : TreeList where T : IBaseTreeListArgs
    {
        private readonly Dictionary<string, DataRow> rowsByUid = new Dictionary<string, DataRow>();
        private readonly Dictionary<DataRow, T> argsByRow = new Dictionary<DataRow, T>();

        /// <summary>
        /// Raised on the Delete key (when EnableKeyEvents) with the selected arguments.
        /// </summary>
        public event KeyDeleteEventHandler<T> KeyDelete;

        /// <summary>
        /// Raised after every change of the selection, by the user or by code.
        /// </summary>
        public event EventHandler AsyncSelectionChanged;

        public bool EnableKeyEvents { get; set; }

        public ITreeListHost<T> Host { get; private set; }

        /// <summary>
        /// The bound table from the host.
        /// </summary>
        public DataTable Table { get; private set; }

        /// <summary>
        /// The arguments of the selected nodes, in display order.
        /// </summary>
        public IList<T> SelectionArgs => GetNodeList().Where(n => n.Selected).Select(GetArgs).Where(a => a != null).ToList();

        /// <summary>
        /// Takes the host's table, lets the host add its arguments, binds the table and lets the host
        /// customize the columns.
        /// </summary>
        public void LoadData(ITreeListHost<T> host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            DataSource = null;
            Columns.Clear();
            rowsByUid.Clear();
            argsByRow.Clear();
            Table = host.GetDataTable();
            host.InitArgs();
            KeyFieldName = "UID";
            ParentFieldName = "ParentID";
            DataSource = Table;
            host.CustomizeColumns();
            host.AfterInit();
        }

        /// <summary>
        /// Adds a row per visible argument (an argument whose UID is already listed replaces the
        /// old one); with select, the added arguments become the selection.
        /// </summary>
        public void AddArgsRange(IEnumerable<T> args, bool select = false)
        {
            if (Table == null)
            {
                throw new InvalidOperationException("LoadData must run before arguments are added.");
            }
            var added = new List<T>();
            BeginUpdate();
            try
            {
                foreach (var arg in args ?? Enumerable.Empty<T>())
                {
                    if (arg == null || arg.UID == null || !Host.IsArgsVisible(arg))
                    {
                        continue;
                    }
                    var isNew = !rowsByUid.TryGetValue(arg.UID, out var row);
                    if (isNew)
                    {
                        row = Table.NewRow();
                    }
                    if (!Host.GetDataRow(arg, row))
                    {
                        continue;
                    }
                    if (isNew)
                    {
                        Table.Rows.Add(row);
                        rowsByUid.Add(arg.UID, row);
                    }
                    argsByRow[row] = arg;
                    added.Add(arg);
                }
            }
            finally
            {
                EndUpdate();
            }
            if (select)
            {
                SelectArgs(added);
            }
        }

        /// <summary>
        /// Every argument, in display order.
        /// </summary>
        public IList<T> FindAllArgs() => GetNodeList().Select(GetArgs).Where(a => a != null).ToList();

        /// <summary>
        /// The argument shown by a node, or the default.
        /// </summary>
        public T GetArgs(TreeListNode node) =>
            node?.Row != null && argsByRow.TryGetValue(node.Row, out var arg) ? arg : default(T);

        /// <summary>
        /// The node showing an argument (by its UID), or null.
        /// </summary>
        public TreeListNode FindNode(T arg)
        {
            if (arg == null || arg.UID == null || !rowsByUid.TryGetValue(arg.UID, out var row))
            {
                return null;
            }
            return GetNodeList().FirstOrDefault(n => n.Row == row);
        }

        /// <summary>
        /// Makes these arguments the selection (the first is focused).
        /// </summary>
        public void SelectArgs(IEnumerable<T> args)
        {
            SelectNodes((args ?? Enumerable.Empty<T>()).Select(FindNode));
        }

        /// <summary>
        /// Removes the rows, nodes and arguments of these arguments.
        /// </summary>
        public void RemoveArgsRange(IList<T> args)
        {
            if (Table == null || args == null)
            {
                return;
            }
            BeginUpdate();
            try
            {
                foreach (var arg in args.ToList())
                {
                    if (arg?.UID != null && rowsByUid.TryGetValue(arg.UID, out var row))
                    {
                        rowsByUid.Remove(arg.UID);
                        argsByRow.Remove(row);
                        Table.Rows.Remove(row);
                    }
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (EnableKeyEvents && e.KeyCode == Keys.Delete && !e.Handled)
            {
                e.Handled = true;
                KeyDelete?.Invoke(this, SelectionArgs, e);
            }
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            AsyncSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
