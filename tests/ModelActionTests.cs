/*
 * Exercises EmailAction's model actions through Actions.PerformAction against the in-memory
 * server: batching received mails into one delayed event, removal from sync, tasks and
 * opportunities made from a mail, and module disposal. Results are read from
 * ShellDefaultModule.RaisedEvents, the server's mail list, the last item recorded by the task and
 * opportunity modules, and the shell log. The batching window is held in two private static fields
 * of EmailAction, which WithWindow sets and restores so tests do not leak state into each other.
 * EmailDBWrapper wraps the server's mail store to record the last mail file path or to make reads
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Task;
using PELDEBEX.Client.Shell;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Relation;
using Xunit;

namespace PELDEBEX.Client.Email.Action.Tests
{
    /// <summary>
    /// The e-mail model actions of EmailAction: receive, remove, create task, create opportunity,
    /// and the module's disposal.
    /// </summary>
    public class ModelActionTests
    {
        /// <summary>
        /// Key under which the action module is addressed in every Actions.PerformAction call of
        /// this class.
        /// </summary>
        private const string Module = "Email.Action.Modules.EmailAction";
        /// <summary>
        /// A user other than the login user; relations carrying this id are taken only for a mail
        /// that has no other relations.
        /// </summary>
        private static readonly Guid Marc = new Guid("10000000-0000-0000-0000-000000000002");
        private static readonly Guid TomKeller = new Guid("20000000-0000-0000-0000-000000000002");
        private static readonly Guid Nordwind = new Guid("30000000-0000-0000-0000-000000000001");
        private static readonly Guid BlueHarbor = new Guid("30000000-0000-0000-0000-000000000002");

        [Fact]
        public void ReceivedEmailsAreRaisedAsOneBatchAfterTheWindow()
        {
            // A 5 s window with MinValue as last arrival, so the first batch leaves the window at
            // 5.
            TestHost.Run(() => WithWindow(5, DateTime.MinValue, () =>
            {
                TestHost.Module<EmailAction>(Module).Initialize();

                // An empty list is answered at once with EventArgs.Empty and queues nothing.
                Assert.Same(EventArgs.Empty, Actions.PerformAction("ModelUpdateRcvdEmail", Module, null, new RemoveEmailEventArgsList()));
                Actions.PerformAction("ModelUpdateRcvdEmail", Module, null, Arrived(1, 2));
                Actions.PerformAction("ModelUpdateRcvdEmail", Module, null, Arrived(3));
                Stopwatch watch = Stopwatch.StartNew();

                // After 3 s, still inside the 5 s window, nothing may have been raised yet.
                Thread.Sleep(3000);
                Assert.Empty(Raised("ModelUpdatedRcvdEmail"));
                // Polls until the batch appears, giving up after 15 s.
                while (Raised("ModelUpdatedRcvdEmail").Count == 0 && watch.Elapsed < TimeSpan.FromSeconds(15))
                    Thread.Sleep(100);
                // The batch must not appear before the 5 s window has passed.
                Assert.InRange(watch.Elapsed.TotalSeconds, 5, 15);
                Thread.Sleep(1500); // one more pass of the import thread raises nothing more

                SupportedEventRaisedArgs raised = Assert.Single(Raised("ModelUpdatedRcvdEmail"));
                // Both calls are merged into one event, keeping arrival order.
                Assert.Equal(new[] { EmailId(1), EmailId(2), EmailId(3) }, ((NewEmailEventArgsList)raised.Args).ArgsList.Select(a => a.ItemId));
            }));
        }

        [Fact]
        public void RemoveDeletesFromSyncForTheLoginUserThenRaisesRemoved()
        {
            TestHost.Run(() =>
            {
                RemoveEmailEventArgsList removed = new RemoveEmailEventArgsList();
                removed.ArgsList.Add(new RemoveEmailEventArgs(EmailId(1)));
                removed.ArgsList.Add(new RemoveEmailEventArgs(EmailId(5)));

                Actions.PerformAction("ModelRemoveEmail", Module, null, removed);

                // The four remaining mails must be listed in the server's usual order.
                Assert.Equal(new[] { EmailId(6), EmailId(4), EmailId(3), EmailId(2) }, TestHost.Server.ListEmails().Select(e => e.Id));
                // The same args object is passed on in the ModelRemovedEmail event.
                Assert.Same(removed, Assert.Single(Raised("ModelRemovedEmail")).Args);
            });
        }

        [Fact]
        public void CreateTaskSendsTitleEntitiesAndBodyToANewTaskModule()
        {
            TestHost.Run(() =>
            {
                // The shell has not made a task module yet.
                ModuleInfoCollection.InstanceOf().Register(ShellModules.Task, typeof(TaskModule));
                // The wrapper records the path of the mail file written while reading, so the test
                // can check it was deleted.
                EmailDBWrapper emailDB = new EmailDBWrapper(TestHost.Server.EmailDB);
                TestHost.Server.EmailDB = emailDB;

                // With no entity given, the title is the plain subject.
                CreateTaskEventArgs task = CreateTask(new CreateTaskFromEmailArgs(new[] { Mail(4) }, null));

                Assert.NotNull(ModuleInfoCollection.InstanceOf()[ShellModules.Task].PrimaryModule);
                Assert.Equal("Quote for Q3 shipments", task.Title);
                Assert.Equal(new[] { new Entity(EntityType.Contact, TomKeller) }, task.Entities);
                // Line endings are normalised so the body compares the same whatever newline the
                // extraction uses.
                Assert.Equal("Hi Tom,\n\nhere is our quote for the Q3 shipments.\n\nLena", task.Description.Replace("\r\n", "\n"));
                Assert.NotNull(emailDB.LastPath);
                // The temporary mail file read for the body must be gone once the task is made.
                Assert.False(File.Exists(emailDB.LastPath));
            });
        }

        [Fact]
        public void CreateOpportunitySendsTitleEntitiesAndEmailIdToANewOpportunityModule()
        {
            TestHost.Run(() =>
            {
                // Registering the module type lets the action create the opportunity module
                // itself.
                ModuleInfoCollection.InstanceOf().Register(ShellModules.Opportunity, typeof(OpportunityModule));

                var opportunity = Created("CreateOpportunityFromEmail", Mail(4), null);

                Assert.NotNull(ModuleInfoCollection.InstanceOf()[ShellModules.Opportunity].PrimaryModule);
                Assert.Equal("Quote for Q3 shipments", opportunity.Title);
                Assert.Equal(new[] { new Entity(EntityType.Contact, TomKeller) }, opportunity.Entities);
                // Unlike the task, the opportunity also carries the mail's id.
                Assert.Equal(EmailId(4), OpportunityModule.LastOpportunity.EmailId);
            });
        }

        [Fact]
        public void DisposingTheModuleClosesTheTagPaletteThenReportsItDisposed()
        {
            TestHost.Run(() =>
            {
                EmailAction module = TestHost.Module<EmailAction>(Module);
                FrmBulkTags palette = new FrmBulkTags();
                // Places a palette in the module's private field so disposal has a form to close.
                typeof(EmailAction).GetField("_frmBulkTags", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(module, palette);
                palette.Show();
                palette.FormClosed += (sender, e) => ShellLog.Write("palette closed");
                // Cleared so that only the lines written during disposal are compared.
                ShellLog.Clear();

                module.Dispose();

                Assert.True(palette.IsDisposed);
                // The palette must close between the disposing and disposed log lines.
                Assert.Equal(new[] { "Module disposing: EmailAction (S_EMAIL_MANAGE_MODULE_DISPOSING)", "palette closed", "Module disposed: EmailAction" },
                    ShellLog.Lines);
            });
        }

        /// <summary>
        /// The window changes by the gap since the last arrival: -1 stands for no arrival before.
        /// </summary>
        [Theory]
        [InlineData(-1, 7, 7)]   // the first arrival only records its time
        [InlineData(2, 5, 6)]    // less than 5 s apart: widened by one
        [InlineData(2, 60, 60)]  // but not beyond 60
        [InlineData(30, 20, 20)] // 5 to 60 s apart: unchanged
        [InlineData(61, 20, 5)]  // more than 60 s apart: reset to 5
        public void ArrivalGapWidensOrResetsTheWindow(int gapSeconds, int window, int expected)
        {
            // A negative gap sets MinValue as "no earlier arrival"; otherwise the last arrival is
            // placed gapSeconds in the past. For example, a gap of 2 with a window of 5 gives 6.
            TestHost.Run(() => WithWindow(window, gapSeconds < 0 ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(-gapSeconds), () =>
            {
                DateTime start = DateTime.UtcNow;

                Actions.PerformAction("ModelUpdateRcvdEmail", Module, null, Arrived(1));

                // Reads the window after one arrival and compares it with the expected width.
                Assert.Equal(expected, (int)Static("_nSecondAccumulate").GetValue(null));
                // Every arrival, the first included, stamps the current UTC time as the last
                // arrival.
                Assert.InRange((DateTime)Static("_dtLastQueuedEmailEvent").GetValue(null), start, DateTime.UtcNow);
            }));
        }

        /// <summary>
        /// Both actions take the user's own relations (shared ones only when there are none), each
        /// entity once, and prefix the title with the given entity.
        /// </summary>
        [Theory]
        [InlineData("CreateTaskFromEmail")]
        [InlineData("CreateOpportunityFromEmail")]
        public void OwnRelationsComeBeforeSharedOnesAndEachEntityOnce(string action)
        {
            TestHost.Run(() =>
            {
                IItemRelationDB relations = TestHost.Server.ItemRelationDB;
                // Mail 4 has two relations without a user id plus one of the other user; mail 5
                // has only the other user's relation.
                relations.Insert(new ItemRelation(EntityType.Contact, TomKeller, ItemType.Email, EmailId(4), ItemDirection.Inbound));
                relations.Insert(new ItemRelation(EntityType.Company, BlueHarbor, ItemType.Email, EmailId(4), ItemDirection.Outbound));
                relations.Insert(new ItemRelation(EntityType.Company, Nordwind, ItemType.Email, EmailId(4), ItemDirection.Outbound) { UserId = Marc });
                relations.Insert(new ItemRelation(EntityType.Company, Nordwind, ItemType.Email, EmailId(5), ItemDirection.Outbound) { UserId = Marc });

                var own = Created(action, Mail(4), null);
                // Passing an entity prefixes its name to the subject in square brackets.
                var shared = Created(action, Mail(5), new EntityItem(EntityType.Company, Nordwind, "Nordwind Trading"));

                Assert.Equal("Quote for Q3 shipments", own.Title);
                Assert.Equal(new[] { new Entity(EntityType.Contact, TomKeller), new Entity(EntityType.Company, BlueHarbor) }, own.Entities);
                Assert.Equal("Nordwind Trading[Invoice 2024-118]", shared.Title);
                Assert.Equal(new[] { new Entity(EntityType.Company, Nordwind) }, shared.Entities);
            });
        }

        [Fact]
        public void HtmlOnlyMailGivesTheTextOfItsHtmlBody()
        {
            TestHost.Run(() =>
            {
                // Mail 3 has only an HTML body, so the description is its text with line breaks
                // kept.
                CreateTaskEventArgs task = CreateTask(new CreateTaskFromEmailArgs(new[] { Mail(3) }));

                Assert.Equal("Dear Ms. Hoffmann,\n\nplease find our media kit and the price list below.\n\nKind regards\nJonas Weber",
                    task.Description.Replace("\r\n", "\n"));
            });
        }

        [Fact]
        public void PlainBodyIsCutAt4000CharactersThenTrimmed()
        {
            TestHost.Run(() =>
            {
                // 3990 letters, 20 spaces and "tail" make 4014 characters; cutting at 4000 keeps
                // the letters and 10 spaces, and trimming removes the spaces, leaving exactly the
                // letters.
                string letters = new string('a', 3990);
                ServerCluster.Email.Email mail = new ServerCluster.Email.Email
                {
                    Id = Guid.NewGuid(),
                    Subject = "Long",
                    From = "anna.berg@nordwind.example",
                    To = "lena.hoffmann@peldebex.example",
                    BodyText = letters + new string(' ', 20) + "tail",
                    BodyHtml = "<p>HTML part</p>"
                };
                // A separate server holding only this mail, installed through ServerProvider.
                ServerData data = new ServerData();
                data.Users.Add(new User { Id = Global.Global.LoginUserId });
                data.Emails.Add(mail);
                // The ItemNew supplies the direction, read flag and timestamp that Mail copies
                // into the event args.
                data.ItemNews.Add(new ItemNew(Global.Global.LoginUserId, ItemType.Email, mail.Id, ItemDirection.Inbound, false, false));
                InMemoryServer server = new InMemoryServer(data);
                server.Login(Global.Global.LoginUserId);
                ServerProvider.Server = server;

                // The plain body wins over the HTML part when both exist.
                CreateTaskEventArgs task = CreateTask(new CreateTaskFromEmailArgs(new[] { Mail(server, mail.Id) }));

                Assert.Equal(letters, task.Description);
            });
        }

        [Fact]
        public void MailThatCannotBeLoadedGivesTheWarningAndNoTask()
        {
            TestHost.Run(() =>
            {
                // Fail makes every Read throw IOException before it reaches the store.
                TestHost.Server.EmailDB = new EmailDBWrapper(TestHost.Server.EmailDB) { Fail = true };
                // Answers the warning box that the failed load shows.
                PELDEBEXMessageBox.QueueAnswer(DialogResult.OK);

                Actions.PerformAction("CreateTaskFromEmail", Module, null, new CreateTaskFromEmailArgs(new[] { Mail(4) }));

                ShownMessage warning = Assert.Single(PELDEBEXMessageBox.Messages);
                Assert.Equal("S_LOADEMAILFAIL", warning.Text);
                Assert.Equal(MessageBoxIcon.Warning, warning.Icon);
                // No "Task." log lines shows the task module received nothing.
                Assert.DoesNotContain(ShellLog.Lines, line => line.StartsWith("Task."));
            });
        }

        private static Guid EmailId(int n)
        {
            // n, padded to twelve digits, becomes the last group of the id; for example, 4 gives
            // 50000000-0000-0000-0000-000000000004.
            return new Guid("50000000-0000-0000-0000-" + n.ToString("D12"));
        }

        /// <summary>The login user's e-mail as the shell passes it to the actions.</summary>
        private static NewEmailEventArgs Mail(int n)
        {
            return Mail(TestHost.Server, EmailId(n));
        }

        private static NewEmailEventArgs Mail(InMemoryServer server, Guid id)
        {
            // Single throws if the server does not list the id.
            EmailUser e = server.ListEmails().Single(m => m.Id == id);
            // Copies the ItemNew fields of the listed mail into the args the actions receive.
            return new NewEmailEventArgs(e.ItemNewDirection, e.ItemNewIsKnown, new ServerCluster.Email.Email(e), e.ItemNewIsRead, e.ItemNewTimestamp);
        }

        private static NewEmailEventArgsList Arrived(params int[] numbers)
        {
            NewEmailEventArgsList arrived = new NewEmailEventArgsList();
            // Uses the Mail(int) overload as a method group.
            arrived.ArgsList.AddRange(numbers.Select(Mail));
            return arrived;
        }

        private static IList<SupportedEventRaisedArgs> Raised(string name)
        {
            // Filters all events the shell recorded down to the given name.
            return ShellDefaultModule.RaisedEvents.Where(e => e.Name == name).ToList();
        }

        /// <summary>Performs CreateTaskFromEmail and returns the task it made (failing when none).</summary>
        private static CreateTaskEventArgs CreateTask(CreateTaskFromEmailArgs args)
        {
            // Comparing references keeps a task left by an earlier call from passing as new.
            CreateTaskEventArgs before = TaskModule.LastTask;
            Actions.PerformAction("CreateTaskFromEmail", Module, null, args);
            Assert.NotSame(before, TaskModule.LastTask);
            return TaskModule.LastTask;
        }

        /// <summary>Title and entities of the task or opportunity that the action made.</summary>
        private static (string Title, IList<Entity> Entities) Created(string action, NewEmailEventArgs mail, IEntityItem entity)
        {
            // Tasks go through CreateTask; opportunities are checked the same way against
            // OpportunityModule.LastOpportunity.
            if (action == "CreateTaskFromEmail")
            {
                CreateTaskEventArgs task = CreateTask(new CreateTaskFromEmailArgs(new[] { mail }, entity));
                return (task.Title, task.Entities);
            }
            var before = OpportunityModule.LastOpportunity;
            Actions.PerformAction(action, Module, null, new CreateOpportunityFromEmailArgs(new[] { mail }, entity));
            Assert.NotSame(before, OpportunityModule.LastOpportunity);
            return (OpportunityModule.LastOpportunity.Title, OpportunityModule.LastOpportunity.Entities);
        }

        private static FieldInfo Static(string name)
        {
            // Looks up a private static field of EmailAction by name.
            return typeof(EmailAction).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>Runs the body with the batching window's static state set, then restores it.</summary>
        private static void WithWindow(int window, DateTime lastArrival, System.Action body)
        {
            // The current values are saved first so the finally block can put them back.
            object savedWindow = Static("_nSecondAccumulate").GetValue(null);
            object savedLast = Static("_dtLastQueuedEmailEvent").GetValue(null);
            Static("_nSecondAccumulate").SetValue(null, window);
            Static("_dtLastQueuedEmailEvent").SetValue(null, lastArrival);
            try
            {
                body();
            }
            finally
            {
                // Restores the values even when the body's assertions fail.
                Static("_nSecondAccumulate").SetValue(null, savedWindow);
                Static("_dtLastQueuedEmailEvent").SetValue(null, savedLast);
            }
        }

        /// <summary>The server's e-mail store, keeping the path of the last mail file, or failing.</summary>
        private sealed class EmailDBWrapper : IEmailDB
        {
            private readonly IEmailDB inner;

            public EmailDBWrapper(IEmailDB inner)
            {
                this.inner = inner;
            }

            public bool Fail { get; set; }

            public string LastPath { get; private set; }

            public EmailLong Read(Guid emailId, bool withBody, bool writeFile)
            {
                // Throws before delegating, so nothing is read from the store.
                if (Fail)
                    throw new IOException("The mail store is not reachable.");
                EmailLong email = inner.Read(emailId, withBody, writeFile);
                // The null-conditional keeps LastPath null when no mail is returned.
                LastPath = email?.BinaryFilePath;
                return email;
            }

            public IList<EmailUser> ReadAllUnknownByEmailAddress(Guid userId, string emailAddress)
            {
                // Passed straight to the wrapped store.
                return inner.ReadAllUnknownByEmailAddress(userId, emailAddress);
            }

            public void DeleteEmailFromSync(Guid emailId, Guid userId)
            {
                // Passed straight to the wrapped store.
                inner.DeleteEmailFromSync(emailId, userId);
            }
        }
    }
}
