// Stand-in for the DevExpress bar manager (DevExpress.XtraBars): each Bar becomes a ToolStrip on the
// manager's form (inside the dock control of its side) with a button per linked item; clicking a
// button, or PerformClick, raises the item's ItemClick.
namespace DevExpress.XtraBars
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    public enum BarDockStyle
    {
        None,
        Left,
        Top,
        Right,
        Bottom,
        Standalone
    }

    public enum BarItemPaintStyle
    {
        Standard,
        Caption,
        CaptionInMenu,
        CaptionGlyph
    }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    /// <summary>
    /// A command item; its toolbar buttons follow Caption, Glyph, PaintStyle and Enabled.
    /// </summary>
    public class BarItem : Component
    {
        private readonly List<ToolStripItem> buttons = new List<ToolStripItem>();
        private string caption;
        private Image glyph;
        private bool enabled = true;
        private BarItemPaintStyle paintStyle;

        public event ItemClickEventHandler ItemClick;

        public int Id { get; set; }

        public string Name { get; set; }

        public string Caption
        {
            get { return caption; }
            set { caption = value; UpdateButtons(); }
        }

        public Image Glyph
        {
            get { return glyph; }
            set { glyph = value; UpdateButtons(); }
        }

        public BarItemPaintStyle PaintStyle
        {
            get { return paintStyle; }
            set { paintStyle = value; UpdateButtons(); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; UpdateButtons(); }
        }

        /// <summary>
        /// Raises ItemClick as a click on the item's button does (nothing when disabled).
        /// </summary>
        public void PerformClick()
        {
            if (enabled)
            {
                OnItemClick(new ItemClickEventArgs(this));
            }
        }

        protected virtual void OnItemClick(ItemClickEventArgs e) => ItemClick?.Invoke(this, e);

        internal ToolStripItem CreateButton()
        {
            var button = new ToolStripButton { Name = Name };
            button.Click += (sender, e) => PerformClick();
            buttons.Add(button);
            UpdateButtons();
            return button;
        }

        internal void ForgetButtons() => buttons.Clear();

        private void UpdateButtons()
        {
            foreach (var button in buttons)
            {
                button.Text = caption;
                button.Image = glyph;
                button.Enabled = enabled;
                button.DisplayStyle = glyph == null || paintStyle == BarItemPaintStyle.Caption ? ToolStripItemDisplayStyle.Text
                    : paintStyle == BarItemPaintStyle.CaptionGlyph ? ToolStripItemDisplayStyle.ImageAndText
                    : ToolStripItemDisplayStyle.Image;
            }
        }
    }

    public class BarButtonItem : BarItem
    {
    }

    /// <summary>
    /// A link from a bar to an item.
    /// </summary>
    public class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    /// <summary>
    /// A simple list with AddRange, shared by the bar collections.
    /// </summary>
    public class BarList<T> : IEnumerable<T>
    {
        private readonly List<T> list = new List<T>();

        public int Count => list.Count;

        public T this[int index] => list[index];

        public void Add(T item) => list.Add(item);

        public void AddRange(T[] items) => list.AddRange(items);

        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BarOptions
    {
        public bool AllowQuickCustomization { get; set; } = true;
        public bool DisableClose { get; set; }
        public bool DisableCustomization { get; set; }
        public bool DrawDragBorder { get; set; } = true;
        public bool UseWholeRow { get; set; }
    }

    /// <summary>
    /// A toolbar.
    /// </summary>
    public class Bar
    {
        public string BarName { get; set; }

        public string Text { get; set; }

        public int DockCol { get; set; }

        public int DockRow { get; set; }

        public BarDockStyle DockStyle { get; set; } = BarDockStyle.Top;

        public BarList<LinkPersistInfo> LinksPersistInfo { get; } = new BarList<LinkPersistInfo>();

        public BarOptions OptionsBar { get; } = new BarOptions();

        /// <summary>
        /// The ToolStrip that shows this bar once the manager has a form (stand-in only).
        /// </summary>
        public ToolStrip ToolStrip { get; internal set; }
    }

    /// <summary>
    /// The area at one side of the form where bars dock.
    /// </summary>
    public class BarDockControl : Control
    {
    }

    /// <summary>
    /// Puts its bars on Form: built when Form is set outside BeginInit/EndInit, or at EndInit.
    /// </summary>
    public class BarManager : Component, ISupportInitialize
    {
        private Control form;
        private bool initializing;

        public BarManager()
        {
        }

        public BarManager(IContainer container)
        {
            container?.Add(this);
        }

        public BarList<Bar> Bars { get; } = new BarList<Bar>();

        public BarList<BarItem> Items { get; } = new BarList<BarItem>();

        public BarList<BarDockControl> DockControls { get; } = new BarList<BarDockControl>();

        public int MaxItemId { get; set; }

        public Control Form
        {
            get { return form; }
            set
            {
                form = value;
                if (!initializing)
                {
                    BuildToolbars();
                }
            }
        }

        public void BeginInit() => initializing = true;

        public void EndInit()
        {
            initializing = false;
            BuildToolbars();
        }

        /// <summary>
        /// Each bar becomes a WinForms ToolStrip whose buttons carry only caption, glyph and
        /// enabled state; DockCol, DockRow, OptionsBar and MaxItemId are stored but never read in
        /// this stub, whereas the real bar manager draws its own bars and uses these values for
        /// their layout and customization.
        /// </summary>
        private void BuildToolbars()
        {
            foreach (var item in Items.Concat(Bars.SelectMany(b => b.LinksPersistInfo.Select(l => l.Item))))
            {
                item.ForgetButtons();
            }
            foreach (var bar in Bars)
            {
                if (bar.ToolStrip != null)
                {
                    bar.ToolStrip.Parent?.Controls.Remove(bar.ToolStrip);
                    bar.ToolStrip.Dispose();
                    bar.ToolStrip = null;
                }
                if (form == null)
                {
                    continue;
                }
                var strip = new ToolStrip { Name = bar.BarName, Text = bar.Text, GripStyle = ToolStripGripStyle.Hidden };
                foreach (var link in bar.LinksPersistInfo)
                {
                    strip.Items.Add(link.Item.CreateButton());
                }
                // None and Standalone both end up as a top-docked strip in this stub; the real
                // manager floats a bar with None and puts a Standalone bar into a standalone dock
                // control.
                var dock = bar.DockStyle == BarDockStyle.Left ? DockStyle.Left
                    : bar.DockStyle == BarDockStyle.Right ? DockStyle.Right
                    : bar.DockStyle == BarDockStyle.Bottom ? DockStyle.Bottom : DockStyle.Top;
                var host = DockControls.FirstOrDefault(d => d.Dock == dock);
                strip.Dock = host != null ? DockStyle.Fill : dock;
                (host ?? form).Controls.Add(strip);
                bar.ToolStrip = strip;
            }
        }
    }
}
