/*
 * The updater that install leaves in the CordPlus folder, and what it does when the client starts.
 * Install copies this program there as Update-x.y.z.exe. Check, run as the client starts, hands over
 * to the newest updater found there once it passes the release checks; Run, in that updater, patches
 * the client again as an install would, restarts it and removes older updaters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CordPlus {
    /// <summary>Installs, checks and applies CordPlus updates.</summary>
    static class Updates {
        /// <summary>Copies the running program to this version's updater path.</summary>
        internal static void Install(Phoenix phoenix, string location) {
            string updater = phoenix.Updater(Phoenix.VersionNumber);
            if (string.Equals(Path.GetFullPath(location), updater, StringComparison.OrdinalIgnoreCase))
                return;
            using (FileStream source = File.OpenRead(location))
                phoenix.Write(source, updater);
        }

        /// <summary>Refuses anything but a complete CordPlus release, one that embeds the uninstaller.</summary>
        internal static void Verify(byte[] release) {
            Assembly assembly;
            try {
                assembly = Assembly.Load(release);
            } catch (BadImageFormatException) {
                throw new IOException("The update is not a CordPlus release.");
            }
            if (assembly.GetName().Name != typeof(Updates).Assembly.GetName().Name || Array.IndexOf(assembly.GetManifestResourceNames(), "CordPlus.Remove") < 0)
                throw new IOException("The update is not a complete CordPlus release.");
        }

        /// <summary>Refuses an executable whose file version is not the given one.</summary>
        internal static void CheckVersion(string executable, Version version) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
            if (new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) != version)
                throw new IOException("The update's version does not match its name. " + executable);
        }

        /// <summary>Hands over to a newer updater while the client has just started.</summary>
        internal static int Check(Phoenix client) {
            if (!client.Starting() || !Directory.Exists(client.Data))
                return 0;
            string? newest = null;
            Version version = Phoenix.VersionNumber;
            foreach (string file in Directory.GetFiles(client.Data, "Update-*.exe")) {
                Match name = Regex.Match(Path.GetFileName(file), @"\AUpdate-(\d+\.\d+\.\d+(\.\d+)?)\.exe\z");
                Version v;
                if (!name.Success || !Version.TryParse(name.Groups[1].Value, out v))
                    continue;
                // A three-part name stands for revision 0, as Label shows it.
                v = new Version(v.Major, v.Minor, v.Build, Math.Max(v.Revision, 0));
                if (v > version) {
                    version = v;
                    newest = file;
                }
            }
            if (newest == null)
                return 0;
            Verify(File.ReadAllBytes(newest));
            CheckVersion(newest, version);
            string expected = client.Inspect();
            ProcessStartInfo start = new ProcessStartInfo(newest, "--apply-update \"" + client.Client + ".cordplus-previous\" " + expected);
            start.UseShellExecute = false;
            using (Process.Start(start)) { }
            return 0;
        }

        /// <summary>Applies an automatic update silently, as the window's install does.</summary>
        internal static int Run(Phoenix client, string previous, string expected) {
            bool closed = false;
            try {
                Install(client, typeof(Updates).Assembly.Location);
                client.Change(true, () => { client.Close(); closed = true; }, false, previous, expected);
                client.PrepareRemoval();
                if (closed) {
                    client.Launch();
                    if (!client.Started())
                        throw new IOException("Could not confirm that Discord started.");
                }
            } catch (Exception) {
                // A client closed by this run is started again before the failure ends it.
                if (closed && !client.Running())
                    client.Launch();
                throw;
            }
            client.CleanUpdates(client.Updater(Phoenix.VersionNumber));
            File.Delete(previous);
            return 0;
        }
    }
}
