using System;
using System.Linq;
using System.Windows.Forms;

namespace PiaNative
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The remote switch is asked before anything else; a refusal ends the program.
            using (RemoteAuthorization authorization = new RemoteAuthorization())
                if (!authorization.Check().GetAwaiter().GetResult()) { RemoteAuthorization.ShowDisabled(); return; }
            Application.EnableVisualStyles();
            Application.Run(CreateMainForm(args));
        }

        /// <summary>
        /// Creates the window and joins its buttons to the stored mode. "--background", the
        /// logon Run entry's argument, starts it minimized.
        /// </summary>
        internal static MainForm CreateMainForm(string[] args)
        {
            MainForm form = new MainForm();
            if (args.Contains("--background")) form.WindowState = FormWindowState.Minimized;
            Action show = () => { bool on = Persistence.Enabled; form.Buttons(on, false, true); form.SetStatus(on ? "已启动净化" : "已关闭净化"); };
            form.StartRequested += (s, e) => { Persistence.Enable(); show(); };
            form.StopRequested += (s, e) => { Persistence.Disable(); show(); };
            show();
            return form;
        }
    }
}
