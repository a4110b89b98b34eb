/*
 * Writes the CordPlus UI into the patched client: Change copies the stock client into a new file
 * and then appends the UI, shipped as the embedded resource CordPlus.UI, at the stream's position.
 */
using System.IO;

/// <summary>The CordPlus part of the patched client.</summary>
static class Settings {
    /// <summary>Appends the embedded UI to the client copy being written.</summary>
    internal static void WriteUI(Stream target) {
        using (Stream? source = typeof(Settings).Assembly.GetManifestResourceStream("CordPlus.UI")) {
            if (source == null)
                throw new IOException("The CordPlus interface is missing.");
            source.CopyTo(target);
        }
    }
}
