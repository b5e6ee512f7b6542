/*
 * Starts the Windows Forms application on an STA thread with visual styles enabled and runs the
 * Main form until it closes.
 */
using System;
using System.Windows.Forms;

namespace NetPE
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }
    }
}
