/*
 * Shows delivery statistics for bulk emails. The action handler lays out the requested categories
 * as a tree, with their bulk emails beneath them, and then focuses the first node. Focusing a node
 * starts one of two BackgroundWorkers. One sums the stored totals of every bulk email in a
 * category; the other counts the individual sent records of one bulk email. Both write the same
 * count fields and row list, and both finish in one completion handler, which copies those values
 * into the pie chart, its title and the grouped grid.
 */
using DevExpress.XtraBars;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Client.Email.Action {
  [Module("Email.Action.Modules.BulkEmailAnalysis")]
  public sealed class FrmBulkEmailAnalysis : BaseForm {
    private static readonly ILogger _logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    public FrmBulkEmailAnalysis() {
      InitializeComponent();
      LanguageService.LanguageChanged += OnLanguageChanged;
      // Runs after InitializeComponent because it writes to the five chart points and the chart
      // title created there.
      SetLocalization();
      InitializeLookAndFeel();
      RegisterHandlers();
    }

    private void InitializeLookAndFeel() {
      m_treMain.SelectImageList = ControlIconList.ImageList;
      // Grouping by category makes the Sum group summaries give per-category totals.
      col_Category.Group();
      _btnExport.Glyph = ControlIconList.ImageList.Images[ControlIconList.Save];
      m_grvMain.OptionsLayout.StoreDataSettings = false;
    }

    public override void RegisterHandlers() {
      base.RegisterHandlers();
      AddSupportedAction(PELDEBEX.Language.Mail.Action.BulkEmailAnalysis, OnActionBulkEmailAnalysis, false);
    }

    /// <summary>
    /// The direct cast throws unless args is a ParameterEventArgs of category ids. A category
    /// enters the tree when its parent was added earlier in the traversal, or when its own id is
    /// requested. So a requested category brings in its subtree, provided parents are visited
    /// before children. Example: requested {A}, B under A, C under B gives root A, then B, then C;
    /// any category outside A with an unrequested id is skipped.
    /// </summary>
    private EventArgs OnActionBulkEmailAnalysis(string name, object sender, EventArgs args) {
      var parameters = (ParameterEventArgs<IEnumerable<Guid>>)args;
      var root = CategoryDB.Clone(new CategoryComparer { SortOrder = SortOrder.Ascending });
      m_treMain.BeginUnboundLoad();
      m_treMain.ClearNodes();
      var dict = new Dictionary<Guid, TreeListNode>();
      root.Traverse(item => {
        if (item is not CategoryItem category) {
          return;
        }
        if (category.ParentId != Guid.Empty && dict.ContainsKey(category.ParentId)) {
          var node = _AddCategory(category, dict[category.ParentId]);
          dict.Add(category.CategoryId, node);
        } else {
          if (parameters.Value.Contains(category.CategoryId)) {
            var node = _AddCategory(category, null);
            dict.Add(category.CategoryId, node);
          }
        }
      });
      m_treMain.ExpandAll();
      // One server call per category node; a failing call leaves only that category without email
      // nodes.
      foreach (var id in dict.Keys) {
        _AppendEmailTemplate(id, dict[id]);
      }
      m_treMain.EndUnboundLoad();
      if (m_treMain.Nodes.Count > 0) {
        m_treMain.Selection.Add(m_treMain.Nodes[0]);
        m_treMain.FocusedNode = m_treMain.Nodes[0];
        // Called directly so the first node loads even if setting FocusedNode raised no event. If
        // it did raise one, a worker is already busy and this call starts nothing.
        _m_treMain_FocusedNodeChanged(null, new FocusedNodeChangedEventArgs(m_treMain.FocusedNode, m_treMain.FocusedNode));
      }
      return null;
    }

    private TreeListNode _AddCategory(CategoryItem category, TreeListNode parent) {
      var node = m_treMain.AppendNode(null, parent);
      node.SetValue(col_Name, category.Name);
      node.Tag = category;
      node.ImageIndex = ControlIconList.Category;
      return node;
    }

    /// <summary>
    /// The tag set here is what the focus handler tests to pick a worker. Errors are logged with
    /// the category id appended and swallowed.
    /// </summary>
    private void _AppendEmailTemplate(Guid categoryId, TreeListNode parent) {
      try {
        var result = ServerProvider.Server.BulkEmailItemDB.LoadAllByCategoryId(categoryId, false);
        foreach (var email in result) {
          var node = m_treMain.AppendNode(null, parent);
          node.SetValue(col_Name, email.Label);
          node.Tag = email;
          node.ImageIndex = ControlIconList.BulkEmail;
          node.SelectImageIndex = ControlIconList.BulkEmail;
        }
      } catch (Exception ex) {
        _logger.LogError(ex, PELDEBEX.Language.Error.AnotherClientFailure + categoryId);
      }
    }

    /// <summary>
    /// When raised off the UI thread, the update is queued with BeginInvoke, which returns without
    /// waiting.
    /// </summary>
    private void OnLanguageChanged(object sender, string language) {
      if (InvokeRequired) {
        _ = BeginInvoke((System.Action)SetLocalization);
        return;
      }
      SetLocalization();
    }

    private void SetLocalization() {
      Text = LanguageService.GetString(Caption.Column.BulkEmailAnalysis);
      xtraTabPage1.Text = LanguageService.GetString(Caption.Column.Record);
      xtraTabPage2.Text = LanguageService.GetString(Caption.TreeNode.Analysis);
      col_Category.Caption = EntityName.Category;
      col_Pending.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Pending);
      col_NoReponse.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.NoReponse);
      col_Opened.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Opened);
      col_Replied.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Replied);
      col_TotalSent.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.TotalSent);
      col_Undeliverable.Caption = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Undeliverable);
      col_Label.Caption = LanguageService.GetString(Caption.Column.BulkEmailLabel);
      // Point indexes follow the creation order in InitializeComponent: 0 Opened, 1 Replied, 2
      // Pending, 3 Undeliverable, 4 No Response. The completion handler fills values in the same
      // order.
      var s = m_Chart.Series[0];
      s.Points[0].Argument = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Opened);
      s.Points[1].Argument = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Replied);
      s.Points[2].Argument = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Pending);
      s.Points[3].Argument = LanguageService.GetString(PELDEBEX.Language.Mail.Target.Undeliverable);
      s.Points[4].Argument = LanguageService.GetString(PELDEBEX.Language.Mail.Target.NoReponse);
      // The title keeps the total that the last load set, zero before any load.
      m_Chart.Titles[0].Text = LanguageService.GetString(Caption.Action.TotalEmail, _totalEmail);
      _btnExport.Caption = LanguageService.GetString(PELDEBEX.Language.ActionPopup.Export);
    }

    /// <summary>
    /// While either worker runs, a focus change starts nothing, so only one worker writes the
    /// shared fields at a time; the figures stay those of the earlier node. Any tag other than a
    /// category or a BulkEmailLong is ignored.
    /// </summary>
    private void _m_treMain_FocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e) {
      if (e.Node?.Tag == null) {
        return;
      }
      if (!_bwC.IsBusy && !_bwE.IsBusy) {
        if (e.Node.Tag is CategoryItem category) {
          _bwC.RunWorkerAsync(category.CategoryId);
        }
        if (e.Node.Tag is BulkEmailLong bulkEmail) {
          _bwE.RunWorkerAsync(bulkEmail.BulkEmailId);
        }
      }
    }

    /// <summary>
    /// Each row is one bulk email. A Blog entity takes the category named by its EntityId; any
    /// other takes the focused category's name. Copying into a List runs the lazy Select, lookups
    /// included, on the worker thread and inside the try, rather than when the grid binds.
    /// </summary>
    private void _bwC_DoWork(object sender, DoWorkEventArgs e) {
      try {
        var result = ServerProvider.Server.BulkEmailItemDB.LoadAllByCategoryId((Guid)e.Argument, true);
        _pending = result.Sum(x => x.Pending);
        _opened = result.Sum(x => x.Readed);
        _replied = result.Sum(x => x.Replied);
        _undeliverable = result.Sum(x => x.Failed);
        _noResponse = result.Sum(x => x.UnResponsived);
        _totalEmail = result.Sum(x => x.Total);
        var categoryName = CategoryDB.CategoryFromCategoryId((Guid)e.Argument).Name;
        var rows = result.Select(email => new EmailStatsRow(){ Label = email.Label, Pending = email.Pending, Opened = email.Readed, Replied = email.Replied, Undeliverable = email.Failed, NoResponse = email.UnResponsived, Category = email.EntityType == EntityType.Blog ? CategoryDB.CategoryFromCategoryId(email.EntityId).Name : categoryName });
        _rows = new List<EmailStatsRow>(rows);
      } catch (Exception ex) {
        _logger.LogError(ex, PELDEBEX.Language.Error.CSSFailure);
        e.Cancel = true;
      }
    }

    /// <summary>
    /// One row per sent record, each count 0 or 1. The flags overlap: a sent record that was read
    /// and replied to scores Opened 1 and Replied 1, so its TotalSent is 2. _totalEmail, the record
    /// count, is 1 for it. Without a Blog entity the category stays empty and all rows share one
    /// group.
    /// </summary>
    private void _bwE_DoWork(object sender, DoWorkEventArgs e) {
      try {
        var result = ServerProvider.Server.BulkEmailItemDB.LoadAllBulkEmailSent((Guid)e.Argument);
        _pending = result.Count(x => x.IsPending);
        _opened = result.Count(x => x.IsRead);
        _replied = result.Count(x => x.IsReply);
        _undeliverable = result.Count(x => !x.IsSendOut && !x.IsPending && !x.IsRead && !x.IsReply);
        _noResponse = result.Count(x => x.IsSendOut && !x.IsRead && !x.IsReply);
        _totalEmail = result.Count();
        var bulkEmail = ServerProvider.Server.BulkEmailItemDB.Read((Guid)e.Argument);
        var categoryName = string.Empty;
        if (bulkEmail.EntityType == EntityType.Blog) {
          categoryName = CategoryDB.CategoryFromCategoryId(bulkEmail.EntityId).Name;
        }
        var rows = result.Select(email => new EmailStatsRow { Label = bulkEmail.Label, Pending = email.IsPending ? 1 : 0, Opened = email.IsRead ? 1 : 0, Replied = email.IsReply ? 1 : 0, Undeliverable = !email.IsSendOut && !email.IsPending && !email.IsRead && !email.IsReply ? 1 : 0, NoResponse = email.IsSendOut && !email.IsRead && !email.IsReply ? 1 : 0, Category = categoryName });
        _rows = new List<EmailStatsRow>(rows);
      } catch (Exception ex) {
        _logger.LogError(ex, PELDEBEX.Language.Error.CSSFailure);
        e.Cancel = true;
      }
    }

    /// <summary>
    /// Serves both workers and runs on the UI thread that started them, after DoWork has finished
    /// writing the fields it reads.
    /// </summary>
    private void _bwC_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
      try {
        // A failed load (its worker logged the error and cancelled) shows no figures, rather than
        // those of an earlier load or a part of this one.
        if (e.Cancelled) {
          _rows = null;
          _pending = _opened = _replied = _undeliverable = _noResponse = _totalEmail = 0;
        }
        var s = m_Chart.Series[0];
        s.Points[0].Values = new double[] { _opened };
        s.Points[1].Values = new double[] { _replied };
        s.Points[2].Values = new double[] { _pending };
        s.Points[3].Values = new double[] { _undeliverable };
        s.Points[4].Values = new double[] { _noResponse };
        m_Chart.RefreshData();
        m_Chart.Titles[0].Text = LanguageService.GetString(Caption.Action.TotalEmail, _totalEmail);
        // A null _rows, left by a failed load, empties the grid.
        m_gdMain.DataSource = _rows;
        m_grvMain.ExpandAllGroups();
      } catch (Exception ex) {
        _logger.LogError(ex, PELDEBEX.Language.Error.CSSFailure);
      }
    }

    /// <summary>
    /// Exports the grid on the Record tab or the chart on the Analysis tab. A failure is logged and
    /// reported in a message box.
    /// </summary>
    private void _btnExport_ItemClick(object sender, ItemClickEventArgs e) {
      if (saveFileDialog1.ShowDialog(this) == DialogResult.OK) {
        try {
          if (_xtraTab.SelectedTabPage == xtraTabPage1) {
            m_grvMain.ExportToXls(saveFileDialog1.FileName);
          }
          if (_xtraTab.SelectedTabPage == xtraTabPage2) {
            m_Chart.ExportToXls(saveFileDialog1.FileName);
          }
        } catch (Exception ex) {
          _logger.LogError(ex, PELDEBEX.Language.Error.CSSFailure);
          PELDEBEXMessageBox.Show(LanguageService.GetString(PELDEBEX.Language.Info.RecordExportFailure), LanguageService.GetString(Caption.TreeNode.System), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
        }
      }
    }

    /// <summary>
    /// Detaching stops LanguageService from calling SetLocalization on a disposed form.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        LanguageService.LanguageChanged -= OnLanguageChanged;
        components?.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Grid columns and group summaries bind by FieldName to the EmailStatsRow properties of the
    /// same names, so renaming a property breaks its column. Slice labels use the percent pattern
    /// of piePointOptions2; the legend uses the argument-and-value pattern of piePointOptions1.
    /// </summary>
    private void InitializeComponent() {
      components = new System.ComponentModel.Container();
      var series1 = new DevExpress.XtraCharts.Series();
      var pieSeriesLabel1 = new PieSeriesLabel();
      var piePointOptions1 = new PiePointOptions();
      var piePointOptions2 = new PiePointOptions();
      var seriesPoint1 = new SeriesPoint("Opened", new object[] { 0 }, 0);
      var seriesPoint2 = new SeriesPoint("Replied", new object[] { 0 }, 1);
      var seriesPoint3 = new SeriesPoint("Pending", new object[] { 0 }, 2);
      var seriesPoint4 = new SeriesPoint("Undeliverable", new object[] { 0 }, 3);
      var seriesPoint5 = new SeriesPoint("No Response", new object[] { 0 }, 4);
      var pieSeriesView1 = new PieSeriesView();
      var pieSeriesLabel2 = new PieSeriesLabel();
      var pieSeriesView2 = new PieSeriesView();
      var chartTitle1 = new ChartTitle();
      var resources = new ComponentResourceManager(typeof(FrmBulkEmailAnalysis));
      m_splMain = new SplitContainerControl();
      m_treMain = new TreeList();
      col_Name = new TreeListColumn();
      _xtraTab = new XtraTabControl();
      xtraTabPage1 = new XtraTabPage();
      m_gdMain = new GridControl();
      m_grvMain = new GridView();
      col_Category = new GridColumn();
      col_Label = new GridColumn();
      col_Opened = new GridColumn();
      col_Replied = new GridColumn();
      col_Pending = new GridColumn();
      col_Undeliverable = new GridColumn();
      col_NoReponse = new GridColumn();
      col_TotalSent = new GridColumn();
      xtraTabPage2 = new XtraTabPage();
      m_Chart = new ChartControl();
      _bwC = new BackgroundWorker();
      _bwE = new BackgroundWorker();
      barManager1 = new BarManager(components);
      barTools = new Bar();
      _btnExport = new BarButtonItem();
      barDockControlTop = new BarDockControl();
      barDockControlBottom = new BarDockControl();
      barDockControlLeft = new BarDockControl();
      barDockControlRight = new BarDockControl();
      saveFileDialog1 = new SaveFileDialog();
      ((ISupportInitialize)m_splMain).BeginInit();
      m_splMain.SuspendLayout();
      ((ISupportInitialize)m_treMain).BeginInit();
      ((ISupportInitialize)_xtraTab).BeginInit();
      _xtraTab.SuspendLayout();
      xtraTabPage1.SuspendLayout();
      ((ISupportInitialize)m_gdMain).BeginInit();
      ((ISupportInitialize)m_grvMain).BeginInit();
      xtraTabPage2.SuspendLayout();
      ((ISupportInitialize)m_Chart).BeginInit();
      ((ISupportInitialize)series1).BeginInit();
      ((ISupportInitialize)pieSeriesLabel1).BeginInit();
      ((ISupportInitialize)pieSeriesView1).BeginInit();
      ((ISupportInitialize)pieSeriesLabel2).BeginInit();
      ((ISupportInitialize)pieSeriesView2).BeginInit();
      ((ISupportInitialize)barManager1).BeginInit();
      SuspendLayout();

      m_splMain.Dock = System.Windows.Forms.DockStyle.Fill;
      m_splMain.Location = new System.Drawing.Point(0, 29);
      m_splMain.Name = "m_splMain";
      m_splMain.Panel1.Controls.Add(m_treMain);
      m_splMain.Panel1.Text = "Panel1";
      m_splMain.Panel2.Controls.Add(_xtraTab);
      m_splMain.Panel2.Text = "Panel2";
      m_splMain.Size = new System.Drawing.Size(840, 432);
      m_splMain.SplitterPosition = 273;
      m_splMain.TabIndex = 2;
      m_splMain.Text = "m_splMain";

      m_treMain.Appearance.FocusedRow.BackColor = System.Drawing.SystemColors.Highlight;
      m_treMain.Appearance.FocusedRow.BackColor2 = System.Drawing.SystemColors.Highlight;
      m_treMain.Appearance.FocusedRow.Options.UseBackColor = true;
      m_treMain.Columns.AddRange(new TreeListColumn[] { col_Name });
      m_treMain.Dock = System.Windows.Forms.DockStyle.Fill;
      m_treMain.Location = new System.Drawing.Point(0, 0);
      m_treMain.Name = "m_treMain";
      m_treMain.OptionsBehavior.Editable = false;
      m_treMain.OptionsLayout.AddNewColumns = false;
      m_treMain.OptionsMenu.EnableColumnMenu = false;
      m_treMain.OptionsMenu.EnableFooterMenu = false;
      m_treMain.OptionsView.ShowColumns = false;
      m_treMain.OptionsView.ShowHorzLines = false;
      m_treMain.OptionsView.ShowIndicator = false;
      m_treMain.OptionsView.ShowVertLines = false;
      m_treMain.Size = new System.Drawing.Size(273, 432);
      m_treMain.TabIndex = 0;
      m_treMain.FocusedNodeChanged += _m_treMain_FocusedNodeChanged;

      col_Name.Caption = "Category";
      col_Name.FieldName = "Category";
      col_Name.Name = "col_Name";
      col_Name.OptionsColumn.AllowEdit = false;
      col_Name.OptionsColumn.AllowMove = false;
      col_Name.OptionsColumn.AllowSize = false;
      col_Name.OptionsColumn.ReadOnly = true;
      col_Name.Visible = true;
      col_Name.VisibleIndex = 0;

      _xtraTab.Dock = System.Windows.Forms.DockStyle.Fill;
      _xtraTab.HeaderLocation = TabHeaderLocation.Bottom;
      _xtraTab.Location = new System.Drawing.Point(0, 0);
      _xtraTab.Name = "_xtraTab";
      _xtraTab.SelectedTabPage = xtraTabPage1;
      _xtraTab.Size = new System.Drawing.Size(562, 432);
      _xtraTab.TabIndex = 1;
      _xtraTab.TabPages.AddRange(new XtraTabPage[] { xtraTabPage1, xtraTabPage2 });

      xtraTabPage1.Controls.Add(m_gdMain);
      xtraTabPage1.Name = "xtraTabPage1";
      xtraTabPage1.Size = new System.Drawing.Size(556, 406);
      xtraTabPage1.Text = "Record";

      m_gdMain.Dock = System.Windows.Forms.DockStyle.Fill;
      m_gdMain.Location = new System.Drawing.Point(0, 0);
      m_gdMain.MainView = m_grvMain;
      m_gdMain.Name = "m_gdMain";
      m_gdMain.Size = new System.Drawing.Size(556, 406);
      m_gdMain.TabIndex = 0;
      m_gdMain.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { m_grvMain });

      m_grvMain.Columns.AddRange(new GridColumn[] { col_Category, col_Label, col_Opened, col_Replied, col_Pending, col_Undeliverable, col_NoReponse, col_TotalSent });
      m_grvMain.GridControl = m_gdMain;
      m_grvMain.GroupSummary.AddRange(new GridSummaryItem[] {
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Opened", col_Opened, ""),
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Replied", col_Replied, ""),
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Pending", col_Pending, ""),
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Undeliverable", col_Undeliverable, ""),
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "NoResponse", col_NoReponse, ""),
        new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, "TotalSent", col_TotalSent, "")});
      m_grvMain.Name = "m_grvMain";
      m_grvMain.OptionsBehavior.Editable = false;
      m_grvMain.OptionsBehavior.ReadOnly = true;
      m_grvMain.OptionsView.ShowGroupPanel = false;
      m_grvMain.OptionsView.ShowIndicator = false;

      col_Category.Caption = "Category";
      col_Category.FieldName = "Category";
      col_Category.Name = "col_Category";
      col_Category.Visible = true;
      col_Category.VisibleIndex = 0;

      col_Label.Caption = "Label";
      col_Label.FieldName = "Label";
      col_Label.Name = "col_Label";
      col_Label.Visible = true;
      col_Label.VisibleIndex = 1;

      col_Opened.Caption = "Opened";
      col_Opened.FieldName = "Opened";
      col_Opened.Name = "col_Opened";
      col_Opened.Visible = true;
      col_Opened.VisibleIndex = 2;

      col_Replied.Caption = "Replied";
      col_Replied.FieldName = "Replied";
      col_Replied.Name = "col_Replied";
      col_Replied.Visible = true;
      col_Replied.VisibleIndex = 3;

      col_Pending.Caption = "Pending";
      col_Pending.FieldName = "Pending";
      col_Pending.Name = "col_Pending";
      col_Pending.Visible = true;
      col_Pending.VisibleIndex = 4;

      col_Undeliverable.Caption = "Undeliverable";
      col_Undeliverable.FieldName = "Undeliverable";
      col_Undeliverable.Name = "col_Undeliverable";
      col_Undeliverable.Visible = true;
      col_Undeliverable.VisibleIndex = 5;

      col_NoReponse.Caption = "No Response";
      col_NoReponse.FieldName = "NoResponse";
      col_NoReponse.Name = "col_NoReponse";
      col_NoReponse.Visible = true;
      col_NoReponse.VisibleIndex = 6;

      col_TotalSent.Caption = "Total Sent";
      col_TotalSent.FieldName = "TotalSent";
      col_TotalSent.Name = "col_TotalSent";
      col_TotalSent.Visible = true;
      col_TotalSent.VisibleIndex = 7;

      xtraTabPage2.Controls.Add(m_Chart);
      xtraTabPage2.Name = "xtraTabPage2";
      xtraTabPage2.Size = new System.Drawing.Size(556, 406);
      xtraTabPage2.Text = "Analysis";

      m_Chart.AppearanceName = "Light";
      m_Chart.Dock = System.Windows.Forms.DockStyle.Fill;
      m_Chart.Location = new System.Drawing.Point(0, 0);
      m_Chart.Name = "m_Chart";
      pieSeriesLabel1.LineVisibility = DevExpress.Utils.DefaultBoolean.True;
      pieSeriesLabel1.TextPattern = piePointOptions2.Pattern;
      series1.Label = pieSeriesLabel1;
      piePointOptions1.PercentOptions.ValueAsPercent = false;
      piePointOptions1.PointView = PointView.ArgumentAndValues;
      piePointOptions1.ValueNumericOptions.Precision = 0;
      series1.LegendTextPattern = piePointOptions1.Pattern;
      series1.Name = "Series 1";
      piePointOptions2.ValueNumericOptions.Format = NumericFormat.Percent;
      piePointOptions2.ValueNumericOptions.Precision = 0;
      series1.Points.AddRange(new SeriesPoint[] { seriesPoint1, seriesPoint2, seriesPoint3, seriesPoint4, seriesPoint5 });
      series1.SynchronizePointOptions = false;
      pieSeriesView1.RuntimeExploding = false;
      series1.View = pieSeriesView1;
      m_Chart.SeriesSerializable = new DevExpress.XtraCharts.Series[] { series1 };
      pieSeriesLabel2.LineVisibility = DevExpress.Utils.DefaultBoolean.True;
      m_Chart.SeriesTemplate.Label = pieSeriesLabel2;
      pieSeriesView2.RuntimeExploding = false;
      m_Chart.SeriesTemplate.View = pieSeriesView2;
      m_Chart.Size = new System.Drawing.Size(556, 406);
      m_Chart.TabIndex = 0;
      chartTitle1.Text = "Total";
      m_Chart.Titles.AddRange(new ChartTitle[] { chartTitle1 });

      _bwC.WorkerSupportsCancellation = true;
      _bwC.DoWork += _bwC_DoWork;
      _bwC.RunWorkerCompleted += _bwC_RunWorkerCompleted;

      _bwE.WorkerSupportsCancellation = true;
      _bwE.DoWork += _bwE_DoWork;
      _bwE.RunWorkerCompleted += _bwC_RunWorkerCompleted;

      barManager1.Bars.AddRange(new Bar[] { barTools });
      barManager1.DockControls.Add(barDockControlTop);
      barManager1.DockControls.Add(barDockControlBottom);
      barManager1.DockControls.Add(barDockControlLeft);
      barManager1.DockControls.Add(barDockControlRight);
      barManager1.Form = this;
      barManager1.Items.AddRange(new BarItem[] { _btnExport });
      barManager1.MaxItemId = 5;

      barTools.BarName = "Tools";
      barTools.DockCol = 0;
      barTools.DockRow = 0;
      barTools.DockStyle = BarDockStyle.Top;
      barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[] { new LinkPersistInfo(_btnExport) });
      barTools.OptionsBar.AllowQuickCustomization = false;
      barTools.OptionsBar.DisableClose = true;
      barTools.OptionsBar.DisableCustomization = true;
      barTools.OptionsBar.DrawDragBorder = false;
      barTools.OptionsBar.UseWholeRow = true;
      barTools.Text = "Tools";

      _btnExport.Caption = "Export";
      _btnExport.Id = 4;
      _btnExport.Name = "_btnExport";
      _btnExport.PaintStyle = BarItemPaintStyle.CaptionGlyph;
      _btnExport.ItemClick += _btnExport_ItemClick;

      barDockControlTop.CausesValidation = false;
      barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
      barDockControlTop.Location = new System.Drawing.Point(0, 0);
      barDockControlTop.Size = new System.Drawing.Size(840, 29);

      barDockControlBottom.CausesValidation = false;
      barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
      barDockControlBottom.Location = new System.Drawing.Point(0, 461);
      barDockControlBottom.Size = new System.Drawing.Size(840, 0);

      barDockControlLeft.CausesValidation = false;
      barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
      barDockControlLeft.Location = new System.Drawing.Point(0, 29);
      barDockControlLeft.Size = new System.Drawing.Size(0, 432);

      barDockControlRight.CausesValidation = false;
      barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
      barDockControlRight.Location = new System.Drawing.Point(840, 29);
      barDockControlRight.Size = new System.Drawing.Size(0, 432);

      saveFileDialog1.DefaultExt = "xls";
      saveFileDialog1.FileName = "BulkEmailAnalysis";
      saveFileDialog1.Filter = "Excel (*.xls)|*.xls";

      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new System.Drawing.Size(840, 461);
      Controls.Add(m_splMain);
      Controls.Add(barDockControlLeft);
      Controls.Add(barDockControlRight);
      Controls.Add(barDockControlBottom);
      Controls.Add(barDockControlTop);
      Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
      Name = "FrmBulkEmailAnalysis";
      Text = "Bulk Email Analysis";
      ((ISupportInitialize)m_splMain).EndInit();
      m_splMain.ResumeLayout(false);
      ((ISupportInitialize)m_treMain).EndInit();
      ((ISupportInitialize)_xtraTab).EndInit();
      _xtraTab.ResumeLayout(false);
      xtraTabPage1.ResumeLayout(false);
      ((ISupportInitialize)m_gdMain).EndInit();
      ((ISupportInitialize)m_grvMain).EndInit();
      xtraTabPage2.ResumeLayout(false);
      ((ISupportInitialize)pieSeriesLabel1).EndInit();
      ((ISupportInitialize)pieSeriesView1).EndInit();
      ((ISupportInitialize)series1).EndInit();
      ((ISupportInitialize)pieSeriesLabel2).EndInit();
      ((ISupportInitialize)pieSeriesView2).EndInit();
      ((ISupportInitialize)m_Chart).EndInit();
      ((ISupportInitialize)barManager1).EndInit();
      ResumeLayout(false);
    }

    /// <summary>
    /// TotalSent is summed from the five counts on each read: Opened 3, Replied 1 and the rest 0
    /// shows 4.
    /// </summary>
    private struct EmailStatsRow {
      public string Category { get; set; }
      public int NoResponse { get; set; }
      public int Opened { get; set; }
      public int Pending { get; set; }
      public int Replied { get; set; }
      public int TotalSent { get { return NoResponse + Opened + Pending + Replied + Undeliverable; } }
      public int Undeliverable { get; set; }
      public string Label { get; set; }
    }

    /// <summary>
    /// Written by whichever worker ran last and zeroed by the completion handler after a failed
    /// load.
    /// </summary>
    private int _pending;
    private int _opened;
    private int _replied;
    private int _undeliverable;
    private int _noResponse;
    private int _totalEmail;
    private IEnumerable<EmailStatsRow> _rows;

    private IContainer components;
    private SplitContainerControl m_splMain;
    private ChartControl m_Chart;
    private TreeList m_treMain;
    private TreeListColumn col_Name;
    private BackgroundWorker _bwC;
    private BackgroundWorker _bwE;
    private XtraTabControl _xtraTab;
    private XtraTabPage xtraTabPage1;
    private XtraTabPage xtraTabPage2;
    private GridControl m_gdMain;
    private GridView m_grvMain;
    private GridColumn col_Category;
    private GridColumn col_TotalSent;
    private GridColumn col_Opened;
    private GridColumn col_Replied;
    private GridColumn col_Pending;
    private GridColumn col_Undeliverable;
    private GridColumn col_NoReponse;
    private GridColumn col_Label;
    private BarManager barManager1;
    private Bar barTools;
    private BarDockControl barDockControlTop;
    private BarDockControl barDockControlBottom;
    private BarDockControl barDockControlLeft;
    private BarDockControl barDockControlRight;
    private SaveFileDialog saveFileDialog1;
    private BarButtonItem _btnExport;
  }
}
