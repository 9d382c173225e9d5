// Stand-in for ComponentOne's C1Ribbon (C1.Win.C1Ribbon), a commercial library that is not served.
// The ribbon items: each one shows itself through one or more Windows Forms tool strip items (its parts).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1Ribbon
{
    public enum SupportedGroupSizing { TextAlwaysVisible }

    public enum TextImageRelation { ImageBeforeText }

    public enum FontPadding { NoPadding }

    /// <summary>
    /// Common base of all ribbon items
    /// </summary>
    [ToolboxItem(false)]
    public class RibbonItem : Component
    {
        private string _text;
        private bool _enabled = true, _visible = true;
        private Image _smallImage, _largeImage;

        /// <summary>
        /// The Windows Forms items showing this item; the first shows its text and image
        /// </summary>
        internal readonly List<ToolStripItem> Parts = new List<ToolStripItem>();

        /// <summary>
        /// Labelled items (combo and edit boxes) show as this panel: the label, then the field
        /// </summary>
        internal FitPanel Host;
        private Label _labelControl;
        private int _gap;

        public string Name { get; set; }
        public string ToolTip { get; set; }
        public event EventHandler Click;

        public virtual string Text
        {
            get { return _text; }
            set { _text = value; Update(); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; Update(); }
        }

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; Update(); }
        }

        public Image SmallImage
        {
            get { return _smallImage; }
            set { _smallImage = value; Update(); }
        }

        public Image LargeImage
        {
            get { return _largeImage; }
            set { _largeImage = value; Update(); }
        }

        internal void OnClick()
        {
            if (Click != null) Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Show the item's state on its parts
        /// </summary>
        internal virtual void Update()
        {
            if (Host != null)
            {
                Host.Enabled = _enabled;
                Host.Visible = _visible;
            }
            foreach (var part in Parts)
            {
                part.Enabled = _enabled;
                part.Available = _visible;
                if (part is ToolStripControlHost) ((ToolStripControlHost)part).Control.Visible = _visible;
            }
            if (Parts.Count == 0 || Parts[0] is ToolStripControlHost) return;
            var large = _largeImage != null && Parts[0].DisplayStyle != ToolStripItemDisplayStyle.Text;
            Parts[0].Text = large ? TwoLines(_text) : _text;
            Parts[0].Image = _largeImage ?? _smallImage;
            Parts[0].ImageScaling = ToolStripItemImageScaling.None;
            Parts[0].TextImageRelation = large
                                             ? System.Windows.Forms.TextImageRelation.ImageAboveText
                                             : System.Windows.Forms.TextImageRelation.ImageBeforeText;
            Parts[0].ToolTipText = ToolTip;
            Parts[0].Size = Parts[0].GetPreferredSize(Size.Empty);
            if (Parts[0].Owner != null) Parts[0].Owner.PerformLayout();
        }

        /// <summary>
        /// Large buttons show their text on two lines, broken at the space nearest the middle
        /// </summary>
        private static string TwoLines(string text)
        {
            int split = -1;
            for (int i = 0; text != null && i < text.Length; i++)
                if (text[i] == ' ' && (split < 0 || Math.Abs(2 * i - text.Length) < Math.Abs(2 * split - text.Length)))
                    split = i;
            return split < 0 ? text : text.Substring(0, split) + "\n" + text.Substring(split + 1);
        }

        internal void AddLabelled(Control field)
        {
            _labelControl = new Label { AutoSize = true, Location = new Point(0, 4) };
            Host = new FitPanel();
            Host.Controls.Add(_labelControl);
            Host.Controls.Add(field);
            Host.Layout += (s, e) => field.Left = _labelControl.Right + 4 + _gap;
        }

        internal void SetLabel(string text, int gap)
        {
            _gap = gap;
            _labelControl.Text = text;
            Host.PerformLayout();
        }

        /// <summary>
        /// Put the parts of the items into a tool strip item list
        /// </summary>
        internal static void Fill(ToolStripItemCollection target, params IEnumerable<RibbonItem>[] lists)
        {
            target.Clear();
            foreach (var list in lists)
                foreach (var item in list)
                    foreach (var part in item.Parts)
                        target.Add(part);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var part in Parts)
                    part.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A push button
    /// </summary>
    public class RibbonButton : RibbonItem
    {
        public RibbonButton() : this(null)
        {
        }

        public RibbonButton(string text) : this(text, null, null)
        {
        }

        public RibbonButton(string text, Image smallImage, Image largeImage)
        {
            Parts.Add(new ToolStripButton());
            Parts[0].Click += (s, e) => OnClick();
            Text = text;
            SmallImage = smallImage;
            LargeImage = largeImage;
        }

        /// <summary>
        /// Stored only: it has no effect on how the button is drawn or sized in this stub. In
        /// C1Ribbon it sets which sizes the button may take when its group is resized.
        /// </summary>
        public SupportedGroupSizing SupportedGroupSizing { get; set; }
    }

    /// <summary>
    /// A button that stays pressed until it is clicked again
    /// </summary>
    public class RibbonToggleButton : RibbonItem
    {
        private readonly ToolStripButton _button = new ToolStripButton { CheckOnClick = true };
        private bool _pressed;

        public RibbonToggleButton()
        {
            Parts.Add(_button);
            _button.CheckedChanged += (s, e) => Pressed = _button.Checked;
        }

        public event EventHandler PressedChanged;

        public bool Pressed
        {
            get { return _pressed; }
            set
            {
                if (_pressed == value) return;
                _pressed = value;
                _button.Checked = value;
                if (PressedChanged != null) PressedChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A button with a drop-down list of buttons
    /// </summary>
    public class RibbonSplitButton : RibbonItem
    {
        public RibbonSplitButton()
        {
            var button = new ToolStripSplitButton();
            Parts.Add(button);
            button.ButtonClick += (s, e) => OnClick();
            Items = new RibbonItemCollection<RibbonItem>(() => Fill(button.DropDownItems, Items));
        }

        public RibbonItemCollection<RibbonItem> Items { get; private set; }
        /// <summary>
        /// Stored only and never shown by this stub.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// The items of a combo box, looked up by their text
    /// </summary>
    public class RibbonComboBoxItemCollection : RibbonItemCollection<RibbonItem>
    {
        internal RibbonComboBoxItemCollection(Action changed) : base(changed)
        {
        }

        public void Add(string text)
        {
            Add(new RibbonButton(text));
        }

        public int IndexOf(string text)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Text == text) return i;
            return -1;
        }
    }

    /// <summary>
    /// A labelled drop-down list
    /// </summary>
    public class RibbonComboBox : RibbonItem
    {
        private readonly ComboBox _combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private string _label;
        private RibbonItem _selected;
        private bool _syncing;

        public RibbonComboBox()
        {
            AddLabelled(_combo);
            Items = new RibbonComboBoxItemCollection(Sync);
            _combo.SelectedIndexChanged += (s, e) => { if (!_syncing) SelectedIndex = _combo.SelectedIndex; };
            _combo.TextChanged += (s, e) => { if (!_syncing && TextChanged != null) TextChanged(this, e); };
            _combo.GotFocus += (s, e) => { if (GotFocus != null) GotFocus(this, e); };
            _combo.LostFocus += (s, e) => { if (LostFocus != null) LostFocus(this, e); };
        }

        public event EventHandler SelectedIndexChanged, TextChanged, GotFocus, LostFocus;

        public RibbonComboBoxItemCollection Items { get; private set; }
        public int GapBeforeTextArea { get; set; }

        public string Label
        {
            get { return _label; }
            set { _label = value; SetLabel(value, GapBeforeTextArea); }
        }

        public int MaxLength
        {
            get { return _combo.MaxLength; }
            set { _combo.MaxLength = value; }
        }

        public int TextAreaWidth
        {
            get { return _combo.Width - 40; }
            set
            {
                _combo.Width = value + 40;
                SetLabel(_label, GapBeforeTextArea);
            }
        }

        public bool DroppedDown
        {
            get { return _combo.DroppedDown; }
        }

        /// <summary>
        /// Reading gives the selected item's text, or an empty string when nothing is selected.
        /// Setting Text goes to the inherited setter, whose value this getter never returns and
        /// which leaves the list untouched. In C1Ribbon, Text reads and writes the text in the
        /// combo box's edit area.
        /// </summary>
        public override string Text
        {
            get { return _selected != null ? _selected.Text : String.Empty; }
        }

        public RibbonItem SelectedItem
        {
            get { return Items.Contains(_selected) ? _selected : null; }
        }

        /// <summary>
        /// Index of the selected item, -1 for none (also when the selected item was removed)
        /// </summary>
        public int SelectedIndex
        {
            get { return Items.IndexOf(_selected); }
            set
            {
                var item = value >= 0 && value < Items.Count ? Items[value] : null;
                if (item == SelectedItem) return;
                _selected = item;
                Select();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        private void Sync()
        {
            _syncing = true;
            _combo.Items.Clear();
            foreach (var item in Items)
                _combo.Items.Add(item.Text);
            Select();
        }

        private void Select()
        {
            _syncing = true;
            if (SelectedIndex < _combo.Items.Count) _combo.SelectedIndex = SelectedIndex;
            _syncing = false;
        }
    }

    /// <summary>
    /// A labelled text box
    /// </summary>
    public class RibbonEditBox : RibbonItem
    {
        private readonly TextBox _box = new TextBox();
        private string _label;

        public RibbonEditBox()
        {
            AddLabelled(_box);
        }

        public int GapBeforeTextArea { get; set; }

        public string Label
        {
            get { return _label; }
            set { _label = value; SetLabel(value, GapBeforeTextArea); }
        }

        public int MaxLength
        {
            get { return _box.MaxLength; }
            set { _box.MaxLength = value; }
        }

        public override string Text
        {
            get { return _box.Text; }
            set { _box.Text = value; }
        }

    }

    /// <summary>
    /// An item of a gallery
    /// </summary>
    public class RibbonGalleryItem : RibbonItem
    {
        public RibbonGalleryItem(string text, Image image)
        {
            Text = text;
            LargeImage = image;
        }

        /// <summary>
        /// TextImageRelation, FontPadding and VerticalLayout are stored only here. The gallery's
        /// list box shows each item's text without its image, while C1Ribbon's gallery draws each
        /// item's image and lays it out by these settings.
        /// </summary>
        public TextImageRelation TextImageRelation { get; set; }
        public FontPadding FontPadding { get; set; }
        public bool VerticalLayout { get; set; }
    }

    /// <summary>
    /// A gallery: a list to pick one item from, with its menu items (such as a filter) below it
    /// </summary>
    public class RibbonGallery : RibbonItem
    {
        private readonly FitPanel _panel = new FitPanel { Fixed = true };
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private RibbonGalleryItem _selected;
        private Size _itemSize = new Size(200, 56);
        private int _visibleItems = 1;
        private bool _syncing;

        public RibbonGallery()
        {
            _panel.Controls.Add(_list);
            Parts.Add(new ToolStripControlHost(_panel) { AutoSize = false });
            Items = new RibbonItemCollection<RibbonGalleryItem>(Sync);
            MenuItems = new RibbonItemCollection<RibbonItem>(() =>
            {
                foreach (var item in MenuItems)
                {
                    item.Host.Dock = DockStyle.Bottom;
                    _panel.Controls.Add(item.Host);
                }
            });
            _list.SelectedIndexChanged += (s, e) => { if (!_syncing) SelectedIndex = _list.SelectedIndex; };
            SetSize();
        }

        public event EventHandler SelectedIndexChanged;

        public RibbonItemCollection<RibbonGalleryItem> Items { get; private set; }
        public RibbonItemCollection<RibbonItem> MenuItems { get; private set; }
        /// <summary>
        /// Stored only: the list box this stub draws ignores it, unlike C1Ribbon, where it places
        /// each gallery item's image relative to its text.
        /// </summary>
        public TextImageRelation TextImageRelation { get; set; }

        public Font Font
        {
            get { return _list.Font; }
            set { _list.Font = value; }
        }

        public Size ItemSize
        {
            get { return _itemSize; }
            set { _itemSize = value; SetSize(); }
        }

        public int VisibleItems
        {
            get { return _visibleItems; }
            set { _visibleItems = value; SetSize(); }
        }

        public RibbonGalleryItem SelectedItem
        {
            get { return Items.Contains(_selected) ? _selected : null; }
        }

        /// <summary>
        /// Index of the selected item, -1 for none (also when the selected item was removed)
        /// </summary>
        public int SelectedIndex
        {
            get { return Items.IndexOf(_selected); }
            set
            {
                var item = value >= 0 && value < Items.Count ? Items[value] : null;
                if (item == SelectedItem) return;
                _selected = item;
                Select();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        private void SetSize()
        {
            Parts[0].Size = _panel.Size = new Size(_itemSize.Width, _itemSize.Height * _visibleItems + 24);
        }

        private void Sync()
        {
            _syncing = true;
            _list.Items.Clear();
            foreach (var item in Items)
                _list.Items.Add(item.Text);
            Select();
        }

        private void Select()
        {
            _syncing = true;
            if (SelectedIndex < _list.Items.Count) _list.SelectedIndex = SelectedIndex;
            _syncing = false;
        }
    }

    /// <summary>
    /// An entry of the application menu's list, showing the item it holds
    /// </summary>
    public class RibbonListItem : RibbonItem
    {
        public RibbonListItem() : this(null)
        {
        }

        public RibbonListItem(RibbonItem item)
        {
            Parts.Add(item is RibbonSeparator ? (ToolStripItem)new ToolStripSeparator() : new ToolStripMenuItem());
            Parts[0].Click += (s, e) => OnClick();
            Items = new RibbonItemCollection<RibbonItem>(() => Text = Items.Count > 0 ? Items[0].Text : null);
            if (item != null) Items.Add(item);
        }

        public RibbonItemCollection<RibbonItem> Items { get; private set; }

        public bool AllowSelection
        {
            get { return Enabled; }
            set { Enabled = value; }
        }
    }

    /// <summary>
    /// A text label
    /// </summary>
    public class RibbonLabel : RibbonItem
    {
        public RibbonLabel() : this(null)
        {
        }

        public RibbonLabel(string text)
        {
            Parts.Add(new ToolStripStatusLabel());
            Text = text;
        }
    }

    /// <summary>
    /// A separator line
    /// </summary>
    public class RibbonSeparator : RibbonItem
    {
        public RibbonSeparator()
        {
            Parts.Add(new ToolStripSeparator());
        }
    }

    /// <summary>
    /// A progress bar (0 to 100)
    /// </summary>
    public class RibbonProgressBar : RibbonItem
    {
        private readonly ToolStripProgressBar _bar = new ToolStripProgressBar();

        public RibbonProgressBar()
        {
            Parts.Add(_bar);
        }

        public int Width
        {
            get { return _bar.Width; }
            set { _bar.Width = value; }
        }

        public int Value
        {
            get { return _bar.Value; }
            set { _bar.Value = value; }
        }
    }

    /// <summary>
    /// A panel whose preferred size is its size (when fixed) or the bounds of its controls,
    /// so that a tool strip hosting it gives it that size
    /// </summary>
    internal class FitPanel : Panel
    {
        internal bool Fixed;

        public override Size GetPreferredSize(Size proposedSize)
        {
            if (Fixed) return Size;
            var size = Size.Empty;
            foreach (Control control in Controls)
                size = new Size(Math.Max(size.Width, control.Right), Math.Max(size.Height, control.Bottom));
            return size;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (!Fixed) Size = GetPreferredSize(Size.Empty);
        }
    }
}
