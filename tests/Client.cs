/*
 * A scratch folder per test, holding a Phoenix root laid out by the client stand-in when asked.
 */
using System;
using System.Diagnostics;
using System.IO;

sealed class Client : IDisposable {
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "cordplus-" + Guid.NewGuid().ToString("N"));
    internal readonly Phoenix Phoenix;

    internal Client(bool standIn = true) {
        Phoenix = new Phoenix(Path.Combine(Folder, "Discord"));
        Directory.CreateDirectory(Phoenix.Root);
        if (standIn)
            using (Process script = Process.Start("sh", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phoenix.sh") + "\" \"" + Phoenix.Root + "\""))
                script.WaitForExit();
    }

    /// <summary>The uninstaller that the built program embeds.</summary>
    internal static byte[] Uninstaller() {
        using (Stream stream = typeof(Phoenix).Assembly.GetManifestResourceStream("CordPlus.Remove"))
        using (MemoryStream copy = new MemoryStream()) {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    public void Dispose() {
        Phoenix.Close();
        Directory.Delete(Folder, true);
    }
}
