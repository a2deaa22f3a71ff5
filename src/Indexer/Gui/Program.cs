using System;
using System.Windows.Forms;

namespace Indexer.Gui
{
    public static class Program
    {
        /// <summary>
        /// args[0], when given, is an index file to open.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
