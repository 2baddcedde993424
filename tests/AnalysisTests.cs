/*
 * Drives the bulk e-mail analysis module through the shell action with chosen root category ids,
 * then reads the form's private controls by reflection: the category tree, the records grid, the
 * chart and the export of the selected tab. Every test runs its body inside TestHost.Run. Analyse
 * and Focus both end in WaitForFigures, which pumps messages until both background workers are
 * idle, so assertions read figures only after a load has finished. Server data is varied by
 * wrapping TestHost.Server.BulkEmailItemDB, either before the form opens or before a node is
 * focused, so only the later load meets the wrapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraCharts;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using NPOI.HSSF.UserModel;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using Xunit;

namespace PELDEBEX.Client.Email.Action.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// Module key used both to perform the action and to find the opened form again in
        /// ModuleInfoCollection.
        /// </summary>
        private const string Module = "Email.Action.Modules.BulkEmailAnalysis";
        /// <summary>
        /// Root category ids handed to the action; the tree lists Events before Newsletters even
        /// when Newsletters is passed first.
        /// </summary>
        private static readonly Guid Newsletters = new Guid("60000000-0000-0000-0000-000000000001");
        private static readonly Guid Events = new Guid("60000000-0000-0000-0000-000000000002");

        [Fact]
        public void AnalysisShowsListedRootsAndLoadsTheFocusedCategorysFigures()
        {
            TestHost.Run(() =>
            {
                var form = Analyse(Newsletters, Events);
                var tree = Field<TreeList>(form, "m_treMain");
                // Describe writes each node's first column, with its children in parentheses and
                // siblings separated by spaces.
                Assert.Equal("Events(Trade Fair Invitation) "
                    + "Newsletters(Customer News(Customer Survey) Partner News(Partner Blog Digest) May Newsletter)", Describe(tree.Nodes));
                // The first root is focused once loading ends, so its figures are already present
                // without a Focus call.
                Assert.Same(tree.Nodes[0], tree.FocusedNode);
                var grid = Field<GridView>(form, "m_grvMain");
                Assert.Equal("Trade Fair Invitation", Assert.Single(Labels(grid)));
                // Chart points run opened, replied, pending, undeliverable, no response: here one
                // opened and one undeliverable e-mail.
                Assert.Equal(new[] { 1d, 0, 0, 1, 0 }, ChartValues(form));
                // The title is the caption key followed by the focused category's e-mail count, 2
                // here.
                Assert.Equal("Caption.Action.TotalEmail 2", Title(form));

                // The blog e-mail is grouped under the category its entity id names, the others
                // under the focused category.
                tree.FocusedNode = tree.Nodes[1];
                // Focusing another node starts the workers again; reading before they finish would
                // show the previous node's figures.
                WaitForFigures(form);
                Assert.Equal(new[] { "May Newsletter", "Customer Survey", "Partner Blog Digest" }, Labels(grid));
                Assert.Equal(new object[] { "Newsletters", "Partner News" }, grid.GetGroupValues());
                // Sums run opened, replied, pending, undeliverable, no response, total sent:
                // 3+1+1+1+2 gives the total of 8.
                Assert.Equal(new[] { 3, 1, 1, 1, 2, 8 }, Sums(grid, "Newsletters"));
                Assert.Equal(new[] { 0, 1, 1, 0, 0, 2 }, Sums(grid, "Partner News"));
                // The chart adds both groups per status: 3+0, 1+1, 1+1, 1+0, 2+0 gives 3, 2, 2, 1,
                // 2.
                Assert.Equal(new[] { 3d, 2, 2, 1, 2 }, ChartValues(form));
                // The title count is the sum of both group totals: 8 + 2 = 10.
                Assert.Equal("Caption.Action.TotalEmail 10", Title(form));
            });
        }

        [Fact]
        public void ExportWritesTheSelectedTabToTheChosenFileOrGivesTheMessage()
        {
            TestHost.Run(() =>
            {
                var form = Analyse(Newsletters);
                var tab = Field<XtraTabControl>(form, "_xtraTab");
                // A uniquely named temp folder keeps parallel or repeated runs apart; the finally
                // block removes it with its files.
                var folder = Path.Combine(Path.GetTempPath(), "AnalysisTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var records = Path.Combine(folder, "records.xls");
                    tab.SelectedTabPage = Field<XtraTabPage>(form, "xtraTabPage1");
                    Export(form, records);
                    var rows = ReadXls(records);
                    // The sheet holds a header row, group rows, record rows and summary rows,
                    // eight in all for the Newsletters data.
                    Assert.Equal(8, rows.Count);
                    Assert.Equal("Caption.Column.BulkEmailLabel|Mail.Target.Opened|Mail.Target.Replied|Mail.Target.Pending|"
                        + "Mail.Target.Undeliverable|Mail.Target.NoReponse|Mail.Target.TotalSent", rows[0]);
                    Assert.Equal("Newsletters", rows[1]);
                    Assert.Equal("May Newsletter|1|1|1|1|1|5", rows[2]);
                    // A summary row has an empty label cell, so after ReadXls joins its cells the
                    // row starts with the separator.
                    Assert.Equal("|3|1|1|1|2|8", rows[4]);
                    Assert.Equal("Partner Blog Digest|0|1|1|0|0|2", rows[6]);

                    var chart = Path.Combine(folder, "chart.xls");
                    tab.SelectedTabPage = Field<XtraTabPage>(form, "xtraTabPage2");
                    // With the chart tab selected, the export writes one row per chart point: the
                    // status caption and its value.
                    Export(form, chart);
                    Assert.Equal(new[] { "Mail.Target.Opened|3", "Mail.Target.Replied|2", "Mail.Target.Pending|2",
                        "Mail.Target.Undeliverable|1", "Mail.Target.NoReponse|2" }, ReadXls(chart));
                    // A successful export shows no message box.
                    Assert.Empty(PELDEBEXMessageBox.Messages);

                    // The failure message box takes the queued OK instead of waiting for a user.
                    PELDEBEXMessageBox.QueueAnswer(DialogResult.OK);
                    // The folder "missing" is never created, so writing the file fails and the
                    // failure message appears.
                    Export(form, Path.Combine(folder, "missing", "chart.xls"));
                    Assert.Equal("Info.RecordExportFailure", Assert.Single(PELDEBEXMessageBox.Messages).Text);
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }

        [Fact]
        public void UnlistedRootIsLeftOutWithEverythingBeneathIt()
        {
            TestHost.Run(() =>
            {
                // Only Newsletters is listed, so the Events root and its e-mails are absent from
                // both the tree and the totals.
                var form = Analyse(Newsletters);
                var tree = Field<TreeList>(form, "m_treMain");
                Assert.Equal("Newsletters(Customer News(Customer Survey) Partner News(Partner Blog Digest) May Newsletter)",
                    Describe(tree.Nodes));
                Assert.Same(tree.Nodes[0], tree.FocusedNode);
                // Same total of 10 as the Newsletters root in the first test, so leaving Events
                // out does not change that root's figures.
                Assert.Equal("Caption.Action.TotalEmail 10", Title(form));
            });
        }

        /// <summary>Figures in the order opened, replied, pending, undeliverable, no response.</summary>
        [Theory]
        [InlineData(false, false, false, true, 0, 0, 0, 0, 1)]
        [InlineData(false, false, false, false, 0, 0, 0, 1, 0)]
        [InlineData(true, false, false, false, 0, 0, 1, 0, 0)]
        [InlineData(false, true, false, true, 1, 0, 0, 0, 0)]
        [InlineData(false, false, true, true, 0, 1, 0, 0, 0)]
        [InlineData(false, true, true, true, 1, 1, 0, 0, 0)]
        [InlineData(false, true, false, false, 1, 0, 0, 0, 0)]
        public void SentEmailCountsByItsStatus(bool pending, bool read, bool reply, bool sendOut,
            int opened, int replied, int pend, int undeliverable, int noResponse)
        {
            TestHost.Run(() =>
            {
                // From the rows: send-out alone counts as no response; no flag at all counts as
                // undeliverable; pending counts as pending; read counts as opened even without
                // send-out; reply counts as replied; read together with reply counts as both.
                var sent = new BulkEmailSent { IsPending = pending, IsRead = read, IsReply = reply, IsSendOut = sendOut };
                // Every bulk e-mail now reports only this one sent e-mail, so the focused row's
                // figures come from these flags alone.
                TestHost.Server.BulkEmailItemDB = new OneSentEmail(TestHost.Server, sent);
                var form = Analyse(Newsletters);
                // The leaf is focused directly, so the grid holds exactly its one row.
                Focus(form, "May Newsletter");

                var grid = Field<GridView>(form, "m_grvMain");
                Assert.Equal(1, grid.RowCount);
                var expected = new[] { opened, replied, pend, undeliverable, noResponse };
                Assert.Equal(expected, new[] { "Opened", "Replied", "Pending", "Undeliverable", "NoResponse" }
                    .Select(f => (int)grid.GetRowCellValue(0, f)));
                // With a single row, the chart points equal that row's five figures.
                Assert.Equal(expected.Select(v => (double)v), ChartValues(form));
                Assert.Equal("Caption.Action.TotalEmail 1", Title(form));
            });
        }

        [Fact]
        public void BulkEmailRowsSumPerStatusUnderItsBlogCategory()
        {
            TestHost.Run(() =>
            {
                var form = Analyse(Newsletters);
                // The digest's two sent e-mails are grouped under Partner News, the category its
                // entity id names.
                Focus(form, "Partner Blog Digest");

                var grid = Field<GridView>(form, "m_grvMain");
                Assert.Equal(2, grid.RowCount);
                Assert.Equal(new object[] { "Partner News" }, grid.GetGroupValues());
                Assert.Equal(new[] { 0, 1, 1, 0, 0, 2 }, Sums(grid, "Partner News"));
                Assert.Equal(new[] { 0d, 1, 1, 0, 0 }, ChartValues(form));
                Assert.Equal("Caption.Action.TotalEmail 2", Title(form));
            });
        }

        /// <summary>A failed load shows no figures: neither the earlier node's nor a part of its own.</summary>
        [Fact]
        public void FailedLoadShowsNoFigures()
        {
            TestHost.Run(() =>
            {
                var form = Analyse(Newsletters);
                // Swapped in after Analyse so the first load succeeds; only the reload started by
                // Focus meets the failing Read.
                TestHost.Server.BulkEmailItemDB = new NoBulkEmailRead(TestHost.Server);
                Focus(form, "May Newsletter");

                Assert.Equal(0, Field<GridView>(form, "m_grvMain").RowCount);
                // new double[5] is five zero points: the chart is reset rather than left with the
                // previous node's values.
                Assert.Equal(new double[5], ChartValues(form));
                Assert.Equal("Caption.Action.TotalEmail 0", Title(form));
            });
        }

        [Theory]
        [InlineData("Customer News", "Partner News", SortOrder.Ascending, -1)]
        [InlineData("Partner News", "Customer News", SortOrder.Ascending, 1)]
        [InlineData("Customer News", "Partner News", SortOrder.Descending, 1)]
        [InlineData("Partner News", "Customer News", SortOrder.Descending, -1)]
        [InlineData("Events", "Events", SortOrder.Ascending, 0)]
        [InlineData("Customer News", "Partner News", SortOrder.None, 0)]
        public void CategoryComparerOrdersByName(string x, string y, SortOrder order, int sign)
        {
            // Ascending follows name order, Descending reverses it, equal names give zero and
            // SortOrder.None gives zero for any names.
            var comparer = new CategoryComparer { SortOrder = order };
            Assert.Equal(sign, Math.Sign(comparer.Compare(new CategoryItem { Name = x }, new CategoryItem { Name = y })));
        }

        [Fact]
        public void CategoryComparerGivesMinusOneForOtherTypes()
        {
            var comparer = new CategoryComparer();
            var category = new CategoryItem { Name = "Events" };
            // Any argument whose type is not exactly CategoryItem gives -1 in either position,
            // even a subclass with a comparable name.
            Assert.Equal(-1, comparer.Compare("Events", category));
            Assert.Equal(-1, comparer.Compare(category, "Events"));
            Assert.Equal(-1, comparer.Compare(new SubCategory { Name = "Trade Fairs" }, category));
            Assert.Equal(-1, comparer.Compare(category, new SubCategory { Name = "Customer News" }));
        }

        /// <summary>
        /// Subclass used only to show that the comparer rejects derived types.
        /// </summary>
        private sealed class SubCategory : CategoryItem
        {
        }

        /// <summary>The server's bulk e-mails, each with this one sent e-mail.</summary>
        private sealed class OneSentEmail : IBulkEmailItemDB
        {
            /// <summary>
            /// The wrapped store: category listing and Read are forwarded to it unchanged; only
            /// LoadAllBulkEmailSent is replaced.
            /// </summary>
            private readonly IBulkEmailItemDB inner;
            private readonly BulkEmailSent sent;

            public OneSentEmail(IBulkEmailItemDB inner, BulkEmailSent sent)
            {
                this.inner = inner;
                this.sent = sent;
            }

            public IList<BulkEmailLong> LoadAllByCategoryId(Guid categoryId, bool withSubCategories) =>
                inner.LoadAllByCategoryId(categoryId, withSubCategories);

            /// <summary>
            /// Returns a new list holding the same sent e-mail for every bulk e-mail id.
            /// </summary>
            public IList<BulkEmailSent> LoadAllBulkEmailSent(Guid bulkEmailId) => new List<BulkEmailSent> { sent };

            public BulkEmailLong Read(Guid bulkEmailId) => inner.Read(bulkEmailId);
        }

        /// <summary>The server's bulk e-mails, whose Read fails after their sent e-mails were counted.</summary>
        private sealed class NoBulkEmailRead : IBulkEmailItemDB
        {
            /// <summary>
            /// The wrapped store; category listing and sent e-mails are forwarded, so the counting
            /// succeeds before Read throws.
            /// </summary>
            private readonly IBulkEmailItemDB inner;

            public NoBulkEmailRead(IBulkEmailItemDB inner) => this.inner = inner;

            public IList<BulkEmailLong> LoadAllByCategoryId(Guid categoryId, bool withSubCategories) =>
                inner.LoadAllByCategoryId(categoryId, withSubCategories);

            public IList<BulkEmailSent> LoadAllBulkEmailSent(Guid bulkEmailId) => inner.LoadAllBulkEmailSent(bulkEmailId);

            public BulkEmailLong Read(Guid bulkEmailId) => throw new InvalidOperationException("The server did not answer.");
        }

        /// <summary>Performs the action as the shell does and waits for the figures.</summary>
        private static Form Analyse(params Guid[] roots)
        {
            // The roots travel to the module as a ParameterEventArgs of Guid ids, as the shell
            // passes them.
            Actions.PerformAction(PELDEBEX.Language.Mail.Action.BulkEmailAnalysis, Module, null,
                new ParameterEventArgs<IEnumerable<Guid>>(roots));
            // The action opens the module; its PrimaryModule is the analysis form.
            var form = (Form)ModuleInfoCollection.InstanceOf()[Module].PrimaryModule;
            WaitForFigures(form);
            return form;
        }

        private static void Focus(Form form, string label)
        {
            var tree = Field<TreeList>(form, "m_treMain");
            // Category nodes carry no BulkEmailLong tag and yield null, so only e-mail nodes can
            // match; Single fails on zero or several matches.
            tree.FocusedNode = tree.GetNodeList().Single(n => (n.Tag as BulkEmailLong)?.Label == label);
            WaitForFigures(form);
        }

        /// <summary>Pumps messages until neither worker is busy (their completion runs on this thread).</summary>
        private static void WaitForFigures(Form form)
        {
            // Both workers must be idle; the form uses these two fields for its figure loads.
            var workers = new[] { Field<BackgroundWorker>(form, "_bwC"), Field<BackgroundWorker>(form, "_bwE") };
            var watch = Stopwatch.StartNew();
            // DoEvents lets the workers' completion handlers run on this UI thread; Sleep(1) keeps
            // the loop from spinning. The wait gives up after ten seconds.
            while (workers.Any(w => w.IsBusy) && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            // Reached after the timeout as well, so a hung load fails the test here instead of
            // later assertions reading stale figures.
            Assert.False(workers.Any(w => w.IsBusy), "The figures did not load.");
        }

        /// <summary>
        /// Clicks Export with the save dialog proposing this file name; once the dialog shows, its
        /// Save button is clicked. Mono's dialog lists the folder on a thread of its own that
        /// reports back to the dialog, so the dialog is left open a moment for that first.
        /// </summary>
        private static void Export(Form form, string fileName)
        {
            // The dialog opens with this name already filled in, so accepting it saves to this
            // path.
            Field<SaveFileDialog>(form, "saveFileDialog1").FileName = fileName;
            TestHost.When<Form>(dialog =>
            {
                // Pumps messages for one second in 20 ms steps before clicking Save.
                for (DateTime until = DateTime.Now.AddSeconds(1); DateTime.Now < until; System.Threading.Thread.Sleep(20))
                    Application.DoEvents();
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Field<DevExpress.XtraBars.BarButtonItem>(form, "_btnExport").PerformClick();
            TestHost.Check();
        }

        /// <summary>
        /// Field names in the order of the figures; Convert accepts whatever numeric type the group
        /// summary returns.
        /// </summary>
        private static int[] Sums(GridView grid, string group) =>
            new[] { "Opened", "Replied", "Pending", "Undeliverable", "NoResponse", "TotalSent" }
                .Select(f => Convert.ToInt32(grid.GetGroupSummary(group, f))).ToArray();

        /// <summary>
        /// Reads the Label cell of each grid row index from 0 to RowCount - 1.
        /// </summary>
        private static string[] Labels(GridView grid) =>
            Enumerable.Range(0, grid.RowCount).Select(i => (string)grid.GetRowCellValue(i, "Label")).ToArray();

        private static string Title(Form form) => Field<ChartControl>(form, "m_Chart").Titles[0].Text;

        /// <summary>
        /// The first value of each point in the first series, in point order.
        /// </summary>
        private static double[] ChartValues(Form form) =>
            Field<ChartControl>(form, "m_Chart").Series[0].Points.Select(p => p.Values[0]).ToArray();

        /// <summary>
        /// Recursive: each node with children appends their description in parentheses, e.g.
        /// "Partner News(Partner Blog Digest)".
        /// </summary>
        private static string Describe(IEnumerable<TreeListNode> nodes) =>
            string.Join(" ", nodes.Select(n => n.GetValue(0) + (n.HasChildren ? "(" + Describe(n.Nodes) + ")" : "")));

        private static List<string> ReadXls(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                // Rows run from 0 to LastRowNum inclusive; a missing row becomes "" and a missing
                // cell an empty field, so positions stay aligned.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow)
                    .Select(r => r == null ? "" : string.Join("|", Enumerable.Range(0, r.LastCellNum).Select(i => r.GetCell(i)?.ToString() ?? "")))
                    .ToList();
            }
        }

        /// <summary>
        /// Looks up a non-public instance field declared on the runtime type; GetField returns null
        /// for an unknown name, and the call then throws.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
}
