/*
 * Runs the bulk email setup dialog. The form passes itself to the recipient tree's LoadData as its
 * ITreeListHost, supplying InitArgs, GetDataTable, GetDataRow and the column setup, and m_frmState
 * drives SetControlsState to show, hide and enable controls for each step. For typed mail the user
 * confirms or deletes recipients and ticks tags, then FillDetails runs BulkWorker over the
 * remaining entities and shows its editable table. Finish checks that table, and CopyData writes
 * its cells into each BulkRecipient's tags and receiver name. For None and Unknown mail a single
 * list step builds the result directly from the list, and the label text box value is copied into
 * BulkEmail on finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.Utils.Common;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.MetaData;
using PELDEBEX.Client.Access.Proxy;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Language;
using PELDEBEX.Client.Icon;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// Wizard dialog that hosts the recipient tree list. It moves between three states (confirm
    /// recipients, fill tag details, or a single confirm-and-finish step) and builds a BulkEmailInfo
    /// that the caller reads through BulkEmail after the dialog returns OK.
    /// </summary>
    public class frmBulkEmail : DevExpress.XtraEditors.XtraForm, ITreeListHost<Recipient>
    {
        #region Fields
        /// <summary>
        /// The mail type fixes the dialog's mode. None and Unknown use the single-step list, other
        /// types go through tag selection and detail filling, and InitTags only offers tags whose
        /// category parses to this same type.
        /// </summary>
        private readonly BulkMailType m_bulkEmailType;
        /// <summary>
        /// When false, the tag panel is disabled and no checkboxes are built, so SelectedTags stays
        /// empty and BulkWorker gets no tags.
        /// </summary>
        private readonly bool m_ifShowTag;
        private LabelControl m_lblInfo;
        private LabelControl m_lblInfo2;
        private LabelControl m_lblInfo3;
        private TextEdit m_txtLabel;
        /// <summary>
        /// Recipient list of the first step. Its rows come from InitArgs and its columns from
        /// GetDataTable, and deleting rows here marks the cached BulkRecipients and Entities lists
        /// stale.
        /// </summary>
        private CtrlBaseTreeList<Recipient> m_lvwList;
        private SimpleButton m_cmdDelete;
        private SimpleButton m_cmdCancel;
        /// <summary>
        /// Next doubles as Finish: its caption and what m_cmdNext_Click does with it depend on
        /// m_frmState.
        /// </summary>
        private SimpleButton m_cmdNext;
        /// <summary>
        /// Created in InitControls rather than in InitializeComponent, so it is null until
        /// InitControls has run.
        /// </summary>
        private SimpleButton m_cmdBack;


        private LabelControl m_lblTagsInfo;
        private LabelControl m_lblTagsInfo2;

        /// <summary>
        /// Current wizard step. InitControls overwrites this initial value from the mail type
        /// before the first SetControlsState call.
        /// </summary>
        private frmBulkEmailState m_frmState = frmBulkEmailState.SelectRecipients;
        /// <summary>
        /// Second tree, shown only in FillDetails and bound to m_dtContact so the user can edit
        /// per-recipient tag values. Returning to the first step clears its nodes and columns.
        /// </summary>
        private DevExpress.XtraTreeList.TreeList m_lvwRecipientDetails;
        /// <summary>
        /// Built in FillDetails for typed mail, or in CopyData for None and Unknown. The caller
        /// reads it through BulkEmail after the dialog returns OK.
        /// </summary>
        private BulkEmailInfo m_bulkEmail;
        /// <summary>
        /// Set by InitArgs to true only when the worker returned at least one recipient. It stays
        /// false on a null or empty result and is left unchanged when loading throws.
        /// </summary>
        private bool m_hasEmailRecipients;
        /// <summary>
        /// Table produced by BulkWorker. Its columns are named after tag names, and CopyData pairs
        /// its rows with BulkEmailInfo.BulkRecipients by index.
        /// </summary>
        private DataTable m_dtContact;

        /// <summary>
        /// Items handed to InitRecipientList, which InitArgs passes to InitWorker to produce the
        /// recipients.
        /// </summary>
        private IEntityItem[] m_loadArgs;

        /// <summary>
        /// Checkboxes in the tag panel, each holding its BulkMailTag in Tag. SelectedTags reads the
        /// checked ones in this insertion order.
        /// </summary>
        private IList<DevExpress.XtraEditors.CheckEdit> m_tagList = new List<DevExpress.XtraEditors.CheckEdit>();
	    private DevExpress.XtraEditors.XtraScrollableControl m_grpCheckBox;

        private readonly System.ComponentModel.Container components = null;
        #endregion

        #region Properties
        /// <summary>
        /// Null until FillDetails, or a finish in single-step mode, has built it.
        /// </summary>
        public BulkEmailInfo BulkEmail
        {
            get { return m_bulkEmail; }
        }

        public bool HasEmailRecipients
        {
            get { return m_hasEmailRecipients; }
        }
        #endregion
        
        public frmBulkEmail(bool ifShowTag, BulkMailType bulkEmailType)
        {
            m_ifShowTag = ifShowTag;
            m_bulkEmailType = bulkEmailType;

            m_hasEmailRecipients = false;
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // InitControls reads the designer controls, so it must follow InitializeComponent.
            // InitEvents must come after it, because it subscribes to m_cmdBack, which
            // InitControls creates.
            InitControls();
            InitEvents();
        }

        #region Private Methods
        private void InitControls()
        {
            // None and Unknown get the single-step list with a Finish button; every other type
            // starts at recipient selection, followed by FillDetails.
            if ((m_bulkEmailType == BulkMailType.None) || (m_bulkEmailType == BulkMailType.Unknown))
                m_frmState = frmBulkEmailState.SelectProjectAndUnknownRecipients;
            else
                m_frmState = frmBulkEmailState.SelectRecipients;

            m_cmdBack = new SimpleButton();
            m_cmdBack.Text = LanguageService.GetString("Common.Button.Back");
            m_cmdBack.Anchor = AnchorStyles.Bottom | AnchorStyles.Right ;
            m_cmdBack.Location = new Point(383, 464);
            m_cmdBack.Size = new Size(75, 26);

            Controls.Add(m_cmdBack);

            #region Initiate TreeList
            m_lvwRecipientDetails = new DevExpress.XtraTreeList.TreeList();
            // Sized from the form before the height increase at the end of this method. Its
            // four-side anchor then stretches it along with the form.
            m_lvwRecipientDetails.Size = new Size(this.Width - 45, this.Height - 120);
		    m_lvwRecipientDetails.OptionsView.AutoWidth = true;
            m_lvwRecipientDetails.Location = new Point(16, 35);
            m_lvwRecipientDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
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
            m_lvwRecipientDetails.OptionsBehavior.AutoMoveRowFocus = true;
            m_lvwRecipientDetails.OptionsBehavior.Editable = true;
            m_lvwRecipientDetails.OptionsBehavior.MoveOnEdit = false;
            m_lvwRecipientDetails.OptionsBehavior.ResizeNodes = false;
            m_lvwRecipientDetails.OptionsMenu.EnableColumnMenu = false;
            m_lvwRecipientDetails.OptionsMenu.EnableFooterMenu = false;
            m_lvwRecipientDetails.OptionsSelection.EnableAppearanceFocusedCell = false;
            m_lvwRecipientDetails.OptionsSelection.MultiSelect = false;
            m_lvwRecipientDetails.OptionsView.AutoCalcPreviewLineCount = true;
            m_lvwRecipientDetails.OptionsView.EnableAppearanceEvenRow = true;
            m_lvwRecipientDetails.OptionsView.EnableAppearanceOddRow = true;
            m_lvwRecipientDetails.OptionsView.ShowButtons = false;
            m_lvwRecipientDetails.OptionsView.ShowFocusedFrame = false;
            m_lvwRecipientDetails.OptionsView.ShowIndicator = false;
            m_lvwRecipientDetails.OptionsView.ShowPreview = true;
            m_lvwRecipientDetails.OptionsView.ShowRoot = false;
            m_lvwRecipientDetails.OptionsView.ShowVertLines = true;
            m_lvwRecipientDetails.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.ShowForFocusedRow;
            // Added before SetControlsState runs below, which clears this tree's nodes and columns
            // in the first state.
            this.Controls.Add(m_lvwRecipientDetails);
            #endregion

            m_lblTagsInfo = new LabelControl();
            m_lblTagsInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_lblTagsInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            m_lblTagsInfo.Location = new Point(16, 16);
            m_lblTagsInfo.Size = new System.Drawing.Size(500, 13);
            // This literal is replaced by the localized text when ChangeUILanguage runs a few
            // lines below.
            m_lblTagsInfo.Text = "Please preview and modify the recipients information as it will show in the email:";
            this.Controls.Add(m_lblTagsInfo);

            m_lblTagsInfo2 = new LabelControl();
            m_lblTagsInfo2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_lblTagsInfo2.AutoSizeMode = LabelAutoSizeMode.Vertical; 
            m_lblTagsInfo2.Location = new Point(16, 464);
            m_lblTagsInfo2.Size = new System.Drawing.Size(500, 13);
            m_lblTagsInfo2.Text = "Please press Back if you wish to add or remove selected tags";
            this.Controls.Add(m_lblTagsInfo2);
            
            // Only a starting value; SetControlsState sets the visibility of both tag labels in
            // every state.
            m_lblTagsInfo.Visible = false;

            #region Initiate
            // Runs only after m_cmdBack and both tag labels exist, because it sets their text too.
            ChangeUILanguage();
            Size frmSize = this.Size;
            // Grows the form by the Delete button height plus 10 pixels, for example 26 + 10 = 36
            // pixels, to make room for Delete above Cancel.
            base.Size = new Size(frmSize.Width, frmSize.Height + m_cmdDelete.Size.Height + 10);
            // Puts Delete in Cancel's column, 15 pixels plus its own height above Cancel's top.
            // With the 26-pixel height from the designer, that is 41 pixels higher.
            m_cmdDelete.Location = new Point(m_cmdCancel.Location.X, m_cmdCancel.Location.Y - 15 - m_cmdDelete.Size.Height);

            // Lets the list raise KeyDelete, which InitEvents routes to the same handler as the
            // Delete button.
            m_lvwList.EnableKeyEvents = true;

            // Runs while the list is still empty, so Next starts disabled until InitRecipientList
            // loads recipients and calls this again.
            SetControlsState();
            #endregion

            // Default result, so closing the window without a Finish reports Cancel to the caller.
            this.DialogResult = DialogResult.Cancel;

            // Without tags the tag panel stays disabled and m_tagList stays empty, so
            // SelectedTags is empty in that case.
            if (!m_ifShowTag)
            {
                m_lblInfo2.Enabled = false;
                m_grpCheckBox.Enabled = false;
            }
            else
            {
                InitTags(m_bulkEmailType);
            }
        }

        /// <summary>
        /// Builds one checkbox per standard tag whose category matches the mail type, then one per
        /// meta field for Cluster or Company. The boxes are stacked 21 pixels apart, and the scroll
        /// bars are chosen from the final stack height and the widest box.
        /// </summary>
        private void InitTags(BulkMailType bulkMailType)
        {
            // Starts at the panel width, so only a checkbox wider than the panel can turn
            // horizontal scrolling on.
            int maxWidth = m_grpCheckBox.ClientSize.Width;
            m_tagList = new List<DevExpress.XtraEditors.CheckEdit>();
            // Y position of the next checkbox. After n boxes it is 12 + 21n; for example, 3 boxes
            // leave it at 75.
            int tagNamesY = 12;

            BulkMailTagUsage[] bulkMailTagUsageValues = (BulkMailTagUsage[])Enum.GetValues(typeof(BulkMailTagUsage));

            // Localization key prefix. Company adds "Company." and Cluster adds "Contact."; other
            // types keep the bare prefix.
            string tagDescription = "Form.Email.Action.frmBulkEmail.TagDescription.";
            if (bulkMailType == BulkMailType.Company)
                tagDescription += "Company.";
            else if (bulkMailType == BulkMailType.Cluster)
                tagDescription += "Contact.";

            

            foreach (BulkMailTagUsage bmTagUsageValue in bulkMailTagUsageValues)
            {
                // Attribute usage is reserved for the meta-field tags added below, so it is never
                // offered as a standard tag.
                if (bmTagUsageValue == BulkMailTagUsage.Attribute)
                {
                    continue;
                }
                // The enum description is a comma list: item 0 is the display name, item 1 the
                // placeholder given to BulkMailTag, and item 2 the default checked state.
                string[] tagNamesArr = Format.GetDescription(bmTagUsageValue).Split(',');
                string tagNameStr = tagNamesArr[0];
                // Spaces are stripped to form the key, so a display name "First Name" with Cluster
                // looks up "Form.Email.Action.frmBulkEmail.TagDescription.Contact.FirstName".
                tagNameStr = tagNameStr.Replace(" ", string.Empty);
				tagNameStr = LanguageService.GetString(tagDescription + tagNameStr);
                // Each value's category must be a BulkMailType name; otherwise Enum.Parse throws
                // ArgumentException.
                BulkMailType tagType = (BulkMailType)Enum.Parse(typeof(BulkMailType), Format.GetCategory(bmTagUsageValue));

                // Parsed before the type filter below, so every non-Attribute value needs a third
                // item that Convert.ToBoolean accepts, or a FormatException is thrown.
                bool tagChecked = Convert.ToBoolean(Format.GetDescription(bmTagUsageValue).Split(',')[2]);

                // Skips tags that belong to another mail type.
                if (tagType != bulkMailType)
                {
                    continue;
                }
                BulkMailTag mailTag = new BulkMailTag(tagNameStr, tagNamesArr[1], tagChecked);

                // Category follows the mail type; for any other type it stays as the BulkMailTag
                // constructor left it.
                if (bulkMailType == BulkMailType.Cluster)
                    mailTag.Category = BulkMailTagCategory.General;

                if (bulkMailType == BulkMailType.Company)
                    mailTag.Category = BulkMailTagCategory.Company;

                mailTag.Usage = bmTagUsageValue;

                int checkeBoxWidth;
                // Passes tagNamesY by ref, so each call moves the next checkbox down by 21 pixels.
                AddTagCheckbox(tagNameStr, tagChecked, mailTag, ref tagNamesY, out checkeBoxWidth);
                maxWidth = checkeBoxWidth > maxWidth ? 
                    checkeBoxWidth : maxWidth;
            }

            if (bulkMailType == BulkMailType.Cluster)
            {
                // Contacts' Meta fields
                IList<ContactMeta> lstContactMetas = ServerProvider.Server.ContactMetaDB.LoadAll();
                // Each contact meta field becomes an unchecked General tag with Attribute usage,
                // labelled with its raw description.
                foreach (ContactMeta contactMeta in lstContactMetas)
                {
                    // Spaces in the description become "_" so the placeholder contains no spaces,
                    // as BulkWorker names custom-field tags: "Birth Date" gives "{{Birth_Date}}".
                    string tagName = string.Format("{{{{{0}}}}}", contactMeta.Description.Replace(" ", "_"));
                    BulkMailTag mailTag = new BulkMailTag(contactMeta.Description, tagName, false);
                    mailTag.Category = BulkMailTagCategory.General;
                    mailTag.Usage = BulkMailTagUsage.Attribute;
                    int checkeBoxWidth;
                    AddTagCheckbox(contactMeta.Description, false, mailTag, ref tagNamesY, out checkeBoxWidth);
                    maxWidth = checkeBoxWidth > maxWidth ?
                        checkeBoxWidth : maxWidth;
                }
            }

            if (bulkMailType == BulkMailType.Company)
            {
                // Company's Meta fields
                IList<CompanyMeta> lstCompanyMetas = ServerProvider.Server.CompanyMetaDB.LoadAll();
                // Company meta fields follow the same pattern as contact ones but get the Company
                // category.
                foreach (CompanyMeta companyMeta in lstCompanyMetas)
                {
                    // Each doubled brace in the format string emits one literal brace, so the
                    // description "Region" yields "{{Region}}".
                    string tagName = string.Format("{{{{{0}}}}}", companyMeta.Description.Replace(" ", "_"));
                    BulkMailTag mailTag = new BulkMailTag(companyMeta.Description, tagName, false);
                    mailTag.Category = BulkMailTagCategory.Company;
                    mailTag.Usage = BulkMailTagUsage.Attribute;
                    int checkeBoxWidth;
                    AddTagCheckbox(companyMeta.Description, false, mailTag, ref tagNamesY, out checkeBoxWidth);
                    maxWidth = checkeBoxWidth > maxWidth ?
                        checkeBoxWidth : maxWidth;
                }
            }

	        // Vertical scrolling is forced on once the next-box Y passes the panel's client
	        // height. If that height were 408, 19 boxes give 12 + 21 * 19 = 411 and turn it on,
	        // while 18 boxes give 390.
	        if (tagNamesY > m_grpCheckBox.ClientSize.Height)
	        {
		        if (maxWidth > m_grpCheckBox.ClientSize.Width)
		        {
			        m_grpCheckBox.HorizontalScroll.Visible = true;
			        m_grpCheckBox.HorizontalScroll.Enabled = true;
		        }
		        else
		        {
			        m_grpCheckBox.HorizontalScroll.Visible = false;
			        m_grpCheckBox.HorizontalScroll.Enabled = false;
		        }

		        m_grpCheckBox.VerticalScroll.Visible = true;
		        m_grpCheckBox.VerticalScroll.Enabled = true;
	        }
	        else
	        {
		        if (maxWidth > m_grpCheckBox.ClientSize.Width)
		        {
			        m_grpCheckBox.HorizontalScroll.Visible = true;
			        m_grpCheckBox.HorizontalScroll.Enabled = true;
		        }
		        else
		        {
			        // When neither direction overflows, automatic scrolling is turned off
			        // altogether.
			        m_grpCheckBox.AutoScroll = false;
		        }
	        }	
        }

        /// <summary>
        /// Adds one checkbox at x 12 and the given Y, records it in m_tagList and advances tagY by
        /// 21. It reports the box width plus the 12-pixel left offset, so the caller can track the
        /// widest box.
        /// </summary>
        private void AddTagCheckbox(string description, bool isChecked, BulkMailTag tag, ref int tagY, out int width)
        {
            DevExpress.XtraEditors.CheckEdit checkBox = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new Point(12, tagY),
                Text = description,
                Tag = tag
            };
            checkBox.Properties.Caption = description;
            // AutoWidth sizes the box to its caption, so the width read below grows with the text
            // length.
            checkBox.Properties.AutoWidth = true;
            checkBox.Checked = isChecked;
            this.m_grpCheckBox.Controls.Add(checkBox);
            this.m_tagList.Add(checkBox);
            tagY = tagY + 21;
            width = checkBox.Width + 12;
        }

        /// <summary>
        /// Converts the current list rows to BulkRecipient objects and caches them. The cache is
        /// rebuilt when it is missing or after a delete, and the rebuild clears the delete flag
        /// that Entities also reads.
        /// </summary>
        public IList<BulkRecipient> BulkRecipients
        {
            // if deleted, need refresh.
            get
            {
                if (m_bulkRecipients == null || m_deletedRecepient)
                {
                    // Reads every recipient still in the list, so rows removed through
                    // m_cmdDelete_Click are absent.
                    IList<Recipient> recipients = m_lvwList.FindAllArgs();
                    m_bulkRecipients = new List<BulkRecipient>();

                    BulkRecipient br;
                    foreach (Recipient recip in recipients)
                    {
                        br = new BulkRecipient { EmailAddress = recip.EmailAddress, ReceiverName = recip.Name, EntityType = recip.Entity.EntityType, EntityId = recip.Entity.Id };
                        m_bulkRecipients.Add(br);
                    }

                    m_deletedRecepient = false;
                }
                return m_bulkRecipients;
            }
        }

        /// <summary>
        /// Uses the same caching and delete flag as BulkRecipients but keeps each row's Entity.
        /// FillDetails passes this list to BulkWorker.
        /// </summary>
        public IList<Entity> Entities
        {
            // if deleted, need refresh.
	        get
	        {
	            if (m_entities == null || m_deletedRecepient)
	            {
	                IList<Recipient> recipients = m_lvwList.FindAllArgs();
	                m_entities = new List<Entity>();

	                foreach (Recipient recip in recipients)
	                {
	                    m_entities.Add(recip.Entity);
	                }

	                m_deletedRecepient = false;
	            }
	            return m_entities;
	        }
	    }

        /// <summary>
        /// Rebuilt on every read from the current checkbox states. It is empty when the tag boxes
        /// were never built.
        /// </summary>
        public IList<BulkMailTag> SelectedTags
        {
            get
            {
                List<BulkMailTag> tagList = new List<BulkMailTag>();
                for (int i = 0; i < m_tagList.Count; ++i)
                {
                    DevExpress.XtraEditors.CheckEdit chk = m_tagList[i];
                    if (chk.Checked)
                        tagList.Add((BulkMailTag)chk.Tag);
                }
                return tagList;
            }
        }

        public CtrlBaseTreeList<Recipient> TreeList
        {
            get { return m_lvwList; }
        }

        public string LogFile
        {
            get { return null; }
        }

        #region Add Recipient

        /// <summary>
        /// Loads recipients for m_loadArgs through InitWorker and adds them to the list. Any
        /// exception is logged and shown in a message box, and the recipient flag keeps its
        /// previous value.
        /// </summary>
        public void InitArgs()
        {
            try
            {
                InitWorker worker = new InitWorker(m_bulkEmailType);
                List<Recipient> recipients = worker.Run(m_loadArgs, true, false, Global.Global.FrmMain);

                // A null or empty result adds nothing to the list and reports that there are no
                // email recipients.
                if (recipients == null)
                {
                    m_hasEmailRecipients = false;
                    return;
                }

                if (recipients.Count == 0)
                {
                    m_hasEmailRecipients = false;
                    return;
                }

                m_lvwList.AddArgsRange(recipients);
                m_hasEmailRecipients = true;
                return;
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to add recipients to list!", ex);
                string strCaption = LanguageService.GetString("Common.Dialog.42");
                PELDEBEXMessageBox.Show(ex.Message, strCaption);
                return;
            }
        }

        /// <summary>
        /// Fills one tree row. UID and ParentID give the tree structure; entity types other than
        /// Company, Contact and User get no icon, leaving that cell unset. It returns true in every
        /// case.
        /// </summary>
        public bool GetDataRow(Recipient recipient, DataRow row)
        {
            row["UID"] = recipient.UID;
            row["ParentID"] = recipient.ParentID;
            row["ImageIndex"] = recipient.ImageIndex;
            if (recipient.Entity.EntityType == EntityType.Company)
                row["EntityTypeIcon"] = ControlIconList.ImageList.Images[ControlIconList.Company];
            else if (recipient.Entity.EntityType == EntityType.Contact)
                row["EntityTypeIcon"] = ControlIconList.ImageList.Images[ControlIconList.Contact];
            else if (recipient.Entity.EntityType == EntityType.User)
                row["EntityTypeIcon"] = ControlIconList.ImageList.Images[ControlIconList.User];
            
            row["Name"] = recipient.Name;
            row["EmailAddress"] = recipient.EmailAddress;
            return true;
        }

        /// <summary>
        /// Column names here must match those used by GetDataRow and CustomizeColumns. UID is the
        /// primary key, so two recipients with the same UID cannot both be added to the table.
        /// </summary>
        public DataTable GetDataTable()
        {
            DataTable dtTreeListData = new DataTable("BulkEmail");
            dtTreeListData.PrimaryKey = new DataColumn[] { dtTreeListData.Columns.Add("UID", typeof(string)) };

            dtTreeListData.Columns.Add("ParentID", typeof(string));
            dtTreeListData.Columns.Add("ImageIndex", typeof(int));
            dtTreeListData.Columns.Add("EntityTypeIcon", typeof(Image));
            dtTreeListData.Columns.Add("Name", typeof(string));
            dtTreeListData.Columns.Add("EmailAddress", typeof(string));

            return dtTreeListData;
        }

        /// <summary>
        /// Turns the icon column into a fixed, read-only, 20-pixel picture column, sets the
        /// captions and widths of Name and EmailAddress, and sorts the rows by Name ascending.
        /// </summary>
        public void CustomizeColumns()
        {
            RepositoryItemPictureEdit repository = new RepositoryItemPictureEdit();
            repository.BorderStyle = BorderStyles.NoBorder;
            repository.SizeMode = PictureSizeMode.Clip;
            repository.Name = "picIcon";

            m_lvwList.Columns["EntityTypeIcon"].Caption = " ";
            m_lvwList.Columns["EntityTypeIcon"].ColumnEdit = repository;
            m_lvwList.Columns["EntityTypeIcon"].Width = 20;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.AllowEdit = false;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.AllowFocus = false;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.AllowMove = false;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.AllowMoveToCustomizationForm = false;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.AllowSize = false;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.FixedWidth = true;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.ReadOnly = true;
            m_lvwList.Columns["EntityTypeIcon"].OptionsColumn.ShowInCustomizationForm = false;

            m_lvwList.Columns["Name"].Width = 80;
            m_lvwList.Columns["Name"].Caption = LanguageService.GetString("Common.Column.Name");
            m_lvwList.Columns["EmailAddress"].Caption = LanguageService.GetString("Common.Column.Email");
            m_lvwList.Columns["EmailAddress"].Width = 160;

            if (m_lvwList.Columns["Name"] != null)
                m_lvwList.Columns["Name"].SortOrder = SortOrder.Ascending;
        }

        public bool IsArgsVisible(Recipient args)
        {
            // Every recipient is shown; no row is hidden.
            return true;
        }

        public bool IsFilteringAllowed()
        {
            return false;
        }
        #endregion
        
        /// <summary>
        /// Reapplies localized text to every caption. The title is set here without the recipient
        /// count, which SetControlsState fills in.
        /// </summary>
        private void ChangeUILanguage()
        {
            Text = string.Format(LanguageService.GetString("Form.Email.Action.frmBulkEmail.Title")); 
            m_cmdDelete.Text = LanguageService.GetString("Common.Button.Delete");
            m_cmdNext.Text = LanguageService.GetString("Common.Button.Next");
            m_cmdCancel.Text = LanguageService.GetString("Common.Button.Cancel");
            m_cmdBack.Text = LanguageService.GetString("Common.Button.Back");
            m_lblInfo.Text = LanguageService.GetString("Form.Email.Action.frmBulkEmail.m_lblInfo");
            m_lblInfo2.Text = LanguageService.GetString("Form.Email.Action.frmBulkEmail.m_lblInfo2");
            m_lblInfo3.Text = LanguageService.GetString("Form.Email.Action.frmBulkEmail.m_lblInfo3");
            m_lblTagsInfo.Text = LanguageService.GetString("Form.Email.Action.frmBulkEmail.m_lblTagsInfo");
            m_lblTagsInfo2.Text = LanguageService.GetString("Form.Email.Action.frmBulkEmail.m_lblTagsInfo2");
        }

        /// <summary>
        /// Lays out the first step: recipient list on the right, tag panel on the left, label text
        /// box and buttons at the bottom. InitControls adds Back, the detail tree and the tag-step
        /// labels afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmBulkEmail));
            this.m_lvwList = new PELDEBEX.Library.BaseTreeList.CtrlBaseTreeList<PELDEBEX.Client.Email.Action.Recipient>();
            this.m_lblInfo = new DevExpress.XtraEditors.LabelControl();
            this.m_lblInfo2 = new DevExpress.XtraEditors.LabelControl();
            this.m_lblInfo3 = new DevExpress.XtraEditors.LabelControl();
            this.m_txtLabel = new DevExpress.XtraEditors.TextEdit();
            this.m_cmdDelete = new DevExpress.XtraEditors.SimpleButton();
            this.m_cmdCancel = new DevExpress.XtraEditors.SimpleButton();
            this.m_cmdNext = new DevExpress.XtraEditors.SimpleButton();
            this.m_grpCheckBox = new DevExpress.XtraEditors.XtraScrollableControl();
            ((System.ComponentModel.ISupportInitialize)(this.m_lvwList)).BeginInit();
            this.SuspendLayout();
            // 
            // m_lvwList
            // 
            this.m_lvwList.AllowDrop = true;
            this.m_lvwList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_lvwList.Appearance.Empty.BackColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.Empty.Options.UseBackColor = true;
            this.m_lvwList.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(231)))), ((int)(((byte)(242)))), ((int)(((byte)(254)))));
            this.m_lvwList.Appearance.EvenRow.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.EvenRow.Options.UseBackColor = true;
            this.m_lvwList.Appearance.EvenRow.Options.UseForeColor = true;
            this.m_lvwList.Appearance.FocusedCell.BackColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.FocusedCell.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.FocusedCell.Options.UseBackColor = true;
            this.m_lvwList.Appearance.FocusedCell.Options.UseForeColor = true;
            this.m_lvwList.Appearance.FocusedRow.BackColor = System.Drawing.Color.DarkSlateBlue;
            this.m_lvwList.Appearance.FocusedRow.ForeColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.FocusedRow.Options.UseBackColor = true;
            this.m_lvwList.Appearance.FocusedRow.Options.UseForeColor = true;
            this.m_lvwList.Appearance.FooterPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(221)))), ((int)(((byte)(236)))), ((int)(((byte)(254)))));
            this.m_lvwList.Appearance.FooterPanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(132)))), ((int)(((byte)(171)))), ((int)(((byte)(228)))));
            this.m_lvwList.Appearance.FooterPanel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(221)))), ((int)(((byte)(236)))), ((int)(((byte)(254)))));
            this.m_lvwList.Appearance.FooterPanel.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.FooterPanel.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            this.m_lvwList.Appearance.FooterPanel.Options.UseBackColor = true;
            this.m_lvwList.Appearance.FooterPanel.Options.UseBorderColor = true;
            this.m_lvwList.Appearance.FooterPanel.Options.UseForeColor = true;
            this.m_lvwList.Appearance.GroupButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
            this.m_lvwList.Appearance.GroupButton.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
            this.m_lvwList.Appearance.GroupButton.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.GroupButton.Options.UseBackColor = true;
            this.m_lvwList.Appearance.GroupButton.Options.UseBorderColor = true;
            this.m_lvwList.Appearance.GroupButton.Options.UseForeColor = true;
            this.m_lvwList.Appearance.GroupFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
            this.m_lvwList.Appearance.GroupFooter.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(193)))), ((int)(((byte)(216)))), ((int)(((byte)(247)))));
            this.m_lvwList.Appearance.GroupFooter.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.GroupFooter.Options.UseBackColor = true;
            this.m_lvwList.Appearance.GroupFooter.Options.UseBorderColor = true;
            this.m_lvwList.Appearance.GroupFooter.Options.UseForeColor = true;
            this.m_lvwList.Appearance.HideSelectionRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(106)))), ((int)(((byte)(153)))), ((int)(((byte)(228)))));
            this.m_lvwList.Appearance.HideSelectionRow.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(224)))), ((int)(((byte)(251)))));
            this.m_lvwList.Appearance.HideSelectionRow.Options.UseBackColor = true;
            this.m_lvwList.Appearance.HideSelectionRow.Options.UseForeColor = true;
            this.m_lvwList.Appearance.HorzLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(99)))), ((int)(((byte)(127)))), ((int)(((byte)(196)))));
            this.m_lvwList.Appearance.HorzLine.Options.UseBackColor = true;
            this.m_lvwList.Appearance.OddRow.BackColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.OddRow.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.OddRow.Options.UseBackColor = true;
            this.m_lvwList.Appearance.OddRow.Options.UseForeColor = true;
            this.m_lvwList.Appearance.Preview.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(249)))), ((int)(((byte)(252)))), ((int)(((byte)(255)))));
            this.m_lvwList.Appearance.Preview.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(88)))), ((int)(((byte)(129)))), ((int)(((byte)(185)))));
            this.m_lvwList.Appearance.Preview.Options.UseBackColor = true;
            this.m_lvwList.Appearance.Preview.Options.UseForeColor = true;
            this.m_lvwList.Appearance.Row.BackColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.Row.ForeColor = System.Drawing.Color.Black;
            this.m_lvwList.Appearance.Row.Options.UseBackColor = true;
            this.m_lvwList.Appearance.Row.Options.UseForeColor = true;
            this.m_lvwList.Appearance.SelectedRow.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(69)))), ((int)(((byte)(126)))), ((int)(((byte)(217)))));
            this.m_lvwList.Appearance.SelectedRow.ForeColor = System.Drawing.Color.White;
            this.m_lvwList.Appearance.SelectedRow.Options.UseBackColor = true;
            this.m_lvwList.Appearance.SelectedRow.Options.UseForeColor = true;
            this.m_lvwList.Appearance.TreeLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(59)))), ((int)(((byte)(97)))), ((int)(((byte)(156)))));
            this.m_lvwList.Appearance.TreeLine.Options.UseBackColor = true;
            this.m_lvwList.Appearance.VertLine.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(99)))), ((int)(((byte)(127)))), ((int)(((byte)(196)))));
            this.m_lvwList.Appearance.VertLine.Options.UseBackColor = true;
            this.m_lvwList.Location = new System.Drawing.Point(196, 35);
            this.m_lvwList.Name = "m_lvwList";
            this.m_lvwList.OptionsBehavior.AutoMoveRowFocus = true;
            this.m_lvwList.OptionsBehavior.Editable = false;
            this.m_lvwList.OptionsBehavior.MoveOnEdit = false;
            this.m_lvwList.OptionsBehavior.ResizeNodes = false;
            this.m_lvwList.OptionsMenu.EnableColumnMenu = false;
            this.m_lvwList.OptionsMenu.EnableFooterMenu = false;
            this.m_lvwList.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.m_lvwList.OptionsSelection.MultiSelect = true;
            this.m_lvwList.OptionsView.AutoCalcPreviewLineCount = true;
            this.m_lvwList.OptionsView.EnableAppearanceEvenRow = true;
            this.m_lvwList.OptionsView.EnableAppearanceOddRow = true;
            this.m_lvwList.OptionsView.ShowButtons = false;
            this.m_lvwList.OptionsView.ShowFocusedFrame = false;
            this.m_lvwList.OptionsView.ShowIndicator = false;
            this.m_lvwList.OptionsView.ShowPreview = true;
            this.m_lvwList.OptionsView.ShowRoot = false;
            this.m_lvwList.OptionsView.ShowVertLines = false;
            this.m_lvwList.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.ShowForFocusedRow;
            this.m_lvwList.Size = new System.Drawing.Size(424, 409);
            this.m_lvwList.TabIndex = 3;
            // 
            // m_lblInfo
            // 
            this.m_lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.m_lblInfo.Location = new System.Drawing.Point(196, 16);
            this.m_lblInfo.Name = "m_lblInfo";
            this.m_lblInfo.Size = new System.Drawing.Size(424, 13);
            this.m_lblInfo.TabIndex = 2;
            this.m_lblInfo.Text = "Please confirm the following list of recipients:";
            // 
            // m_lblInfo2
            // 
            this.m_lblInfo2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.m_lblInfo2.Location = new System.Drawing.Point(16, 16);
            this.m_lblInfo2.Name = "m_lblInfo2";
            this.m_lblInfo2.Size = new System.Drawing.Size(161, 13);
            this.m_lblInfo2.TabIndex = 0;
            this.m_lblInfo2.Text = "Please select tags:";
            // 
            // m_lblInfo3
            // 
            this.m_lblInfo3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.m_lblInfo3.Location = new System.Drawing.Point(16, 464);
            this.m_lblInfo3.Name = "m_lblInfo3";
            this.m_lblInfo3.Size = new System.Drawing.Size(90, 13);
            this.m_lblInfo3.TabIndex = 0;
            this.m_lblInfo3.Text = "Label:";
            this.m_lblInfo3.BackColor = Color.Transparent;
            // 
            // m_txtLabel
            // 
            this.m_txtLabel.Location = new System.Drawing.Point(110, 464);
            this.m_txtLabel.Name = "m_txtLabel";
            this.m_txtLabel.Size = new System.Drawing.Size(161, 13);
            this.m_txtLabel.TabIndex = 0;
            // 
            // m_cmdDelete
            // 
            this.m_cmdDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cmdDelete.Location = new System.Drawing.Point(383, 464);
            this.m_cmdDelete.Name = "m_cmdDelete";
            this.m_cmdDelete.Size = new System.Drawing.Size(75, 26);
            this.m_cmdDelete.TabIndex = 4;
            this.m_cmdDelete.Text = "&Delete";
            // 
            // m_cmdCancel
            // 
            this.m_cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_cmdCancel.Location = new System.Drawing.Point(545, 464);
            this.m_cmdCancel.Name = "m_cmdCancel";
            this.m_cmdCancel.Size = new System.Drawing.Size(75, 26);
            this.m_cmdCancel.TabIndex = 6;
            this.m_cmdCancel.Text = "&Cancel";
            // 
            // m_cmdNext
            // 
            this.m_cmdNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cmdNext.Location = new System.Drawing.Point(464, 464);
            this.m_cmdNext.Name = "m_cmdNext";
            this.m_cmdNext.Size = new System.Drawing.Size(75, 26);
            this.m_cmdNext.TabIndex = 5;
            this.m_cmdNext.Text = "&OK";
            // 
            // m_grpCheckBox
            // 
            this.m_grpCheckBox.Location = new System.Drawing.Point(13, 36);
            this.m_grpCheckBox.Name = "m_grpCheckBox";
            this.m_grpCheckBox.Size = new System.Drawing.Size(164, 408);
            this.m_grpCheckBox.TabIndex = 7;
            // 
            // frmBulkEmail
            // 
            this.Appearance.Font = new System.Drawing.Font("Tahoma", 8F);
            this.Appearance.Options.UseFont = true;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(632, 502);
            this.Controls.Add(this.m_grpCheckBox);
            this.Controls.Add(this.m_lvwList);
            this.Controls.Add(this.m_cmdNext);
            this.Controls.Add(this.m_cmdCancel);
            this.Controls.Add(this.m_lblInfo);
            this.Controls.Add(this.m_cmdDelete);
            this.Controls.Add(this.m_lblInfo2);
            this.Controls.Add(this.m_lblInfo3);
            this.Controls.Add(this.m_txtLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmBulkEmail";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Bulk email configuration";
            ((System.ComponentModel.ISupportInitialize)(this.m_lvwList)).EndInit();
            this.ResumeLayout(false);

        }

        
     
        /// <summary>
        /// Wires the buttons, the list's Delete key and the language event; Dispose removes the
        /// language handler again.
        /// </summary>
        private void InitEvents()
        {
            m_cmdNext.Click += new EventHandler(m_cmdNext_Click);
            m_cmdCancel.Click += new EventHandler(m_cmdCancel_Click);
            m_cmdDelete.Click += new EventHandler(m_cmdDelete_Click);

            // The Delete key in the list goes through the same path as the Delete button.
            this.m_lvwList.KeyDelete += this.m_lvwList_KeyDelete;
            
            m_cmdBack.Click += new EventHandler(m_cmdBack_Click);

            #region Subscribe language change event
            LanguageService.LanguageChanged += LanguageService_OnLanguageChanged;
            #endregion
        }

        /// <summary>
        /// Shows and enables the controls for the current state. Entering FillDetails also builds a
        /// fresh BulkEmailInfo and detail table each time, so tag choices changed after Back are picked
        /// up.
        /// </summary>
        private void SetControlsState()
        {
            if (m_frmState == frmBulkEmailState.SelectRecipients)
            {
                // Delete needs a selection, and Next needs at least one recipient, so an emptied
                // list cannot move on.
                m_cmdDelete.Enabled = m_lvwList.SelectionArgs.Count != 0;
                m_cmdNext.Enabled = m_lvwList.Nodes.Count != 0;
                
                // The localized title format receives the current recipient count.
                this.Text = string.Format(LanguageService.GetString("Form.Email.Action.frmBulkEmail.Title"), m_lvwList.Nodes.Count);

                m_cmdBack.Visible = true;
                // Back is visible but disabled on the first step, since there is no earlier step.
                m_cmdBack.Enabled = false;

                m_lvwRecipientDetails.Visible = false;
                m_lblTagsInfo.Visible = false;
                m_lblTagsInfo2.Visible = false;

                // Dropping the old nodes and columns lets the next visit to FillDetails rebuild
                // the columns from the new table.
                m_lvwRecipientDetails.ClearNodes();
                m_lvwRecipientDetails.Columns.Clear();

                m_cmdDelete.Visible = true;
                m_lvwList.Visible = true;
                m_grpCheckBox.Visible = true;
                m_lblInfo.Visible = true;
                m_lblInfo2.Visible = true;
                m_cmdNext.Visible = true;
                m_cmdNext.Text = LanguageService.GetString("Common.Button.Next"); 
                m_txtLabel.Visible = true;
                m_lblInfo3.Visible = true;

	            EventArgs arg;
                // Asks the business panel for its selected items through a named action and
                // expects a ParameterEventArgs holding an IEntityItem array back.
                arg = Actions.PerformAction("Main.BusinessPanel.SupportedKeys.GetSelectedItems",
                                    "Main.BusinessPanel.Modules.ctrlBusinessPanel",
                                    this, null);
		        IEntityItem[] items = (arg as ParameterEventArgs<IEntityItem[]>).Value;

		        if (items != null)
		        {
		            // The first selected Project names the label, but only while the label box is
		            // empty. A label the user typed or one set earlier is kept when the user
		            // returns with Back.
		            IEntityItem project = items.FirstOrDefault(x => x.EntityType == EntityType.Project);
		            if (String.IsNullOrEmpty(m_txtLabel.Text) && project != null)
			            m_txtLabel.Text = project.Name;
		        }
            }
            else if (m_frmState == frmBulkEmailState.SelectProjectAndUnknownRecipients)
            {
                m_cmdDelete.Visible = true;
                m_cmdNext.Visible = true;
                m_cmdNext.Text = LanguageService.GetString("Common.Button.Finish");
                m_cmdDelete.Enabled = m_lvwList.SelectionArgs.Count != 0;
                m_cmdNext.Enabled = m_lvwList.Nodes.Count != 0;
                
                this.Text = string.Format(LanguageService.GetString("Form.Email.Action.frmBulkEmail.Title"), m_lvwList.Nodes.Count); 
                
                // Single-step mode moves the list to the left edge and widens it over the space
                // the tag panel used.
                m_lvwList.Location = new Point(16, 35);
                m_lvwList.Size = new Size(this.Width - 45, m_lvwList.Height);
                m_lvwList.Visible = true;

                m_grpCheckBox.Visible = false;
                m_lblInfo.Visible = false;
                m_lblInfo2.Visible = false;

                // No Back button here, since this mode has only one step.
                m_cmdBack.Visible = false;
                m_lblTagsInfo.Visible = false;
                m_lblTagsInfo2.Visible = false;

                m_lvwRecipientDetails.Visible = false;
                m_txtLabel.Visible = false;
                m_lblInfo3.Visible = false;
            }
            else if (m_frmState == frmBulkEmailState.FillDetails)
            {
                m_cmdDelete.Visible = false;
                m_lvwList.Visible = false;

                m_grpCheckBox.Visible = false;
                m_lblInfo.Visible = false;
                m_lblInfo2.Visible = false;
                m_txtLabel.Visible = false;
                m_lblInfo3.Visible = false;

                m_cmdNext.Visible = true;
                m_cmdNext.Text = LanguageService.GetString("Common.Button.Finish");
                m_cmdBack.Enabled = true;

                m_lblTagsInfo.Visible = true;
                m_lblTagsInfo2.Visible = true;
                // Each time this step is entered, the previous BulkEmailInfo and detail table are
                // replaced with new ones.
                m_bulkEmail = new BulkEmailInfo();
                IList<Entity> entities = Entities;
                // BulkWorker receives a copy of the currently checked tags, and its Data table
                // becomes m_dtContact.
                BulkWorker worker = new BulkWorker(new List<BulkMailTag>(SelectedTags));
                IList<BulkRecipient> bulkRecipients = worker.Run(entities, true, false, this);
                m_dtContact = worker.Data;
                // These are the recipients that CopyData later updates row by row from
                // m_dtContact.
                m_bulkEmail.AddRecipients(bulkRecipients);
                // Stores the list as read now. The tag panel is hidden in this step, so changing
                // tags means going Back and pressing Next again, which rebuilds this.
                m_bulkEmail.SelectedTags = SelectedTags;
                SetlvwRecepientDetailsOptions();
            }
        }

        /// <summary>
        /// Binds the BulkWorker table as a parent-child tree and makes every column except ID and
        /// PARENTID editable, using its table caption.
        /// </summary>
        private void SetlvwRecepientDetailsOptions()
        {
            // Rows whose PARENTID equals 0 become top-level nodes.
            m_lvwRecipientDetails.RootValue = 0;
            m_lvwRecipientDetails.KeyFieldName = "ID";
            m_lvwRecipientDetails.ParentFieldName = "PARENTID";

            m_lvwRecipientDetails.DataSource = m_dtContact;

            m_lvwRecipientDetails.OptionsView.AutoWidth = true;

            foreach (DataColumn dc in m_dtContact.Columns)
            {
                // Filters on Caption, while the column lookup below uses ColumnName.
                if (dc.Caption != "ID" && dc.Caption != "PARENTID")
                {
                    m_lvwRecipientDetails.Columns[dc.ColumnName].Caption = dc.Caption;
                    m_lvwRecipientDetails.Columns[dc.ColumnName].BestFit();
                    // Edited cells write back into the bound m_dtContact, which VerifyTable and
                    // CopyData read.
                    m_lvwRecipientDetails.Columns[dc.ColumnName].OptionsColumn.AllowEdit = true;
                    m_lvwRecipientDetails.Columns[dc.ColumnName].OptionsColumn.AllowMove = false;
                    m_lvwRecipientDetails.Columns[dc.ColumnName].OptionsColumn.AllowMoveToCustomizationForm = false;
                    m_lvwRecipientDetails.Columns[dc.ColumnName].OptionsColumn.AllowSize = true;
                    m_lvwRecipientDetails.Columns[dc.ColumnName].OptionsColumn.ShowInCustomizationForm = false;
                }
            }

            // Sorts the detail view by its first tree column.
            if (m_lvwRecipientDetails.Columns[0] != null)
            {
                m_lvwRecipientDetails.Columns[0].SortOrder = SortOrder.Ascending; 
            }

            m_lvwRecipientDetails.Visible = true;
        }

        /// <summary>
        /// Stores the items, loads the list with this form as host, then refreshes the state so
        /// Next and the title reflect the loaded count. InitArgs reads m_loadArgs, so the
        /// assignment has to come before LoadData.
        /// </summary>
        public void InitRecipientList(IEntityItem[] args)
        {
            m_loadArgs = args;
            this.m_lvwList.LoadData(this);
            SetControlsState();
        }

        #region Dispose
        /// <summary>
        /// Unsubscribes from LanguageService so the service no longer holds a handler pointing at
        /// this disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                #region Unsubscribe language change event
                LanguageService.LanguageChanged -= LanguageService_OnLanguageChanged;
                #endregion

                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion
        #endregion

        #region Events
        private void m_cmdBack_Click(object sender, EventArgs e)
        {
            // Back is enabled only in FillDetails and hidden in single-step mode, so in practice
            // this leads from the detail step back to the first step.
            m_frmState = frmBulkEmailState.SelectRecipients;
            SetControlsState(); 
        }

        /// <summary>
        /// Drives the wizard. The first step moves to FillDetails; single-step mode copies and
        /// closes with OK; FillDetails closes with OK only after VerifyData returns Yes; any other
        /// state closes with OK without copying.
        /// </summary>
        private void m_cmdNext_Click(object sender, EventArgs e)
        {
            switch (m_frmState)
            {
                case frmBulkEmailState.SelectRecipients:
                    m_frmState = frmBulkEmailState.FillDetails;
                    SetControlsState();
                    break;
                case frmBulkEmailState.SelectProjectAndUnknownRecipients:
                    CopyData();
                    this.DialogResult = DialogResult.OK; 
                    this.Close();
                    break;
                case frmBulkEmailState.FillDetails:
                    // A No answer keeps the dialog on the detail step so the user can fill in the
                    // missing cells.
                    if (VerifyData() == DialogResult.Yes)
                    {
                        CopyData();
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    break;
                default:
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Returns Yes when every selected tag cell is filled. Otherwise it asks the user and
        /// returns their Yes or No, so Yes means continue despite the blanks.
        /// </summary>
        private DialogResult VerifyData()
        {
            DialogResult dr = DialogResult.Yes;

            if(!VerifyTable())
            {
                string message = LanguageService.GetString("Form.Email.Action.frmRecipientGrid.m_cmdOK_Click.Message");
                string caption = LanguageService.GetString("Form.Email.Action.frmRecipientGrid.m_cmdOK_Click.Catpion");

                return PELDEBEXMessageBox.Show(this, message, caption, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question); 
            }

            return dr;
        }

        /// <summary>
        /// Fails on the first row with an empty value for any selected tag. A non-string cell such
        /// as DBNull counts as empty because of the as cast, and a tag with no matching column
        /// makes the DataRow indexer throw.
        /// </summary>
        private bool VerifyTable()
        {
            string value;

            foreach (DataRow row in m_dtContact.Rows)
            {
                foreach (BulkMailTag tag in SelectedTags)
                {
                    value = row[tag.Name] as string;
                    if (String.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void CopyData()
        {
            // Single-step mode builds the result from the list alone; no tags or detail table are
            // involved.
            if (m_bulkEmailType == BulkMailType.None || m_bulkEmailType == BulkMailType.Unknown)
            {
                m_bulkEmail = new BulkEmailInfo();
                m_bulkEmail.AddRecipients(BulkRecipients);
            }
            else
            {
                // Row i of m_dtContact is applied to BulkRecipients[i], so the table must keep the
                // row order and count that BulkWorker produced.
                for (int rowNO = 0; rowNO < m_dtContact.Rows.Count; rowNO++)
                {
                    DataRow curRow = m_dtContact.Rows[rowNO];
                    
                    // Step1. Copy Value.
                    foreach (BulkMailTag srcTag in m_bulkEmail.SelectedTags)
                    {
                        foreach( BulkMailTag dstTag in m_bulkEmail.BulkRecipients[rowNO].Tags)
                        {
                            // Tags are matched by Name, and that same name is the table column
                            // read for the value.
                            if(srcTag.Name == dstTag.Name )
                            {
                                string value = curRow[srcTag.Name] as string;
                                dstTag.Value = value;
                                break;
                            }
                        }
                    }
                    
                    // Step2. Set the "[Name]" tag value in the receivername need by KDNREG
                    foreach (BulkMailTag srcTag in m_bulkEmail.SelectedTags)
                    {
                        
                        // A selected FullName tag's cell becomes the receiver name.
                        if (srcTag.Usage == BulkMailTagUsage.FullName)
                        {
                            foreach (BulkMailTag dstTag in m_bulkEmail.BulkRecipients[rowNO].Tags)
                            {
                                if(srcTag.Name == dstTag.Name )
                                {
                                    string value = curRow[srcTag.Name] as string;
                                    m_bulkEmail.BulkRecipients[rowNO].ReceiverName = value;
                                    break;
                                }
                            }
                        }
                    }

                    // Step3. Add ReceiverName two parts.
                    BulkMailTag firstName = null;
                    BulkMailTag lastName = null;

                    // Looks for the FirstName and LastName tags among the recipient's own tags,
                    // whether or not the user selected them.
                    foreach (BulkMailTag dstTag in m_bulkEmail.BulkRecipients[rowNO].Tags)
                    {
                        if (dstTag.Usage == BulkMailTagUsage.FirstName)
                        {
                            firstName = dstTag;
                            break;
                        }
                    }

                    foreach (BulkMailTag dstTag in m_bulkEmail.BulkRecipients[rowNO].Tags)
                    {
                        if (dstTag.Usage == BulkMailTagUsage.LastName)
                        {
                            lastName = dstTag;
                            break;
                        }
                    }

                    // When both exist, the receiver name becomes "first last", overriding step 2.
                    // For example, "Ann" and "Lee" give "Ann Lee", and a null first name formats
                    // as empty, giving " Lee".
                    if (firstName != null && lastName != null)
                    {
                        string name = string.Format("{0} {1}", firstName.Value, lastName.Value);
                        m_bulkEmail.BulkRecipients[rowNO].ReceiverName = name;
                    }
                }
            }
            // The label text is copied in every mode.
            m_bulkEmail.Label = m_txtLabel.Text;
        }

        /// <summary>
        /// Returns the display-name part of a tag description, item 0 of its comma list.
        /// </summary>
        private string GetTagDescription(Enum tag)
        {
            return Format.GetDescription(tag).Split(',')[0];
        }

        private void m_cmdCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Set by each delete and cleared again by whichever of BulkRecipients or Entities rebuilds
        /// first afterwards.
        /// </summary>
        private bool m_deletedRecepient = false;
        /// <summary>
        /// Caches filled on demand by the BulkRecipients and Entities properties.
        /// </summary>
        private List<BulkRecipient> m_bulkRecipients;
        private List<Entity> m_entities;

        /// <summary>
        /// Removes all selected recipients, marks the caches stale, and refreshes the button states
        /// and the title count.
        /// </summary>
        private void m_cmdDelete_Click(object sender, EventArgs e)
        {
            m_deletedRecepient = true;
            IList<Recipient> deleteList = m_lvwList.SelectionArgs;
            m_lvwList.RemoveArgsRange(deleteList);
            SetControlsState(); 
        }

        private void m_lvwList_KeyDelete(object sender, IList<Recipient> objects, KeyEventArgs e)
        {
            // Passes null event args, which the delete handler does not read.
            m_cmdDelete_Click(this, null);
        }

        /// <summary>
        /// The event may arrive on another thread, so the captions are updated on the form's thread
        /// through BeginInvoke.
        /// </summary>
        private void LanguageService_OnLanguageChanged(object sender, string newLanguage)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new ChangeUILanguageDlg(ChangeUILanguage));
            else
                ChangeUILanguage();
        }

        #endregion

        #region Enums
        /// <summary>
        /// SelectProjectAndUnknownRecipients is the single-step mode, used only for the
        /// None and Unknown mail types.
        /// </summary>
        enum frmBulkEmailState
        {
            /// <summary>
            /// First step of typed mail: confirm the recipients and choose tags.
            /// </summary>
            SelectRecipients,
            /// <summary>
            /// Second step of typed mail: edit per-recipient tag values, then Finish.
            /// </summary>
            FillDetails,
            SelectProjectAndUnknownRecipients,
        }
        #endregion
        
        
        /// <summary>
        /// One logger shared by all instances and named after this class.
        /// </summary>
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region ObtainIEventArgs
        public void AfterInit()
        {
        }
        #endregion

        /// <summary>
        /// Signature used to marshal ChangeUILanguage onto the form's thread.
        /// </summary>
        private delegate void ChangeUILanguageDlg();
    }
}
