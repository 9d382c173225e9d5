// Stand-in for ComponentOne's C1Ribbon (C1.Win.C1Ribbon), a commercial library that is not served.
// A small working replacement built on Windows Forms with only the members SPFlash's Form1 uses:
// the ribbon is a tool strip (application menu, configuration buttons) above a tab control whose
// pages hold one group box per ribbon group; the status bar is a StatusStrip.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1Ribbon
{
    /// <summary>
    /// Visual styles of a ribbon form (the stand-in draws one style only)
    /// </summary>
    public enum VisualStyle { Office2007Blue }

    /// <summary>
    /// A form that hosts a ribbon
    /// </summary>
    public class C1RibbonForm : Form
    {
        public VisualStyle VisualStyleHolder { get; set; }
    }

    /// <summary>
    /// A list of ribbon items that tells its owner when it changes
    /// </summary>
    public class RibbonItemCollection<T> : Collection<T> where T : RibbonItem
    {
        private readonly Action _changed;
        private int _updating;

        internal RibbonItemCollection(Action changed)
        {
            _changed = changed;
        }

        public void BeginUpdate()
        {
            _updating++;
        }

        public void EndUpdate()
        {
            if (--_updating <= 0)
            {
                _updating = 0;
                Changed();
            }
        }

        /// <summary>
        /// Remove every item and dispose it
        /// </summary>
        public void ClearAndDisposeItems()
        {
            var items = new List<T>(this);
            Clear();
            foreach (var item in items)
                item.Dispose();
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Changed();
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            Changed();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Changed();
        }

        private void Changed()
        {
            if (_updating == 0 && _changed != null)
                _changed();
        }
    }

    /// <summary>
    /// The ribbon: application menu and configuration buttons on top, tabs below
    /// </summary>
    public class C1Ribbon : Control, ISupportInitialize
    {
        private readonly ToolStrip _top = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private RibbonApplicationMenu _applicationMenu;
        private RibbonConfigToolBar _configToolBar;

        public C1Ribbon()
        {
            Dock = DockStyle.Top;
            Controls.Add(_tabs);
            Controls.Add(_top);
            Tabs = new RibbonItemCollection<RibbonTab>(() =>
            {
                _tabs.TabPages.Clear();
                foreach (var tab in Tabs)
                    _tabs.TabPages.Add(tab.Page);
            });
        }

        public RibbonItemCollection<RibbonTab> Tabs { get; private set; }

        public RibbonApplicationMenu ApplicationMenuHolder
        {
            get { return _applicationMenu; }
            set { _applicationMenu = value; FillTop(); }
        }

        public RibbonConfigToolBar ConfigToolBarHolder
        {
            get { return _configToolBar; }
            set
            {
                _configToolBar = value;
                value.Changed = FillTop;
                FillTop();
            }
        }

        public RibbonQat QatHolder { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private void FillTop()
        {
            var items = new List<RibbonItem>();
            if (_applicationMenu != null) items.Add(_applicationMenu);
            if (_configToolBar != null) items.AddRange(_configToolBar.Items);
            RibbonItem.Fill(_top.Items, items);
            if (_configToolBar != null)
                foreach (var item in _configToolBar.Items)
                    foreach (var part in item.Parts)
                    {
                        part.Alignment = ToolStripItemAlignment.Right;
                        part.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    }
        }
    }

    /// <summary>
    /// The drop-down menu at the left of the ribbon
    /// </summary>
    public class RibbonApplicationMenu : RibbonItem
    {
        private readonly ToolStripDropDownButton _button = new ToolStripDropDownButton();
        private readonly RibbonItem[] _separator1 = { new RibbonSeparator() }, _separator2 = { new RibbonSeparator() };

        public RibbonApplicationMenu()
        {
            Parts.Add(_button);
            Text = "File";
            LeftPaneItems = new RibbonItemCollection<RibbonItem>(FillMenu);
            RightPaneItems = new RibbonItemCollection<RibbonItem>(FillMenu);
            BottomPaneItems = new RibbonItemCollection<RibbonItem>(FillMenu);
        }

        public RibbonItemCollection<RibbonItem> LeftPaneItems { get; private set; }
        public RibbonItemCollection<RibbonItem> RightPaneItems { get; private set; }
        public RibbonItemCollection<RibbonItem> BottomPaneItems { get; private set; }
        public int DropDownWidth { get; set; }

        internal override void Update()
        {
            base.Update();
            _button.DisplayStyle = ToolStripItemDisplayStyle.Text;
        }

        private void FillMenu()
        {
            Fill(_button.DropDownItems, LeftPaneItems, _separator1, RightPaneItems, _separator2, BottomPaneItems);
        }
    }

    /// <summary>
    /// Buttons at the right of the ribbon's top strip
    /// </summary>
    public class RibbonConfigToolBar : RibbonItem
    {
        internal Action Changed;

        public RibbonConfigToolBar()
        {
            Items = new RibbonItemCollection<RibbonItem>(() => { if (Changed != null) Changed(); });
        }

        public RibbonItemCollection<RibbonItem> Items { get; private set; }
    }

    /// <summary>
    /// The quick access toolbar (not shown by the stand-in)
    /// </summary>
    public class RibbonQat : RibbonItem
    {
    }

    /// <summary>
    /// A ribbon tab: a tab page with its groups side by side
    /// </summary>
    public class RibbonTab : RibbonItem
    {
        internal readonly TabPage Page = new TabPage();
        private readonly FlowLayoutPanel _panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };

        public RibbonTab()
        {
            Page.Controls.Add(_panel);
            Groups = new RibbonItemCollection<RibbonGroup>(() =>
            {
                _panel.Controls.Clear();
                foreach (var group in Groups)
                    _panel.Controls.Add(group.Box);
            });
        }

        public RibbonItemCollection<RibbonGroup> Groups { get; private set; }

        internal override void Update()
        {
            Page.Text = Text;
            Page.Enabled = Enabled;
        }
    }

    /// <summary>
    /// A ribbon group: a group box holding a tool strip with the group's items
    /// </summary>
    public class RibbonGroup : RibbonItem
    {
        internal readonly GroupBox Box = new GroupBox();
        private readonly ToolStrip _strip = new ToolStrip
        {
            Location = new Point(3, 16), AutoSize = false, GripStyle = ToolStripGripStyle.Hidden, CanOverflow = false
        };

        public RibbonGroup()
        {
            Box.Controls.Add(_strip);
            Box.Height = 100;
            _strip.Layout += (s, e) =>
            {
                _strip.Size = new Size(_strip.GetPreferredSize(Size.Empty).Width, 80);
                Box.Width = _strip.Width + 8;
            };
            Items = new RibbonItemCollection<RibbonItem>(FillGroup);
        }

        public RibbonItemCollection<RibbonItem> Items { get; private set; }
        public string LauncherToolTip { get; set; }

        internal override void Update()
        {
            Box.Text = Text;
            Box.Visible = Visible;
        }

        /// <summary>
        /// Show the items side by side, labelled items stacked in columns of up to three
        /// </summary>
        private void FillGroup()
        {
            _strip.Items.Clear();
            FitPanel column = null;
            foreach (var item in Items)
            {
                if (item.Host == null)
                {
                    column = null;
                    foreach (var part in item.Parts)
                        _strip.Items.Add(part);
                    continue;
                }
                if (column == null || column.Controls.Count == 3)
                {
                    column = new FitPanel();
                    _strip.Items.Add(new ToolStripControlHost(column));
                }
                item.Host.Top = column.Controls.Count * 26;
                column.Controls.Add(item.Host);
            }
        }
    }

    /// <summary>
    /// The status bar, with a left and a right pane
    /// </summary>
    public class C1StatusBar : StatusStrip, ISupportInitialize
    {
        private readonly RibbonItem[] _spring = { new RibbonLabel() };

        public C1StatusBar()
        {
            Dock = DockStyle.Bottom;
            SizingGrip = false;
            ((ToolStripStatusLabel)_spring[0].Parts[0]).Spring = true;
            LeftPaneItems = new RibbonItemCollection<RibbonItem>(FillPanes);
            RightPaneItems = new RibbonItemCollection<RibbonItem>(FillPanes);
        }

        public RibbonItemCollection<RibbonItem> LeftPaneItems { get; private set; }
        public RibbonItemCollection<RibbonItem> RightPaneItems { get; private set; }
        public int RightPaneWidth { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private void FillPanes()
        {
            RibbonItem.Fill(Items, LeftPaneItems, _spring, RightPaneItems);
        }
    }
}
