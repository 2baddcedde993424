/*
 * Lets the user edit each recipient's tag values in a grid whose columns are named after the
 * selected tags, then writes those values back to the bulk email's recipients. On OK, VerifyTable
 * checks for empty cells and the user can either go back or accept them. CopyData then matches row
 * i to recipient i, setting the tag values and the display name. The form closes with an OK or
 * Cancel result, and its captions follow language changes.
 */
#region Using Directives

using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using PELDEBEX.Client.Language;
using PELDEBEX.Utils.Common;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;

#endregion

namespace PELDEBEX.Client.Email.Action
{
    public partial class frmRecipientGrid : XtraForm
    {
        private DataGrid m_gridContact;
        private SimpleButton m_cmdOK;
        private SimpleButton m_cmdCancel;
        /// <summary>
        /// Bulk email being edited; CopyData writes straight into its recipients' tags and display
        /// names.
        /// </summary>
        private readonly BulkEmailInfo m_emailBulk;
        /// <summary>
        /// Grid data: one row per recipient, one string column per selected tag name.
        /// </summary>
        private DataTable m_dtContact;
        private System.ComponentModel.Container components = null;

        public frmRecipientGrid(BulkEmailInfo bulkEmail)
        {
	        m_emailBulk = bulkEmail;


            InitializeComponent();
            InitControls();
            InitEvents();
        }

        #region Event Handlers

        /// <summary>
        /// Returns the first comma-separated part of the tag's description, keeping any surrounding
        /// spaces.
        /// </summary>
        private static string GetTagDescription(Enum tag)
        {
            return Format.GetDescription(tag).Split(',')[0];
        }

        private void InitEvents()
        {
            m_cmdOK.Click += m_cmdOK_Click;
            m_cmdCancel.Click += m_cmdCancel_Click;
            LanguageService.LanguageChanged += LanguageService_OnLanguageChanged;
        }

