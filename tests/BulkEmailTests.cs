using System.Collections.Generic;
using System.Windows.Forms;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Shell;
using Xunit;

namespace PELDEBEX.Client.Email.Action.Tests
{
    public class BulkEmailTests
    {
        private const string Module = "Email.Action.Modules.EmailAction";

        [Fact]
        public void EmptySelectionShowsNoFormAndComposesNothing()
        {
            TestHost.Run(() =>
            {
                bool formShown = false;
                TestHost.When<Form>(form => { formShown = form != Global.Global.FrmMain; });
                Actions.PerformAction("BulkEmail", Module, null, new MultiEntityArgs(new List<IEntityItem>()));
                Application.DoEvents();

                Assert.False(formShown);
                Assert.Null(EmailEditorModule.LastRequest);
            });
        }
    }
}
