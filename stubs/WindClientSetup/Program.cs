/*
 * Stands in for the client's own setup program, which can't be had here; WindSetup carries it as
 * the resource "payload". Run with /S and /D=<dir> it installs itself into dir as Wind Client.exe
 * and Uninstall Wind Client.exe, writes the uninstall entry and puts Wind Client.lnk on the
 * desktop. Run as Uninstall Wind Client.exe with /S it removes all of that again. Run with no
 * switches it stands in for the client itself and only shows a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Wind.Stub
{
    internal static class Program
    {
        private const string Entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Wind Client";

        [STAThread]
        static int Main(string[] args)
        {
            if (!args.Contains("/S"))
            {
                System.Windows.Forms.MessageBox.Show("Wind Client (stand-in for the client)", "Wind Client");
                return 0;
            }
            // /allusers writes the machine-wide entry and the common desktop; anything else is the
            // current user's.
            bool allUsers = args.Contains("/allusers");
            RegistryKey root = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            string shortcut = Path.Combine(Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), "Wind Client.lnk");
            string self = Assembly.GetExecutingAssembly().Location;
            try
            {
                if (Path.GetFileName(self).StartsWith("Uninstall ", StringComparison.OrdinalIgnoreCase))
                    Uninstall(Path.GetDirectoryName(self), root, shortcut);
                else
                    Install(self, args, root, shortcut);
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static void Install(string self, string[] args, RegistryKey root, string shortcut)
        {
            // /D= comes last and unquoted, so a folder with spaces arrives split over several
            // arguments: the folder is all of them from /D= on, joined again. Without /D= the join
            // throws and the run fails.
            int at = Array.FindIndex(args, a => a.StartsWith("/D="));
            string dir = string.Join(" ", args, at, args.Length - at).Substring(3);
            Directory.CreateDirectory(dir);
            File.Copy(self, Path.Combine(dir, "Wind Client.exe"), true);
            string uninstaller = Path.Combine(dir, "Uninstall Wind Client.exe");
            File.Copy(self, uninstaller, true);
            using (var key = root.CreateSubKey(Entry))
            {
                key.SetValue("DisplayName", "Wind Client");
                key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllText(shortcut, dir);
        }

        private static void Uninstall(string dir, RegistryKey root, string shortcut)
        {
            File.Delete(Path.Combine(dir, "Wind Client.exe"));
            // The running uninstaller itself can't be deleted on Windows; it and whatever else
            // refuses stays behind.
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { File.Delete(file); } catch (Exception) { }
            try { Directory.Delete(dir, true); } catch (Exception) { }
            File.Delete(shortcut);
            root.DeleteSubKeyTree(Entry, false);
        }
    }
}
