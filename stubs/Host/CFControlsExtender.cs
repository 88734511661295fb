// Stand-in for the frontend's controls library (CFControlsExtender), which is not here. An advanced
// list is a list box bound to the plug-in's rows; it shows each row as its columns' plain values;
// the selection follows the binding's position.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace valleza.Plugins.CFControls
{
    /// <summary>A skin button; fireClick clicks it as the frontend does.</summary>
    public class CFButton : Button
    {
        public void fireClick(MouseEventArgs e)
        {
            OnClick(e);
        }
    }

    /// <summary>A skin button's place in the tab order.</summary>
    public class CFButtonIndex
    {
        public int tabindex;
    }
}

namespace CFControlsExtender.Base
{
    public class ThrowScrollPanelMouseEventArgs : MouseEventArgs
    {
        public ThrowScrollPanelMouseEventArgs(MouseEventArgs e)
            : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
        }
    }
}

namespace CFControlsExtender.Listview
{
    public class ItemArgs : EventArgs
    {
        public ItemArgs(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    public static class CFListView
    {
        public enum PagingDirection
        {
            Up1Row,
            Down1Row
        }
    }
}

namespace CFControlsExtender
{
    using CFControlsExtender.Base;
    using CFControlsExtender.Listview;

    public class CFAdvancedList : ListBox
    {
        public CFAdvancedList()
        {
            FormattingEnabled = true;
            Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                DataRowView row = e.ListItem as DataRowView;
                if (row != null) e.Value = string.Join(" | ", row.Row.Table.Columns.Cast<DataColumn>().Where(c => c.DataType.IsPrimitive || c.DataType == typeof(string)).Select(c => c.ColumnName + "=" + row[c.ColumnName]));
            };
            base.SelectedIndexChanged += delegate { if (SelectedIndexChanged != null) SelectedIndexChanged(this, new ItemArgs(SelectedIndex)); };
            MouseClick += delegate(object sender, MouseEventArgs e) { if (Click != null) Click(this, new ThrowScrollPanelMouseEventArgs(e)); };
        }

        public new event EventHandler<ItemArgs> SelectedIndexChanged;
        public new event EventHandler<ThrowScrollPanelMouseEventArgs> Click;

        /// <summary>The rows shown, through their binding.</summary>
        public BindingSource DataBinding
        {
            get { return (BindingSource)DataSource; }
            set { DataSource = value; }
        }

        /// <summary>The skin's row template; the stand-in draws every row alike.</summary>
        public string TemplateID { get; set; }

        /// <summary>The indexes of the rows selected: the binding's position.</summary>
        public new IList<int> SelectedItems
        {
            get { return DataBinding != null && DataBinding.Position >= 0 ? new List<int> { DataBinding.Position } : new List<int>(); }
        }

        public void PageUp()
        {
            if (DataBinding != null) DataBinding.MovePrevious();
        }

        public void PageDown()
        {
            if (DataBinding != null) DataBinding.MoveNext();
        }
    }
}
