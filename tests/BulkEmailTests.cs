/*
 * Runs the bulk e-mail action end to end through its forms. Each test queues canned answers for
 * the dialogs it expects. It registers a TestHost.When handler that drives the bulk form once it
 * appears, performs the BulkEmail action on a selection, then calls TestHost.Check. It then
 * inspects the compose request captured by EmailEditorModule, the message boxes shown and the tag
 * palette left open. The wizard is walked from the recipient list and tag page to the content grid
 * and then to finish. Private form fields are reached by reflection through Field, so renaming
 * them breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Email.Editor.EventArgs;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Main.Forms;
using PELDEBEX.Client.Shell;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using Xunit;

namespace PELDEBEX.Client.Email.Action.Tests
{
    public class BulkEmailTests
    {
        /// <summary>
        /// Key under which the action module is addressed in every Actions.PerformAction call of
        /// this class.
        /// </summary>
        private const string Module = "Email.Action.Modules.EmailAction";
        /// <summary>
        /// Fixture entities whose ids must match the in-memory server data, since the expected
        /// addresses and tag values are looked up through these ids.
        /// </summary>
        private static readonly IEntityItem Anna = new EntityItem(EntityType.Contact, new Guid("20000000-0000-0000-0000-000000000001"), "Anna Berg");
        private static readonly IEntityItem Tom = new EntityItem(EntityType.Contact, new Guid("20000000-0000-0000-0000-000000000002"), "Tom Keller");
        private static readonly IEntityItem Sara = new EntityItem(EntityType.Contact, new Guid("20000000-0000-0000-0000-000000000003"), "Sara Lind");
        /// <summary>
        /// Company entities; selecting only companies skips the mailing-type question.
        /// </summary>
        private static readonly IEntityItem Nordwind = new EntityItem(EntityType.Company, new Guid("30000000-0000-0000-0000-000000000001"), "Nordwind Trading");
        private static readonly IEntityItem BlueHarbor = new EntityItem(EntityType.Company, new Guid("30000000-0000-0000-0000-000000000002"), "Blue Harbor Logistics");
        /// <summary>
        /// A project entity, which leads to a project bulk mail with no tag page.
        /// </summary>
        private static readonly IEntityItem Harbor = new EntityItem(EntityType.Project, new Guid("40000000-0000-0000-0000-000000000001"), "Harbor Expansion");

        [Fact]
        public void EmptySelectionShowsNoFormAndComposesNothing()
        {
            TestHost.Run(() =>
            {
                bool formShown = false;
                // Any form other than the main window counts, so the test passes only if no dialog
                // opens at all.
                TestHost.When<Form>(form => { formShown = form != Global.Global.FrmMain; });
                Actions.PerformAction("BulkEmail", Module, null, new MultiEntityArgs(new List<IEntityItem>()));
                // Processes queued window messages before the asserts, so a form shown through the
                // message loop is still caught.
                Application.DoEvents();

                Assert.False(formShown);
                Assert.Null(EmailEditorModule.LastRequest);
            });
        }

        [Fact]
        public void BulkEmailToContactsComposesTheEditedTagsAndShowsTheTagPalette()
        {
            Run(() =>
            {
                // Two contacts are selected, so the mailing-type question is asked; the queued
                // Cluster answer is what the shell log is checked for afterwards.
                frmBulkType.QueueAnswer(DialogResult.OK, BulkMailType.Cluster);
                TestHost.When<FrmBulkEmail>(form =>
                {
                    // Only one of the two contacts is listed, because the other has no e-mail
                    // address (the no-address test gets its warning from that contact alone).
                    Assert.Equal(new[] { "Anna Berg" }, form.TreeList.FindAllArgs().Select(r => r.Name));
                    Box(form, "{{Member_Level}}").Checked = true;
                    Field<TextEdit>(form, "txtLabel").Text = "Spring News";
                    // Next leaves the list and tag page for the content grid, where the checked
                    // custom field already holds the contact's stored value.
                    Click(form, "next");
                    Assert.Equal("Gold", Grid(form).Nodes.Single().GetValue("{{Member_Level}}"));
                    // Going back to add recipients must keep the checked box and the typed label;
                    // both are asserted before moving on again.
                    Click(form, "addRecipients");
                    Assert.True(form.TreeList.Visible);
                    Assert.True(Box(form, "{{Member_Level}}").Checked);
                    Assert.Equal("Spring News", Field<TextEdit>(form, "txtLabel").Text);
                    Click(form, "next");
                    // Tag cells are editable, and the first-name edit below must reach both the
                    // recipient's tag and its receiver name.
                    Assert.True(Grid(form).Columns["{{FirstName}}"].OptionsColumn.AllowEdit);
                    Grid(form).Nodes.Single().SetValue("{{FirstName}}", "Annie");
                    // The last Next finishes the wizard and hands the result to the e-mail editor.
                    Click(form, "next");
                });
                Bulk(Anna, Sara);
                TestHost.Check();

                // Finishing leaves exactly one tag palette open; its state is read before
                // DisposeBulkTagForm closes it and disposes its labels.
                FrmBulkTags palette = Application.OpenForms.OfType<FrmBulkTags>().Single();
                bool shown = palette.Visible;
                List<Label> labels = Field<FlowLayoutPanel>(palette, "panelTags").Controls.Cast<Label>().ToList();
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);

                Assert.Contains("frmBulkType: Cluster -> OK", ShellLog.Lines);
                Assert.Empty(PELDEBEXMessageBox.Messages);
                Assert.True(shown);
                // Built-in tags are labelled by their resource keys and custom fields by display
                // name, in tag-list order.
                Assert.Equal(new[] { "SYSMSG_CLIENT_MAIL_EMPLOYEE_FirstName", "SYSMSG_CLIENT_MAIL_EMPLOYEE_LastName", "Member Level" }, labels.Select(l => l.Text));
                // Each label's Tag holds the BulkMailTag it stands for.
                Assert.Equal("{{Member_Level}}", ((BulkMailTag)labels[2].Tag).MarkupText);
                ComposeNewEmailEventArgs request = EmailEditorModule.LastRequest;
                // Several contacts give a CompanyBulk mail sent by the login user, while a single
                // contact is composed on its own behalf (see the finish test).
                Assert.Equal(ComposeNewEmailType.CompanyBulk, request.Type);
                Assert.Equal(EntityType.User, request.FromType);
                Assert.Equal(Global.Global.LoginUserId, request.FromId);
                Assert.Equal("Spring News", request.BulkEmailInfo.Label);
                BulkRecipient anna = request.BulkEmailInfo.BulkRecipients.Single();
                Assert.Equal("anna.berg@nordwind.example", anna.EmailAddress);
                // ReceiverName joins last and first name with "<>", taking the edited first name
                // rather than the stored one.
                Assert.Equal("Berg<>Annie", anna.ReceiverName);
                Assert.Equal("Annie", TagValue(anna, "{{FirstName}}"));
                Assert.Equal("Gold", TagValue(anna, "{{Member_Level}}"));
            });
        }

        [Fact]
        public void TagPaletteIsShownAgainAndClosedByItsActions()
        {
            Run(() =>
            {
                // Companies skip the type question; two Next clicks accept the default tags and
                // finish.
                TestHost.When<FrmBulkEmail>(form =>
                {
                    Click(form, "next");
                    Click(form, "next");
                });
                Bulk(Nordwind, BlueHarbor);
                TestHost.Check();

                Assert.DoesNotContain(ShellLog.Lines, l => l.StartsWith("frmBulkType"));
                ComposeNewEmailEventArgs request = EmailEditorModule.LastRequest;
                Assert.Equal(EntityType.User, request.FromType);
                // Recipients come back in the opposite order to the selection.
                Assert.Equal(new[] { "contact@blueharbor.example", "info@nordwind.example" }, request.BulkEmailInfo.BulkRecipients.Select(r => r.EmailAddress));
                FrmBulkTags palette = Application.OpenForms.OfType<FrmBulkTags>().Single();
                // For companies the only default tag is the company name, so the palette holds a
                // single label.
                Label label = Field<FlowLayoutPanel>(palette, "panelTags").Controls.Cast<Label>().Single();
                Assert.Equal("{{CompanyName}}", ((BulkMailTag)label.Tag).MarkupText);

                // Hiding and then calling ShowBulkTagForm must make the same palette instance
                // visible again.
                palette.Hide();
                Actions.PerformAction("ShowBulkTagForm", Module, null, null);
                Assert.True(palette.Visible);
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);
                Assert.True(palette.IsDisposed);
                Assert.Empty(Application.OpenForms.OfType<FrmBulkTags>());
                // This pair runs after the palette was disposed and passes as long as neither call
                // throws.
                Actions.PerformAction("ShowBulkTagForm", Module, null, null);
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);
            });
        }

        /// <summary>
        /// The tag page lists the fields BulkWorker fills for the mailing and the custom fields, the
        /// default ones checked; checking them all gives a grid column per tag whose cells are filled
        /// wherever the recipient has the field (the company's office telephone from its office number).
        /// </summary>
        [Theory]
        [InlineData(false, "{{FirstName}} {{LastName}} {{Title}} {{MiddleName}} {{JobTitle}} {{Telephone}} {{OfficeTelephone}} {{MobileTelephone}} {{FaxTelephone}} {{OtherTelephone}} {{Address}} {{OfficeAddress}} {{OtherAddress}} {{Birth_Date}} {{Member_Level}}",
            "{{FirstName}} {{LastName}}", "{{FaxTelephone}} {{OtherTelephone}}", "{{Birth_Date}}=1985-03-14")]
        [InlineData(true, "{{CompanyName}} {{CompanyTelephone}} {{CompanyOfficeTelephone}} {{CompanyAddress}} {{Founded_Year}} {{Key_Account}}",
            "{{CompanyName}}", "", "{{Key_Account}}=Yes|{{CompanyOfficeTelephone}}=+49 40 555 1000")]
        public void TagsAreListedByMailingType(bool company, string listed, string defaults, string emptyCells, string cells)
        {
            Run(() =>
            {
                if (!company)
                    frmBulkType.QueueAnswer(DialogResult.OK, BulkMailType.Cluster);
                TestHost.When<FrmBulkEmail>(form =>
                {
                    IList<CheckEdit> boxes = Field<IList<CheckEdit>>(form, "checkEdits");
                    // Joining the names into one string lets a single assert cover both the set of
                    // tags and their order.
                    Assert.Equal(listed, string.Join(" ", boxes.Select(b => ((BulkMailTag)b.Tag).Name)));
                    Assert.Equal(defaults, string.Join(" ", boxes.Where(b => b.Checked).Select(b => ((BulkMailTag)b.Tag).Name)));
                    // Checking every box adds a grid column per tag, so each listed cell can be
                    // inspected.
                    foreach (CheckEdit box in boxes)
                        box.Checked = true;
                    Click(form, "next");
                    var row = Grid(form).Nodes.Single();
                    foreach (string name in listed.Split(' '))
                        Assert.True(emptyCells.Split(' ').Contains(name) == string.IsNullOrEmpty(row.GetValue(name) as string), name);
                    // Entries are "tag=value" separated by '|' because values such as telephone
                    // numbers contain spaces.
                    foreach (string[] cell in cells.Split('|').Select(c => c.Split('=')))
                        Assert.Equal(cell[1], row.GetValue(cell[0]));
                    // Closing from the content page cancels the wizard, so no compose request is
                    // made.
                    Click(form, "close1");
                });
                // The company case needs no queued type answer, since the question is asked only
                // for contacts.
                Bulk(company ? Nordwind : Anna);
                TestHost.Check();
                Assert.Null(EmailEditorModule.LastRequest);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeleteRemovesTheSelectedRecipient(bool byKey)
        {
            Run(() =>
            {
                frmBulkType.QueueAnswer(DialogResult.OK, BulkMailType.Cluster);
                TestHost.When<FrmBulkEmail>(form =>
                {
                    // Delete starts disabled and becomes enabled once a row is selected.
                    Assert.False(Field<SimpleButton>(form, "delete").Enabled);
                    form.TreeList.SelectArgs(form.TreeList.FindAllArgs().Where(r => r.Name == "Anna Berg"));
                    Assert.True(Field<SimpleButton>(form, "delete").Enabled);
                    // byKey raises Delete through the protected Control.OnKeyDown by reflection
                    // instead of clicking the button; both paths must remove the row.
                    if (byKey)
                        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.TreeList, new object[] { new KeyEventArgs(Keys.Delete) });
                    else
                        Click(form, "delete");
                    Assert.Equal(new[] { "Tom Keller" }, form.TreeList.FindAllArgs().Select(r => r.Name));
                    // Both the argument list and the tree's nodes must shrink to the one remaining
                    // contact, after which Delete is disabled again.
                    Assert.Equal(1, form.TreeList.Nodes.Count);
                    Assert.False(Field<SimpleButton>(form, "delete").Enabled);
                    Click(form, "next");
                    // The content grid is built from the remaining recipient only.
                    Assert.Equal("Tom", Grid(form).Nodes.Single().GetValue("{{FirstName}}"));
                    Click(form, "next");
                });
                Bulk(Anna, Tom);
                TestHost.Check();
                // Closes the palette that finishing left open.
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);
                Assert.Equal(new[] { "tom.keller@blueharbor.example" }, EmailEditorModule.LastRequest.BulkEmailInfo.BulkRecipients.Select(r => r.EmailAddress));
            });
        }

        /// <summary>
        /// Finish copies the edited cells of the checked tags into the recipient's tags and names the
        /// receiver "last<>first" from its name tags, checked or not; a single contact is composed on
        /// its behalf, with the label as typed (here empty).
        /// </summary>
        [Theory]
        [InlineData("", "{{FirstName}}=Annie {{LastName}}=Bergström", "Bergström<>Annie")]
        [InlineData("{{FirstName}} {{LastName}} {{JobTitle}}", "{{JobTitle}}=Buyer", "Berg<>Anna")]
        public void FinishSavesEditedValuesAndTheReceiverName(string toggled, string edits, string receiverName)
        {
            Run(() =>
            {
                frmBulkType.QueueAnswer(DialogResult.OK, BulkMailType.Cluster);
                TestHost.When<FrmBulkEmail>(form =>
                {
                    // Each name in toggled flips its box; the empty string keeps the defaults,
                    // while the second case unchecks both name tags and checks JobTitle.
                    foreach (string name in toggled.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        Box(form, name).Checked = !Box(form, name).Checked;
                    Click(form, "next");
                    // edits holds space-separated "tag=value" pairs written into the single grid
                    // row.
                    foreach (string[] edit in edits.Split(' ').Select(e => e.Split('=')))
                        Grid(form).Nodes.Single().SetValue(edit[0], edit[1]);
                    Click(form, "next");
                });
                Bulk(Anna);
                TestHost.Check();
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);

                ComposeNewEmailEventArgs request = EmailEditorModule.LastRequest;
                // One contact means the mail is composed on the contact's behalf, not the login
                // user's.
                Assert.Equal(EntityType.Contact, request.FromType);
                Assert.Equal(Anna.Id, request.FromId);
                // No label was typed, so the label is the empty string and not null.
                Assert.Equal(string.Empty, request.BulkEmailInfo.Label);
                BulkRecipient anna = request.BulkEmailInfo.BulkRecipients.Single();
                Assert.Equal(receiverName, anna.ReceiverName);
                foreach (string[] edit in edits.Split(' ').Select(e => e.Split('=')))
                    Assert.Equal(edit[1], TagValue(anna, edit[0]));
            });
        }

        [Fact]
        public void FinishWithAnEmptyCellAsksAndNoStaysOnThePage()
        {
            Run(() =>
            {
                frmBulkType.QueueAnswer(DialogResult.OK, BulkMailType.Cluster);
                TestHost.When<FrmBulkEmail>(form =>
                {
                    // The contact has no fax number (it is among the empty cells in the tag-list
                    // test), so checking it leaves an empty cell.
                    Box(form, "{{FaxTelephone}}").Checked = true;
                    Click(form, "next");
                    // Answering No to the incomplete-content question must keep the wizard on the
                    // grid page.
                    PELDEBEXMessageBox.QueueAnswer(DialogResult.No);
                    Click(form, "next");
                    Assert.True(form.Visible);
                    Assert.True(Grid(form).Visible);
                    // Yes finishes despite the empty cell.
                    PELDEBEXMessageBox.QueueAnswer(DialogResult.Yes);
                    Click(form, "next");
                });
                Bulk(Anna);
                TestHost.Check();
                Actions.PerformAction("DisposeBulkTagForm", Module, null, null);

                // Both finish attempts ask the question, so two YesNo messages are recorded.
                Assert.Equal(2, PELDEBEXMessageBox.Messages.Count);
                Assert.All(PELDEBEXMessageBox.Messages, m => Assert.Equal(MessageBoxButtons.YesNo, m.Buttons));
                Assert.Equal("ResourceStringConstant.MailContentInComplete", PELDEBEXMessageBox.Messages[0].Text);
                Assert.Single(EmailEditorModule.LastRequest.BulkEmailInfo.BulkRecipients);
            });
        }

        [Fact]
        public void FormWithoutTagsFinishesFromTheContentPageWithNoTags()
        {
            Run(() =>
            {
                // Built directly with false as first argument, the form has no tag page: Next goes
                // to the grid and finishing yields no selected tags.
                using (FrmBulkEmail form = new FrmBulkEmail(false, BulkMailType.Company))
                {
                    form.InitRecipientList(new List<IEntityItem> { Nordwind });
                    TestHost.When<FrmBulkEmail>(f =>
                    {
                        Click(f, "next");
                        Assert.True(Grid(f).Visible);
                        Click(f, "next");
                    });
                    // ShowDialog runs the modal loop in which the handler registered above drives
                    // the form.
                    DialogResult result = form.ShowDialog();
                    TestHost.Check();

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Empty(form.BulkEmailInfo.SelectedTags);
                    Assert.Equal("info@nordwind.example", form.BulkEmailInfo.BulkRecipients.Single().EmailAddress);
                }
            });
        }

        [Fact]
        public void OneProjectIsSentAsProjectBulkFromTheListPage()
        {
            Run(() =>
            {
                TestHost.When<FrmBulkEmail>(form =>
                {
                    // For a project the tag boxes and the grid stay hidden, so one Next from the
                    // list finishes.
                    Assert.False(Field<XtraScrollableControl>(form, "checkEditCT").Visible);
                    Assert.False(Grid(form).Visible);
                    Assert.Equal(new[] { "Harbor Expansion" }, form.TreeList.FindAllArgs().Select(r => r.Name));
                    Click(form, "next");
                });
                Bulk(Harbor);
                TestHost.Check();

                Assert.DoesNotContain(ShellLog.Lines, l => l.StartsWith("frmBulkType"));
                // Project mails open no tag palette, and their recipient carries no tags.
                Assert.Empty(Application.OpenForms.OfType<FrmBulkTags>());
                ComposeNewEmailEventArgs request = EmailEditorModule.LastRequest;
                Assert.Equal(ComposeNewEmailType.ProjectBulk, request.Type);
                Assert.Equal("PRJ-2024-017", request.TicketId);
                // The mail is sent from the project itself.
                Assert.Equal(EntityType.Project, request.FromType);
                Assert.Equal(Harbor.Id, request.FromId);
                BulkRecipient project = request.BulkEmailInfo.BulkRecipients.Single();
                Assert.Equal("harbor.expansion@peldebex.example", project.EmailAddress);
                Assert.Empty(project.Tags);
            });
        }

        /// <summary>No e-mail address gives the warning and no form; Cancel on the type question ends quietly.</summary>
        [Theory]
        [InlineData(DialogResult.OK, "S_BULKMAILNOEMAIL")]
        [InlineData(DialogResult.Cancel, null)]
        public void NoAddressWarnsAndCancelEndsWithoutTheForm(DialogResult typeAnswer, string warning)
        {
            Run(() =>
            {
                // With OK the type question passes and the contact without an address triggers the
                // warning; with Cancel the flow stops before any address check.
                frmBulkType.QueueAnswer(typeAnswer, BulkMailType.Cluster);
                bool formShown = false;
                // An idle handler closes any visible bulk form, so a wrongly shown form is
                // recorded instead of blocking the test in its modal loop.
                EventHandler idle = (sender, e) =>
                {
                    foreach (FrmBulkEmail form in Application.OpenForms.OfType<FrmBulkEmail>().Where(f => f.Visible).ToList())
                    {
                        formShown = true;
                        form.Close();
                    }
                };
                Application.Idle += idle;
                try
                {
                    // A null warning marks the Cancel case, which uses the contact that has an
                    // address, so only the cancel can stop the flow.
                    Bulk(warning == null ? Anna : Sara);
                }
                finally
                {
                    // Unhooked in finally so later tests do not inherit the handler.
                    Application.Idle -= idle;
                }

                Assert.False(formShown);
                Assert.Null(EmailEditorModule.LastRequest);
                // SingleOrDefault fails if more than one message was shown and gives null when
                // none was.
                Assert.Equal(warning, PELDEBEXMessageBox.Messages.SingleOrDefault()?.Text);
                Assert.All(PELDEBEXMessageBox.Messages, m => Assert.Equal(MessageBoxIcon.Warning, m.Icon));
            });
        }

        /// <summary>
        /// Every test that expects dialogs goes through this wrapper instead of calling
        /// TestHost.Run directly.
        /// </summary>
        private static void Run(System.Action body)
        {
            TestHost.Run(() =>
            {
                // An unexpected message box answers OK instead of blocking the test.
                PELDEBEXMessageBox.DefaultAnswer = DialogResult.OK;
                body();
            });
        }

        /// <summary>
        /// Performs BulkEmail with the selection wrapped in MultiEntityArgs, as the shell passes
        /// it.
        /// </summary>
        private static void Bulk(params IEntityItem[] selection)
        {
            Actions.PerformAction("BulkEmail", Module, null, new MultiEntityArgs(selection.ToList()));
        }

        private static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name; a wrong name makes GetField return null and
            // the call throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Click(FrmBulkEmail form, string button)
        {
            // PerformClick raises the button's Click as a user click would.
            Field<SimpleButton>(form, button).PerformClick();
        }

        private static CheckEdit Box(FrmBulkEmail form, string tagName)
        {
            // Single throws if no box, or more than one, carries the tag name.
            return Field<IList<CheckEdit>>(form, "checkEdits").Single(b => ((BulkMailTag)b.Tag).Name == tagName);
        }

        private static TreeList Grid(FrmBulkEmail form)
        {
            // The content grid shown on the page after the tag page.
            return Field<TreeList>(form, "m_lvwRecipientDetails");
        }

        private static string TagValue(BulkRecipient recipient, string name)
        {
            // First throws if the recipient lacks the tag.
            return recipient.Tags.First(t => t.Name == name).Value;
        }
    }
}
