/*
 * Starts the program on a single-threaded apartment thread, as Windows Forms needs, and runs
 * ProVis6 as the main form until it closes.
 */
using System;
using System.Windows.Forms;

namespace Selvotro
{
    #region class Program

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ProVis6());
        }
    }

    #endregion
}
