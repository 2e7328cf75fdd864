using System;
using System.Windows.Forms;

namespace MelneFen.Exemplos
{
    /// <summary>
    /// Runs the library's example named by the first argument: mono Exemplos.exe ListItemSorter
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string nome = args.Length > 0 ? args[0].ToLower() : "";
            Application.EnableVisualStyles();
            switch (nome)
            {
                case "listitemsorter":
                    Application.Run(new ExemploListItemSorter());
                    return 0;
            }
            Console.WriteLine("Uso: mono Exemplos.exe ListItemSorter");
            return 1;
        }
    }
}
