/*
 * Drives the MailAssociate action of the e-mail action module against an in-memory server, linking
 * chosen e-mails of the login user to a contact, or creating one from the sender under a company
 * or campaign parent. Each test checks the outcome by reading back relations, e-mail state,
 * addresses, the raised update event, the shell log and both kinds of message box. Run sets
 * default answers for both message box types, and tests queue specific answers before calling
 * Associate. E-mails are addressed as Id(5, n). UseServerWith swaps in a fresh server holding the
 * sample data plus e-mail 99, and the Failing wrappers make one store throw on insert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.MetaData.Item;
using PELDEBEX.Client.Shell;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Relation;
using Xunit;
using MailItem = PELDEBEX.ServerCluster.Email.Email;
using Text = PELDEBEX.Client.Language.LanguageService.EmailAction.MessageBoxText;

namespace PELDEBEX.Client.Email.Action.Tests
{
    public class AssociateTests
    {
        /// <summary>
        /// Module key under which the action is performed.
        /// </summary>
        private const string Module = "Email.Action.Modules.EmailAction";
        /// <summary>
        /// The login user's id; relations are listed per this user in Directions and in the Cancel
        /// case.
        /// </summary>
        private static readonly Guid Lena = Id(1, 1);
        /// <summary>
        /// Entity items with ids built by Id, one per entity type the tests need: contact, company
        /// and campaign.
        /// </summary>
        private static readonly IEntityItem Tom = new EntityItem(EntityType.Contact, Id(2, 2), "Tom Keller");
        private static readonly IEntityItem Nordwind = new EntityItem(EntityType.Company, Id(3, 1), "Nordwind Trading");
        private static readonly IEntityItem Spring = new EntityItem(EntityType.Campaign, Id(8, 1), "Spring");

        [Fact]
        public void MailAssociateLinksTheEmailsOfTheAddressToTheContact()
        {
            Run(() =>
            {
                // Answers the association question with Yes.
                FrmMessageBox.QueueAnswer(DialogResult.Yes);
                Associate(Tom, null, 2);

                // Only e-mail 2 is passed, yet 3 and 6 are linked too: the other e-mails of the
                // same address follow it.
                Assert.Equal("2 3 6", Linked());
                Assert.Equal("Inbound", Directions(2, Tom.Id));
                Assert.Equal("Inbound", Directions(3, Tom.Id));
                // Each relation takes that e-mail's own direction: 6 is outbound while 2 and 3 are
                // inbound.
                Assert.Equal("Outbound", Directions(6, Tom.Id));
                Assert.All(new[] { 2, 3, 6 }, n => Assert.True(State(n).ItemNewIsKnown));
                Assert.True(State(2).ItemNewIsRead);
                // E-mail 3 becomes known but stays unread; only e-mail 2 is read.
                Assert.False(State(3).ItemNewIsRead);
                // The sender's address is added to Tom's addresses but is not made his default.
                EmailAddress added = Assert.Single(Server.EmailAddressDB.ReadAll(Tom.Entity), a => a.Email == "jonas.weber@sunrise-media.example");
                Assert.False(added.IsDefault);
                Assert.Single(FrmMessageBox.Messages);
                Assert.Empty(PELDEBEXMessageBox.Messages);
                // The shell log shows the DoAction call with None and an empty id, as no entity
                // was created.
                Assert.Contains("ItemAction.DoAction: None " + Guid.Empty, ShellLog.Lines);
            });
        }

        /// <summary>
        /// Relations for the entity follow the e-mail's direction (both for Both); a campaign
        /// parent gets one Inbound relation. The address belongs to Anna, so Tom gets no address.
        /// </summary>
        [Theory]
        [InlineData(ItemDirection.Inbound, false, "Inbound", "")]
        [InlineData(ItemDirection.Outbound, false, "Outbound", "")]
        [InlineData(ItemDirection.Both, false, "Inbound Outbound", "")]
        [InlineData(ItemDirection.Inbound, true, "Inbound", "Inbound")]
        [InlineData(ItemDirection.Outbound, true, "Outbound", "Inbound")]
        [InlineData(ItemDirection.Both, true, "Inbound Outbound", "Inbound")]
        public void RelationsFollowTheDirectionAndTheCampaign(ItemDirection direction, bool campaign, string entityRelations, string campaignRelations)
        {
            Run(() =>
            {
                UseServerWith(direction, "Anna Berg", "anna.berg@nordwind.example");
                FrmMessageBox.QueueAnswer(DialogResult.Yes);
                // The campaign parent is passed only in the rows that expect campaign relations.
                Associate(Tom, campaign ? Spring : null, 99);

                Assert.Equal(entityRelations, Directions(99, Tom.Id));
                Assert.Equal(campaignRelations, Directions(99, Spring.Id));
                Assert.True(State(99).ItemNewIsKnown);
                Assert.True(State(99).ItemNewIsRead);
                // Tom still has exactly one address, since this address already belongs to another
                // contact.
                Assert.Single(Server.EmailAddressDB.ReadAll(Tom.Entity));
            });
        }

        /// <summary>
        /// E-mails 1, 4 (already linked to Tom) and 5 to Tom: the first answer to the question
        /// on e-mail 1, with or without "apply to all", governs the rest; e-mail 4 gives the
        /// warning unless the rest is skipped; a later question gets Yes.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes, true, 1, 1, "1 5")]
        [InlineData(DialogResult.No, true, 1, 0, "")]
        [InlineData(DialogResult.No, false, 2, 1, "5")]
        public void AlreadyAssociatedAndApplyToAll(DialogResult first, bool applyToAll, int questions, int warnings, string linked)
        {
            Run(() =>
            {
                // The first answer carries the apply-to-all flag; the queued Yes is used only if a
                // second question is asked.
                FrmMessageBox.QueueAnswer(first, applyToAll);
                FrmMessageBox.QueueAnswer(DialogResult.Yes);
                // Yes with apply-to-all: one question, a warning for 4, links 1 and 5. No with
                // apply-to-all: one question, no warning, nothing linked. No alone: a second
                // question for 5 gets Yes, and only 5 is linked.
                Associate(Tom, null, 1, 4, 5);

                Assert.Equal(linked, Linked());
                Assert.Equal(questions, FrmMessageBox.Messages.Count);
                // The first question counts the two e-mails still waiting after e-mail 1.
                Assert.Equal(2, FrmMessageBox.Messages[0].Remaining);
                Assert.StartsWith(Text.QuestionEmailAlreadyAssociated, FrmMessageBox.Messages[0].Text);
                Assert.Equal(warnings, PELDEBEXMessageBox.Messages.Count);
                Assert.All(PELDEBEXMessageBox.Messages, m => Assert.StartsWith(Text.EmailHasBeenAlreadyAssociated, m.Text));
                Assert.All(PELDEBEXMessageBox.Messages, m => Assert.Contains("Quote for Q3 shipments", m.Text));
                // E-mail 4 keeps its existing Outbound relation and gains no new one in any row.
                Assert.Equal("Outbound", Directions(4, Tom.Id));
                // E-mail 1 becomes known exactly when it was linked.
                Assert.Equal(linked.Contains("1"), State(1).ItemNewIsKnown);
            });
        }

        /// <summary>
        /// ExtractNames, seen in the lead form's prefill (a campaign parent, so the company comes
        /// from the domain): comma is "last, first", dot, underscore and space are "first last",
        /// a lone token takes its side of the separator, no separator is a first name.
        /// </summary>
        [Theory]
        [InlineData(ItemDirection.Inbound, "Berg, Anna", "anna.berg@nordwind.example", "Anna", "Berg", "Nordwind")]
        [InlineData(ItemDirection.Inbound, "berg,", "x@nordwind.example", null, "Berg", "Nordwind")]
        [InlineData(ItemDirection.Inbound, ", anna", "x@nordwind.example", "Anna", null, "Nordwind")]
        [InlineData(ItemDirection.Inbound, null, "anna.berg@nordwind.example", "Anna", "Berg", "Nordwind")]
        [InlineData(ItemDirection.Inbound, "anna.", "x@nordwind.example", "Anna", null, "Nordwind")]
        [InlineData(ItemDirection.Inbound, ".berg", "x@nordwind.example", null, "Berg", "Nordwind")]
        [InlineData(ItemDirection.Inbound, "jonas_weber", "x@sunrise-media.example", "Jonas", "Weber", "Sunrise-media")]
        [InlineData(ItemDirection.Inbound, "_weber", "x@sunrise-media.example", null, "Weber", "Sunrise-media")]
        [InlineData(ItemDirection.Inbound, "jonas weber", "x@sunrise-media.example", "Jonas", "Weber", "Sunrise-media")]
        [InlineData(ItemDirection.Inbound, " weber", "x@sunrise-media.example", null, "Weber", "Sunrise-media")]
        [InlineData(ItemDirection.Inbound, "jonas", "jonas@localhost", "Jonas", null, null)]
        [InlineData(ItemDirection.Outbound, null, "tom.keller@blueharbor.example; x@y.example", "Tom", "Keller", "Blueharbor")]
        public void NamesAreExtractedFromTheSender(ItemDirection direction, string name, string address, string firstName, string lastName, string company)
        {
            Run(() =>
            {
                UseServerWith(direction, name, address);
                // Cancelling the lead form creates nothing; LastArgs still holds the prefill being
                // checked.
                LeadFormModule.QueueAnswer(DialogResult.Cancel);
                Associate(null, Spring, 99);

                Assert.Equal(firstName, LeadFormModule.LastArgs.FirstName);
                Assert.Equal(lastName, LeadFormModule.LastArgs.LastName);
                Assert.Equal(company, LeadFormModule.LastArgs.Company);
                // Only the first address of a semicolon-separated list is passed, as the outbound
                // row shows.
                Assert.Equal(address.Split(';')[0], LeadFormModule.LastArgs.Email);
            });
        }

        /// <summary>
        /// Contact from sender with a company parent: the form gets the names and the company's
        /// own name; OK creates the contact and links the sender's e-mails, Cancel links nothing.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ContactFromSenderCreatesTheContactAndLinksTheEmails(bool ok)
        {
            Run(() =>
            {
                // The form is answered with OK or Cancel before the action runs, since it opens
                // during Associate.
                LeadFormModule.QueueAnswer(ok ? DialogResult.OK : DialogResult.Cancel);
                Associate(null, Nordwind, 2);

                Assert.Equal("Jonas", LeadFormModule.LastArgs.FirstName);
                Assert.Equal("Weber", LeadFormModule.LastArgs.LastName);
                // With a company parent, the company field is the parent's own name rather than
                // one taken from the domain.
                Assert.Equal("Nordwind Trading", LeadFormModule.LastArgs.Company);
                Assert.Equal(EntityType.Contact, LeadFormModule.LastArgs.EntityType);
                Assert.Empty(FrmMessageBox.Messages);
                Assert.Empty(PELDEBEXMessageBox.Messages);
                if (ok)
                {
                    // The id of the contact the lead form created; relations and the log line are
                    // checked against it.
                    Guid id = LeadFormModule.LastCreatedContactId;
                    Contact created = Assert.Single(Server.Contacts, c => c.Id == id);
                    Assert.Equal("Weber", created.LastName);
                    // The new contact is placed under the company parent.
                    Assert.Equal(Nordwind.Id, created.CompanyId);
                    Assert.Equal("2 3 6", Linked());
                    Assert.Equal("Inbound", Directions(2, id));
                    Assert.Equal("Outbound", Directions(6, id));
                    Assert.Contains("ItemAction.DoAction: New " + id, ShellLog.Lines);
                }
                else
                {
                    // The contact count is unchanged from the sample data.
                    Assert.Equal(3, Server.Contacts.Count);
                    Assert.Equal("", Linked());
                    // After Cancel, the login user has no relation at all to e-mail 2.
                    Assert.Empty(Server.ItemRelationDB.ListAll(Lena, ItemType.Email, Id(5, 2)));
                    Assert.False(State(2).ItemNewIsKnown);
                }
            });
        }

        /// <summary>
        /// A failing relation insert stops the e-mail before anything is stored; a failing address
        /// insert stops it after its own link, so no other e-mail of the address is linked.
        /// </summary>
        [Theory]
        [InlineData(false, Text.InternalErrorOccurred, "")]
        [InlineData(true, Text.SavingFormInformationErrorOccurred, "2")]
        public void FailingServerCallGivesTheMessageAndStopsTheEmail(bool addressFails, string message, string linked)
        {
            Run(() =>
            {
                // Exactly one store is wrapped, so the other keeps working.
                if (addressFails)
                    TestHost.Server.EmailAddressDB = new FailingAddresses(TestHost.Server);
                else
                    TestHost.Server.ItemRelationDB = new FailingRelations(TestHost.Server);
                FrmMessageBox.QueueAnswer(DialogResult.Yes);
                Associate(Tom, null, 2);

                Assert.StartsWith(message, Assert.Single(PELDEBEXMessageBox.Messages).Text);
                Assert.Equal(linked, Linked());
                // With the address store failing, e-mail 2 is already marked known, because its
                // link was stored first.
                Assert.Equal(addressFails, State(2).ItemNewIsKnown);
                // E-mail 3 of the same address is never reached in either case.
                Assert.False(State(3).ItemNewIsKnown);
            });
        }

        #region Helpers

        /// <summary>
        /// Reads the provider on each use, so after UseServerWith this returns the swapped-in
        /// server.
        /// </summary>
        private static InMemoryServer Server => (InMemoryServer)ServerProvider.Server;

        private static Guid Id(int kind, int n)
        {
            // Id(5, 2) gives "50000000-0000-0000-0000-000000000002": the first digit is the kind
            // and the last twelve are n.
            return new Guid(kind + "0000000-0000-0000-0000-" + n.ToString("D12"));
        }

        /// <summary>Runs the body in the test host; unexpected boxes get OK and No, not a window.</summary>
        private static void Run(System.Action body)
        {
            TestHost.Run(() =>
            {
                // Boxes not queued by a test get these answers: OK for PELDEBEXMessageBox and No
                // for the question form.
                PELDEBEXMessageBox.DefaultAnswer = DialogResult.OK;
                FrmMessageBox.DefaultAnswer = DialogResult.No;
                body();
            });
        }

        /// <summary>Performs MailAssociate as the shell does, with the login user's e-mails 5000…n.</summary>
        private static void Associate(IEntityItem entity, IEntityItem parent, params int[] emails)
        {
            // All e-mails are listed once; Single throws if any requested number is missing.
            IList<EmailUser> all = Server.ListEmails();
            // Each NewEmailEventArgs is built from the e-mail's current direction, known, read and
            // timestamp state, as the shell would pass it.
            Actions.PerformAction("MailAssociate", Module, null, new AssociateEventArgs
            {
                EntityType = EntityType.LoadFromDB,
                Entity = entity,
                ParentType = EntityType.LoadFromDB,
                Parent = parent,
                ModuleName = QueableFeature.Contact,
                Emails = emails.Select(n => all.Single(e => e.Id == Id(5, n)))
                    .Select(e => new NewEmailEventArgs(e.ItemNewDirection, e.ItemNewIsKnown, new MailItem(e), e.ItemNewIsRead, e.ItemNewTimestamp))
                    .ToList()
            });
        }

        /// <summary>
        /// The e-mails (last id part) of the one update event, sorted; empty when none was raised.
        /// </summary>
        private static string Linked()
        {
            // Only Email-feature events count; Assert.Single then requires exactly one, so a
            // second update event fails the test.
            List<SupportedEventRaisedArgs> raised = ShellDefaultModule.RaisedEvents.Where(e => e.Name == QueableFeature.Email).ToList();
            if (raised.Count == 0)
                return "";
            ItemUpdatedEventArgs<NewEmailEventArgs> args = (ItemUpdatedEventArgs<NewEmailEventArgs>)Assert.Single(raised).Args;
            Assert.Equal(ItemUpdatedType.Create, args.Type);
            // Substring(24) is the last twelve digits of the id, so ...000000000006 becomes 6.
            return string.Join(" ", args.Items.Select(i => int.Parse(i.ItemId.ToString().Substring(24))).OrderBy(n => n));
        }

        /// <summary>The login user's relations of e-mail n to the entity: their directions, sorted.</summary>
        private static string Directions(int email, Guid left)
        {
            // Directions are sorted by name, so a Both e-mail appears as "Inbound Outbound".
            return string.Join(" ", Server.ItemRelationDB.ListAll(Lena, ItemType.Email, Id(5, email))
                .Where(r => r.LeftId == left).Select(r => r.Direction.ToString()).OrderBy(d => d));
        }

        private static EmailUser State(int email)
        {
            return Server.ListEmails().Single(e => e.Id == Id(5, email));
        }

        /// <summary>
        /// Swaps in a server of the sample data plus e-mail 5000…99 (unknown, read) with the name
        /// and address on the sender side (inbound, both) or the recipient side (outbound).
        /// </summary>
        private static void UseServerWith(ItemDirection direction, string name, string address)
        {
            ServerData data;
            // A fresh copy of the sample data is loaded next to the test assembly, so each call
            // starts from the same state.
            using (FileStream stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData.xml")))
                data = (ServerData)new XmlSerializer(typeof(ServerData)).Deserialize(stream);
            // Both counts as inbound, so the given name and address go on the sender side.
            bool inbound = direction != ItemDirection.Outbound;
            const string lena = "lena.hoffmann@peldebex.example";
            data.Emails.Add(new MailItem
            {
                Id = Id(5, 99),
                Subject = "Hello",
                From = inbound ? address : lena,
                FromName = inbound ? name : "Lena Hoffmann",
                To = inbound ? lena : address,
                ToName = inbound ? "Lena Hoffmann" : name,
                Date = new DateTime(2024, 6, 1)
            });
            // One ItemNew per side, so Both gives e-mail 99 two entries, one inbound and one
            // outbound.
            foreach (ItemDirection side in new[] { ItemDirection.Inbound, ItemDirection.Outbound })
            {
                if (direction == side || direction == ItemDirection.Both)
                    data.ItemNews.Add(new ItemNew(Lena, ItemType.Email, Id(5, 99), side, false, true));
            }
            InMemoryServer server = new InMemoryServer(data);
            // Logs in Lena before the server is published, so the next call sees the login user.
            server.Login(Lena);
            ServerProvider.Server = server;
        }

        /// <summary>
        /// Relation store wrapper whose Insert always throws; lookups and listings are forwarded.
        /// </summary>
        private sealed class FailingRelations : IItemRelationDB
        {
            private readonly IItemRelationDB inner;

            public FailingRelations(IItemRelationDB inner)
            {
                this.inner = inner;
            }

            public bool Contains(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId, ItemDirection direction) => inner.Contains(leftType, leftId, rightType, rightId, direction);

            public void Insert(ItemRelation relation) => throw new InvalidOperationException("The relation store is down.");

            public IList<ItemRelation> ListAll(Guid userId, ItemType itemType, Guid itemId) => inner.ListAll(userId, itemType, itemId);

            public IList<ItemRelation> ListAllShared(Guid userId, ItemType itemType, Guid itemId) => inner.ListAllShared(userId, itemType, itemId);
        }

        /// <summary>
        /// Address store wrapper whose Insert always throws; reading and entity lookup are
        /// forwarded.
        /// </summary>
        private sealed class FailingAddresses : IEmailAddressDB
        {
            private readonly IEmailAddressDB inner;

            public FailingAddresses(IEmailAddressDB inner)
            {
                this.inner = inner;
            }

            public IList<EmailAddress> ReadAll(Entity entity) => inner.ReadAll(entity);

            public void Insert(Entity entity, EmailAddress emailAddress) => throw new InvalidOperationException("The address store is down.");

            public Entity FindEntity(string emailAddress) => inner.FindEntity(emailAddress);
        }

        #endregion
    }
}
