/*
 * Enables visual styles, then runs MainForm on a single-threaded apartment thread until the user
 * closes it.
 */
using System;

namespace Talnotor.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }
}
