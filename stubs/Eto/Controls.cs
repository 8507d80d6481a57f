// Stand-in for more Eto.Forms controls: grids, tabs, splitters, drawables and the clipboard. They hold their
// values and raise their events when a value is set; nothing is shown. A grid's cells read their row
// through their binding; a drawable paints when invalidated onto a Graphics that keeps what was drawn; the
// clipboard holds text in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum Orientation { Horizontal, Vertical }
    public enum WrapMode { None, Word, Character }

    /// <summary>Reads a value from a data item.</summary>
    public class IndirectBinding<T>
    {
        readonly Func<object, T> _get;
        internal IndirectBinding(Func<object, T> get) { _get = get; }
        public T GetValue(object dataItem) => _get(dataItem);
    }

    public static class Binding
    {
        public static IndirectBinding<TValue> Property<T, TValue>(Func<T, TValue> getValue) => new IndirectBinding<TValue>(item => getValue((T)item));
    }

    public abstract class Cell { }
    public class TextBoxCell : Cell { public IndirectBinding<string> Binding { get; set; } }

    public class GridColumn
    {
        public string ID { get; set; }
        public string HeaderText { get; set; }
        public int Width { get; set; }
        public bool Sortable { get; set; }
        public Cell DataCell { get; set; }
    }

    public class GridColumnEventArgs : EventArgs
    {
        public GridColumnEventArgs(GridColumn column) { Column = column; }
        public GridColumn Column { get; }
    }

    public class GridView : Control
    {
        IEnumerable<object> _dataStore = new object[0];
        public bool AllowMultipleSelection { get; set; }
        public Collection<GridColumn> Columns { get; } = new Collection<GridColumn>();
        public IEnumerable<object> DataStore { get { return _dataStore; } set { _dataStore = value ?? new object[0]; SelectedRow = -1; } }
        public int SelectedRow { get; set; } = -1;
        public object SelectedItem => SelectedRow >= 0 ? _dataStore.ElementAtOrDefault(SelectedRow) : null;
        /// <summary>Raised when the user clicks a column's header.</summary>
        public event EventHandler<GridColumnEventArgs> ColumnHeaderClick;
    }

    public class TabPage : Panel { public string Text { get; set; } }

    public class TabControl : Container
    {
        int _selectedIndex;
        public Collection<TabPage> Pages { get; } = new Collection<TabPage>();
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { if (_selectedIndex == value) return; _selectedIndex = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> SelectedIndexChanged;
        protected override IEnumerable<Control> Controls => Pages;
    }

    public class Splitter : Container
    {
        Control _panel1, _panel2;
        public Orientation Orientation { get; set; }
        public double RelativePosition { get; set; }
        public int Panel1MinimumSize { get; set; }
        public int Panel2MinimumSize { get; set; }
        public int SplitterWidth { get; set; }
        public Control Panel1 { get { return _panel1; } set { _panel1 = Adopt(value); } }
        public Control Panel2 { get { return _panel2; } set { _panel2 = Adopt(value); } }
        protected override IEnumerable<Control> Controls => new[] { _panel1, _panel2 };
    }

    public class PaintEventArgs : EventArgs
    {
        public PaintEventArgs(Graphics graphics, RectangleF clipRectangle) { Graphics = graphics; ClipRectangle = clipRectangle; }
        public Graphics Graphics { get; }
        public RectangleF ClipRectangle { get; }
    }

    /// <summary>A control its owner paints: Invalidate paints it at once onto a new Graphics, kept as Painted.</summary>
    public class Drawable : Control
    {
        public Size ClientSize => Size;
        public event EventHandler<PaintEventArgs> Paint;
        /// <summary>What the last paint drew.</summary>
        public Graphics Painted { get; private set; }
        public void Invalidate() => Invalidate(false);
        public void Invalidate(bool invalidateChildren)
        {
            Painted = new Graphics();
            Paint?.Invoke(this, new PaintEventArgs(Painted, new RectangleF(0, 0, Size.Width, Size.Height)));
        }
    }

    public class Clipboard
    {
        static string _text;
        public string Text { get { return _text; } set { _text = value; } }
    }
}
