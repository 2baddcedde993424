/*
 * Runs a bulk-mail dialog with three pages: a recipient list with a panel of tag check boxes, an
 * editable grid of per-recipient tag values, and a plain recipient list for mailing types that
 * skip tags. The current page lives in tabActionType, and every change of page, selection or list
 * calls formRefresh, which shows and hides controls. On the content page, formRefresh also runs
 * BulkWorker to build BulkEmailInfo and the grid's DataTable. InitRecipientList must be called
 * after construction so that InitArgs has entity items to resolve. Finishing runs SaveChanges,
 * which copies grid values into BulkEmailInfo, sets DialogResult to OK and closes; callers then
 * read BulkEmailInfo.
 */
namespace PELDEBEX.Client.Email.Action {
	using DevExpress.Utils;
	using DevExpress.XtraBars;
	using DevExpress.XtraEditors;
	using DevExpress.XtraEditors.Repository;
	using DevExpress.XtraTreeList;
	using DevExpress.XtraTreeList.Columns;
	using DevExpress.XtraTreeList.Nodes;
	using System.Reflection;
    using Microsoft.Extensions.Logging;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;
	using PELDEBEX.Client.Access.Proxy;
	using PELDEBEX.Client.Framework;
	using PELDEBEX.Client.Framework.Business;
	using PELDEBEX.Client.Framework.Default.EventArgs;
	using PELDEBEX.Client.Icon;
	using PELDEBEX.Client.Language;
	using PELDEBEX.Library.BaseTreeList;
	using PELDEBEX.Library.FormLibrary;
	using PELDEBEX.ServerCluster.Email;
	using PELDEBEX.Utils.Common;
	using PELDEBEX.ServerCluster.MetaData;
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    ///     Summary description for FrmBulkEmail.
    /// </summary>
    public class FrmBulkEmail : DevExpress.XtraEditors.XtraForm, ITreeListHost<Recipient> {

