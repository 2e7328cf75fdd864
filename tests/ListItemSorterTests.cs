/*
 * Checks that ListItemSorter orders a detail list view by the type of the chosen column. Lista
 * fills date, value and text columns with five rows. Each test assigns an ascending sorter, then a
 * descending one, and Clientes reads the resulting row order back through the text column.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MelneFen;
using Xunit;

namespace MelneFen.Tests
{
    public class ListItemSorterTests
    {
        /// <summary>
        /// As text, 05-03-2024 comes before 20-11-2023 and "10.50" (or "10,50") before "9.00";
        /// "ana" comes before "Bruno" alphabetically but after it by character code.
        /// </summary>
        private static eListView Lista()
        {
            eListView lvw = new eListView();
            lvw.View = View.Details;
            lvw.AdicionaColuna("DataDoc", "Data", 100, ColumnType.colDateTime);
            lvw.AdicionaColuna("Total", "Valor", 100, ColumnType.colValor);
            lvw.AdicionaColuna("Cliente", "Cliente", 100, ColumnType.colTexto);
            // The five rows differ in every column, so each order is unique and the descending
            // order is exactly the ascending one reversed.
            lvw.AdicionaItem(new DateTime(2024, 3, 5), 10.5m, "Bruno");
            lvw.AdicionaItem(new DateTime(2023, 11, 20), 100m, "carla");
            lvw.AdicionaItem(new DateTime(2024, 1, 15), 9m, "ana");
            lvw.AdicionaItem(new DateTime(2023, 12, 28), 10.25m, "Duarte");
            lvw.AdicionaItem(new DateTime(2024, 2, 2), 1234.5m, "eva");
            // Mono sorts a list view only once its window exists, as on the example's shown form.
            lvw.CreateControl();
            return lvw;
        }

        /// <summary>
        /// By value, 9 &lt; 10.25 &lt; 10.5 &lt; 100 &lt; 1234.5 gives ana, Duarte, Bruno, carla,
        /// eva. The column is named "TOTAL" here but "Total" in Lista, so the column lookup must
        /// ignore case.
        /// </summary>
        [Theory]
        [InlineData("DataDoc", "carla,Duarte,ana,eva,Bruno")]
        [InlineData("TOTAL", "ana,Duarte,Bruno,carla,eva")]
        [InlineData("Cliente", "ana,Bruno,carla,Duarte,eva")]
        public void OrdenaPeloTipoDaColuna(string coluna, string ascendente)
        {
            using (eListView lvw = Lista())
            {
                // Assigning the sorter is what reorders the rows; no Sort call follows.
                lvw.ListViewItemSorter = new ListItemSorter(lvw, coluna, SortOrder.Ascending);
                Assert.Equal(ascendente, Clientes(lvw));
                lvw.ListViewItemSorter = new ListItemSorter(lvw, coluna, SortOrder.Descending);
                Assert.Equal(string.Join(",", ascendente.Split(',').Reverse()), Clientes(lvw));
            }
        }

        private static string Clientes(eListView lvw)
        {
            return string.Join(",", lvw.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
        }
    }
}
