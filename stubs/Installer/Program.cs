// Stand-in for the installer's worker, which is another program. It does what the setup window
// asks of it: the files of the launcher and the stages of the status file. The real installer's
// Windows integration (desktop shortcut, .mrpack association, removing settings) is left out.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

internal static class Program {
    // The launcher's file name that the README's commands pass to the window as its fifth
    // argument.
    private const string Launcher = "Lumi.exe";

    private static int Main(string[] args) {
        // Started with no arguments, it is the installed launcher, which opens and exits cleanly.
        if (args.Length == 0) return 0;
        try {
            // The folder is the rest of the command line after /D= or _?=, and may hold spaces.
            int start = Array.FindIndex(args, arg => arg.StartsWith("/D=", StringComparison.Ordinal)
                                                    || arg.StartsWith("_?=", StringComparison.Ordinal));
            if (start < 0) throw new ArgumentException("No /D= or _?= folder was given.");
            string folder = string.Join(" ", args.Skip(start)).Substring(3);
            string status = Environment.GetEnvironmentVariable("LUMI_SETUP_STATUS");
            // The request's lines: mode, games folder, default or selected, desktop shortcut,
            // .mrpack association, clean settings.
            string[] request = File.ReadAllLines(
                Environment.GetEnvironmentVariable("LUMI_SETUP_REQUEST"), Encoding.Unicode);
            string launcher = Path.Combine(folder, Launcher);
            string uninstaller = Path.Combine(folder, "uninstall.exe");
            if (request[0] == "remove") {
                Stage(status, "remove");
                File.Delete(launcher);
                Stage(status, "cleanup");
                File.Delete(uninstaller);
                Stage(status, "done");
                return 0;
            }
            Stage(status, "checking");
            Stage(status, "install");
            Directory.CreateDirectory(folder);
            string self = Assembly.GetExecutingAssembly().Location;
            File.Copy(self, launcher, true);
            File.Copy(self, uninstaller, true);
            if (request[0] == "update") {
                Stage(status, "done");
                return 0;
            }
            Stage(status, "register");
            Stage(status, "scan");
            // Each folder under versions in the games folder counts as one game version.
            string versions = Path.Combine(request[1], "versions");
            int found = Directory.Exists(versions) ? Directory.GetDirectories(versions).Length : 0;
            Stage(status, "done:" + found);
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    // Writes one stage alone and holds it briefly, so the window's progress can be seen.
    private static void Stage(string status, string stage) {
        File.WriteAllText(status, stage);
        Thread.Sleep(500);
    }
}