		/// <summary>
		/// Logger named after the declaring type, used only when InitArgs fails.
		/// </summary>
		private static readonly ILogger Logger = AppLogger.CreateLogger(
			System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
		private readonly System.ComponentModel.Container components = null;
		/// <summary>
		/// Mailing type fixed at construction; it picks the starting page in tabArea, the tag set
		/// in tabShowTags, and the save path in SaveChanges.
		/// </summary>
		private readonly PELDEBEX.ServerCluster.Email.BulkMailType bulkEmailType;
		/// <summary>
		/// When false, the tag panel is disabled and no check boxes are created, so SelectedTags
		/// stays empty.
		/// </summary>
		private readonly bool useTag;
		private LabelControl lbSelect;
		private LabelControl lbCheckRecipients;
		private LabelControl lbTagCheck;
		private TextEdit txtLabel;
		private SimpleButton delete;
		private SimpleButton close1;
		private SimpleButton next;
		private SimpleButton addRecipients;
		private LabelControl lbTagEdit;
		private LabelControl lbFinalConfirm;
		/// <summary>
		/// Page currently shown; formRefresh and next_Click both branch on it.
		/// </summary>
		private FormMode tabActionType;
		/// <summary>
		/// Editable grid for the content page, bound to dataTable_buildMail by initCT_TreeList and
		/// cleared again when the user returns to the first page.
		/// </summary>
		private DevExpress.XtraTreeList.TreeList m_lvwRecipientDetails;
		/// <summary>
		/// Table from BulkWorker.Data: one row per recipient and one column per tag name.
		/// SaveChanges pairs row i with BulkEmailInfo.BulkRecipients[i], so row order must match
		/// recipient order.
		/// </summary>
		private DataTable dataTable_buildMail;
		/// <summary>
		/// Entity items passed to InitRecipientList; InitArgs resolves them into recipients.
		/// </summary>
		private IList<IEntityItem> args;
		/// <summary>
		/// Tag check boxes in creation order; each box's Tag holds its BulkMailTag.
		/// </summary>
		private IList<CheckEdit> checkEdits = new List<CheckEdit>();
		private XtraScrollableControl checkEditCT;
		/// <summary>
		/// Set by delete_Click so the next read of BulkRecipients or Entities rebuilds from the
		/// tree instead of returning the cached list.
		/// </summary>
		private bool isListSelectDirty;
		/// <summary>
		/// Cache behind BulkRecipients; it is null until first read.
		/// </summary>
		private List<BulkRecipient> bulkRecipients;
		/// <summary>
		/// Cache behind Entities; it is null until first read.
		/// </summary>
		private List<Entity> entities;

		/// <summary>
		/// Pages of the dialog. SetRecipients leads to SetContent, and SetMails is a standalone
		/// recipient list that finishes directly.
		/// </summary>
		private enum FormMode {
			SetRecipients = 0,
			SetContent = 1,
			SetMails = 2
		}

		#region Properties

		/// <summary>
		/// 輸出的大量郵件資訊。
		/// </summary>
		public PELDEBEX.ServerCluster.Email.BulkEmailInfo BulkEmailInfo { get; private set; }

		/// <summary>
		/// 是否有郵件地址。
		/// </summary>
		public bool HasEmailRecipients { get; private set; }
		#endregion

		#region Initialization
		/// <summary>
		/// Default Constructor
		/// </summary>
		public FrmBulkEmail(bool ifShowTag, BulkMailType bulkEmailType) {
			// The order matters: InitializeComponent creates the controls, tabArea configures and
			// positions them, and InitAssisting attaches handlers only once all of them exist.
			this.useTag = ifShowTag;
			this.bulkEmailType = bulkEmailType;
			HasEmailRecipients = false;

			InitializeComponent();
			tabArea();
			InitAssisting();
		}

		/// <summary>
		/// 收件人列表，傳入寄件人進入步驟二後取得。
		/// </summary>
		public IList<BulkRecipient> BulkRecipients {
			// Builds one BulkRecipient per Recipient in the tree, copying address, name, entity
			// type and entity id. The list is built on first read and after a deletion, then
			// cached until the next deletion.
			get {
				if (bulkRecipients == null || isListSelectDirty) {
					var list = this.TreeList.FindAllArgs();
					bulkRecipients = new List<BulkRecipient>();
					BulkRecipient br;
					foreach (Recipient itObj in list) {
						br = new BulkRecipient() {
							EmailAddress = itObj.EmailAddress,
							ReceiverName = itObj.Name,
							EntityType = itObj.Entity.EntityType,
							EntityId = itObj.Entity.Id
						};
						bulkRecipients.Add(br);
					}

					this.isListSelectDirty = false;
				}

				return bulkRecipients;
			}
		}

		/// <summary>
		/// 收件人列表，傳入寄件人進入步驟二後取得。
		/// </summary>
		public IList<Entity> Entities {
			get {
				if (entities == null || isListSelectDirty) {
					var list = this.TreeList.FindAllArgs();
					entities = new List<Entity>();
					foreach (Recipient itObj in list) {
						// Keeps the tree's Recipient order, which BulkWorker receives in
						// formRefresh.
						entities.Add(itObj.Entity);
					}

					this.isListSelectDirty = false;
				}

				return entities;
			}
		}

        /// <summary>
        /// 輸出的大量郵件標記。
        /// </summary>
        public IList<BulkMailTag> SelectedTags {
            get {
                var result = new List<BulkMailTag>();
                // The result is rebuilt on each read in check box order; checkEdits is filled only
                // by tabShowTags, which runs only when tags are enabled, so it is empty otherwise.
                for (var i = 0; i < checkEdits.Count; i++) {
                    var checkEdit = this.checkEdits[i];
                    if (checkEdit.Checked) {
                        // The cast holds because tabAddTagCheckEdit is the only place boxes are
                        // added, and it always stores a BulkMailTag in Tag.
                        result.Add((BulkMailTag) checkEdit.Tag);
                    }
                }

                return result;
            }
        }

		/// <summary>
		/// 個人聯絡人列表、公司列表。
		/// </summary>
		public CtrlBaseTreeList<Recipient> TreeList { get; private set; }
		#endregion

		#region MailGroupCategory.cs

		/// <summary>
		/// Always returns null.
		/// </summary>
		public string LogFile
		{
			get { return null; }
		}

		/// <summary>
		/// Resolves the stored args through InitWorker for this mailing type, with the main window
		/// as owner. A null or empty result leaves the tree unchanged and HasEmailRecipients false.
		/// Otherwise the recipients are added and the flag set true. On an exception the error is
		/// logged with a timestamp as its message, a message box is shown, and the flag keeps its
		/// previous value.
		/// </summary>
		public void InitArgs() {
            try {
                var worker = new InitWorker(this.bulkEmailType);
                var recipients = worker.Run(this.args, true, false, Global.Global.FrmMain);
                if (recipients == null) {
                    HasEmailRecipients = false;
                } else {
                    if (recipients.Count == 0) {
                        HasEmailRecipients = false;
                    } else {
                        this.TreeList.AddArgsRange(recipients, false);
                        HasEmailRecipients = true;
                    }
                }
            } catch(Exception ex) {
                Logger.LogError(ex, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                PELDEBEXMessageBox.Show(
                    LanguageService.GetString("SYSMSG_CLIENT_FAIL_INIT_SERVER"),
                    LanguageService.GetString("SYSMSG_INFORMATION"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation
                );
            }
        }
		#region DAL
		/// <summary>
		/// Fills one tree row from a Recipient and always returns true. The icon comes from the
		/// entity type: Company, Contact and User each get their image, and any other type leaves
		/// EntityIcon unset. Column names must match GetDataTable.
		/// </summary>
		public bool GetDataRow(Recipient recipient, DataRow row) {
			row["UID"] = recipient.UID;
			row["ParentID"] = recipient.ParentID;
			row["ImageIndex"] = recipient.ImageIndex;
			if(recipient.Entity.EntityType == EntityType.Company) {
				row["EntityIcon"] = ControlIconList.ImageList.Images[ControlIconList.Company];
			} else if(recipient.Entity.EntityType == EntityType.Contact) {
				row["EntityIcon"] = ControlIconList.ImageList.Images[ControlIconList.Contact];
			} else if(recipient.Entity.EntityType == EntityType.User) {
				row["EntityIcon"] = ControlIconList.ImageList.Images[ControlIconList.User];
			}
			row["Name"] = recipient.Name;
			row["EmailAddress"] = recipient.EmailAddress;
			return true;
		}

		/// <summary>
		/// Schema for the recipient tree. UID is the primary key, so adding a second row with an
		/// existing UID throws a ConstraintException. ParentID and ImageIndex carry the tree
		/// structure and node image, and the remaining columns are the visible ones that
		/// CustomizeColumns sets up.
		/// </summary>
		public DataTable GetDataTable() {
			DataTable dt = new DataTable("Recipients");
			dt.PrimaryKey = new DataColumn[] { dt.Columns.Add("UID", typeof(string)) };
			dt.Columns.Add("ParentID", typeof(string));
			dt.Columns.Add("ImageIndex", typeof(int));
			dt.Columns.Add("EntityIcon", typeof(System.Drawing.Image));
			dt.Columns.Add("Name", typeof(string));
			dt.Columns.Add("EmailAddress", typeof(string));
			return dt;
		}
		#endregion

		#region CustomizeColumns
		/// <summary>
		/// The icon column becomes a fixed 20-pixel, read-only picture column hidden from
		/// customization. Name and EmailAddress get localized captions and widths of 80 and 160.
		/// Rows sort by Name ascending.
		/// </summary>
		public void CustomizeColumns() {
			RepositoryItemPictureEdit rPict = new RepositoryItemPictureEdit {
				BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
				SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Clip, 
				Name = "RepositoryItemPictureEdit1" 
			};
			TreeList.Columns["EntityIcon"].Caption = "Style";
			TreeList.Columns["EntityIcon"].ColumnEdit = rPict;
			TreeList.Columns["EntityIcon"].Width = 20;
			TreeList.Columns["EntityIcon"].OptionsColumn.AllowEdit = false;
			TreeList.Columns["EntityIcon"].OptionsColumn.AllowFocus = false;
			TreeList.Columns["EntityIcon"].OptionsColumn.AllowMove = false;
			TreeList.Columns["EntityIcon"].OptionsColumn.AllowMoveToCustomizationForm = false;
			TreeList.Columns["EntityIcon"].OptionsColumn.AllowSize = false;
			TreeList.Columns["EntityIcon"].OptionsColumn.FixedWidth = true;
			TreeList.Columns["EntityIcon"].OptionsColumn.ReadOnly = true;
			TreeList.Columns["EntityIcon"].OptionsColumn.ShowInCustomizationForm = false;

			TreeList.Columns["Name"].Width = 80;
			TreeList.Columns["Name"].Caption = LanguageService.GetString(ResourceStringConstant.Name);
			TreeList.Columns["EmailAddress"].Caption = LanguageService.GetString(ResourceStringConstant.EmailAddress);
			TreeList.Columns["EmailAddress"].Width = 160;

			if(TreeList.Columns["Name"] != null) {
				TreeList.Columns["Name"].SortOrder = SortOrder.Ascending;
			}
		}
		#endregion

		#region IsArgsVisible
		/// <summary>
		/// Every recipient is shown; none is hidden.
		/// </summary>
		public bool IsArgsVisible(Recipient args) {
			return true;
		}
		#endregion

		#region IsFilteringAllowed
		/// <summary>
		/// Filtering is always off for this tree.
		/// </summary>
		public bool IsFilteringAllowed() {
			return false;
		}
		#endregion
		#endregion

		/// <summary>
		/// 此為建構MyForm。
		/// </summary>
		private void tabArea() {
			#region Recipient Page
			// None, Employee and Project mailings open directly on the recipient list page; other
			// types start on the recipient and tag page.
			if (this.bulkEmailType == BulkMailType.None || this.bulkEmailType == BulkMailType.Employee || this.bulkEmailType == BulkMailType.Project)
			{
				// Employee, Project and None mailings have no tag step, so next_Click on this page
				// saves and closes.
				tabActionType = FormMode.SetMails;
			}
			else
			{
				tabActionType = FormMode.SetRecipients;
			}
			// Placed at the same point as the delete button from InitializeComponent; formRefresh
			// shows only one of them per page.
			addRecipients = new SimpleButton {
				Text = LanguageService.GetString(ResourceStringConstant.AddRecipients),
				Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
				Location = new Point(383, 464),
				Size = new Size(75, 26)
			};
			this.Controls.Add(addRecipients);

			// Sized from the form's size at this moment; the anchors then keep it stretched as the
			// form resizes.
			m_lvwRecipientDetails = new DevExpress.XtraTreeList.TreeList {
				Size = new Size(this.Width-45, this.Height-120), 
			};
			m_lvwRecipientDetails.OptionsView.AutoWidth = true;

			m_lvwRecipientDetails.Location = new Point(16, 35);
            m_lvwRecipientDetails.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom)
                    | AnchorStyles.Left | AnchorStyles.Right;
			m_lvwRecipientDetails.Appearance.Empty.BackColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.Empty.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(231, 242, 254);
			m_lvwRecipientDetails.Appearance.EvenRow.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.EvenRow.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.EvenRow.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.FocusedCell.BackColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.FocusedCell.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.FocusedCell.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.FocusedCell.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.FocusedRow.BackColor = System.Drawing.Color.DarkSlateBlue;
			m_lvwRecipientDetails.Appearance.FocusedRow.ForeColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.FocusedRow.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.FocusedRow.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.FooterPanel.BackColor = System.Drawing.Color.FromArgb(221, 236, 254);
			m_lvwRecipientDetails.Appearance.FooterPanel.BackColor2 = System.Drawing.Color.FromArgb(132, 171, 228);
			m_lvwRecipientDetails.Appearance.FooterPanel.BorderColor = System.Drawing.Color.FromArgb(221, 236, 254);
			m_lvwRecipientDetails.Appearance.FooterPanel.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.FooterPanel.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
			m_lvwRecipientDetails.Appearance.FooterPanel.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.FooterPanel.Options.UseBorderColor = true;
			m_lvwRecipientDetails.Appearance.FooterPanel.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.GroupButton.BackColor = System.Drawing.Color.FromArgb(193, 216, 247);
			m_lvwRecipientDetails.Appearance.GroupButton.BorderColor = System.Drawing.Color.FromArgb(193, 216, 247);
			m_lvwRecipientDetails.Appearance.GroupButton.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.GroupButton.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.GroupButton.Options.UseBorderColor = true;
			m_lvwRecipientDetails.Appearance.GroupButton.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.GroupFooter.BackColor = System.Drawing.Color.FromArgb(193, 216, 247);
			m_lvwRecipientDetails.Appearance.GroupFooter.BorderColor = System.Drawing.Color.FromArgb(193, 216, 247);
			m_lvwRecipientDetails.Appearance.GroupFooter.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.GroupFooter.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.GroupFooter.Options.UseBorderColor = true;
			m_lvwRecipientDetails.Appearance.GroupFooter.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.HideSelectionRow.BackColor = System.Drawing.Color.FromArgb(106, 153, 228);
			m_lvwRecipientDetails.Appearance.HideSelectionRow.ForeColor = System.Drawing.Color.FromArgb(208, 224, 251);
			m_lvwRecipientDetails.Appearance.HideSelectionRow.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.HideSelectionRow.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.HorzLine.BackColor = System.Drawing.Color.FromArgb(99, 127, 196);
			m_lvwRecipientDetails.Appearance.HorzLine.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.OddRow.BackColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.OddRow.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.OddRow.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.OddRow.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.Preview.BackColor = System.Drawing.Color.FromArgb(249, 252, 255);
			m_lvwRecipientDetails.Appearance.Preview.ForeColor = System.Drawing.Color.FromArgb(88, 129, 185);
			m_lvwRecipientDetails.Appearance.Preview.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.Preview.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.Row.BackColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.Row.ForeColor = System.Drawing.Color.Black;
			m_lvwRecipientDetails.Appearance.Row.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.Row.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.SelectedRow.BackColor = System.Drawing.Color.FromArgb(69, 126, 217);
			m_lvwRecipientDetails.Appearance.SelectedRow.ForeColor = System.Drawing.Color.White;
			m_lvwRecipientDetails.Appearance.SelectedRow.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.SelectedRow.Options.UseForeColor = true;
			m_lvwRecipientDetails.Appearance.TreeLine.BackColor = System.Drawing.Color.FromArgb(59, 97, 156);
			m_lvwRecipientDetails.Appearance.TreeLine.Options.UseBackColor = true;
			m_lvwRecipientDetails.Appearance.VertLine.BackColor = System.Drawing.Color.FromArgb(99, 127, 196);
			m_lvwRecipientDetails.Appearance.VertLine.Options.UseBackColor = true;
			m_lvwRecipientDetails.OptionsNavigation.AutoMoveRowFocus = true;
			// Unlike the recipient tree, this grid is editable, so users can fill or correct tag
			// values before saving.
			m_lvwRecipientDetails.OptionsBehavior.Editable = true;
			m_lvwRecipientDetails.OptionsNavigation.MoveOnEdit = false;
			m_lvwRecipientDetails.OptionsBehavior.ResizeNodes = false;
			m_lvwRecipientDetails.OptionsMenu.EnableColumnMenu = false;
			m_lvwRecipientDetails.OptionsMenu.EnableFooterMenu = false;
			m_lvwRecipientDetails.OptionsSelection.EnableAppearanceFocusedCell = false;
			m_lvwRecipientDetails.OptionsSelection.MultiSelect = false;
			m_lvwRecipientDetails.OptionsView.AutoCalcPreviewLineCount = true;
			m_lvwRecipientDetails.OptionsView.EnableAppearanceEvenRow = true;
			m_lvwRecipientDetails.OptionsView.EnableAppearanceOddRow = true;
			m_lvwRecipientDetails.OptionsView.ShowButtons = false;
			m_lvwRecipientDetails.OptionsView.FocusRectStyle = DrawFocusRectStyle.RowFocus;
			m_lvwRecipientDetails.OptionsView.ShowIndicator = false;
			m_lvwRecipientDetails.OptionsView.ShowPreview = true;
			m_lvwRecipientDetails.OptionsView.ShowRoot = false;
			m_lvwRecipientDetails.OptionsView.ShowVertLines = true;
			m_lvwRecipientDetails.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.ShowOnlyInEditor;
			this.Controls.Add(m_lvwRecipientDetails);

			#region Left label
			// lbTagEdit and lbFinalConfirm exist only for the content page; formRefresh shows them
			// there and hides them elsewhere.
			lbTagEdit = new LabelControl();
			lbTagEdit.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lbTagEdit.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			lbTagEdit.Location = new Point(16, 16);
			lbTagEdit.Size = new Size(500, 13);
			lbTagEdit.Text = ResourceStringConstant.CHECK_MAIL_DETAIL_IMFORMATION;
			this.Controls.Add(lbTagEdit);

			lbFinalConfirm = new LabelControl();
			lbFinalConfirm.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lbFinalConfirm.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			lbFinalConfirm.Location = new Point(16, 464);
			lbFinalConfirm.Size = new Size(500, 13);
			lbFinalConfirm.Text = ResourceStringConstant.FINAL_CONFIRM_BULK_MAIL;
			this.Controls.Add(lbFinalConfirm);

			lbTagEdit.Visible = false;
			#endregion
			// Sets every caption once now; LanguageChanged repeats this later.
			UpdateLanguage();
			System.Drawing.Size containerSize = this.Size;
			// Grows the form by the delete button's height plus 10 pixels, then moves delete to
			// close1's X, 15 pixels plus its own height above close1, so it no longer overlaps
			// addRecipients.
			this.Size = new System.Drawing.Size(containerSize.Width, containerSize.Height + delete.Size.Height + 10);
			delete.Location = new Point(this.close1.Location.X, this.close1.Location.Y - 15 - delete.Size.Height);
			// Turned on before InitAssisting attaches the KeyDelete handler.
			this.TreeList.EnableKeyEvents = true;
            // Lays out the starting page chosen above.
            formRefresh();
            // Cancel is the default, so any close that does not go through next_Click reports
            // Cancel.
            this.DialogResult = DialogResult.Cancel;
            // Without tags, the tag panel is disabled and no check boxes exist, so the content page
            // shows the recipients with no tag columns.
            if (!this.useTag) {
                this.lbCheckRecipients.Enabled = false;
                this.checkEditCT.Enabled = false;
            } else {
                this.tabShowTags(this.bulkEmailType);
            }
			#endregion
		}
        
        #region UI

        /// <summary>
        /// Adds one check box per BulkMailTagUsage value whose category names this mailing type.
        /// Each value's description is split on commas: part 0, with "&lt;&gt;" removed, is
        /// appended to a resource key prefix for the caption; part 1 is the tag text; part 2 parses
        /// to the default checked state. Cluster and Company mailings also get one unchecked box
        /// per contact or company metadata field. Finally, scrolling is set from the stacked height
        /// and the widest box.
        /// </summary>
        private void tabShowTags(BulkMailType bulkEmailType) {
            const int BORDER_WIDTH = 12;

            // The width starts at the panel's client width and only grows, so it ends as
            // max(client width, widest box + 12).
            var targetWidth = this.checkEditCT.ClientSize.Width;
            this.checkEdits = new List<CheckEdit>();
            // Boxes stack from y = 12 in 21-pixel steps; after three boxes they sit at 12, 33 and
            // 54, and nextBottom is 75.
            var nextBottom = BORDER_WIDTH;
            var types = (BulkMailTagUsage[]) Enum.GetValues(typeof(BulkMailTagUsage));
            // The resource key gets a COMPANY_ or EMPLOYEE_ part for Company and Cluster mailings
            // and no part for other types.
            string tagPath = "SYSMSG_CLIENT_MAIL_";
            if (bulkEmailType == BulkMailType.Company)
            {
                tagPath += "COMPANY_";
            }
            else if (bulkEmailType == BulkMailType.Cluster)
            {
                tagPath += "EMPLOYEE_";
            }
            foreach (var itObj in types) {
                // Attribute usage is skipped here because attribute tags come from the metadata
                // loops below.
                if (itObj == BulkMailTagUsage.Attribute) {
                    continue;
                }

                var strs = Format.GetDescription(itObj).Split(',');
                var strName = strs[0];
                strName = strName.Replace("<>", string.Empty);
                strName = LanguageService.GetString(tagPath + strName);
                // The usage's category string is parsed as a BulkMailType name; a category that
                // names no member makes Enum.Parse throw.
                var bulkMailTagCategory = (BulkMailType)
                                       Enum.Parse(typeof(BulkMailType), Format.GetCategory(itObj));

                bool value = Convert.ToBoolean(Format.GetDescription(itObj).Split(',')[2]);

                if (bulkMailTagCategory == bulkEmailType) {
                    var tag = new BulkMailTag(strName, strs[1], value);
                    // Cluster tags get the General category and Company tags the Company category;
                    // other types keep the default from the BulkMailTag constructor.
                    if (bulkEmailType == BulkMailType.Cluster)
                    {
                        tag.Category = BulkMailTagCategory.General;
                    }
                    if (bulkEmailType == BulkMailType.Company)
                    {
                        tag.Category = BulkMailTagCategory.Company;
                    }
                    tag.Usage = itObj;
                    int nextWidth;
                    tabAddTagCheckEdit(strName, value, tag, ref nextBottom,
                            out nextWidth);
                    targetWidth = nextWidth > targetWidth ? nextWidth : targetWidth;
                }
            }

            if (bulkEmailType == BulkMailType.Cluster)
            {
                var metas = ServerProvider.Server.ContactMetaDB.LoadAll();
                foreach (var item in metas)
                {
                    // The tag text is the one BulkWorker gives custom fields: the metadata
                    // description in doubled braces with spaces as underscores, e.g. {{Birth_Date}};
                    // these tags start unchecked.
                    var strTag = string.Format("{{{{{0}}}}}", item.Description.Replace(" ", "_"));
                    var tag = new BulkMailTag(item.Description, strTag, false)
                    {
                        Category = BulkMailTagCategory.General,
                        Usage= BulkMailTagUsage.Attribute
                    };
                    int nextWidth;
                    tabAddTagCheckEdit(item.Description, false, tag, ref nextBottom,
                            out nextWidth);
                    targetWidth = nextWidth > targetWidth ? nextWidth : targetWidth;
                }
            }

            if (bulkEmailType == BulkMailType.Company)
            {
                // Same construction as the Cluster loop above, but with company metadata and the
                // Company category.
                var metas = ServerProvider.Server.CompanyMetaDB.LoadAll();
                foreach (var item in metas)
                {
                    var strTag = string.Format("{{{{{0}}}}}", item.Description.Replace(" ", "_"));
                    var tag = new BulkMailTag(item.Description, strTag, false)
                    {
                        Category = BulkMailTagCategory.Company,
                        Usage = BulkMailTagUsage.Attribute
                    };
                    int nextWidth;
                    tabAddTagCheckEdit(item.Description, false, tag, ref nextBottom,
                            out nextWidth);
                    targetWidth = nextWidth > targetWidth ? nextWidth : targetWidth;
                }
            }

            // When the boxes overflow vertically, the vertical bar is shown and the horizontal bar
            // only if a box is wider than the panel. When they fit vertically, a too-wide box
            // shows the horizontal bar, and otherwise auto-scroll is turned off.
            if (nextBottom > this.checkEditCT.ClientSize.Height) {
                if (targetWidth > this.checkEditCT.ClientSize.Width) {
                    this.checkEditCT.HorizontalScroll.Visible = true;
                    this.checkEditCT.HorizontalScroll.Enabled = true;
                }
                else {
                    this.checkEditCT.HorizontalScroll.Visible = false;
                    this.checkEditCT.HorizontalScroll.Enabled = false;
                }

                this.checkEditCT.VerticalScroll.Visible = true;
                this.checkEditCT.VerticalScroll.Enabled = true;
            } else {
                if (targetWidth > this.checkEditCT.ClientSize.Width) {
                    this.checkEditCT.HorizontalScroll.Visible = true;
                    this.checkEditCT.HorizontalScroll.Enabled = true;
                }
                else {
                    this.checkEditCT.AutoScroll = false;
                }
            }
        }

        /// <summary>
        /// Places one box at x = 12 and the current nextBottom, adds it to the panel and to
        /// checkEdits (giving SelectedTags its order), advances nextBottom by 21, and reports the
        /// box's auto-sized width plus 12 as nextWidth.
        /// </summary>
        private void tabAddTagCheckEdit(string strName, bool value, BulkMailTag tag, ref int nextBottom,
                                         out int nextWidth) {
            const int INFLATION_WIDTH = 12;
            const int CHECK_EDIT_WIDTH = 12;
            const int CHECK_EDIT_HEIGHT = 21;

            var checkEdit = new CheckEdit {
                Location = new Point(INFLATION_WIDTH, nextBottom),
                Text = strName,
                Tag = tag
            };
            checkEdit.Properties.Caption = strName;
            checkEdit.Properties.AutoWidth = true;
            checkEdit.Checked = value;
            this.checkEditCT.Controls.Add(checkEdit);
            this.checkEdits.Add(checkEdit);
            nextBottom += CHECK_EDIT_HEIGHT;
            nextWidth = checkEdit.Width + CHECK_EDIT_WIDTH;
        }
        #endregion

        /// <summary>
        /// Wires the buttons, tree events and the static language event; Dispose removes the
        /// language handler again.
        /// </summary>
        private void InitAssisting() {
			this.addRecipients.Click += addRecipients_Click;
			this.delete.Click += delete_Click;
			this.close1.Click += cancel_Click;
			TreeList.KeyDelete += TreeList_KeyDelete;
			TreeList.AsyncSelectionChanged += TreeList_AsyncSelectionChanged;
			next.Click += next_Click;
			LanguageService.LanguageChanged += LanguageChanged;
		}

		/// <summary>
		/// Applies the layout for tabActionType. It runs after every page change, deletion,
		/// selection change and data load, so the button states and the recipient count in the
		/// title follow the tree.
		/// </summary>
		private void formRefresh() {
			if (tabActionType == FormMode.SetRecipients) {
				this.delete.Enabled = TreeList.SelectionArgs.Count != 0;
				// Next is enabled only when the tree has at least one node, so the content page is
				// never built from an empty list.
				this.next.Enabled = this.TreeList.Nodes.Count != 0;
				this.Text = string.Format(LanguageService.GetString(ResourceStringConstant.ADD_RECIPIENTS)
					,this.TreeList.Nodes.Count);
                this.addRecipients.Visible = true;
                this.addRecipients.Enabled = false;
				this.m_lvwRecipientDetails.Visible = false;
				this.lbTagEdit.Visible = false;
				this.lbFinalConfirm.Visible = false;
				// Clearing the grid's nodes and columns lets initCT_TreeList bind a fresh table
				// when the content page is entered again.
				this.m_lvwRecipientDetails.ClearNodes();
                this.m_lvwRecipientDetails.Columns.Clear();
				delete.Visible = true;
				this.TreeList.Visible = true;
				this.checkEditCT.Visible = true;
				this.lbSelect.Visible = true;
				this.lbCheckRecipients.Visible = true;
				this.next.Visible = true;
				this.next.Text = LanguageService.GetString(ResourceStringConstant.ADD_RECIPIENTS);
				this.delete.Enabled = TreeList.SelectionArgs.Count != 0;

				this.txtLabel.Visible = true;
                this.lbTagCheck.Visible = true;

				// Asks the selector action for its current items; the first item whose EntityType
				// is None supplies a default label, but only while the label box is still empty,
				// so a typed label is kept.
				var selectorItems = ((ParameterEventArgs<IList<IEntityItem>>)Actions.PerformAction(
					ActionKeyConstant.GetSelectorValue, ActionKeyConstant.GetSelectorValue, this, null)).Value;
				if (selectorItems != null) {
					var entity = selectorItems.FirstOrDefault(x => x.EntityType == EntityType.None);
					if (string.IsNullOrEmpty(this.txtLabel.Text) && entity != null) {
						this.txtLabel.Text = entity.Name;
					}
				}
			} else if (tabActionType == FormMode.SetMails) {
				// Plain list page: the recipient tree moves to x = 16 and spans the form width
				// minus 45, and the tag panel, labels and detail grid are hidden.
				this.delete.Visible = true;
                this.next.Visible = true;
				this.next.Text = LanguageService.GetString(ResourceStringConstant.PREVIOUS_PAGE);
				this.delete.Enabled = TreeList.SelectionArgs.Count != 0;
				this.next.Enabled = this.TreeList.Nodes.Count != 0;
				this.Text = string.Format(LanguageService.GetString(ResourceStringConstant.ADD_RECIPIENTS)
					, this.TreeList.Nodes.Count);
				this.TreeList.Location = new System.Drawing.Point(16, 35);
				this.TreeList.Size = new System.Drawing.Size(this.Width-45, this.TreeList.Height);

				this.TreeList.Visible = true;
				this.checkEditCT.Visible = false;
				this.lbSelect.Visible = false;
                this.lbCheckRecipients.Visible = false;
				this.addRecipients.Visible = false;
				this.lbTagEdit.Visible = false;
				this.lbFinalConfirm.Visible = false;

				this.m_lvwRecipientDetails.Visible = false;
				this.txtLabel.Visible = false;
				this.lbTagCheck.Visible = false;
			} else if (tabActionType == FormMode.SetContent) {
				// Content page: the recipient list and tag panel are hidden, and addRecipients is
				// enabled as the way back to the first page.
				this.delete.Visible = false;
                this.TreeList.Visible = false;
                this.checkEditCT.Visible = false;
				this.lbSelect.Visible = false;
				this.lbCheckRecipients.Visible = false;
				this.txtLabel.Visible = false;
				this.lbTagCheck.Visible = false;
				this.next.Visible = true;
                this.next.Text = LanguageService.GetString(ResourceStringConstant.PREVIOUS_PAGE);
				this.addRecipients.Enabled = true;
				this.lbTagEdit.Visible = true;
				this.lbFinalConfirm.Visible = true;
				this.delete.Enabled = TreeList.SelectionArgs.Count != 0;

				// BulkEmailInfo and the grid are rebuilt on every entry to this page, so grid
				// edits from an earlier visit are replaced by fresh BulkWorker output.
				BulkEmailInfo = new BulkEmailInfo();
				var entities = this.Entities;
				// The worker gets its own copy of the checked tags; SelectedTags builds a new list
				// each time it is read, including the read stored below.
				var worker = new BulkWorker(new List<PELDEBEX.ServerCluster.Email.BulkMailTag>(this.SelectedTags));
				var recipients = worker.Run(entities, true, false, this);
				this.dataTable_buildMail = worker.Data;
				BulkEmailInfo.AddRecipients(recipients);
				BulkEmailInfo.SelectedTags = SelectedTags;
				initCT_TreeList();
			}
		}

		/// <summary>
		/// Binds the BulkWorker table as a flat tree keyed by UID and ParentID with root value 0.
		/// Every column except UID and ParentID, matched by caption, takes the data column's
		/// caption, fits its width, stays editable and cannot be moved. The first column then sorts
		/// ascending.
		/// </summary>
		private void initCT_TreeList() {
			this.m_lvwRecipientDetails.RootValue = 0;
			this.m_lvwRecipientDetails.KeyFieldName = "UID";
			this.m_lvwRecipientDetails.ParentFieldName = "ParentID";
			this.m_lvwRecipientDetails.DataSource = dataTable_buildMail;
			this.m_lvwRecipientDetails.OptionsView.AutoWidth = true;
			foreach(DataColumn item in dataTable_buildMail.Columns) {
				if(item.Caption != "UID" && item.Caption != "ParentID") {
					this.m_lvwRecipientDetails.Columns[item.ColumnName].Caption = item.Caption;
					this.m_lvwRecipientDetails.Columns[item.ColumnName].BestFit();
					this.m_lvwRecipientDetails.Columns[item.ColumnName].OptionsColumn.AllowEdit = true;
					this.m_lvwRecipientDetails.Columns[item.ColumnName].OptionsColumn.AllowMove = false;
					this.m_lvwRecipientDetails.Columns[item.ColumnName].OptionsColumn.AllowMoveToCustomizationForm = false;
					this.m_lvwRecipientDetails.Columns[item.ColumnName].OptionsColumn.AllowSize = true;
					this.m_lvwRecipientDetails.Columns[item.ColumnName].OptionsColumn.ShowInCustomizationForm = false;
				}
			}
			if(this.m_lvwRecipientDetails.Columns[0] != null) {
				this.m_lvwRecipientDetails.Columns[0].SortOrder = SortOrder.Ascending;
			}
			this.m_lvwRecipientDetails.Visible = true;
		}

		/// <summary>
		/// Stores the items before LoadData so InitArgs has them when the tree, with this form as
		/// host, loads its data; formRefresh then updates counts and button states.
		/// </summary>
		public void InitRecipientList(IList<IEntityItem> args) {
			this.args = args;
			TreeList.LoadData(this);
			formRefresh();
		}

		/// <summary>
		///     Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// LanguageService's event is static, so the handler must be removed here or the
			// service would keep this disposed form referenced.
			if (disposing) {
				LanguageService.LanguageChanged -= LanguageChanged;
                components?.Dispose();
			}
            base.Dispose(disposing);
		}

		#region 執行介面1(人員郵件)
		/// <summary>
		/// 返回第一頁，重新選擇收件人與標記。
		/// </summary>
		private void addRecipients_Click(object sender, EventArgs e) {
			// Returns from the content page to the recipient page; formRefresh clears the grid
			// there.
			tabActionType = FormMode.SetRecipients;
			formRefresh();
			return;
		}

		/// <summary>
		/// SetRecipients moves to the content page. SetMails saves, returns OK and closes.
		/// SetContent does the same only after confirmIfNotValidate returns Yes, so answering No
		/// keeps the dialog open for edits. Any other value closes with OK without saving.
		/// </summary>
		private void next_Click(object sender, EventArgs e) {
			switch (tabActionType)
			{
				case FormMode.SetRecipients:
					tabActionType = FormMode.SetContent;
					formRefresh();
					break;
				case FormMode.SetMails:
					SaveChanges();
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
				case FormMode.SetContent:
					{
						DialogResult result = confirmIfNotValidate();
						if (result == DialogResult.Yes)
						{
							SaveChanges();
							this.DialogResult = DialogResult.OK;
							this.Close();
						}
						break;
					}
				default:
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
			}
		}
		#endregion

		#region 執行介面3(檢查郵件內容)
		//IF 頁籤檢查郵件OK
		//do saving、DialogResult = DialogResult.OK、Close
		//資料檢查
		private DialogResult confirmIfNotValidate() {
			// Returns Yes without asking when every selected tag cell is filled; otherwise it
			// returns the user's Yes or No answer.
			DialogResult returnValue = DialogResult.Yes;
			if (!IsEmailContentOk()) {
				string message = LanguageService.GetString(ResourceStringConstant.MailContentInComplete);
				string title = LanguageService.GetString(ResourceStringConstant.Inquire);
                returnValue = PELDEBEXMessageBox.Show(this, message, title
					, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			}
			return returnValue;
		}

		/// <summary>
		/// Returns false on the first row where a selected tag's cell is null, DBNull or empty,
		/// since the string cast turns DBNull into null. With no rows or no selected tags it
		/// returns true. Each tag's Name must be a column of the table, or the row indexer throws.
		/// </summary>
		bool IsEmailContentOk() {
			foreach (DataRow row in dataTable_buildMail.Rows)
            {
				foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bulkMailTag in SelectedTags) {
					if (string.IsNullOrEmpty(row[bulkMailTag.Name] as string)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Employee, Project and None mailings build BulkEmailInfo from the tree's recipients
		/// alone. Other types write grid values back into the BulkEmailInfo created on the content
		/// page, pairing row i with recipient i. In both branches the label text becomes
		/// BulkEmailInfo.Label.
		/// </summary>
		private void SaveChanges() {
			// None, Employee and Project mailings skip the tag grid and send the plain recipient
			// list, without tag values.
			if (this.bulkEmailType == BulkMailType.None || this.bulkEmailType == BulkMailType.Employee || this.bulkEmailType == BulkMailType.Project) {
				this.BulkEmailInfo = new BulkEmailInfo();
				this.BulkEmailInfo.AddRecipients(this.BulkRecipients);
			} else {
				#region 數值替換
				for (int i = 0; i < dataTable_buildMail.Rows.Count; i++) {
					DataRow row = dataTable_buildMail.Rows[i];
					// Each selected tag's cell value is copied into the first tag of this
					// recipient with the same name; selected tags with no match on the recipient
					// are ignored.
					foreach (PELDEBEX.ServerCluster.Email.BulkMailTag selectTag in this.BulkEmailInfo.SelectedTags) {
						foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bmTag in this.BulkEmailInfo.BulkRecipients[i].Tags) {
							if (selectTag.Name == bmTag.Name) {
								var value = row[selectTag.Name] as string;
								bmTag.Value = value;
								break;
							}
						}
					}

					// A FullName tag's cell value replaces the recipient's ReceiverName.
					foreach (PELDEBEX.ServerCluster.Email.BulkMailTag selectTag in this.BulkEmailInfo.SelectedTags) {
						if (selectTag.Usage == PELDEBEX.ServerCluster.Email.BulkMailTagUsage.FullName) {
							foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bmTag in this.BulkEmailInfo.BulkRecipients[i].Tags) {
								if (selectTag.Name == bmTag.Name) {
									var value = row[selectTag.Name] as string;
									this.BulkEmailInfo.BulkRecipients[i].ReceiverName = value;
									break;
								}
							}
						}
					}
					PELDEBEX.ServerCluster.Email.BulkMailTag lastname = null, firstname = null;
					foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bmTag in this.BulkEmailInfo.BulkRecipients[i].Tags) {
						if (bmTag.Usage == PELDEBEX.ServerCluster.Email.BulkMailTagUsage.LastName) {
							lastname = bmTag;
							break;
						}
					}
					foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bmTag in this.BulkEmailInfo.BulkRecipients[i].Tags) {
						if (bmTag.Usage == PELDEBEX.ServerCluster.Email.BulkMailTagUsage.FirstName) {
							firstname = bmTag;
							break;
						}
					}
					// When the recipient has both a LastName and a FirstName tag, their values are
					// joined with "<>". For example, "A" and "B" become "A<>B". This runs after
					// the FullName step, so it takes precedence over it.
					if (lastname != null && firstname != null) {
						var receiverName = lastname.Value + "<>" + firstname.Value;
						BulkEmailInfo.BulkRecipients[i].ReceiverName = receiverName;
					}
				}
				#endregion
			}
			this.BulkEmailInfo.Label = this.txtLabel.Text;
		}

		#endregion

		#region 共用
		private void cancel_Click(object sender, EventArgs e) {
			// Closes with Cancel, so callers ignore BulkEmailInfo.
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}
		#endregion

		#region 底下 delete button  (屬於頁籤1)
		private void delete_Click(object sender, EventArgs e) {
			// Marks the cached lists dirty before removing the selected rows, so BulkRecipients
			// and Entities rebuild without them; formRefresh then updates the count and buttons.
			isListSelectDirty = true;
			IList<Recipient> deleteArgs = this.TreeList.SelectionArgs;
			TreeList.RemoveArgsRange(deleteArgs);
			formRefresh();
		}

		#endregion

		#region TreeList
		/// <summary>
		/// The Delete key follows the same path as the delete button.
		/// </summary>
		private void TreeList_KeyDelete(object sender, IList<Recipient> args, KeyEventArgs e) {
			delete_Click(this, null);
		}

		#endregion

		#region TreeList AsyncSelectionChanged
		/// <summary>
		/// Refreshes so the delete button's enabled state tracks the selection.
		/// </summary>
		private void TreeList_AsyncSelectionChanged(object sender, EventArgs e) {
			formRefresh();
		}

		private void LanguageChanged(object sender, string value) {
			// Using invoke to avoid cross-thread operation.
			if (this.InvokeRequired) {
				// BeginInvoke queues the update on the form's UI thread and returns without
				// waiting.
				this.BeginInvoke(new System.Action(UpdateLanguage));
			} else {
				UpdateLanguage();
			}
		}

		/// <summary>
		/// Reloads every caption from LanguageService, puts the current node count in the title,
		/// and sets next to the ADD_RECIPIENTS text whatever the page.
		/// </summary>
		private void UpdateLanguage() {
			this.Text = string.Format(LanguageService.GetString(ResourceStringConstant.ADD_RECIPIENTS)
				, this.TreeList.Nodes.Count);
			this.delete.Text = LanguageService.GetString(ResourceStringConstant.Delete);
			this.next.Text = LanguageService.GetString(ResourceStringConstant.ADD_RECIPIENTS);
			this.close1.Text = LanguageService.GetString(ResourceStringConstant.Close);
			this.addRecipients.Text = LanguageService.GetString(ResourceStringConstant.AddRecipients);
			this.lbSelect.Text = LanguageService.GetString(ResourceStringConstant.SELECT_IDENTITY);
			this.lbCheckRecipients.Text = LanguageService.GetString(ResourceStringConstant.CHECK_RECIPIENTS);
			this.lbTagCheck.Text = LanguageService.GetString(ResourceStringConstant.CONFIRM_SEND_MAIL);
			this.lbTagEdit.Text = LanguageService.GetString(ResourceStringConstant.CHECK_MAIL_DETAIL_IMFORMATION);
			this.lbFinalConfirm.Text = LanguageService.GetString(ResourceStringConstant.FINAL_CONFIRM_BULK_MAIL);
		}

		/// <summary>
		/// Creates and lays out the fixed controls: a multi-select, read-only recipient tree, the
		/// tag panel at the left, label controls, the label box, and the delete, next and close
		/// buttons, in a 632 by 502 client area. tabArea later adjusts several of them.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmBulkEmail));
			this.TreeList = new CtrlBaseTreeList<Recipient>();
			this.lbSelect = new DevExpress.XtraEditors.LabelControl();
			this.lbCheckRecipients = new DevExpress.XtraEditors.LabelControl();
			this.lbTagCheck = new DevExpress.XtraEditors.LabelControl();
			this.txtLabel = new DevExpress.XtraEditors.TextEdit();
			this.delete = new DevExpress.XtraEditors.SimpleButton();
			this.close1 = new DevExpress.XtraEditors.SimpleButton();
			this.next = new DevExpress.XtraEditors.SimpleButton();
			this.checkEditCT = new DevExpress.XtraEditors.XtraScrollableControl();
			((System.ComponentModel.ISupportInitialize)(this.TreeList)).BeginInit();
			this.SuspendLayout();
			// 
			// TreeList
			// 
			this.TreeList.AllowDrop = true;
			this.TreeList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.TreeList.Appearance.Empty.BackColor = System.Drawing.Color.White;
			this.TreeList.Appearance.Empty.Options.UseBackColor = true;
			this.TreeList.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(231)))), ((int)(((byte)(242)))), ((int)(((byte)(254)))));
			this.TreeList.Appearance.EvenRow.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.EvenRow.Options.UseBackColor = true;
			this.TreeList.Appearance.EvenRow.Options.UseForeColor = true;
			this.TreeList.Appearance.FocusedCell.BackColor = System.Drawing.Color.White;
			this.TreeList.Appearance.FocusedCell.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.FocusedCell.Options.UseBackColor = true;
			this.TreeList.Appearance.FocusedCell.Options.UseForeColor = true;
			this.TreeList.Appearance.FocusedRow.BackColor = System.Drawing.Color.DarkSlateBlue;
			this.TreeList.Appearance.FocusedRow.ForeColor = System.Drawing.Color.White;
			this.TreeList.Appearance.FocusedRow.Options.UseBackColor = true;
			this.TreeList.Appearance.FocusedRow.Options.UseForeColor = true;
			this.TreeList.Appearance.FooterPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(221)))), ((int)(((byte)(236)))), ((int)(((byte)(254)))));
			this.TreeList.Appearance.FooterPanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(132)))), ((int)(((byte)(171)))), ((int)(((byte)(228)))));
			this.TreeList.Appearance.FooterPanel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(221)))), ((int)(((byte)(236)))), ((int)(((byte)(254)))));
			this.TreeList.Appearance.FooterPanel.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.FooterPanel.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
			this.TreeList.Appearance.FooterPanel.Options.UseBackColor = true;
			this.TreeList.Appearance.FooterPanel.Options.UseBorderColor = true;
			this.TreeList.Appearance.FooterPanel.Options.UseForeColor = true;
			this.TreeList.Appearance.GroupButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
			this.TreeList.Appearance.GroupButton.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
			this.TreeList.Appearance.GroupButton.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.GroupButton.Options.UseBackColor = true;
			this.TreeList.Appearance.GroupButton.Options.UseBorderColor = true;
			this.TreeList.Appearance.GroupButton.Options.UseForeColor = true;
			this.TreeList.Appearance.GroupFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
			this.TreeList.Appearance.GroupFooter.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
			this.TreeList.Appearance.GroupFooter.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.GroupFooter.Options.UseBackColor = true;
			this.TreeList.Appearance.GroupFooter.Options.UseBorderColor = true;
			this.TreeList.Appearance.GroupFooter.Options.UseForeColor = true;
			this.TreeList.Appearance.HideSelectionRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(106)))), ((int)(((byte)(153)))), ((int)(((byte)(228)))));
			this.TreeList.Appearance.HideSelectionRow.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(224)))), ((int)(((byte)(251)))));
			this.TreeList.Appearance.HideSelectionRow.Options.UseBackColor = true;
			this.TreeList.Appearance.HideSelectionRow.Options.UseForeColor = true;
			this.TreeList.Appearance.HorzLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(99)))), ((int)(((byte)(127)))), ((int)(((byte)(196)))));
			this.TreeList.Appearance.HorzLine.Options.UseBackColor = true;
			this.TreeList.Appearance.OddRow.BackColor = System.Drawing.Color.White;
			this.TreeList.Appearance.OddRow.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.OddRow.Options.UseBackColor = true;
			this.TreeList.Appearance.OddRow.Options.UseForeColor = true;
			this.TreeList.Appearance.Preview.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(249)))), ((int)(((byte)(252)))), ((int)(((byte)(255)))));
			this.TreeList.Appearance.Preview.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(88)))), ((int)(((byte)(129)))), ((int)(((byte)(185)))));
			this.TreeList.Appearance.Preview.Options.UseBackColor = true;
			this.TreeList.Appearance.Preview.Options.UseForeColor = true;
			this.TreeList.Appearance.Row.BackColor = System.Drawing.Color.White;
			this.TreeList.Appearance.Row.ForeColor = System.Drawing.Color.Black;
			this.TreeList.Appearance.Row.Options.UseBackColor = true;
			this.TreeList.Appearance.Row.Options.UseForeColor = true;
			this.TreeList.Appearance.SelectedRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(69)))), ((int)(((byte)(126)))), ((int)(((byte)(217)))));
			this.TreeList.Appearance.SelectedRow.ForeColor = System.Drawing.Color.White;
			this.TreeList.Appearance.SelectedRow.Options.UseBackColor = true;
			this.TreeList.Appearance.SelectedRow.Options.UseForeColor = true;
			this.TreeList.Appearance.TreeLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(59)))), ((int)(((byte)(97)))), ((int)(((byte)(156)))));
			this.TreeList.Appearance.TreeLine.Options.UseBackColor = true;
			this.TreeList.Appearance.VertLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(99)))), ((int)(((byte)(127)))), ((int)(((byte)(196)))));
			this.TreeList.Appearance.VertLine.Options.UseBackColor = true;
			this.TreeList.Location = new System.Drawing.Point(196, 35);
			this.TreeList.Name = "TreeList";
			this.TreeList.OptionsNavigation.AutoMoveRowFocus = true;
			this.TreeList.OptionsBehavior.Editable = false;
			this.TreeList.OptionsNavigation.MoveOnEdit = false;
			this.TreeList.OptionsBehavior.ResizeNodes = false;
			this.TreeList.OptionsMenu.EnableColumnMenu = false;
			this.TreeList.OptionsMenu.EnableFooterMenu = false;
			this.TreeList.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.TreeList.OptionsSelection.MultiSelect = true;
			this.TreeList.OptionsView.AutoCalcPreviewLineCount = true;
			this.TreeList.OptionsView.EnableAppearanceEvenRow = true;
			this.TreeList.OptionsView.EnableAppearanceOddRow = true;
			this.TreeList.OptionsView.ShowButtons = false;
			this.TreeList.OptionsView.FocusRectStyle = DevExpress.XtraTreeList.DrawFocusRectStyle.RowFocus;
			this.TreeList.OptionsView.ShowIndicator = false;
			this.TreeList.OptionsView.ShowPreview = true;
			this.TreeList.OptionsView.ShowRoot = false;
			this.TreeList.OptionsView.ShowVertLines = false;
			this.TreeList.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.ShowOnlyInEditor;
			this.TreeList.Size = new System.Drawing.Size(424, 409);
			this.TreeList.TabIndex = 3;
			// 
			// lbSelect
			// 
			this.lbSelect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.lbSelect.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			this.lbSelect.Location = new System.Drawing.Point(196, 16);
			this.lbSelect.Name = "lbSelect";
			this.lbSelect.Size = new System.Drawing.Size(424, 13);
			this.lbSelect.TabIndex = 2;
			this.lbSelect.Text = "選擇身分:";
			// 
			// lbCheckRecipients
			// 
			this.lbCheckRecipients.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			this.lbCheckRecipients.Location = new System.Drawing.Point(16, 16);
			this.lbCheckRecipients.Name = "lbCheckRecipients";
			this.lbCheckRecipients.Size = new System.Drawing.Size(161, 13);
			this.lbCheckRecipients.TabIndex = 0;
			this.lbCheckRecipients.Text = "選擇主要操作郵件群組與標記";
			// 
			// lbTagCheck
			// 
			this.lbTagCheck.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			this.lbTagCheck.Location = new System.Drawing.Point(16, 464);
			this.lbTagCheck.Name = "lbTagCheck";
			this.lbTagCheck.Size = new System.Drawing.Size(90, 13);
			this.lbTagCheck.TabIndex = 0;
			this.lbTagCheck.Text = "確定發送郵件";
			this.lbTagCheck.BackColor = System.Drawing.Color.Transparent;
			// 
			// txtLabel
			// 
			this.txtLabel.Location = new System.Drawing.Point(110, 464);
			this.txtLabel.Name = "txtLabel";
			this.txtLabel.Size = new System.Drawing.Size(161, 13);
			this.txtLabel.TabIndex = 0;
			// 
			// delete
			// 
			this.delete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.delete.Location = new System.Drawing.Point(383, 464);
			this.delete.Name = "delete";
			this.delete.Size = new System.Drawing.Size(75, 26);
			this.delete.TabIndex = 4;
			this.delete.Text = "點此新增";
			// 
			// close1
			// 
			this.close1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.close1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.close1.Location = new System.Drawing.Point(545, 464);
			this.close1.Name = "close1";
			this.close1.Size = new System.Drawing.Size(75, 26);
			this.close1.TabIndex = 6;
			this.close1.Text = "關閉";
			// 
			// next
			// 
			this.next.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.next.Location = new System.Drawing.Point(464, 464);
			this.next.Name = "next";
			this.next.Size = new System.Drawing.Size(75, 26);
			this.next.TabIndex = 5;
			this.next.Text = "修改郵件";
			// 
			// checkEditCT
			// 
			this.checkEditCT.Location = new System.Drawing.Point(13, 36);
			this.checkEditCT.Name = "checkEditCT";
			this.checkEditCT.Size = new System.Drawing.Size(164, 408);
			this.checkEditCT.TabIndex = 7;
			// 
			// FrmBulkEmail
			// 
			this.Appearance.Font = new System.Drawing.Font("Tahoma", 8F);
			this.Appearance.Options.UseFont = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(632, 502);
			this.Controls.Add(this.checkEditCT);
			this.Controls.Add(this.TreeList);
			this.Controls.Add(this.next);
			this.Controls.Add(this.close1);
			this.Controls.Add(this.lbSelect);
			this.Controls.Add(this.delete);
			this.Controls.Add(this.lbCheckRecipients);
			this.Controls.Add(this.lbTagCheck);
			this.Controls.Add(this.txtLabel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FrmBulkEmail";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "人員郵件";
			((System.ComponentModel.ISupportInitialize)(this.TreeList)).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Host callback left empty; nothing runs after initialization.
		/// </summary>
		public void AfterInit()
		{
		}
		#endregion
	}
}
