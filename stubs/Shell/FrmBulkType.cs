// Stand-in for the client shell's bulk-mail type dialog (Client.Main.Forms.frmBulkType): asks
// which kind of mailing to make when the selection is neither a company nor a project.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PELDEBEX.Client.Main.Forms
{
    using PELDEBEX.Client.Language;
    using PELDEBEX.Client.Shell;
    using PELDEBEX.ServerCluster.Email;

    /// <summary>
    /// Offers the mailing types a user may pick for contacts and other entities: the contact
    /// mailing (Cluster, the default), Employee and None. OK keeps the choice in BulkEmailType.
    /// A test can queue the answer with QueueAnswer; the dialog then answers itself when shown.
    /// </summary>
    public class frmBulkType : Form
    {
        private static readonly Queue<KeyValuePair<DialogResult, BulkMailType>> Answers = new Queue<KeyValuePair<DialogResult, BulkMailType>>();
        private static readonly BulkMailType[] Choices = { BulkMailType.Cluster, BulkMailType.Employee, BulkMailType.None };
        private readonly List<RadioButton> radios = new List<RadioButton>();

        public frmBulkType()
        {
            Text = LanguageService.GetString("frmBulkType.Title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 150);

            int top = 14;
            foreach (BulkMailType type in Choices)
            {
                RadioButton radio = new RadioButton
                {
                    Text = LanguageService.GetString("BulkMailType." + type),
                    Tag = type,
                    Location = new Point(16, top),
                    Size = new Size(268, 24),
                    Checked = type == BulkMailType.Cluster
                };
                radios.Add(radio);
                Controls.Add(radio);
                top += 28;
            }

            Button ok = new Button { Text = LanguageService.GetString("Common.Button.Ok"), DialogResult = DialogResult.OK, Location = new Point(118, 112), Size = new Size(80, 26) };
            Button cancel = new Button { Text = LanguageService.GetString("Common.Button.Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(204, 112), Size = new Size(80, 26) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The checked mailing type.</summary>
        public BulkMailType BulkEmailType
        {
            get
            {
                foreach (RadioButton radio in radios)
                {
                    if (radio.Checked)
                        return (BulkMailType)radio.Tag;
                }
                return BulkMailType.Cluster;
            }
            set
            {
                foreach (RadioButton radio in radios)
                    radio.Checked = (BulkMailType)radio.Tag == value;
            }
        }

        /// <summary>Queues the answer of the next shown dialog: its result and the type it picks.</summary>
        public static void QueueAnswer(DialogResult result, BulkMailType type = BulkMailType.Cluster)
        {
            lock (Answers) Answers.Enqueue(new KeyValuePair<DialogResult, BulkMailType>(result, type));
        }

        public static void ResetAnswers()
        {
            lock (Answers) Answers.Clear();
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            KeyValuePair<DialogResult, BulkMailType>? answer = null;
            lock (Answers)
            {
                if (Answers.Count > 0)
                    answer = Answers.Dequeue();
            }
            if (answer != null)
            {
                BulkEmailType = answer.Value.Value;
                DialogResult = answer.Value.Key;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ShellLog.Write("frmBulkType: {0} -> {1}", BulkEmailType, DialogResult);
            base.OnFormClosed(e);
        }
    }
}
