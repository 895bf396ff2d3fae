using System;
using System.Threading;
using System.Windows.Forms;

namespace Selvotro.Tests
{
    /// <summary>
    /// Starts ProVis6 as Program.Main does and, once it shows, calls the public handlers that
    /// nothing in the window calls, as a program hosting the form would: "new" calls
    /// NewConnection_Click, "exit" starts a file transfer, then calls Exit_Click.
    /// </summary>
    public static class Host
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ProVis6 form = new ProVis6();
            form.Shown += delegate
            {
                if (Array.IndexOf(args, "new") >= 0)
                    form.NewConnection_Click(form, EventArgs.Empty);
                if (Array.IndexOf(args, "exit") >= 0)
                {
                    form.FileTransfer_Click(form, EventArgs.Empty);
                    // The device reports 0 first, which marks the transfer as running.
                    Thread.Sleep(500);
                    form.Exit_Click(form, EventArgs.Empty);
                }
            };
            Application.Run(form);
        }
    }
}
