// Stand-in for the DevExpress editor controls (DevExpress.XtraEditors and its Controls and
// Repository namespaces): thin Windows Forms controls with the members the module calls.
namespace DevExpress.XtraEditors
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using DevExpress.Utils;
    using DevExpress.XtraEditors.Repository;

    /// <summary>
    /// A form with an appearance bag; its font is applied when the form loads.
    /// </summary>
    public class XtraForm : Form
    {
        public AppearanceObject Appearance { get; } = new AppearanceObject();

        protected override void OnLoad(EventArgs e)
        {
            if (Appearance.Options.UseFont && Appearance.Font != null)
            {
                Font = Appearance.Font;
            }
            base.OnLoad(e);
        }
    }

    /// <summary>
    /// A push button.
    /// </summary>
    public class SimpleButton : Button
    {
    }

    /// <summary>
    /// How a label control sizes itself to its text.
    /// </summary>
    public enum LabelAutoSizeMode
    {
        Default,
        None,
        Horizontal,
        Vertical
    }

    /// <summary>
    /// A label; Vertical auto-size keeps the width and grows the height to the wrapped text.
    /// </summary>
    public class LabelControl : Label
    {
        private LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.Default;

        public LabelControl()
        {
            AutoSize = true;
        }

        public LabelAutoSizeMode AutoSizeMode
        {
            get { return autoSizeMode; }
            set
            {
                autoSizeMode = value;
                AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal;
                FitHeight();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            FitHeight();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitHeight();
        }

        private void FitHeight()
        {
            if (autoSizeMode != LabelAutoSizeMode.Vertical || Width <= 0)
            {
                return;
            }
            var size = TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(Width, int.MaxValue),
                TextFormatFlags.WordBreak);
            var height = Math.Max(size.Height, Font.Height);
            if (Height != height)
            {
                Height = height;
            }
        }
    }

    /// <summary>
    /// A single-line text box.
    /// </summary>
    public class TextEdit : TextBox
    {
    }

    /// <summary>
    /// A check box whose caption and auto width are also reachable through Properties.
    /// </summary>
    public class CheckEdit : CheckBox
    {
        public CheckEdit()
        {
            Properties = new RepositoryItemCheckEdit(this);
        }

        public RepositoryItemCheckEdit Properties { get; }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Properties?.FitWidth();
        }
    }

    /// <summary>
    /// A plain panel.
    /// </summary>
    public class PanelControl : Panel, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// A scrolling container (auto-scroll on by default).
    /// </summary>
    public class XtraScrollableControl : ScrollableControl
    {
        public XtraScrollableControl()
        {
            AutoScroll = true;
        }
    }

    /// <summary>
    /// One side of a SplitContainerControl.
    /// </summary>
    public class SplitGroupPanel : PanelControl
    {
    }

    /// <summary>
    /// Two panels side by side with a movable splitter; SplitterPosition is the left panel's width.
    /// </summary>
    public class SplitContainerControl : PanelControl
    {
        private readonly Splitter splitter;

        public SplitContainerControl()
        {
            Panel1 = new SplitGroupPanel { Dock = DockStyle.Left, Width = 150 };
            Panel2 = new SplitGroupPanel { Dock = DockStyle.Fill };
            splitter = new Splitter { Dock = DockStyle.Left, Width = 5 };
            // Docking runs from the last added control, so Panel1 takes the left edge first.
            Controls.Add(Panel2);
            Controls.Add(splitter);
            Controls.Add(Panel1);
        }

        public SplitGroupPanel Panel1 { get; }

        public SplitGroupPanel Panel2 { get; }

        public int SplitterPosition
        {
            get { return Panel1.Width; }
            set { Panel1.Width = value; }
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>
    /// Border styles of editors.
    /// </summary>
    public enum BorderStyles
    {
        Default,
        NoBorder,
        Simple,
        Flat,
        HotFlat,
        UltraFlat,
        Style3D,
        Office2003
    }

    /// <summary>
    /// How a picture editor fits its image.
    /// </summary>
    public enum PictureSizeMode
    {
        Clip,
        Stretch,
        Zoom,
        Squeeze,
        StretchHorizontal,
        StretchVertical
    }
}

namespace DevExpress.XtraEditors.Repository
{
    using DevExpress.XtraEditors.Controls;

    /// <summary>
    /// Settings of an in-place cell editor.
    /// </summary>
    public class RepositoryItem
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// An image cell editor (the stand-in tree list shows image cells as blank text).
    /// </summary>
    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public BorderStyles BorderStyle { get; set; }
        public PictureSizeMode SizeMode { get; set; }
    }

    /// <summary>
    /// Settings of a CheckEdit: Caption is its text, AutoWidth sizes it to the text.
    /// </summary>
    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private readonly CheckEdit owner;
        private bool autoWidth;

        public RepositoryItemCheckEdit()
        {
        }

        internal RepositoryItemCheckEdit(CheckEdit owner)
        {
            this.owner = owner;
        }

        public string Caption
        {
            get { return owner?.Text; }
            set
            {
                if (owner != null)
                {
                    owner.Text = value;
                }
            }
        }

        public bool AutoWidth
        {
            get { return autoWidth; }
            set
            {
                autoWidth = value;
                FitWidth();
            }
        }

        internal void FitWidth()
        {
            if (autoWidth && owner != null)
            {
                owner.Width = owner.GetPreferredSize(System.Drawing.Size.Empty).Width;
            }
        }
    }
}
