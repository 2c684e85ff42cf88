/*
 * Runs a WPF application whose main window is a SetupWindow given the raw command-line arguments.
 */
using System;
using System.Windows;

namespace Wind
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var app = new Application();
            app.Run(new SetupWindow(args));
        }
    }
}
