/*
 * Orders list view items by one named column, comparing both items' values as dates, decimals or
 * text according to that column's declared type. The sort direction is fixed at construction and
 * applied by negating the result, so each direction needs its own instance.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelneFen
{
    [ComVisible(false)]
    public class ListItemSorter : IComparer
    {
        private eListView lvw;
        /// <summary>
        /// Kept as given: it is lowercased only for the ListViewColumns lookup and passed unchanged
        /// to getColumnValue.
        /// </summary>
        private string mcolname;
        private System.Windows.Forms.SortOrder mSortOrder;
        public ListItemSorter(eListView list, string ColumnName, System.Windows.Forms.SortOrder sortOrder)
        {
            lvw = list;
            mcolname = ColumnName;
            mSortOrder = sortOrder;
        }

        public int Compare(object x, object y)
        {
            int retval;
            ListViewItem i1 = (ListViewItem)x;
            ListViewItem i2 = (ListViewItem)y;

            // The column type is looked up again on every comparison, not cached.
            if (lvw.ListViewColumns[mcolname.ToLower()].colType == ColumnType.colDateTime)
            {
                // Values are read from each item itself: while the list view sorts, an item's Index
                // is not its place in the list.
                DateTime dt1 = MainMod.drDateTime(lvw.getColumnValue(i1, mcolname, false));
                DateTime dt2 = MainMod.drDateTime(lvw.getColumnValue(i2, mcolname, false));
                retval = DateTime.Compare(dt1, dt2);
            }
            else if (lvw.ListViewColumns[mcolname.ToLower()].colType == ColumnType.colValor)
            {
                decimal dc1 = MainMod.drDecimal(lvw.getColumnValue(i1, mcolname, false));
                decimal dc2 = MainMod.drDecimal(lvw.getColumnValue(i2, mcolname, false));
                retval = decimal.Compare(dc1, dc2);
            }
            else
            {
                string s1 = lvw.getColumnValue(i1, mcolname, true).ToString();
                string s2 = lvw.getColumnValue(i2, mcolname, true).ToString();
                // string.Compare here is culture-sensitive and case-sensitive.
                retval = string.Compare(s1, s2);
            }

            if (mSortOrder == System.Windows.Forms.SortOrder.Descending)
            {
                // Negating flips the order; for example, DateTime.Compare returning -1 for an
                // earlier date becomes 1, so later dates sort first.
                retval *= -1;
            }

            return retval;
        }
    }
}
