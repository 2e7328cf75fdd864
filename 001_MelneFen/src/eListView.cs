using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace MelneFen
{
    /// <summary>
    /// Kind of an eListView column: how ListItemSorter orders it.
    /// </summary>
    public enum ColumnType
    {
        colTexto,
        colDateTime,
        colValor
    }

    /// <summary>
    /// A column of an eListView: its place among the list view's columns and its kind.
    /// </summary>
    public class eListViewColuna
    {
        public int Indice;
        public ColumnType colType;
    }

    /// <summary>
    /// A ListView whose columns have a kind and whose cells keep the value they were given besides
    /// the text they show (dates as dd-MM-yyyy, values with two decimals in the current culture).
    /// </summary>
    public class eListView : ListView
    {
        /// <summary>
        /// The columns, keyed by their lower-cased name.
        /// </summary>
        public Dictionary<string, eListViewColuna> ListViewColumns = new Dictionary<string, eListViewColuna>();

        /// <summary>
        /// Adds a column named nome, headed titulo, of the kind tipo.
        /// </summary>
        public void AdicionaColuna(string nome, string titulo, int largura, ColumnType tipo)
        {
            ColumnHeader ch = Columns.Add(nome, titulo, largura);
            ListViewColumns[nome.ToLower()] = new eListViewColuna { Indice = ch.Index, colType = tipo };
        }

        /// <summary>
        /// Adds an item with one value per column, in the columns' order.
        /// </summary>
        public ListViewItem AdicionaItem(params object[] valores)
        {
            ListViewItem item = new ListViewItem();
            for (int i = 0; i < valores.Length; i++)
            {
                ListViewItem.ListViewSubItem sub = i == 0 ? item.SubItems[0] : item.SubItems.Add("");
                sub.Tag = valores[i];
                sub.Text = TextoDoValor(valores[i]);
            }
            return Items.Add(item);
        }

        /// <summary>
        /// The value of the item's cell in the column colName (any case), or the text it shows.
        /// A cell filled with text only gives its text as the value.
        /// </summary>
        public object getColumnValue(ListViewItem item, string colName, bool asText)
        {
            ListViewItem.ListViewSubItem sub = item.SubItems[ListViewColumns[colName.ToLower()].Indice];
            if (asText || sub.Tag == null)
            {
                return sub.Text;
            }
            return sub.Tag;
        }

        private static string TextoDoValor(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return "";
            }
            if (v is DateTime)
            {
                return ((DateTime)v).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            }
            if (v is decimal || v is double || v is float)
            {
                return Convert.ToDecimal(v).ToString(MainMod.FormatValoresDecimais(2));
            }
            return v.ToString();
        }
    }
}
