/*
 * Drives the bulk-email wizard (frmBulkEmail), the tag palette (frmBulkTags) and the recipient
 * grid (frmRecipientGrid) by clicking their private buttons and setting their private fields, then
 * checks what ends up in BulkEmailInfo. Each test body runs inside TestHost.Run on the shared UI
 * thread. A modal form goes through Drive, which registers the interaction with TestHost.When
 * before ShowDialog blocks, and afterwards rethrows any failure through TestHost.Check. Fields are
 * found by name through reflection, so renaming one in a form breaks these tests at run time
 * rather than at compile time. Message-box answers must be queued on PELDEBEXMessageBox before the
 * click that asks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Shell;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Object;
using Xunit;

namespace PELDEBEX.Client.Email.Action.Tests
{
    /// <summary>The older screens (nothing opens them), driven as a caller would.</summary>
    public class OlderScreensTests : IDisposable
    {
        // The sample data's ids: contacts 2000..., companies 3000..., projects 4000....
        private static readonly IEntityItem Anna = Item(EntityType.Contact, "2", "1", "Anna Berg");
        private static readonly IEntityItem Sara = Item(EntityType.Contact, "2", "3", "Sara Lind");
        private static readonly IEntityItem Nordwind = Item(EntityType.Company, "3", "1", "Nordwind Trading");
        private static readonly IEntityItem Harbor = Item(EntityType.Project, "4", "1", "Harbor Expansion");

        [Fact]
        public void BulkEmailWizardBuildsTheDetailGridAndFinishFillsBulkEmail()
        {
            TestHost.Run(() =>
            {
                // Selection is static, so it has to be set before the form is built; Harbor being
                // a project is what makes the label default to "Harbor Expansion".
                BusinessPanelModule.Selection = new List<IEntityItem> { Anna, Harbor };
                using (frmBulkEmail form = new frmBulkEmail(true, BulkMailType.Cluster))
                {
                    // Sara is passed in too, but only Anna's address reaches the tree.
                    form.InitRecipientList(new[] { Anna, Sara });
                    Assert.True(form.HasEmailRecipients);
                    Assert.Equal(new[] { "anna.berg@nordwind.example" }, form.TreeList.FindAllArgs().Select(r => r.EmailAddress));

                    DialogResult result = Drive(form, f =>
                    {
                        // Tags that are checked by default are left as they are; the fax tag is
                        // added, and Anna has no fax value for it.
                        Field<IList<CheckEdit>>(f, "m_tagList").Single(c => ((BulkMailTag)c.Tag).Name == "{{FaxTelephone}}").Checked = true; // Anna has no fax
                        Click(f, "m_cmdNext");
                        var details = Field<DevExpress.XtraTreeList.TreeList>(f, "m_lvwRecipientDetails");
                        Assert.True(details.Visible);
                        Assert.Equal("Anna", details.GetNodeList().Single().GetValue("{{FirstName}}"));
                        Click(f, "m_cmdBack");
                        Assert.True(f.TreeList.Visible);
                        // After Back, the button shows the resource key for Next again rather than
                        // Finish.
                        Assert.Equal("Common.Button.Next", Field<SimpleButton>(f, "m_cmdNext").Text);

                        Click(f, "m_cmdNext");
                        Field<DataTable>(f, "m_dtContact").Rows[0]["{{FirstName}}"] = "Annie";
                        // Answering No to the confirmation keeps the wizard open on the detail
                        // page, and the edit made just before this stays in the table.
                        PELDEBEXMessageBox.QueueAnswer(DialogResult.No);
                        Click(f, "m_cmdNext");
                        Assert.True(f.Visible);
                        PELDEBEXMessageBox.QueueAnswer(DialogResult.Yes);
                        Click(f, "m_cmdNext");
                    });

                    Assert.Equal(DialogResult.OK, result);
                    // One confirmation was declined and one accepted, so exactly two YesNo boxes
                    // were shown.
                    Assert.Equal(2, PELDEBEXMessageBox.Messages.Count(m => m.Buttons == MessageBoxButtons.YesNo));
                    BulkEmailInfo info = form.BulkEmail;
                    Assert.Equal("Harbor Expansion", info.Label);
                    Assert.Equal(new[] { "{{FirstName}}", "{{LastName}}", "{{FaxTelephone}}" }, info.SelectedTags.Select(t => t.Name));
                    BulkRecipient anna = info.BulkRecipients.Single();
                    Assert.Equal("anna.berg@nordwind.example", anna.EmailAddress);
                    // The cell edited in m_dtContact reaches both the tag value and the
                    // ReceiverName built from the name tags.
                    Assert.Equal("Annie", anna.Tags.Single(t => t.Name == "{{FirstName}}").Value);
                    Assert.Equal("Annie Berg", anna.ReceiverName);
                }
            });
        }

        [Theory]
        [InlineData(BulkMailType.Cluster, 15,
            "{{FirstName}}=Anna|{{Title}}=Ms.|{{MobileTelephone}}=+49 170 555 0102|{{Birth_Date}}=1985-03-14|{{Member_Level}}=Gold")]
        [InlineData(BulkMailType.Company, 6,
            "{{CompanyName}}=Nordwind Trading|{{CompanyTelephone}}=+49 40 555 1000|{{Founded_Year}}=1998|{{Key_Account}}=Yes")]
        public void EachMailingsTagPageOffersTheTagsThatBulkWorkerFills(BulkMailType type, int tagCount, string values)
        {
            TestHost.Run(() =>
            {
                using (frmBulkEmail form = new frmBulkEmail(true, type))
                {
                    form.InitRecipientList(new[] { type == BulkMailType.Company ? Nordwind : Anna });
                    DataTable grid = null;
                    Drive(form, f =>
                    {
                        IList<CheckEdit> boxes = Field<IList<CheckEdit>>(f, "m_tagList");
                        // Cluster mailings offer 15 tag boxes and company mailings 6; every box is
                        // checked so that all columns appear in the detail table.
                        Assert.Equal(tagCount, boxes.Count);
                        foreach (CheckEdit box in boxes)
                            box.Checked = true;
                        Click(f, "m_cmdNext");
                        // The table is read before Cancel, while the form still holds it; the
                        // values are compared after the dialog has closed.
                        grid = Field<DataTable>(f, "m_dtContact");
                        Click(f, "m_cmdCancel");
                    });

                    // Each "name=value" pair is split on '=', so no expected value may itself
                    // contain '=' or '|'.
                    foreach (string[] pair in values.Split('|').Select(p => p.Split('=')))
                        Assert.Equal(pair[1], grid.Rows[0][pair[0]]);
                }
            });
        }

        [Fact]
        public void WizardWithoutTagsFinishesFromTheDetailPageWithNoTags()
        {
            TestHost.Run(() =>
            {
                using (frmBulkEmail form = new frmBulkEmail(false, BulkMailType.Cluster))
                {
                    form.InitRecipientList(new[] { Anna });
                    DialogResult result = Drive(form, f =>
                    {
                        // With false as the first constructor argument, the first Next leads
                        // straight to the details and the second finishes without any tags.
                        Click(f, "m_cmdNext");
                        Click(f, "m_cmdNext");
                    });

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Empty(form.BulkEmail.SelectedTags);
                    Assert.Equal("anna.berg@nordwind.example", form.BulkEmail.BulkRecipients.Single().EmailAddress);
                }
            });
        }

        [Theory]
        [InlineData(BulkMailType.None)]
        [InlineData(BulkMailType.Unknown)]
        public void ListOnlyMailingsFinishInOneStepWithTheListedRecipients(BulkMailType type)
        {
            TestHost.Run(() =>
            {
                using (frmBulkEmail form = new frmBulkEmail(true, type))
                {
                    form.InitRecipientList(new[] { Anna, Nordwind, Sara });
                    DialogResult result = Drive(form, f =>
                    {
                        // For these mailing types the only page already offers Finish, and Back is
                        // hidden.
                        Assert.Equal("Common.Button.Finish", Field<SimpleButton>(f, "m_cmdNext").Text);
                        Assert.False(Field<SimpleButton>(f, "m_cmdBack").Visible);
                        Click(f, "m_cmdNext");
                    });

                    Assert.Equal(DialogResult.OK, result);
                    // OrderBy makes the check independent of recipient order; Sara has no address
                    // and is dropped, while the company is listed under its own address.
                    Assert.Equal(new[] { "anna.berg@nordwind.example Anna Berg Contact", "info@nordwind.example Nordwind Trading Company" },
                        form.BulkEmail.BulkRecipients.Select(r => r.EmailAddress + " " + r.ReceiverName + " " + r.EntityType).OrderBy(s => s));
                    Assert.All(form.BulkEmail.BulkRecipients, r => Assert.Empty(r.Tags));
                }
            });
        }

        [Theory]
        [InlineData(false, "", "")]
        [InlineData(true, "Spring Fair", "Spring Fair")]
        public void WizardLabelDefaultsToTheSelectedProjectOnlyWhileEmpty(bool projectSelected, string typed, string expected)
        {
            TestHost.Run(() =>
            {
                BusinessPanelModule.Selection = projectSelected ? new List<IEntityItem> { Anna, Harbor } : new List<IEntityItem> { Anna };
                using (frmBulkEmail form = new frmBulkEmail(true, BulkMailType.Cluster))
                {
                    // The text is typed before InitRecipientList, because that call applies the
                    // default only while the box is still empty.
                    Field<TextEdit>(form, "m_txtLabel").Text = typed;
                    form.InitRecipientList(new[] { Anna });
                    Assert.Equal(expected, Field<TextEdit>(form, "m_txtLabel").Text);
                }
            });
        }

        [Fact]
        public void TagPaletteLaysOutTagsDragsTheirMarkupAndOnlyHidesOnAUserClose()
        {
            TestHost.Run(() =>
            {
                frmBulkTags palette = new frmBulkTags();
                // Seven tags lay out five per row, 172 pixels apart from x = 8; the sixth wraps to
                // y = 42, a row height of 34. The size follows as a width of 16 + 172 × 5 = 876
                // and a height of 72 + 34 = 106.
                palette.SetTags(PaletteTags(7));
                List<Label> labels = Labels(palette);
                Assert.Equal("Tag 6", labels[6].Text);
                Assert.Equal(new Point(8 + 4 * 172, 8), labels[4].Location);
                Assert.Equal(new Point(8, 42), labels[5].Location);
                Assert.Equal(new Size(876, 106), palette.Size);

                // A second SetTags replaces the labels, and the form shrinks to 16 + 172 × 2 = 360
                // by 72 for one row of two.
                palette.SetTags(PaletteTags(2));
                Assert.Equal(2, Labels(palette).Count);
                Assert.Equal(new Size(360, 72), palette.Size);

                palette.Show();
                Assert.Equal("{{Markup1}}", DropFrom(Labels(palette)[1]));

                // A plain Close only hides the palette so it can be shown again; CloseForm is the
                // call that disposes it.
                palette.Close();
                Assert.False(palette.Visible);
                Assert.False(palette.IsDisposed);
                palette.CloseForm();
                Assert.True(palette.IsDisposed);
            });
        }

        [Theory]
        [InlineData("left", 20, 0)]
        [InlineData("left", -30, 0)]
        [InlineData("left", 21, 21)]
        [InlineData("right", 20, 0)]
        [InlineData("right", 21, 21)]
        [InlineData("top", 20, 0)]
        [InlineData("bottom", 20, 0)]
        [InlineData("bottom", 21, 21)]
        public void TagPaletteMovedNearAWorkingAreaEdgeSnapsToIt(string edge, int gap, int gapAfter)
        {
            TestHost.Run(() =>
            {
                frmBulkTags palette = new frmBulkTags();
                palette.SetTags(PaletteTags(2));
                palette.Show();
                Rectangle area = Screen.GetWorkingArea(palette);
                // Setting Location triggers the snapping. Gaps of 20 inside and 30 outside the
                // working area land on the edge, while a gap of 21 is left alone.
                palette.Location = Place(area, palette.Size, edge, gap);
                Assert.Equal(Place(area, palette.Size, edge, gapAfter), palette.Location);
                palette.CloseForm();
            });
        }

        [Fact]
        public void RecipientGridShowsTheTagValuesAndOkCopiesTheEditsIntoTheRecipients()
        {
            TestHost.Run(() =>
            {
                BulkEmailInfo info = Info("FirstName,LastName,Member_Level", "FirstName=Anna;LastName=Berg;Member_Level=Gold", "FirstName=Tom;LastName=Keller");
                DialogResult result = ShowGrid(info, grid =>
                {
                    // Column headers are taken from the tag labels ("key label"), and a tag a
                    // recipient lacks shows up as DBNull.
                    DataGrid view = Field<DataGrid>(grid, "m_gridContact");
                    DataTable table = (DataTable)view.DataSource;
                    Assert.Equal(new[] { "FirstName label", "LastName label", "Member_Level label" },
                        view.TableStyles[0].GridColumnStyles.Cast<DataGridColumnStyle>().Select(c => c.HeaderText));
                    Assert.Equal(new object[] { "Anna", "Berg", "Gold" }, table.Rows[0].ItemArray);
                    Assert.Equal(new object[] { "Tom", "Keller", DBNull.Value }, table.Rows[1].ItemArray);

                    PELDEBEXMessageBox.QueueAnswer(DialogResult.No);
                    Click(grid, "m_cmdOK");
                    // Declining the confirmation keeps the grid open, so it can still be edited
                    // before the second OK.
                    Assert.True(grid.Visible);
                    view[0, 0] = "Annie";
                    view[1, 2] = "Silver";
                    Click(grid, "m_cmdOK");
                });

                Assert.Equal(DialogResult.OK, result);
                // Only one message box is recorded across both OK clicks.
                Assert.Equal(MessageBoxButtons.YesNo, PELDEBEXMessageBox.Messages.Single().Buttons);
                Assert.Equal(new[] { "Annie", "Berg", "Gold" }, info.BulkRecipients[0].Tags.Select(t => t.Value));
                Assert.Equal("Annie Berg", info.BulkRecipients[0].ReceiverName);
                // Tom's "Silver" in Member_Level adds no tag, because he had no such tag to
                // update.
                Assert.Equal(new[] { "Tom", "Keller" }, info.BulkRecipients[1].Tags.Select(t => t.Value));
            });
        }

        [Fact]
        public void RecipientGridCancelLeavesTheRecipientsAsTheyWere()
        {
            TestHost.Run(() =>
            {
                BulkEmailInfo info = Info("FirstName,LastName", "FirstName=Anna;LastName=Berg");
                DialogResult result = ShowGrid(info, grid =>
                {
                    Field<DataGrid>(grid, "m_gridContact")[0, 0] = "Annie";
                    Click(grid, "m_cmdCancel");
                });

                Assert.Equal(DialogResult.Cancel, result);
                Assert.Equal(new[] { "Anna", "Berg" }, info.BulkRecipients[0].Tags.Select(t => t.Value));
                // The placeholder name from Info survives, which shows that Cancel copies nothing
                // back.
                Assert.Equal("Receiver", info.BulkRecipients[0].ReceiverName);
            });
        }

        [Theory]
        [InlineData("FullName", "FullName=Dr. Anna Berg", "Dr. Anna Berg")]
        [InlineData("FullName", "FullName=Dr. Anna Berg;FirstName=Anna;LastName=Berg", "Anna Berg")]
        [InlineData("FullName,FirstName", "FullName=Dr. Anna Berg;FirstName=Anna", "Dr. Anna Berg")]
        [InlineData("FirstName", "FirstName=Anna", "Receiver")]
        [InlineData("FirstName,LastName", "FirstName=Anna;LastName=", "Anna ")]
        public void RecipientGridOkSetsTheReceiverNameByTheNameTags(string selected, string tags, string expected)
        {
            TestHost.Run(() =>
            {
                // DefaultAnswer accepts every confirmation, so a single OK closes the grid.
                PELDEBEXMessageBox.DefaultAnswer = DialogResult.Yes;
                BulkEmailInfo info = Info(selected, tags);
                Assert.Equal(DialogResult.OK, ShowGrid(info, grid => Click(grid, "m_cmdOK")));
                // The cases show the rules. FirstName and LastName present on the recipient,
                // whether selected or not, give "First Last", even when Last is empty. Without
                // LastName, a FullName tag is used as it is. FirstName alone leaves the name
                // unchanged.
                Assert.Equal(expected, info.BulkRecipients[0].ReceiverName);
            });
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so the static selection set by one test does
            // not leak into the next.
            BusinessPanelModule.Selection = new List<IEntityItem>();
        }

        private static IEntityItem Item(EntityType type, string kind, string number, string name)
        {
            // Kind "2" and number "1" give 20000000-0000-0000-0000-000000000001. A number longer
            // than one digit overflows the last group, and the Guid constructor throws
            // FormatException.
            return new EntityItem(type, new Guid(kind + "0000000-0000-0000-0000-00000000000" + number), name);
        }

        private static T Field<T>(object owner, string name)
        {
            // GetField searches the runtime type for a non-public instance field. If it finds
            // none, it returns null and GetValue throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static void Click(Form form, string button)
        {
            // PerformClick raises Click as a user click would, so the form's own handlers and any
            // message boxes they show run synchronously.
            Field<SimpleButton>(form, button).PerformClick();
        }

        /// <summary>Shows the form modally and runs the action once it is up.</summary>
        private static DialogResult Drive<T>(T form, Action<T> action) where T : Form
        {
            // The action has to be registered before ShowDialog, because ShowDialog blocks until
            // the form closes. The action then runs from the modal loop's Idle event.
            TestHost.When(action);
            DialogResult result = form.ShowDialog();
            // A failing action only closes the form, which ends ShowDialog; Check then rethrows
            // its exception here so the test fails.
            TestHost.Check();
            return result;
        }

        private static DialogResult ShowGrid(BulkEmailInfo info, Action<frmRecipientGrid> action)
        {
            // The grid is disposed once ShowDialog returns, but the BulkEmailInfo it edited stays
            // with the caller.
            using (frmRecipientGrid grid = new frmRecipientGrid(info))
                return Drive(grid, action);
        }

        /// <summary>Recipients given as "Usage=value;..." (other names make custom-field tags).</summary>
        private static BulkEmailInfo Info(string selected, params string[] recipients)
        {
            BulkEmailInfo info = new BulkEmailInfo();
            info.AddRecipients(recipients.Select(spec =>
            {
                // The placeholder "Receiver" makes it visible whether OK rewrote the name.
                BulkRecipient recipient = new BulkRecipient { ReceiverName = "Receiver" };
                // "FirstName=Anna;LastName=" gives two tags, the second with an empty value. A
                // pair without '=' throws IndexOutOfRangeException.
                foreach (string[] pair in spec.Split(';').Select(p => p.Split('=')))
                {
                    BulkMailTag tag = NewTag(pair[0]);
                    tag.Value = pair[1];
                    recipient.Tags.Add(tag);
                }
                return recipient;
            }));
            // SelectedTags are new tag objects built from the same keys, separate from the
            // recipients' tags.
            info.SelectedTags = selected.Split(',').Select(NewTag).ToList();
            return info;
        }

        private static BulkMailTag NewTag(string key)
        {
            BulkMailTagUsage usage;
            // "FirstName" becomes label "FirstName label" with markup "{{FirstName}}"; a key that
            // does not parse as a BulkMailTagUsage is marked Attribute.
            return new BulkMailTag(key + " label", "{{" + key + "}}", false)
            {
                Usage = Enum.TryParse(key, out usage) ? usage : BulkMailTagUsage.Attribute
            };
        }

        private static List<BulkMailTag> PaletteTags(int count)
        {
            // Tag i has the label "Tag i" and the markup "{{Markupi}}", so dragging label 1 should
            // drop "{{Markup1}}".
            return Enumerable.Range(0, count).Select(i => new BulkMailTag("Tag " + i, "{{Markup" + i + "}}", false)).ToList();
        }

        private static List<Label> Labels(frmBulkTags palette)
        {
            // The labels are read from the palette's first child control, in Controls order, which
            // the index-based assertions rely on.
            return palette.Controls[0].Controls.OfType<Label>().ToList();
        }

        private static Point Place(Rectangle area, Size size, string edge, int gap)
        {
            // Only the named edge is offset by the gap; the other axis sits 300 or 400 pixels
            // inside the area, away from every other edge.
            int x = edge == "left" ? area.X + gap : edge == "right" ? area.Right - size.Width - gap : area.X + 300;
            int y = edge == "top" ? area.Y + gap : edge == "bottom" ? area.Bottom - size.Height - gap : area.Y + 400;
            return new Point(x, y);
        }

        /// <summary>
        /// Drags the label onto a target and returns the text dropped: the moves and the release are
        /// posted to Mono's queue (its internal XplatUI.PostMessage), the drop goes through X.
        /// </summary>
        private static string DropFrom(Label label)
        {
            Assembly forms = typeof(Control).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            // Msg is internal, so its Type is fetched by name to pick the right PostMessage
            // overload and to box the message codes.
            MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            // Every message is posted to the label's own handle, with zero wParam and lParam.
            Action<int> send = code => post.Invoke(null, new object[] { label.Handle, Enum.ToObject(msg, code), IntPtr.Zero, IntPtr.Zero });
            const int MouseMove = 0x200, LeftUp = 0x202;

            string dropped = null;
            // The target sits away from the palette and accepts drops; the cursor is placed at its
            // centre so that drag feedback starts over it.
            using (Form target = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(300, 600), Size = new Size(200, 200), AllowDrop = true })
            {
                // The release waits for two answered positions, so the source knows the target accepts.
                int overs = 0;
                target.DragEnter += (s, e) => { e.Effect = DragDropEffects.Copy; send(MouseMove); };
                target.DragOver += (s, e) => { e.Effect = DragDropEffects.Copy; send(++overs < 2 ? MouseMove : LeftUp); };
                // Only text data is read, so any other data format leaves dropped at null.
                target.DragDrop += (s, e) => dropped = e.Data.GetData(DataFormats.Text) as string;
                target.Show();
                Application.DoEvents();
                Cursor.Position = target.PointToScreen(new Point(100, 100));
                Application.DoEvents();
                // The two moves are posted before the press so they are already queued when the
                // drag loop starts.
                send(MouseMove);
                send(MouseMove);
                // OnMouseDown is protected, so it is invoked by reflection to raise the label's
                // MouseDown at (5, 5) with the left button.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(label, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                // The drag ends as the drop is sent; the data comes in round trips after.
                for (DateTime end = DateTime.Now.AddSeconds(5); dropped == null && DateTime.Now < end; System.Threading.Thread.Sleep(5))
                    Application.DoEvents();
            }
            // If nothing arrives within the 5 seconds of pumping, null is returned and the
            // caller's assertion fails.
            return dropped;
        }
    }
}
