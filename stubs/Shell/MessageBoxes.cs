// Stand-in for the client's message boxes (Library.FormLibrary): PELDEBEXMessageBox (the
// standard message box) and FrmMessageBox (a question with an "apply to all remaining" check
// box). Both record every message, and a test can queue the answers instead of showing a box.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary
{
    using PELDEBEX.Client.Language;
    using PELDEBEX.Client.Shell;

    /// <summary>
    /// A message that was shown (or answered from the queue), with its answer.
    /// </summary>
    public sealed class ShownMessage
    {
        internal ShownMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, int remaining)
        {
            Text = text;
            Caption = caption;
            Buttons = buttons;
            Icon = icon;
            Remaining = remaining;
        }

        public string Text { get; }

        public string Caption { get; }

        public MessageBoxButtons Buttons { get; }

        public MessageBoxIcon Icon { get; }

        /// <summary>FrmMessageBox: the number of remaining items it offered to apply to; otherwise -1.</summary>
        public int Remaining { get; }

        public DialogResult Result { get; internal set; }

        /// <summary>FrmMessageBox: the state of the "apply to all" check box after the answer.</summary>
        public bool ApplyToAll { get; internal set; }

        public override string ToString()
        {
            return string.Format("[{0}] {1} -> {2}", Caption, Text, Result);
        }
    }

    /// <summary>
    /// Runs a call on the UI thread (of the owner, else of the main window) when made from
    /// another thread, so that workers can show dialogs.
    /// </summary>
    internal static class UiThread
    {
        public static T Invoke<T>(object owner, Func<T> call)
        {
            Control target = owner as Control ?? Client.Global.Global.FrmMain;
            if (target != null && !target.IsDisposed && target.IsHandleCreated && target.InvokeRequired)
                return (T)target.Invoke(call);
            return call();
        }
    }

    /// <summary>
    /// The standard message box. Answers queued with QueueAnswer (or DefaultAnswer) are used
    /// instead of showing the box; every message is kept in Messages and written to the shell log.
    /// </summary>
    public static class PELDEBEXMessageBox
    {
        private static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        private static readonly List<ShownMessage> MessageLog = new List<ShownMessage>();

        /// <summary>The answer used when none is queued; null shows the real box.</summary>
        public static DialogResult? DefaultAnswer { get; set; }

        public static void QueueAnswer(params DialogResult[] results)
        {
            lock (Answers)
            {
                foreach (DialogResult result in results)
                    Answers.Enqueue(result);
            }
        }

        /// <summary>Every message so far, oldest first.</summary>
        public static IList<ShownMessage> Messages
        {
            get { lock (MessageLog) return MessageLog.ToList(); }
        }

        /// <summary>Forgets queued answers, the default answer and the shown messages.</summary>
        public static void Reset()
        {
            lock (Answers) Answers.Clear();
            lock (MessageLog) MessageLog.Clear();
            DefaultAnswer = null;
        }

        public static DialogResult Show(string text, string caption)
        {
            return ShowCore(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowCore(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return ShowCore(null, text, caption, buttons, icon, defaultButton);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowCore(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        private static DialogResult ShowCore(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            ShownMessage message = new ShownMessage(text, caption, buttons, icon, -1);
            lock (MessageLog) MessageLog.Add(message);

            DialogResult? answer = DefaultAnswer;
            lock (Answers)
            {
                if (Answers.Count > 0)
                    answer = Answers.Dequeue();
            }

            message.Result = answer ?? UiThread.Invoke(owner, () => owner == null
                ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
                : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton));
            ShellLog.Write("Message box {0}", message);
            return message.Result;
        }
    }

    /// <summary>
    /// A question that offers to apply the answer to all remaining items. Answers queued with
    /// QueueAnswer (or DefaultAnswer) are used instead of showing the dialog.
    /// </summary>
    public class FrmMessageBox : Form
    {
        private static readonly Queue<KeyValuePair<DialogResult, bool>> Answers = new Queue<KeyValuePair<DialogResult, bool>>();
        private static readonly List<ShownMessage> MessageLog = new List<ShownMessage>();
        private readonly CheckBox applyToAllBox;

        private FrmMessageBox(string text, string caption, MessageBoxButtons buttons, int remaining, bool applyToAll)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 170);

            Controls.Add(new Label { Text = text, Location = new Point(16, 16), Size = new Size(408, 80) });

            applyToAllBox = new CheckBox
            {
                Text = LanguageService.GetString("FrmMessageBox.ApplyToAll", remaining),
                Checked = applyToAll,
                Location = new Point(16, 100),
                Size = new Size(408, 22),
                Visible = remaining > 0
            };
            Controls.Add(applyToAllBox);

            DialogResult[] results = ButtonResults(buttons);
            int left = ClientSize.Width - 16 - results.Length * 86;
            foreach (DialogResult result in results)
            {
                Button button = new Button
                {
                    Text = LanguageService.GetString("Common.Button." + result),
                    DialogResult = result,
                    Location = new Point(left, 132),
                    Size = new Size(80, 26)
                };
                Controls.Add(button);
                if (AcceptButton == null)
                    AcceptButton = button;
                if (result == DialogResult.Cancel || result == DialogResult.No)
                    CancelButton = button;
                left += 86;
            }
        }

        /// <summary>The answer used when none is queued; null shows the real dialog.</summary>
        public static DialogResult? DefaultAnswer { get; set; }

        /// <summary>Queues one answer and the "apply to all" value that goes with it.</summary>
        public static void QueueAnswer(DialogResult result, bool applyToAll = false)
        {
            lock (Answers) Answers.Enqueue(new KeyValuePair<DialogResult, bool>(result, applyToAll));
        }

        public static IList<ShownMessage> Messages
        {
            get { lock (MessageLog) return MessageLog.ToList(); }
        }

        public static void Reset()
        {
            lock (Answers) Answers.Clear();
            lock (MessageLog) MessageLog.Clear();
            DefaultAnswer = null;
        }

        /// <summary>
        /// Asks the question. applyToAll comes back as the check box state (or the queued value).
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, int remaining, ref bool applyToAll)
        {
            ShownMessage message = new ShownMessage(text, caption, buttons, icon, remaining);
            lock (MessageLog) MessageLog.Add(message);

            KeyValuePair<DialogResult, bool>? answer = null;
            lock (Answers)
            {
                if (Answers.Count > 0)
                    answer = Answers.Dequeue();
            }
            if (answer == null && DefaultAnswer != null)
                answer = new KeyValuePair<DialogResult, bool>(DefaultAnswer.Value, false);

            if (answer != null)
            {
                message.Result = answer.Value.Key;
                applyToAll = answer.Value.Value;
            }
            else
            {
                bool initial = applyToAll;
                bool chosen = initial;
                message.Result = UiThread.Invoke(null, () =>
                {
                    using (FrmMessageBox form = new FrmMessageBox(text, caption, buttons, remaining, initial))
                    {
                        DialogResult result = form.ShowDialog();
                        chosen = form.applyToAllBox.Checked;
                        return result;
                    }
                });
                applyToAll = chosen;
            }
            message.ApplyToAll = applyToAll;
            ShellLog.Write("Message box {0} (apply to all: {1})", message, applyToAll);
            return message.Result;
        }

        private static DialogResult[] ButtonResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel:
                    return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel:
                    return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default:
                    return new[] { DialogResult.OK };
            }
        }
    }
}
