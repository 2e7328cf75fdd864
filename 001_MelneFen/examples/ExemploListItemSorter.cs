using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelneFen.Exemplos
{
    /// <summary>
    /// An eListView with a date, a value and a text column. Clicking a column header sorts the
    /// list by that column through ListItemSorter; a second click on it reverses the order.
    /// </summary>
    public class ExemploListItemSorter : Form
    {
        private eListView lvw = new eListView();
        private Label lblOrdem = new Label();
        /// <summary>
        /// colOrdem starts empty, so the first click on any column never matches it and always
        /// sorts ascending.
        /// </summary>
        private string colOrdem = "";
        private SortOrder ordem = SortOrder.None;

        public ExemploListItemSorter()
        {
            Text = "ListItemSorter";
            ClientSize = new Size(440, 200);
            lvw.Dock = DockStyle.Fill;
            lvw.View = View.Details;
            lvw.FullRowSelect = true;
            lvw.AdicionaColuna("DataDoc", "Data", 110, ColumnType.colDateTime);
            lvw.AdicionaColuna("Total", "Valor", 110, ColumnType.colValor);
            lvw.AdicionaColuna("Cliente", "Cliente", 180, ColumnType.colTexto);
            lvw.AdicionaItem(new DateTime(2023, 11, 20), 9m, "Zé Carlos");
            lvw.AdicionaItem(new DateTime(2024, 3, 5), 10.5m, "Ana");
            lvw.AdicionaItem(new DateTime(2024, 1, 15), 1234.5m, "Bruno");
            lvw.AdicionaItem(new DateTime(2023, 12, 28), 100m, "Carla");
            lvw.AdicionaItem(new DateTime(2024, 2, 2), 10.25m, "Duarte");
            lvw.ColumnClick += lvw_ColumnClick;
            lblOrdem.Dock = DockStyle.Bottom;
            lblOrdem.Text = "Clique no cabeçalho de uma coluna para ordenar.";
            Controls.Add(lvw);
            Controls.Add(lblOrdem);
        }

        private void lvw_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            string col = lvw.Columns[e.Column].Name;
            // A click on a different column always starts ascending. A second click on the same
            // column turns ascending into descending, and a third turns it back to ascending.
            ordem = col == colOrdem && ordem == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            colOrdem = col;
            // A new sorter is built on every click. Assigning ListViewItemSorter makes the
            // ListView sort again straight away.
            lvw.ListViewItemSorter = new ListItemSorter(lvw, col, ordem);
            lblOrdem.Text = string.Format("Ordenado por {0} ({1})", lvw.Columns[e.Column].Text, ordem == SortOrder.Ascending ? "ascendente" : "descendente");
        }
    }
}
