// The start: a short host program that does the client shell's part and no more. It loads the
// server stand-in's data, logs in as the data's first user, registers the shell's stand-in modules
// and the [Module] classes of the e-mail action module, and offers one button per action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Email.Action;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.MetaData.Item;
using PELDEBEX.Client.Shell;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.Example
{
    /// <summary>
    /// Holds the host's entry point and its window; every button ends in a call to
    /// Actions.PerformAction, addressed by the module names below.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Module names passed to Actions.PerformAction and used as the key into
        /// ModuleInfoCollection in ShowAnalysis, so a look-up by these names only finds a module
        /// registered under the same name.
        /// </summary>
        private const string EmailActionModule = "Email.Action.Modules.EmailAction";
        private const string AnalysisModule = "Email.Action.Modules.BulkEmailAnalysis";

        /// <summary>
        /// Windows Forms needs the single-threaded apartment on its UI thread for clipboard,
        /// drag-and-drop and common dialogs.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData.xml");
            InMemoryServer server = InMemoryServer.Load(path);
            // Logs in as the first user in the loaded data, so the data must hold at least one
            // user before any window opens.
            server.Login(server.Users[0].Id);
            // The proxy's server and the global login id are both set before the form exists and
            // before any module is created or initialized below.
            ServerProvider.Server = server;
            Client.Global.Global.LoginUserId = server.LoginUserId;

            Application.EnableVisualStyles();
            using (HostForm form = new HostForm(server))
            {
                // The form is published as the global main form before ShellModules.RegisterAll
                // and before the e-mail modules are created.
                Client.Global.Global.FrmMain = form;
                ShellModules.RegisterAll();
                List<IModule> modules = new List<IModule>();
                // Each ModuleInfo found in the e-mail action assembly yields one module, created
                // with true and initialized at once; the list keeps them so they can be disposed
                // when the window closes.
                foreach (ModuleInfo info in ModuleInfoCollection.InstanceOf().RegisterModules(typeof(EmailAction).Assembly))
                {
                    IModule module = info.CreateModule(true);
                    module.Initialize();
                    modules.Add(module);
                }
                // Disposal runs on FormClosed, which fires before Application.Run returns and
                // before the using block disposes the form.
                form.FormClosed += (sender, e) => modules.ForEach(module => module.Dispose());
                Application.Run(form);
            }
        }

        /// <summary>
        /// The main window: the server's entities (the business panel's selection) and the login
        /// user's e-mails, with a button per action of the module.
        /// </summary>
        private sealed class HostForm : Form
        {
            private readonly InMemoryServer server;
            /// <summary>
            /// MultiExtended allows Ctrl- and Shift-selection of several items; FormattingEnabled
            /// is needed for the Format handlers set below to supply the shown text.
            /// </summary>
            private readonly ListBox entityList = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, FormattingEnabled = true };
            private readonly ListBox emailList = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, FormattingEnabled = true };

            public HostForm(InMemoryServer server)
            {
                this.server = server;
                Text = "E-mail action module";
                Size = new System.Drawing.Size(900, 560);
                StartPosition = FormStartPosition.CenterScreen;

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
                // Each lambda builds its arguments at click time from the current selection, not
                // from the selection at construction.
                AddButton(buttons, "Bulk e-mail", () => Perform(EmailActionModule, "BulkEmail", new MultiEntityArgs(SelectedEntities())));
                AddButton(buttons, "Show tags", () => Perform(EmailActionModule, "ShowBulkTagForm", EventArgs.Empty));
                AddButton(buttons, "Close tags", () => Perform(EmailActionModule, "DisposeBulkTagForm", EventArgs.Empty));
                // Associate passes the first selected entity as the entity to link; the next
                // button passes it as the parent instead. Either is null when nothing is selected.
                AddButton(buttons, "Associate", () => Associate(SelectedEntities().FirstOrDefault(), null));
                AddButton(buttons, "Contact from sender", () => Associate(null, SelectedEntities().FirstOrDefault()));
                AddButton(buttons, "Receive", () => Perform(EmailActionModule, "ModelUpdateRcvdEmail", ArrivedEmails()));
                AddButton(buttons, "Remove", () => Perform(EmailActionModule, "ModelRemoveEmail", RemovedEmails()));
                // Take(1) limits the task and opportunity actions to the first selected e-mail;
                // the list is empty when no e-mail is selected.
                AddButton(buttons, "Create task", () => Perform(EmailActionModule, "CreateTaskFromEmail",
                    new CreateTaskFromEmailArgs(SelectedEmails().Take(1).ToList(), SelectedEntities().FirstOrDefault())));
                AddButton(buttons, "Create opportunity", () => Perform(EmailActionModule, "CreateOpportunityFromEmail",
                    new CreateOpportunityFromEmailArgs(SelectedEmails().Take(1).ToList(), SelectedEntities().FirstOrDefault())));
                AddButton(buttons, "Bulk e-mail analysis", ShowAnalysis);

                SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
                split.Panel1.Controls.Add(entityList);
                split.Panel2.Controls.Add(emailList);
                Controls.Add(split);
                // Order matters for docking: the control added last is laid out first, so the
                // top-docked button panel claims its strip and the fill-docked split takes the
                // rest; adding them the other way round would let the split run under the buttons.
                Controls.Add(buttons);
                split.SplitterDistance = 300;

                // The items stay IEntityItem objects and only their shown text becomes "type:
                // name", so SelectedEntities can cast them back.
                entityList.Format += (sender, e) => e.Value = ((IEntityItem)e.ListItem).EntityType + ": " + ((IEntityItem)e.ListItem).Name;
                // Each selection change publishes the whole current entity selection as
                // BusinessPanelModule.Selection, which actions can read.
                entityList.SelectedIndexChanged += (sender, e) => BusinessPanelModule.Selection = SelectedEntities();
                emailList.Format += (sender, e) =>
                {
                    // The cast holds because LoadLists only ever adds EmailUser items to this
                    // list.
                    EmailUser email = (EmailUser)e.ListItem;
                    e.Value = string.Format("[{0}, {1}] {2} — {3} → {4}", email.ItemNewDirection, email.ItemNewIsKnown ? "known" : "unknown", email.Subject, email.From, email.To);
                };
                LoadLists();
            }

            /// <summary>
            /// Wraps an action in a button whose click reloads both lists afterwards, whether the
            /// action succeeded or not.
            /// </summary>
            private static void AddButton(FlowLayoutPanel panel, string text, System.Action action)
            {
                Button button = new Button { Text = text, AutoSize = true };
                // An exception from the action is caught and only its message is written to the
                // console, so one failing action leaves the window running and the reload still
                // happens.
                button.Click += (sender, e) =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("{0} failed: {1}", text, ex.Message);
                    }
                    ((HostForm)button.FindForm()).LoadLists();
                };
                panel.Controls.Add(button);
            }

            /// <summary>
            /// Reloads the lists after an action (it may have created a contact, or marked or
            /// removed e-mails), keeping the selected e-mails selected.
            /// </summary>
            private void LoadLists()
            {
                // The entity list is rebuilt only when the number of entities differs, such as
                // after an action creates a contact; otherwise its items and selection are left as
                // they are.
                IList<IEntityItem> entities = server.ListEntities();
                if (entities.Count != entityList.Items.Count)
                {
                    entityList.Items.Clear();
                    foreach (IEntityItem entity in entities)
                        entityList.Items.Add(entity);
                }

                // The selected e-mail ids are taken before Clear, which drops the selection, and
                // are matched by Id rather than by reference when the fresh items are added.
                HashSet<Guid> selected = new HashSet<Guid>(emailList.SelectedItems.Cast<EmailUser>().Select(e => e.Id));
                emailList.Items.Clear();
                foreach (EmailUser email in server.ListEmails())
                {
                    emailList.Items.Add(email);
                    if (selected.Contains(email.Id))
                        emailList.SelectedItems.Add(email);
                }
            }

            private IList<IEntityItem> SelectedEntities()
            {
                return entityList.SelectedItems.Cast<IEntityItem>().ToList();
            }

            /// <summary>
            /// Converts each selected EmailUser into the event arguments the module's actions take,
            /// wrapping the e-mail itself in a new Email and copying its direction, known, read and
            /// timestamp values.
            /// </summary>
            private List<NewEmailEventArgs> SelectedEmails()
            {
                return emailList.SelectedItems.Cast<EmailUser>()
                    .Select(e => new NewEmailEventArgs(e.ItemNewDirection, e.ItemNewIsKnown, new Email(e), e.ItemNewIsRead, e.ItemNewTimestamp))
                    .ToList();
            }

            /// <summary>
            /// Both types are LoadFromDB and the module is Contact; entity or parent may be null,
            /// and the e-mails are the currently selected ones.
            /// </summary>
            private void Associate(IEntityItem entity, IEntityItem parent)
            {
                Perform(EmailActionModule, "MailAssociate", new AssociateEventArgs
                {
                    EntityType = EntityType.LoadFromDB,
                    Entity = entity,
                    ParentType = EntityType.LoadFromDB,
                    Parent = parent,
                    ModuleName = QueableFeature.Contact,
                    Emails = SelectedEmails()
                });
            }

            private void ShowAnalysis()
            {
                // Performs the analysis action with the server's root category ids first, then
                // shows the analysis module's primary UI with this form passed as its owner.
                Perform(AnalysisModule, Language.Mail.Action.BulkEmailAnalysis, new ParameterEventArgs<IEnumerable<Guid>>(server.RootCategoryIds));
                ModuleInfoCollection.InstanceOf()[AnalysisModule].PrimaryModule.ShowUI(false, this, true);
            }

            /// <summary>
            /// Wraps the selected e-mails in the list type the receive action takes.
            /// </summary>
            private NewEmailEventArgsList ArrivedEmails()
            {
                NewEmailEventArgsList arrived = new NewEmailEventArgsList();
                arrived.ArgsList.AddRange(SelectedEmails());
                return arrived;
            }

            private RemoveEmailEventArgsList RemovedEmails()
            {
                RemoveEmailEventArgsList removed = new RemoveEmailEventArgsList();
                // A removal needs only each selected e-mail's item id.
                removed.ArgsList.AddRange(SelectedEmails().Select(e => new RemoveEmailEventArgs(e.ItemId)));
                return removed;
            }

            /// <summary>
            /// PerformAction takes the action name before the module name, the reverse of this
            /// helper's parameters.
            /// </summary>
            private static void Perform(string module, string action, EventArgs args)
            {
                Actions.PerformAction(action, module, null, args);
            }
        }
    }
}
