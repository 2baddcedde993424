/*
 * A small always-on-top tool window that shows each bulk mail tag as a gold label, from which the
 * user can drag the tag's markup text out. SetTags rebuilds the labels by copying the look of the
 * template label lblTag onto new labels. Each label keeps its BulkMailTag in its Tag property,
 * which DragControl_MouseDown reads to start the drag. The title follows the current language, and
 * the language subscription is dropped on dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PELDEBEX.Client.Language;
using PELDEBEX.ServerCluster.Email;
using DevExpress.XtraEditors;

namespace PELDEBEX.Client.Email.Action
{
	public class FrmBulkTags : XtraForm
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.Label lblTag;

		private System.Windows.Forms.FlowLayoutPanel panelTags;

        public FrmBulkTags()
        {
            InitializeComponent();

            Location = new System.Drawing.Point(0, 0);
            reloadLanguageData();

            LanguageService.LanguageChanged += new LanguageChangedDlg(OnLanguageChanged);
        }

        public void CloseForm()
        {
            Close();
        }

        public void SetTags(IList<BulkMailTag> selectedTags)
        {
            // The cast holds because every child is either lblTag or a label built by an earlier
            // call.
            foreach (object c in panelTags.Controls)
            {
                ((Label)c).MouseDown -= DragControl_MouseDown;
            }
            // The copies made by an earlier call are disposed, which also takes them off the
            // panel; the template lblTag is kept.
            for (int i = panelTags.Controls.Count - 1; i >= 0; i--)
            {
                if (panelTags.Controls[i] != lblTag)
                    panelTags.Controls[i].Dispose();
            }

            // This also takes lblTag off the panel, so after the first call the template only
            // lends its formatting and is no longer shown.
            panelTags.Controls.Clear();

            // A null list leaves the panel empty.
            foreach (BulkMailTag tag in selectedTags ?? new List<BulkMailTag>())
            {
                string displayName = tag.Label;

                Label dragControl =
                        new Label()
                        {
                            BackColor = lblTag.BackColor,
                            Font = lblTag.Font,
                            Image = lblTag.Image,
                            ImageAlign = lblTag.ImageAlign,
                            AutoSize = lblTag.AutoSize,
                            MinimumSize = lblTag.MinimumSize,
                            Margin = lblTag.Margin,
                            TextAlign = lblTag.TextAlign,
                            Cursor = lblTag.Cursor,
                            Text = displayName,
                            Tag = tag
                        };
                dragControl.MouseDown += DragControl_MouseDown;
                panelTags.Controls.Add(dragControl);
            }
        }

        private void DragControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            Label control = (Label)sender;

            PELDEBEX.ServerCluster.Email.BulkMailTag tag = (PELDEBEX.ServerCluster.Email.BulkMailTag)control.Tag;

            // Plain text format, so a drop target receives the tag's markup text rather than its
            // display label.
            DataObject data = new DataObject(DataFormats.Text, tag.MarkupText);

            control.DoDragDrop(data, DragDropEffects.Copy);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams baseParams = base.CreateParams;

                const int CS_NOCLOSE = 0x0200;
                // Disables the window's close button, so code has to call CloseForm to close it.
                baseParams.ClassStyle |= CS_NOCLOSE;

                return baseParams;
            }
        }

        // Language
        void OnLanguageChanged(object sender, string language)
        {
            // The language event may be raised on another thread, so the update is marshalled to
            // the UI thread.
            if (InvokeRequired)
                BeginInvoke(new System.Action(reloadLanguageData));
            else
                reloadLanguageData();
        }

        void reloadLanguageData()
        {
            this.Text = LanguageService.GetString(LocalStrings.stOpenBulkEmailQueue);
        }

        protected override void Dispose(bool disposing)
		{
            if (disposing)
            {
                // A new delegate with the same target and method removes the one added in the
                // constructor; otherwise the event would keep this form referenced.
                LanguageService.LanguageChanged -= new LanguageChangedDlg(OnLanguageChanged);

                components?.Dispose();
            }

			base.Dispose(disposing);
		}



		/// <summary>
		/// The panel's maximum width of 728 is 720 plus its 8 left padding. The height of 48 is the
		/// 32 label height plus 8 top padding and 8 bottom margin.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmBulkTags));

            this.lblTag = new Label();
            this.panelTags = new System.Windows.Forms.FlowLayoutPanel();
            this.panelTags.SuspendLayout();
            this.SuspendLayout();

            // 
            // lblTag
            // 
            this.lblTag.AutoSize = true;
            this.lblTag.BackColor = System.Drawing.Color.Gold;
            this.lblTag.Cursor = Cursors.Hand;
            this.lblTag.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblTag.Image = (System.Drawing.Image)resources.GetObject("lblTag.Image");
            this.lblTag.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblTag.Location = new System.Drawing.Point(8, 8);
            this.lblTag.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
            this.lblTag.MinimumSize = new System.Drawing.Size(136, 32);
            this.lblTag.Name = "lblTag";
            this.lblTag.Size = new System.Drawing.Size(136, 32);
            this.lblTag.TabIndex = 0;
            this.lblTag.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // panelTags
            // 
            this.panelTags.AutoSize = true;
            this.panelTags.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelTags.Controls.Add(this.lblTag);
            this.panelTags.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelTags.Location = new System.Drawing.Point(0, 0);
            this.panelTags.MaximumSize = new System.Drawing.Size(720+8, 0);
            this.panelTags.Name = "panelTags";
            this.panelTags.Padding = new System.Windows.Forms.Padding(8, 8, 0, 0);
            this.panelTags.Size = new System.Drawing.Size(380, 32+8+8);
            this.panelTags.TabIndex = 2;

            // 
            // FrmBulkTags
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(380, 32 + 8 + 8);
            this.Controls.Add(this.panelTags);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FrmBulkTags";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Open Bulk E-mail Queue";
            this.TopMost = true;

            this.panelTags.ResumeLayout(false);
            this.panelTags.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
		}
	}
}
