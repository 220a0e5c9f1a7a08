/*
 * Runs a message loop with no main form, so only Application.Exit ends it.
 */
using System;
using System.Windows.Forms;

namespace DorveTec
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new LoginForm().Show();
            Application.Run();
        }
    }
}
