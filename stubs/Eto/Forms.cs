// Stand-in for Eto.Forms: controls hold their values and raise their events when a value is set or a
// button is clicked; nothing is shown on screen.
// The one test hook: Window.ModalShown is called with each dialog that ShowModal opens, so a test can reach
// the open dialog (Children lists its controls) and act as the user (set values, PerformClick) before
// ShowModal returns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum VerticalAlignment { Stretch, Top, Center, Bottom }
    public enum TextAlignment { Left, Center, Right }
    public enum WindowStyle { Default, None, Utility }

    public class MouseEventArgs : EventArgs { public bool Handled { get; set; } }

    public abstract class Control
    {
        Size _size;
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        /// <summary>The container this control was put in.</summary>
        public Container Parent { get; internal set; }
        public Size Size
        {
            get { return _size; }
            set { if (_size.Width == value.Width && _size.Height == value.Height) return; _size = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
        }
        public int Height { get { return _size.Height; } set { Size = new Size(_size.Width, value); } }
        public event EventHandler<EventArgs> SizeChanged;
        public event EventHandler<MouseEventArgs> MouseDoubleClick;
        public event EventHandler<EventArgs> LostFocus;

        /// <summary>Every control below this one (direct and nested), for a test acting as the user.</summary>
        public virtual IEnumerable<Control> Children => Enumerable.Empty<Control>();
    }

    public abstract class Container : Control
    {
        protected abstract IEnumerable<Control> Controls { get; }
        /// <summary>
        /// This does nothing here, whereas Eto's UpdateLayout lays out the container's children.
        /// </summary>
        public void UpdateLayout() { }
        internal T Adopt<T>(T control) where T : Control { if (control != null) control.Parent = this; return control; }
        public override IEnumerable<Control> Children =>
            Controls.Where(c => c != null).SelectMany(c => new[] { c }.Concat(c.Children));
    }

    public class Panel : Container
    {
        Control _content;
        public Control Content { get { return _content; } set { _content = Adopt(value); } }
        public Padding Padding { get; set; }
        protected override IEnumerable<Control> Controls { get { yield return _content; } }
    }

    public class Scrollable : Panel { }

    public class Window : Panel
    {
        /// <summary>Test hook: called with each dialog ShowModal opens (see the top of this file).</summary>
        public static Action<Window> ModalShown;
        public string Title { get; set; }
        public Size ClientSize { get; set; }
        public bool Resizable { get; set; }
        public bool Maximizable { get; set; }
        public bool Minimizable { get; set; }
        public bool ShowInTaskbar { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public bool IsOpen { get; protected set; }
        public event EventHandler<EventArgs> Closed;
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// This does nothing here, whereas Eto's Dispose releases the control's native resources.
        /// </summary>
        public void Dispose() { }
        protected void OpenModal()
        {
            IsOpen = true;
            ModalShown?.Invoke(this);
        }
    }

    public class Dialog : Window
    {
        public Button AbortButton { get; set; }
        public Button DefaultButton { get; set; }
        /// <summary>
        /// Unlike Eto, where ShowModal blocks until the user closes the dialog, this returns as
        /// soon as the ModalShown hook returns and closes the dialog itself, so the hook must do
        /// all the user's work first.
        /// </summary>
        public void ShowModal(Control owner = null) { OpenModal(); Close(); }
    }

    /// <summary>A dialog that gives a result: what its buttons set before it closes.</summary>
    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }
        public new T ShowModal(Control owner = null) { base.ShowModal(owner); return Result; }
    }

    public class Label : Control
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public WrapMode Wrap { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public class Button : Control
    {
        public string Text { get; set; }
        public event EventHandler<EventArgs> Click;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class CheckBox : Control
    {
        bool? _checked = false;
        public string Text { get; set; }
        public bool ThreeState { get; set; }
        public bool? Checked
        {
            get { return _checked; }
            set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> CheckedChanged;
    }

    /// <summary>A radio button; those made with the same controller are one group, where checking one unchecks the others.</summary>
    public class RadioButton : Control
    {
        readonly List<RadioButton> _group;
        bool _checked;
        public RadioButton(RadioButton controller = null) { _group = controller?._group ?? new List<RadioButton>(); _group.Add(this); }
        public string Text { get; set; }
        public bool Checked
        {
            get { return _checked; }
            // Unlike Eto's RadioButton, no CheckedChanged event is raised, neither for this button
            // nor for the others in the group it unchecks.
            set { _checked = value; if (value) foreach (var other in _group) if (other != this) other._checked = false; }
        }
    }

    public class Slider : Control
    {
        int _value;
        public int Width { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; } = 100;
        public int Value
        {
            get { return _value; }
            set { value = Math.Max(MinValue, Math.Min(MaxValue, value)); if (_value == value) return; _value = value; ValueChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> ValueChanged;
    }

    public class ImageView : Control
    {
        public Image Image { get; set; }
        /// <summary>
        /// This property hides Control.Size rather than setting it, so it does not raise
        /// SizeChanged and Control.Size keeps its own value. In Eto, ImageView's size is the
        /// control's size.
        /// </summary>
        public Size Size { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
    }

    public class ListBox : Control
    {
        IEnumerable<object> _dataStore = new object[0];
        public IEnumerable<object> DataStore { get { return _dataStore; } set { _dataStore = value ?? new object[0]; SelectedIndex = -1; } }
        public int SelectedIndex { get; set; } = -1;
        public object SelectedValue => SelectedIndex >= 0 ? _dataStore.ElementAtOrDefault(SelectedIndex) : null;
    }

    public class TableCell
    {
        public TableCell() { }
        public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
        public Control Control { get; set; }
        public bool ScaleWidth { get; set; }
        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        public TableRow() { }
        public TableRow(params TableCell[] cells) { if (cells != null) Cells.AddRange(cells.Select(c => c ?? new TableCell())); }
        public List<TableCell> Cells { get; } = new List<TableCell>();
        public bool ScaleHeight { get; set; }
        public static implicit operator TableRow(Control control) => new TableRow(new TableCell(control));
    }

    public class TableLayout : Container
    {
        public TableLayout() { }
        public TableLayout(params TableRow[] rows) { Rows.AddRange(rows); }
        public List<TableRow> Rows { get; } = new List<TableRow>();
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        /// <summary>
        /// Controls placed in a table are never adopted, so their Parent stays null, unlike in Eto.
        /// Panel, Splitter and DynamicLayout do set Parent.
        /// </summary>
        protected override IEnumerable<Control> Controls => Rows.SelectMany(r => r.Cells).Select(c => c?.Control);
    }

    public class DynamicLayout : Container
    {
        readonly List<Control> _items = new List<Control>();
        public Padding Padding { get; set; }
        public Size DefaultSpacing { get; set; }
        public Size Spacing { get; set; }
        public void AddRow(params Control[] controls) { if (controls != null) _items.AddRange(controls.Select(c => Adopt(c))); }
        public void AddColumn(params Control[] controls) { if (controls != null) _items.AddRange(controls.Select(c => Adopt(c))); }
        public void BeginVertical() { }
        public void EndVertical() { }
        public void BeginHorizontal() { }
        public void EndHorizontal() { }
        /// <summary>
        /// The scale arguments are ignored, and BeginVertical, EndVertical, BeginHorizontal and
        /// EndHorizontal do nothing. Every control just goes into one flat list.
        /// </summary>
        public void Add(Control control, bool? xscale = null, bool? yscale = null) { _items.Add(Adopt(control)); }
        protected override IEnumerable<Control> Controls => _items;
    }
}

namespace Eto.Forms
{
    /// <summary>The application: work handed to AsyncInvoke runs when the host pumps it (RunPending), as a UI loop would.</summary>
    public class Application
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> _pending = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public static Application Instance { get; } = new Application();
        public void AsyncInvoke(Action action) => _pending.Enqueue(action);

        /// <summary>The host's side: runs the invokes queued so far; false when there were none.</summary>
        public bool RunPending()
        {
            bool any = false;
            while (_pending.TryDequeue(out var action)) { action(); any = true; }
            return any;
        }
    }
}
