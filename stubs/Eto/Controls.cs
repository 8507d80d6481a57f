// Stand-in for more Eto.Forms controls: grids and the clipboard. They hold their values and raise their
// events when a value is set; nothing is shown. A grid's cells read their row through their binding; the
// clipboard holds text in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Eto.Forms
{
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
        public Collection<GridColumn> Columns { get; } = new Collection<GridColumn>();
        public IEnumerable<object> DataStore { get { return _dataStore; } set { _dataStore = value ?? new object[0]; } }
        /// <summary>Raised when the user clicks a column's header.</summary>
        public event EventHandler<GridColumnEventArgs> ColumnHeaderClick;
    }

    public class Clipboard
    {
        static string _text;
        public string Text { get { return _text; } set { _text = value; } }
    }
}
