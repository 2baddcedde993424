/*
 * Shows a tool window of gold tag labels that can be dragged out, each one carrying its bulk mail
 * tag's markup text as plain-text drag data. SetTags rebuilds the labels from a tag list, lays
 * them out in rows and resizes the window to fit them. Closing the window only hides it, unless
 * CloseForm was called first. Moving the window snaps it to the edges of the screen's working
 * area, and a language change retitles it on the UI thread.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using PELDEBEX.Client.Language;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Email;

#endregion

namespace PELDEBEX.Client.Email.Action
{
    public class frmBulkTags : XtraForm
    {
        /// <summary>
        /// Number of tag labels SetTags places in one row before it starts a new row.
        /// </summary>
        private const int LimitNumberInX = 5;
        /// <summary>
        /// Distance in pixels from a working-area edge within which the Move handler snaps the
        /// window to that edge.
        /// </summary>
        public const int DockPixels = 20;
        private PanelControl m_pnlMain;
        /// <summary>
        /// Set only by CloseForm, so the Closing handler lets that close go ahead instead of hiding
        /// the window.
        /// </summary>
        private bool m_ifClosing;
        private IList<BulkMailTag> m_selectedTags;
        private readonly IList<Label> m_tagControlList=new List<Label>();

        /// <summary>
        /// Designer-made label that the user never sees; SetTags reuses its Image as the icon of
        /// every generated tag label.
        /// </summary>
        private Label m_lblTemplate;
        private System.ComponentModel.Container components = null;

        public frmBulkTags()
        {
            InitializeComponent();

            // StartPosition is Manual, so this puts the window at the top-left corner of the
            // screen.
            Location = new Point(0, 0);

            ChangeUILanguage();

            InitEvents();
        }

        #region Public Interface

        /// <summary>
        /// Rebuilds the panel from the given tags; a null list is treated as empty, which leaves
        /// only the base window size.
        /// </summary>
        public void SetTags(IList<BulkMailTag> selectedTags)
        {
            m_selectedTags = selectedTags ?? new List<BulkMailTag>();
            // Clearing the panel removes the labels and the template label but does not dispose
            // them, so the old tag labels are unhooked and disposed by hand below.
            m_pnlMain.Controls.Clear();
            for (int i = 0; i < m_tagControlList.Count; i++)
            {
                Label lbl = m_tagControlList[i];
                lbl.MouseDown -= label_MouseDown;
                lbl.Dispose();
            }
            m_tagControlList.Clear();
            // Next label position and the furthest bottom and right edges reached so far, all
            // starting from an 8-pixel margin.
            int maxLeft = 8;
            int maxTop = 8;
            int maxTopHeight=0;
            int maxTopWidth=0;

            for (int i = 0; i < m_selectedTags.Count; i++)
            {
                string text = m_selectedTags[i].Label;
		    Font myFont = new Font("Tahoma", 11, FontStyle.Bold);
		    Graphics myGraphics = CreateGraphics();
		    SizeF stringSize = myGraphics.MeasureString(text, myFont);
		    myGraphics.Dispose();

		    // Labels are at least 164 pixels wide; longer text gets its measured width plus 30
		    // pixels, leaving room for the icon.
		    float width = 164;
		    if (stringSize.Width > width)
			width = stringSize.Width + 30;
		    
		    var label = new Label
                {
                    BackColor = Color.Gold,
                    Cursor = Cursors.Hand,
                    Font = myFont,
                    Image = m_lblTemplate.Image,
                    ImageAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(maxLeft, maxTop),
                    Text = text ,
                    Size = new Size((int)width , 32),
                    TextAlign = ContentAlignment.MiddleRight,
                    Tag = m_selectedTags[i]
                };

                m_pnlMain.Controls.Add(label);
                m_tagControlList.Add(label);
                if (maxTop + label.Height > maxTopHeight)
                    maxTopHeight = maxTop + label.Height;
                if (maxLeft + label.Width > maxTopWidth)
                    maxTopWidth = maxLeft + label.Width;

                // With five 164-pixel labels, the lefts are 8, 180, 352, 524 and 696; the sixth
                // label wraps to left 8 and top 42.
                if ((i + 1) % LimitNumberInX == 0)
                {
                    maxLeft = 8;
                    maxTop += 34;
                }
                else
                    maxLeft += 8 + label.Width;

                label.MouseDown +=label_MouseDown;
            }

            // The furthest edges plus extra margin set the window size: seven 164-pixel tags give
            // a height of 74+32=106 and a width of 860+16=876.
            Height = maxTopHeight + 32;
            Width = maxTopWidth + 16;
        }

        /// <summary>
        /// Builds a language key from a fixed prefix, the tag's category and the first
        /// comma-separated part of its description with spaces removed, then returns the translated
        /// string.
        /// </summary>
        private string GetTagDescription(Enum tag)
        {
            string description = "Form.Email.Action.frmBulkEmail.TagDescription.";
            string name = Format.GetDescription(tag).Split(',')[0].Trim().Replace(" ", "");
            description = description + Format.GetCategory(tag) + ".";
            description += name;
            description = LanguageService.GetString(description);
            return description;
        }

        private void InitEvents()
        {
            Closing += frmBulkTags_Closing;
            Move += frmBulkTags_Move;
            LanguageService.LanguageChanged += LanguageService_OnLanguageChanged;
        }

        /// <summary>
        /// The only way to really close the window; any other close just hides it.
        /// </summary>
        public void CloseForm()
        {
            m_ifClosing = true;
            Close();
        }

        #endregion

        #region Private Methods

	 protected override void Dispose(bool disposing)
	 {
	     if (disposing)
	     {
		 // Unhooks from the language event so the language service no longer calls back into a
		 // disposed form.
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
	     System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof (frmBulkTags));
	     m_pnlMain = new DevExpress.XtraEditors.PanelControl();
	     m_lblTemplate = new System.Windows.Forms.Label();
	     ((System.ComponentModel.ISupportInitialize) (m_pnlMain)).BeginInit();
	     m_pnlMain.SuspendLayout();
	     SuspendLayout();
	     // 
	     // m_pnlMain
	     // 
	     m_pnlMain.Controls.Add(m_lblTemplate);
	     m_pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
	     m_pnlMain.Location = new System.Drawing.Point(0, 0);
	     m_pnlMain.Name = "m_pnlMain";
	     m_pnlMain.Size = new System.Drawing.Size(266, 48);
	     m_pnlMain.TabIndex = 0;
	     // 
	     // m_lblTemplate
	     // 
	     m_lblTemplate.BackColor = System.Drawing.Color.Gold;
	     m_lblTemplate.Cursor = System.Windows.Forms.Cursors.Hand;
	     m_lblTemplate.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
	     m_lblTemplate.Image = ((System.Drawing.Image) (resources.GetObject("m_lblTemplate.Image")));
	     m_lblTemplate.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
	     m_lblTemplate.Location = new System.Drawing.Point(8, 8);
	     m_lblTemplate.Name = "m_lblTemplate";
	     m_lblTemplate.Size = new System.Drawing.Size(136, 32);
	     m_lblTemplate.TabIndex = 0;
	     m_lblTemplate.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
	     // 
	     // frmBulkTags
	     // 
	     AutoScaleBaseSize = new System.Drawing.Size(5, 14);
	     ClientSize = new System.Drawing.Size(266, 48);
	     Controls.Add(m_pnlMain);
	     FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
	     Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
	     MaximizeBox = false;
	     MinimizeBox = false;
	     Name = "frmBulkTags";
	     StartPosition = System.Windows.Forms.FormStartPosition.Manual;
	     Text = "Bulk Email Tags";
	     TopMost = true;
	     ((System.ComponentModel.ISupportInitialize) (m_pnlMain)).EndInit();
	     m_pnlMain.ResumeLayout(false);
	     ResumeLayout(false);
	 }

	 #endregion

	 #region Event Handlers

	 /// <summary>
	 /// Cancels every close that did not come through CloseForm and hides the window, so the same
	 /// instance can be shown again.
	 /// </summary>
	 private void frmBulkTags_Closing(object sender, CancelEventArgs e)
	 {
	     if (!m_ifClosing)
	     {
		 Hide();
		 e.Cancel = true;
	     }
	 }

	 private void frmBulkTags_Move(object sender, EventArgs e)
	 {
	     int formLeft = Location.X;
	     int formTop = Location.Y;

	     Rectangle wArea = Screen.GetWorkingArea(this);


	     // The left edge is checked first, so on a screen narrower than the window plus 20 pixels
	     // it wins over the right edge; a left 15 pixels past the working area's X snaps to X.
	     if (formLeft - wArea.X <= DockPixels)
		 formLeft = wArea.X;
	     else if (wArea.Right - Right <= DockPixels)
		 formLeft = wArea.Right - Width;

	     if (formTop - wArea.Y <= DockPixels)
		 formTop = wArea.Y;

	     else if (wArea.Bottom - Bottom <= DockPixels)
		 formTop = wArea.Bottom - Height;

	     Location = new Point(formLeft, formTop);
	 }


	 /// <summary>
	 /// Only the left button starts a drag; the label's Tag must be the BulkMailTag set in SetTags,
	 /// and its MarkupText is offered for copying.
	 /// </summary>
	 private void label_MouseDown(object sender, MouseEventArgs e)
	 {
	     if (e.Button != MouseButtons.Left)
		 return;
	     var label = (Label)sender;
	     var dataObject = new DataObject(DataFormats.Text, ((BulkMailTag)label.Tag).MarkupText);
	     label.DoDragDrop(dataObject, DragDropEffects.Copy);
	 }
	 private delegate void ChangeUILanguageDlg();

	 /// <summary>
	 /// The language event can arrive on another thread, so the retitling is marshalled onto the
	 /// form's UI thread.
	 /// </summary>
	 private void LanguageService_OnLanguageChanged(object sender, string newLanguage)
	 {
	     if (InvokeRequired)
		 BeginInvoke(new ChangeUILanguageDlg(ChangeUILanguage));
	     else
		 ChangeUILanguage();
	 }

	 private void ChangeUILanguage()
	 {
	     Text = LanguageService.GetString("Form.Email.Action.frmBulkTag.Title");
	 }

	 #endregion
    }
	#endregion
}
