/*
 * Checks that the Phoenix build under a given root is the one supported and that its client
 * executable is either stock or a known patched output, then swaps in a patched copy or restores
 * the stock backup. Inspect is the gate for every other step: it checks the folder layout, rejects
 * links and returns the client's hash. Change compares that hash before and after closing the
 * client, and aborts if anything changed in between. The process helpers find clients by exact
 * executable path, close them politely and then forcibly, and poll for a restart after Launch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>Phoenix-specific file handling and process control.</summary>
sealed class Phoenix {
    /// <summary>The CordPlus version included in this setup.</summary>
    internal static readonly Version VersionNumber = typeof(Phoenix).Assembly.GetName().Version!;
    /// <summary>The only Phoenix runtime version supported by this CordPlus version.</summary>
    internal const string Build = "phoenix-2.0.101321";
    /// <summary>Known modified versions made by supported CordPlus releases.</summary>
    internal static readonly string[] Releases = ReleaseHistory.Hashes;
    internal readonly string Root;
    internal readonly string Client;
    internal readonly string Launcher;
    internal readonly string Original;
    internal readonly string Data;
    internal readonly string Removal;

    /// <summary>Shows a release as the three-part version users expect.</summary>
    internal static string Label(Version v) {
        return v.Revision == 0 ? v.ToString(3) : v.ToString();
    }

    /// <summary>
    /// Root is made absolute first, so every derived path is absolute too, and Data is a sibling
    /// folder of Root rather than a child of it.
    /// </summary>
    internal Phoenix(string root) {
        Root = Path.GetFullPath(root);
        Launcher = Path.Combine(Root, "Discord.exe");
        Client = Path.Combine(Root, Build, "Discord.exe");
        Original = Client + ".cordplus-original";
        Data = Path.Combine(Path.GetDirectoryName(Root)!, "CordPlus");
        Removal = Path.Combine(Data, "Uninstall.exe");
    }

    /// <summary>Returns the lowercase SHA-256 of a stream.</summary>
    internal static string Hash(Stream stream) {
        // Rewinding lets Change hash a stream it has just written, and it requires a seekable
        // stream.
        stream.Position = 0;
        using (SHA256Cng hash = new SHA256Cng()) {
            byte[] b = new byte[1048576];
            int n;
            while ((n = stream.Read(b, 0, b.Length)) != 0)
                hash.TransformBlock(b, 0, n, null, 0);
            hash.TransformFinalBlock(b, 0, 0);
            // The 32-byte digest becomes 64 lowercase hex characters, the form of the literal
            // hashes compared elsewhere.
            return BitConverter.ToString(hash.Hash!).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static string Hash(string path) {
        using (FileStream s = File.OpenRead(path)) {
            return Hash(s);
        }
    }

    internal static void Regular(string path) {
        // Only this entry is tested, not its parents; a missing path throws from GetAttributes.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("This path contains an unsupported link. " + path);
    }

    /// <summary>Checks the supported Discord 2.0.101321 x64 install.</summary>
    private void CheckVersion() {
        if (!File.Exists(Launcher) || !File.Exists(Client))
            throw new IOException("Install Discord Phoenix 2.0.101321 (x64) in " + Root + " to continue.");
        Regular(Root);
        Regular(Launcher);
        Regular(Path.GetDirectoryName(Client)!);
        Regular(Client);
        // Substring(8) drops the "phoenix-" prefix, leaving the dotted version.
        Version build = new Version(Build.Substring(8));
        foreach (string directory in Directory.GetDirectories(Root, "phoenix-*")) {
            Version v;
            // A newer sibling build blocks setup only if it has its own executable; folder names
            // that do not parse, and older builds, are ignored.
            if (Version.TryParse(Path.GetFileName(directory).Substring(8), out v) && v > build && File.Exists(Path.Combine(directory, "Discord.exe")))
                throw new IOException("Phoenix " + v + " is newer than the supported version (" + build + ").");
        }
        string selection = Path.Combine(Root, "launcher_settings.toml");
        // Multiline match for a line like distribution = "phoenix", optionally followed by a #
        // comment; a commented-out or different value fails.
        if (!File.Exists(selection) || !Regex.IsMatch(File.ReadAllText(selection), @"(?m)^\s*distribution\s*=\s*""phoenix""\s*(?:#.*)?$"))
            throw new IOException("Enable Phoenix in Discord settings and open Discord once before installing CordPlus.");
    }

    internal string Inspect() {
        CheckVersion();
        string hash = Hash(Client);
        // Accepted client hashes are the stock one, the current patched one, or any output of an
        // earlier release listed in Releases.
        if (hash != "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc" && hash != "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08" && Array.IndexOf(Releases, hash) < 0)
            throw new IOException("The Discord file does not match a supported build. No files were changed.");
        // If a backup exists it must be stock; if none exists, the client itself must be stock, so
        // a stock copy is always present when this returns.
        if (File.Exists(Original)) {
            Regular(Original);
            if (Hash(Original) != "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc")
                throw new IOException("The original backup failed verification. Repair Discord and try again.");
        } else if (hash != "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc") {
            throw new IOException("The original backup is missing. Run the Discord installer to restore it.");
        }
        return hash;
    }

    internal bool Installed() {
        // This runs the full Inspect, so an unsupported state throws instead of returning false.
        return Inspect() == "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08";
    }

    internal string Updater(Version version) {
        return Path.Combine(Data, "Update-" + Label(version) + ".exe");
    }

    internal void CleanUpdates(string? keep) {
        if (!Directory.Exists(Data))
            return;
        Regular(Data);
        foreach (string file in Directory.GetFiles(Data, "Update-*.exe")) {
            // GetFiles yields full paths, so keep must be a full path to be spared; the stricter
            // pattern leaves names like Update-old.exe untouched.
            if (string.Equals(file, keep, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(file), @"\AUpdate-\d+\.\d+\.\d+(\.\d+)?\.exe\z"))
                continue;
            // Failures are swallowed per file, so one locked update does not stop the rest from
            // being removed.
            try {
                Regular(file);
                File.Delete(file);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    internal void PrepareRemoval() {
        using (Stream? source = typeof(Phoenix).Assembly.GetManifestResourceStream("CordPlus.Remove")) {
            if (source == null)
                throw new IOException("The CordPlus uninstaller is missing.");
            Write(source, Removal);
        }
    }

    /// <summary>Writes a stream to a file in Data, such as the uninstaller or an updater.</summary>
    internal void Write(Stream source, string path) {
        Directory.CreateDirectory(Data);
        Regular(Data);
        // The file is written to a random name in the same folder and then renamed, so path
        // never holds a partial file; CreateNew refuses to overwrite.
        string temp = Path.Combine(Data, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (FileStream target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                source.CopyTo(target);
                // Flushing to disk comes before the rename, so the renamed file holds the complete
                // copy.
                target.Flush(true);
            }
            if (File.Exists(path)) {
                Regular(path);
                File.Replace(temp, path, null);
            } else {
                File.Move(temp, path);
            }
        } finally {
            // The temp file remains only if the copy or rename failed.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    internal void CleanRemoval() {
        if (!Directory.Exists(Data))
            return;
        Regular(Data);
        if (File.Exists(Removal)) {
            Regular(Removal);
            // When the running program is the uninstaller itself, it is moved to the temp folder
            // instead of being deleted.
            if (string.Equals(typeof(Phoenix).Assembly.Location, Removal, StringComparison.OrdinalIgnoreCase))
                File.Move(Removal, Path.Combine(Path.GetTempPath(), "CordPlus-" + Guid.NewGuid().ToString("N") + ".tmp"));
            else
                File.Delete(Removal);
        }
        string settings = Path.Combine(Data, "settings.ini");
        if (File.Exists(settings)) {
            Regular(settings);
            File.Delete(settings);
        }
        CleanUpdates(null);
        // Data is removed only when empty, so files not handled here keep the folder.
        if (Directory.GetFileSystemEntries(Data).Length == 0)
            Directory.Delete(Data);
    }

    /// <summary>Installs or removes the patch; safe to run again on failure.</summary>
    internal void Change(bool install, Action close, bool reinstall = false, string? previous = null, string? expected = null) {
        string state = Inspect();
        // Passing previous marks an automatic update: it is allowed only for install, when the
        // client holds an earlier release's output equal to expected.
        if (previous != null && (!install || state != expected || state == "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc" || state == "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08"))
            throw new IOException("Automatic updates require an older CordPlus installation.");
        if (reinstall && (!install || state != "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08"))
            throw new IOException("CordPlus changed since setup opened. Reopen the installer and try again.");
        // Already in the requested state, so nothing is done; reinstall skips this to rewrite a
        // patched client.
        if (!reinstall && state == (install ? "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08" : "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc"))
            return;
        // The temp file sits beside Client, so File.Replace works within one folder.
        string temp = Path.Combine(Path.GetDirectoryName(Client)!, "CordPlus-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool removeTemp = false;
        try {
            if (install) {
                // The copy is made from whichever file is stock: the client when unmodified,
                // otherwise the backup.
                using (FileStream source = File.OpenRead(state == "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc" ? Client : Original))
                using (FileStream target = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    // Set only after CreateNew succeeds, so the finally block never deletes a file
                    // it did not create.
                    removeTemp = true;
                    source.CopyTo(target, 1048576);
                    Settings.WriteUI(target);
                    target.Flush(true);
                    // The whole file, including what Settings.WriteUI wrote after the copy, must
                    // hash to the patched value.
                    if (Hash(target) != "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08")
                        throw new IOException("The new Discord file failed verification.");
                }
            }
            // The client is closed only after the new file is verified, so a failed build leaves
            // it running.
            close();
            if (Inspect() != state)
                throw new IOException("Discord changed during setup. Please try again.");
            if (install) {
                // With no backup yet, the stock client becomes Original; otherwise the replaced
                // earlier output goes to previous.
                File.Replace(temp, Client, File.Exists(Original) ? previous! : Original);
                removeTemp = false;
            } else {
                // The backup replaces the client and is consumed, matching Inspect's rule that a
                // stock client needs no backup.
                File.Replace(Original, Client, null);
            }
            if (Installed() != install)
                throw new IOException("The installed files failed verification.");
        } finally {
            if (removeTemp)
                File.Delete(temp);
        }
    }

    private bool Matches(Process process) {
        try {
            if (process.HasExited)
                return false;
            ProcessModule? module = process.MainModule;
            // Matching on the full executable path excludes the launcher and other builds that
            // share the process name.
            return module != null && string.Equals(Client, module.FileName, StringComparison.OrdinalIgnoreCase);
        } catch (InvalidOperationException) {
            return false;
        } catch (Win32Exception) {
            return false;
        }
    }

    /// <summary>Visits the running Phoenix client and reports whether one was found.</summary>
    private bool VisitRunning(Action<Process>? visit) {
        bool found = false;
        Process[] processes = Process.GetProcessesByName("Discord");
        try {
            foreach (Process process in processes) {
                if (!Matches(process))
                    continue;
                found = true;
                if (visit != null)
                    visit(process);
            }
        } finally {
            // Every process object is disposed, even when visit throws.
            foreach (Process process in processes)
                process.Dispose();
        }
        return found;
    }

    /// <summary>Reports whether the Phoenix client is running.</summary>
    internal bool Running() {
        return VisitRunning(null);
    }

    internal bool Starting() {
        bool recent = false;
        VisitRunning(p => {
            // StartTime is local time, so it is converted before the subtraction; a negative age
            // from clock changes does not count.
            TimeSpan age = DateTime.UtcNow - p.StartTime.ToUniversalTime();
            if (age >= TimeSpan.Zero && age < TimeSpan.FromMinutes(1))
                recent = true;
        });
        return recent;
    }

    internal void Close() {
        if (!VisitRunning(p => { if (!p.HasExited) p.CloseMainWindow(); }))
            return;
        // Up to 20 checks 200 ms apart, about four seconds, before processes are killed.
        for (int i = 0; i < 20 && Running(); i++)
            Thread.Sleep(200);
        if (!Running())
            return;
        VisitRunning(p => {
            if (p.HasExited)
                return;
            p.Kill();
            // Each kill waits up to five seconds before giving up.
            if (!p.WaitForExit(5000))
                throw new IOException("Discord is still running.");
        });
        if (Running())
            throw new IOException("Quit Discord from the system tray and try again.");
    }

    internal void Launch() {
        CheckVersion();
        ProcessStartInfo start = new ProcessStartInfo(Launcher);
        start.WorkingDirectory = Root;
        start.UseShellExecute = false;
        // Only the process handle is released; the launcher keeps running.
        using (Process.Start(start)) { }
    }

    /// <summary>Waits briefly for the Phoenix client to start and keep running.</summary>
    internal bool Started() {
        return WaitForClient(Running, Thread.Sleep);
    }

    internal static bool WaitForClient(Func<bool> running, Action<int> wait) {
        // The 20-second budget counts both the 250 ms polls and the 4500 ms confirmation waits, so
        // a client that is never seen gives 80 polls.
        for (int elapsed = 0; elapsed < 20000; elapsed += 250) {
            if (running()) {
                // A client must still be running 4.5 seconds later to count, which rejects one
                // that exits right after starting.
                wait(4500);
                if (running())
                    return true;
                elapsed += 4500;
            }
            wait(250);
        }
        return false;
    }
}
