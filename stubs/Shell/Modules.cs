// Stand-in for the client shell's own modules that the e-mail module calls (Client.Shell): the
// e-mail editor, task, opportunity, lead form, contact and business panel. They write what they
// receive to standard output and to ShellLog; the lead form creates the contact in the server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELDEBEX.Client.Shell
{
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.Client.Framework;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Framework.Default.EventArgs;
    using PELDEBEX.Client.Framework.Default.Types;
    using PELDEBEX.Client.Framework.Email.Editor.EventArgs;
    using PELDEBEX.Client.Framework.Entity.EntityDetail.EventArgs;
    using PELDEBEX.Client.Framework.Main.EventArgs;
    using PELDEBEX.Client.Framework.Opportunity.EventArgs;
    using PELDEBEX.Client.Framework.Task;
    using PELDEBEX.Client.Language;
    using PELDEBEX.Client.Main.Forms;
    using PELDEBEX.Client.MetaData.Item;
    using PELDEBEX.Library.FormLibrary;
    using PELDEBEX.ServerCluster.Email;

    /// <summary>
    /// What the shell stand-ins did: every line goes to standard output and is kept here.
    /// </summary>
    public static class ShellLog
    {
        private static readonly List<string> Entries = new List<string>();

        public static void Write(string format, params object[] args)
        {
            string line = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (Entries) Entries.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>The lines written so far, oldest first.</summary>
        public static IList<string> Lines
        {
            get { lock (Entries) return Entries.ToList(); }
        }

        public static void Clear()
        {
            lock (Entries) Entries.Clear();
        }

        /// <summary>A short text for a value: lists give their count and items (at most ten).</summary>
        public static string Describe(object value)
        {
            if (value == null)
                return "(none)";
            if (value is string text)
                return text;
            if (value is IEnumerable items)
            {
                List<string> parts = items.Cast<object>().Select(Describe).ToList();
                string shown = string.Join("; ", parts.Take(10));
                return string.Format("{0} item(s){1}{2}{3}", parts.Count, parts.Count > 0 ? ": " : string.Empty, shown, parts.Count > 10 ? "; ..." : string.Empty);
            }
            if (value is IEntityItem entity)
                return string.Format("{0} {1} \"{2}\"", entity.EntityType, entity.Id, entity.Name);
            return value.ToString();
        }
    }

    /// <summary>
    /// Registers the shell's stand-in modules in ModuleInfoCollection.
    /// </summary>
    public static class ShellModules
    {
        public const string EmailEditor = "EmailEditor";
        public const string Task = "Task";
        public const string Opportunity = "Opportunity";
        public const string BusinessPanel = "Main.BusinessPanel.Modules.ctrlBusinessPanel";

        public static void RegisterAll()
        {
            ModuleInfoCollection modules = ModuleInfoCollection.InstanceOf();
            modules.Register(EmailEditor, new EmailEditorModule());
            modules.Register(Task, new TaskModule());
            modules.Register(Opportunity, new OpportunityModule());
            modules.Register(QueableFeature.Lead, new LeadFormModule());
            modules.Register(QueableFeature.Contact, new ContactModule());
            BusinessPanelModule panel = new BusinessPanelModule();
            modules.Register(BusinessPanel, panel);
            modules.Register(ActionKeyConstant.GetSelectorValue, panel);
        }

        /// <summary>
        /// Clears what tests look at: the shell log, raised events, recorded messages, what the
        /// modules last received, the business panel's selection and every queued or default
        /// answer of the dialogs.
        /// </summary>
        public static void ResetTestState()
        {
            ShellLog.Clear();
            ShellDefaultModule.ClearRaisedEvents();
            PELDEBEXMessageBox.Reset();
            FrmMessageBox.Reset();
            frmBulkType.ResetAnswers();
            LeadFormModule.ResetAnswers();
            EmailEditorModule.LastRequest = null;
            TaskModule.LastTask = null;
            OpportunityModule.LastOpportunity = null;
            LeadFormModule.LastArgs = null;
            LeadFormModule.LastCreatedContactId = Guid.Empty;
            ContactModule.LastSelection = null;
            BusinessPanelModule.Selection = new List<IEntityItem>();
        }
    }

    /// <summary>
    /// The e-mail editor: "ComposeNewEmail" prints the request and keeps it in LastRequest.
    /// </summary>
    public sealed class EmailEditorModule : BaseClass
    {
        public EmailEditorModule()
        {
            RegisterHandlers();
        }

        public static ComposeNewEmailEventArgs LastRequest { get; internal set; }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction("ComposeNewEmail", OnComposeNewEmail, true);
        }

        private System.EventArgs OnComposeNewEmail(string action, object sender, System.EventArgs args)
        {
            ComposeNewEmailEventArgs e = (ComposeNewEmailEventArgs)args;
            LastRequest = e;
            BulkEmailInfo info = e.BulkEmailInfo;
            ShellLog.Write("EmailEditor.ComposeNewEmail: type {0}, on behalf of {1} {2}, ticket \"{3}\", label \"{4}\", {5} recipient(s)",
                e.Type, e.FromType, e.FromId, e.TicketId, info?.Label, info?.BulkRecipients.Count ?? 0);
            if (e.Email != null)
                ShellLog.Write("  e-mail {0} \"{1}\"", e.Email.Id, e.Email.Subject);
            if (info != null)
            {
                ShellLog.Write("  selected tags: {0}", string.Join(", ", (info.SelectedTags ?? new List<BulkMailTag>()).Select(t => t.Name)));
                foreach (BulkRecipient recipient in info.BulkRecipients)
                {
                    ShellLog.Write("  to {0} \"{1}\" ({2} {3}): {4}", recipient.EmailAddress, recipient.ReceiverName, recipient.EntityType, recipient.EntityId,
                        string.Join("; ", recipient.Tags.Select(t => t.Name + "=" + t.Value)));
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The task module: "ModelCreateTask" prints the task and keeps it in LastTask.
    /// </summary>
    public sealed class TaskModule : BaseClass
    {
        public TaskModule()
        {
            RegisterHandlers();
        }

        public static CreateTaskEventArgs LastTask { get; internal set; }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction("ModelCreateTask", OnCreateTask, true);
        }

        private System.EventArgs OnCreateTask(string action, object sender, System.EventArgs args)
        {
            CreateTaskEventArgs e = (CreateTaskEventArgs)args;
            LastTask = e;
            ShellLog.Write("Task.ModelCreateTask: title \"{0}\", entities {1}", e.Title, ShellLog.Describe(e.Entities));
            ShellLog.Write("  description: {0}", e.Description);
            return null;
        }
    }

    /// <summary>
    /// The opportunity module: its create action (named "ModelCreateTask" by the caller) prints
    /// the opportunity and keeps it in LastOpportunity.
    /// </summary>
    public sealed class OpportunityModule : BaseClass
    {
        public OpportunityModule()
        {
            RegisterHandlers();
        }

        public static CreateOpportunityEventArgs LastOpportunity { get; internal set; }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction("ModelCreateTask", OnCreateOpportunity, true);
        }

        private System.EventArgs OnCreateOpportunity(string action, object sender, System.EventArgs args)
        {
            CreateOpportunityEventArgs e = (CreateOpportunityEventArgs)args;
            LastOpportunity = e;
            ShellLog.Write("Opportunity.ModelCreateTask: title \"{0}\", entities {1}, e-mail {2}", e.Title, ShellLog.Describe(e.Entities), e.EmailId);
            return null;
        }
    }

    /// <summary>
    /// The contact/lead form. Custom13210 takes the values to prefill; ShowUI shows the form and,
    /// on OK, creates the contact in the server and reports it through Global.PopulatedContactId
    /// and Global.PopulatedAction (New). A test can queue the answer with QueueAnswer; the
    /// prefilled values are then used as they are and no form is shown.
    /// </summary>
    public sealed class LeadFormModule : BaseClass
    {
        private static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        private PopulateFormArgs formArgs;

        public LeadFormModule()
        {
            RegisterHandlers();
        }

        /// <summary>The last prefill values any lead form received.</summary>
        public static PopulateFormArgs LastArgs { get; internal set; }

        /// <summary>The id of the last contact a lead form created.</summary>
        public static Guid LastCreatedContactId { get; internal set; }

        public static void QueueAnswer(params DialogResult[] results)
        {
            lock (Answers)
            {
                foreach (DialogResult result in results)
                    Answers.Enqueue(result);
            }
        }

        public static void ResetAnswers()
        {
            lock (Answers) Answers.Clear();
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction(DefaultAction.Custom13210, OnPopulate, true);
        }

        private System.EventArgs OnPopulate(string action, object sender, System.EventArgs args)
        {
            formArgs = (PopulateFormArgs)args;
            LastArgs = formArgs;
            ShellLog.Write("Lead.{0}: {1}", action, formArgs);
            return null;
        }

        public override DialogResult ShowUI(bool modal, Control owner, bool activate)
        {
            string firstName = formArgs?.FirstName;
            string lastName = formArgs?.LastName;
            string email = formArgs?.Email;
            string company = formArgs?.Company;

            DialogResult? queued = null;
            lock (Answers)
            {
                if (Answers.Count > 0)
                    queued = Answers.Dequeue();
            }

            DialogResult result;
            if (queued != null)
            {
                result = queued.Value;
            }
            else
            {
                // Shown on the UI thread even when called from a worker.
                result = UiThread.Invoke(owner, () =>
                {
                    using (LeadForm form = new LeadForm(firstName, lastName, email, company))
                    {
                        DialogResult answer = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                        firstName = form.FirstName;
                        lastName = form.LastName;
                        email = form.Email;
                        company = form.Company;
                        return answer;
                    }
                });
            }

            if (result != DialogResult.OK)
            {
                ShellLog.Write("Lead form: {0}", result);
                return result;
            }

            InMemoryServer server = ServerProvider.Server as InMemoryServer;
            if (server == null)
                throw new InvalidOperationException("The lead form needs the in-memory server in ServerProvider.Server.");
            Guid contactId = server.CreateContact(firstName, lastName, email, company);
            LastCreatedContactId = contactId;
            Global.Global.PopulatedContactId = contactId;
            Global.Global.PopulatedAction = ActionType.New;
            ShellLog.Write("Lead form: OK, contact {0} created: \"{1} {2}\" <{3}>, company \"{4}\"", contactId, firstName, lastName, email, company);
            return result;
        }
    }

    /// <summary>
    /// The small contact/lead form: first and last name, e-mail and company, OK and Cancel.
    /// </summary>
    public sealed class LeadForm : Form
    {
        private readonly TextBox firstNameBox;
        private readonly TextBox lastNameBox;
        private readonly TextBox emailBox;
        private readonly TextBox companyBox;

        public LeadForm(string firstName, string lastName, string email, string company)
        {
            Text = LanguageService.GetString("LeadForm.Title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 170);

            firstNameBox = AddField("LeadForm.FirstName", firstName, 12);
            lastNameBox = AddField("LeadForm.LastName", lastName, 40);
            emailBox = AddField("LeadForm.Email", email, 68);
            companyBox = AddField("LeadForm.Company", company, 96);

            Button ok = new Button { Text = LanguageService.GetString("Common.Button.Ok"), DialogResult = DialogResult.OK, Location = new Point(198, 134), Size = new Size(80, 26) };
            Button cancel = new Button { Text = LanguageService.GetString("Common.Button.Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(288, 134), Size = new Size(80, 26) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string FirstName => firstNameBox.Text;

        public string LastName => lastNameBox.Text;

        public string Email => emailBox.Text;

        public string Company => companyBox.Text;

        private TextBox AddField(string key, string value, int top)
        {
            Controls.Add(new Label { Text = LanguageService.GetString(key), Location = new Point(12, top + 3), Size = new Size(130, 20) });
            TextBox box = new TextBox { Text = value ?? string.Empty, Location = new Point(148, top), Size = new Size(220, 22) };
            Controls.Add(box);
            return box;
        }
    }

    /// <summary>
    /// The contact module: Custom13211 prints the items to select and keeps them in LastSelection.
    /// </summary>
    public sealed class ContactModule : BaseClass
    {
        public ContactModule()
        {
            RegisterHandlers();
        }

        public static SelectItemsArgs LastSelection { get; internal set; }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction(DefaultAction.Custom13211, OnSelectItems, true);
        }

        private System.EventArgs OnSelectItems(string action, object sender, System.EventArgs args)
        {
            LastSelection = (SelectItemsArgs)args;
            ShellLog.Write("Contact.{0}: {1}", action, LastSelection);
            return null;
        }
    }

    /// <summary>
    /// The business panel: answers the selection queries from Selection, which the host sets.
    /// </summary>
    public sealed class BusinessPanelModule : BaseClass
    {
        public const string GetSelectedItems = "Main.BusinessPanel.SupportedKeys.GetSelectedItems";

        public BusinessPanelModule()
        {
            RegisterHandlers();
        }

        /// <summary>The entities selected in the host's window.</summary>
        public static IList<IEntityItem> Selection { get; set; } = new List<IEntityItem>();

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction(ActionKeyConstant.GetSelectorValue, OnGetSelectorValue, true);
            AddSupportedAction(GetSelectedItems, OnGetSelectedItems, true);
        }

        private System.EventArgs OnGetSelectorValue(string action, object sender, System.EventArgs args)
        {
            List<IEntityItem> items = (Selection ?? new List<IEntityItem>()).ToList();
            ShellLog.Write("BusinessPanel.GetSelectorValue: {0}", ShellLog.Describe(items));
            return new ParameterEventArgs<IList<IEntityItem>>(items);
        }

        private System.EventArgs OnGetSelectedItems(string action, object sender, System.EventArgs args)
        {
            IEntityItem[] items = (Selection ?? new List<IEntityItem>()).ToArray();
            ShellLog.Write("BusinessPanel.GetSelectedItems: {0}", ShellLog.Describe(items));
            return new ParameterEventArgs<IEntityItem[]>(items);
        }
    }
}