        #endregion
        /// <summary>
        /// Fails on the first cell that is DBNull, not a string or empty, since the as-cast turns
        /// the first two into null; an empty table passes. A selected tag without a matching column
        /// makes the row lookup throw.
        /// </summary>
        private bool VerifyTable()
        {
            foreach (DataRow row in m_dtContact.Rows)
            {
                foreach (BulkMailTag tag in m_emailBulk.SelectedTags)
                {
                    string s = row[tag.Name] as string;
                    if (string.IsNullOrEmpty(s))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assumes row i belongs to recipient i, so there must be at least as many recipients as
        /// rows.
        /// </summary>
        private void CopyData()
        {
            for (int i = 0; i < m_dtContact.Rows.Count; i++)
            {
                DataRow dr = m_dtContact.Rows[i];
                // Each selected tag updates only the first recipient tag with the same name; a
                // DBNull cell stores null.
                foreach (BulkMailTag tag in m_emailBulk.SelectedTags)
                {
                    foreach (BulkMailTag t in m_emailBulk.BulkRecipients[i].Tags)
                    {
                        if (tag.Name == t.Name)
                        {
                            string result = dr[tag.Name] as string;
                            t.Value = result;
                            break;
                        }
                    }
                }

                // A FullName tag sets the display name here, but the FirstName/LastName step below
                // overwrites it whenever the recipient has both tags.
                foreach (BulkMailTag tag in m_emailBulk.SelectedTags)
                {
                    if (tag.Usage == BulkMailTagUsage.FullName)
                    {
                        foreach (BulkMailTag t in m_emailBulk.BulkRecipients[i].Tags)
                        {
                            if (tag.Name == t.Name)
                            {
                                string result = dr[tag.Name] as string;
                                m_emailBulk.BulkRecipients[i].ReceiverName = result;
                                break;
                            }
                        }
                    }
                }
                // 将FirstName,与LastName合并,作为接受者的显示名
                BulkMailTag firstTag = null;
                BulkMailTag lastTag = null;
		 // Searches all of the recipient's tags, not only the selected ones, so values set earlier
		 // outside this grid still count.
		 foreach (BulkMailTag tag in m_emailBulk.BulkRecipients[i].Tags)
                {
                    if (tag.Usage == BulkMailTagUsage.FirstName)
                    {
                        firstTag = tag;
                        break;
                    }
                }

		 foreach (BulkMailTag tag in m_emailBulk.BulkRecipients[i].Tags)
                {
                    if (tag.Usage == BulkMailTagUsage.LastName)
                    {
                        lastTag = tag;
                        break;
                    }
                }

		 if (firstTag != null && lastTag != null)
		 {
		     // Values "Ann" and "Lee" give "Ann Lee"; a null part formats as empty, so "Ann" alone
		     // gives "Ann ".
		     string result = string.Format("{0} {1}", firstTag.Value, lastTag.Value);
		     m_emailBulk.BulkRecipients[i].ReceiverName = result;
		 }
            }
        }

	 protected override void Dispose(bool disposing)
	 {
	     if (disposing)
	     {
		 // Stops language callbacks reaching this form once it is disposed.
		 LanguageService.LanguageChanged -= LanguageService_OnLanguageChanged;
		 if (components != null)
		 {
		     components.Dispose();
		 }
	     }
	     base.Dispose(disposing);
	 }

	 #region Windows Form Designer generated code
	 /// <summary>
	 /// InitializeComponent() 必需的设计器支持 
	 /// 使用代码编辑器修改此方法的内容。
	 /// </summary>
	 private void InitializeComponent()
	 {
	     System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof (frmRecipientGrid));
	     m_gridContact = new System.Windows.Forms.DataGrid();
	     m_cmdOK = new DevExpress.XtraEditors.SimpleButton();
	     m_cmdCancel = new DevExpress.XtraEditors.SimpleButton();
	     ((System.ComponentModel.ISupportInitialize) (m_gridContact)).BeginInit();
	     SuspendLayout();
	     m_gridContact.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
	     m_gridContact.BackgroundColor = System.Drawing.Color.LightGray;
	     m_gridContact.BorderStyle = System.Windows.Forms.BorderStyle.None;
	     m_gridContact.DataMember = "";
	     m_gridContact.HeaderForeColor = System.Drawing.SystemColors.ControlText;
	     m_gridContact.Location = new System.Drawing.Point(12, 12);
	     m_gridContact.Name = "m_gridContact";
	     m_gridContact.Size = new System.Drawing.Size(670, 476);
	     m_gridContact.TabIndex = 1;
	     // 
	     // m_cmdOK
	     // 
	     m_cmdOK.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
	     m_cmdOK.Location = new System.Drawing.Point(266, 506);
	     m_cmdOK.Name = "m_cmdOK";
	     m_cmdOK.Size = new System.Drawing.Size(75, 26);
	     m_cmdOK.TabIndex = 5;
	     m_cmdOK.Text = "&OK";
	     // 
	     // m_cmdCancel
	     // 
	     m_cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
	     m_cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
	     m_cmdCancel.Location = new System.Drawing.Point(354, 506);
	     m_cmdCancel.Name = "m_cmdCancel";
	     m_cmdCancel.Size = new System.Drawing.Size(75, 26);
	     m_cmdCancel.TabIndex = 6;
	     m_cmdCancel.Text = "&Cancel";
	     // 
	     // frmRecipientGrid
	     // 
	     Appearance.Font = new System.Drawing.Font("Tahoma", 8F);
	     Appearance.Options.UseFont = true;
	     AutoScaleBaseSize = new System.Drawing.Size(5, 13);
	     ClientSize = new System.Drawing.Size(694, 542);
	     Controls.Add(m_cmdOK);
	     Controls.Add(m_cmdCancel);
	     Controls.Add(m_gridContact);
	     FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
	     Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
	     MaximizeBox = false;
	     MinimizeBox = false;
	     Name = "frmRecipientGrid";
	     StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
	     Text = "Tag Fields Edit";
	     ((System.ComponentModel.ISupportInitialize) (m_gridContact)).EndInit();
	     ResumeLayout(false);
	 }

	 #endregion

	 #region Event Handlers

	 private void m_cmdOK_Click(object sender, EventArgs e)
	 {
	     // Incomplete cells only trigger a Yes/No question; No leaves the form open with the
	     // recipients unchanged, while Yes copies the blanks anyway.
	     if (!VerifyTable())
	     {
		 string message = LanguageService.GetString("Form.Email.Action.frmRecipientGrid.m_cmdOK_Click.Message");
		 string caption = LanguageService.GetString("Form.Email.Action.frmRecipientGrid.m_cmdOK_Click.Catpion");
		 DialogResult answer = PELDEBEXMessageBox.Show(this, message, caption,
		     MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		 if (answer == DialogResult.No)
		     return;
	     }
	     // The OK result is set before the copy, so the caller sees OK even though CopyData runs
	     // afterward in this handler.
	     DialogResult = DialogResult.OK;
	     CopyData();

	     Close();
	 }

	 private void m_cmdCancel_Click(object sender, EventArgs e)
	 {
	     // Leaves the recipients untouched; the button's designer DialogResult already gives the
	     // same result.
	     DialogResult = DialogResult.Cancel;
	     Close();
	 }

	 private delegate void ChangeUILanguageDlg();

	 private void LanguageService_OnLanguageChanged(object sender, string newLanguage)
	 {
	     // Language events may come from another thread, so the captions are updated through
	     // BeginInvoke on the UI thread.
	     if (InvokeRequired)
		 BeginInvoke(new ChangeUILanguageDlg(ChangeUILanguage));
	     else
		 ChangeUILanguage();
	 }

	 private void ChangeUILanguage()
	 {
	     Text = LanguageService.GetString("Form.Email.Action.frmRecipientGrid.Title");
	     m_cmdOK.Text = LanguageService.GetString("Common.Button.Ok");
	     m_cmdCancel.Text = LanguageService.GetString("Common.Button.Cancel");
	 }

	 #endregion
    }
}
