/*
 * Accepts exactly six arguments led by install, remove or update, shows the setup window under
 * WPF, and exits with its result, or 2 on bad input or errors.
 */
using System;
using System.Windows;
using Setup;

internal static class Program {
    /// <summary>
    /// WPF windows require a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        try {
            if (args.Length != 6 || (args[0] != "install" && args[0] != "remove" && args[0] != "update")) {
                return 2;
            }
            var app = new Application();
            var window = new SetupWindow(args);
            app.Run(window.View);
            return window.Result;
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Lumi", MessageBoxButton.OK, MessageBoxImage.Hand);
            return 2;
        }
    }
}
