// Stand-in for the client's asynchronous worker (Library.FormLibrary.AsyncWorker): runs _Run on a
// worker thread behind a small modal progress window (or on the calling thread without one),
// then _RunAfter on the calling thread.
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Library.FormLibrary
{
    using PELDEBEX.Client.Language;
    using PELDEBEX.Utils.Common;

    /// <summary>
    /// A job with a parameter and a result. With a progress window the UI thread keeps pumping
    /// messages while _Run works, so _Run may reach the UI through Control.Invoke.
    /// </summary>
    public abstract class AsyncWorker<TIn, TOut>
    {
        protected readonly ILogger m_logger;
        private volatile bool cancelled;
        private volatile WorkerProgressForm progressForm;

        protected AsyncWorker()
        {
            m_logger = AppLogger.CreateLogger(GetType());
        }

        /// <summary>True once the user pressed Cancel (or Cancel was called).</summary>
        protected bool IfCancel => cancelled;

        protected abstract TOut _Run(TIn param);

        /// <summary>Runs on the calling thread after _Run; returns the result by default.</summary>
        protected virtual TOut _RunAfter(TOut result)
        {
            return result;
        }

        /// <summary>Asks the running job to stop; it sees IfCancel.</summary>
        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Runs the job. With showProgress, _Run works on a worker thread while a modal progress
        /// window (owned by owner when given) is shown, with a Cancel button when canCancel.
        /// An exception from _Run is rethrown here.
        /// </summary>
        public TOut Run(TIn param, bool showProgress, bool canCancel, Control owner)
        {
            cancelled = false;
            TOut result = showProgress ? RunWithProgress(param, canCancel, owner) : _Run(param);
            return _RunAfter(result);
        }

        /// <summary>As Run with an owner; ownedByMainWindow makes the shell's main window the owner.</summary>
        public TOut Run(TIn param, bool showProgress, bool canCancel, bool ownedByMainWindow)
        {
            return Run(param, showProgress, canCancel, ownedByMainWindow ? Client.Global.Global.FrmMain : null);
        }

        /// <summary>Shows the progress (value of max) and a text; safe from any thread, ignored without a window.</summary>
        protected void OnWorkerProgress(int value, int max, string text)
        {
            WorkerProgressForm form = progressForm;
            if (form != null)
                form.Report(value, max, text);
        }

        private TOut RunWithProgress(TIn param, bool canCancel, Control owner)
        {
            TOut result = default(TOut);
            ExceptionDispatchInfo error = null;

            using (WorkerProgressForm form = new WorkerProgressForm(GetType().Name, canCancel))
            {
                form.CancelRequested += (sender, e) => cancelled = true;
                form.Shown += (sender, e) =>
                {
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            result = _Run(param);
                        }
                        catch (Exception ex)
                        {
                            error = ExceptionDispatchInfo.Capture(ex);
                        }
                        finally
                        {
                            progressForm = null;
                            form.Finish();
                        }
                    })
                    { IsBackground = true, Name = GetType().Name };
                    thread.Start();
                };

                progressForm = form;
                // The owner must be a visible window of this thread; otherwise there is none.
                Form ownerForm = owner != null && !owner.InvokeRequired && owner.Visible ? owner.FindForm() : null;
                if (ownerForm != null)
                    form.ShowDialog(ownerForm);
                else
                    form.ShowDialog();
                progressForm = null;
            }

            error?.Throw();
            return result;
        }
    }

    /// <summary>
    /// The worker's progress window: a text, a progress bar and Cancel. It closes only through
    /// Finish; closing it by hand counts as Cancel.
    /// </summary>
    internal sealed class WorkerProgressForm : Form
    {
        private readonly Label label;
        private readonly ProgressBar bar;
        private readonly Button cancelButton;
        private readonly bool canCancel;
        private bool finished;

        public WorkerProgressForm(string title, bool canCancel)
        {
            this.canCancel = canCancel;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = canCancel;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, canCancel ? 110 : 78);

            label = new Label { Location = new Point(12, 12), Size = new Size(356, 20), AutoEllipsis = true };
            bar = new ProgressBar { Location = new Point(12, 40), Size = new Size(356, 22), Minimum = 0, Maximum = 100 };
            cancelButton = new Button
            {
                Text = LanguageService.GetString("Common.Button.Cancel"),
                Location = new Point(288, 74),
                Size = new Size(80, 26),
                Visible = canCancel
            };
            cancelButton.Click += (sender, e) => RequestCancel();
            Controls.Add(label);
            Controls.Add(bar);
            Controls.Add(cancelButton);
        }

        public event EventHandler CancelRequested;

        public void Report(int value, int max, string text)
        {
            RunOnUi(() =>
            {
                bar.Maximum = Math.Max(1, max);
                bar.Value = Math.Max(0, Math.Min(value, bar.Maximum));
                if (text != null)
                    label.Text = text;
            });
        }

        /// <summary>Closes the window when the work has ended (from any thread).</summary>
        public void Finish()
        {
            RunOnUi(() =>
            {
                finished = true;
                Close();
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!finished)
            {
                // The window stays until the work ends; closing it by hand asks to cancel.
                e.Cancel = true;
                if (canCancel)
                    RequestCancel();
            }
            base.OnFormClosing(e);
        }

        private void RequestCancel()
        {
            cancelButton.Enabled = false;
            CancelRequested?.Invoke(this, System.EventArgs.Empty);
        }

        private void RunOnUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch (InvalidOperationException)
                {
                    // The window was closed in the meantime.
                }
            }
            else
            {
                action();
            }
        }
    }
}
