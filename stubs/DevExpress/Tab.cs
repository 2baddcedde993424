// Stand-in for the DevExpress tab control (DevExpress.XtraTab): a Windows Forms TabControl with the
// DevExpress member names the module uses.
namespace DevExpress.XtraTab
{
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>
    /// Where the tab headers are drawn.
    /// </summary>
    public enum TabHeaderLocation
    {
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>
    /// One page of an XtraTabControl.
    /// </summary>
    public class XtraTabPage : TabPage
    {
    }

    /// <summary>
    /// A tab control; SelectedTabPage may be set before the page is added and takes effect then.
    /// </summary>
    public class XtraTabControl : TabControl, ISupportInitialize
    {
        private XtraTabPage pendingPage;

        public XtraTabPage SelectedTabPage
        {
            get { return SelectedTab as XtraTabPage; }
            set
            {
                if (value != null && TabPages.Contains(value))
                {
                    SelectedTab = value;
                    pendingPage = null;
                }
                else
                {
                    pendingPage = value;
                }
            }
        }

        public TabHeaderLocation HeaderLocation
        {
            get { return (TabHeaderLocation) Alignment; }
            set { Alignment = (TabAlignment) value; }
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (pendingPage != null && e.Control == pendingPage)
            {
                SelectedTabPage = pendingPage;
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            if (pendingPage != null)
            {
                SelectedTabPage = pendingPage;
            }
        }
    }
}
