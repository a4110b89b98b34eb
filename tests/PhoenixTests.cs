/*
 * Phoenix as Main and the window call it: the checks behind --check, process control on the
 * client stand-in, the view's names, and the uninstaller's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class PhoenixTests {
    /// <summary>
    /// Returns the message of the IOException that Installed must throw, so each case below fails
    /// if Installed succeeds or throws anything else.
    /// </summary>
    static string Message(Phoenix phoenix) {
        return Assert.Throws<IOException>(() => phoenix.Installed()).Message;
    }

    [Fact]
    public void CheckReportsEachUnsupportedState() {
        using (Client client = new Client()) {
            Phoenix p = client.Phoenix;
            Assert.Equal("The Discord file does not match a supported build. No files were changed.", Message(p));
            string selection = Path.Combine(p.Root, "launcher_settings.toml");
            // A distribution line that is commented out gets the same answer as a file with no
            // such line, as the next check shows.
            File.WriteAllText(selection, "# distribution = \"phoenix\"\n");
            Assert.Equal("Enable Phoenix in Discord settings and open Discord once before installing CordPlus.", Message(p));
            File.WriteAllText(selection, "other = 1\n");
            Assert.Equal("Enable Phoenix in Discord settings and open Discord once before installing CordPlus.", Message(p));
            // A Phoenix folder numbered above 2.0.101321 that holds Discord.exe is reported as too
            // new.
            Directory.CreateDirectory(Path.Combine(p.Root, "phoenix-2.0.200000"));
            File.WriteAllText(Path.Combine(p.Root, "phoenix-2.0.200000", "Discord.exe"), "");
            Assert.Equal("Phoenix 2.0.200000 is newer than the supported version (2.0.101321).", Message(p));
        }
        using (Client client = new Client(false))
            Assert.Equal("Install Discord Phoenix 2.0.101321 (x64) in " + client.Phoenix.Root + " to continue.", Message(client.Phoenix));
    }

    [Fact]
    public void LaunchedClientRunsUntilClosed() {
        using (Client client = new Client()) {
            Phoenix p = client.Phoenix;
            Assert.False(p.Running());
            p.Launch();
            Assert.True(p.Started());
            Assert.True(p.Running());
            // Starting is true right after Launch, which is the state that lets Updates.Check look
            // for a newer updater.
            Assert.True(p.Starting());
            p.Close();
            Assert.False(p.Running());
        }
    }

    [Fact]
    public void ViewDeclaresEveryNameTheWindowLooksUp() {
        XDocument view;
        using (Stream stream = typeof(Phoenix).Assembly.GetManifestResourceStream("CordPlus.View"))
            view = XDocument.Load(stream);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // ToDictionary throws on a repeated x:Name, so a duplicate name in the view fails this
        // test as well.
        var names = view.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
        Assert.Equal("Grid", view.Root.Name.LocalName);
        Assert.NotNull(view.Root.Attribute("Width"));
        Assert.NotNull(view.Root.Attribute("Height"));
        foreach (string[] pair in new[] { new[] { "Logo", "Image" }, new[] { "Backdrop", "Image" }, new[] { "Version", "TextBlock" }, new[] { "Heading", "TextBlock" }, new[] { "Detail", "TextBlock" }, new[] { "Primary", "Button" }, new[] { "Remove", "Button" }, new[] { "CloseWindow", "Button" }, new[] { "Minimize", "Button" }, new[] { "Actions", "StackPanel" }, new[] { "Dots", "StackPanel" }, new[] { "Embers", "Canvas" } })
            Assert.Equal(pair[1], names[pair[0]]);
        // Brand only has to exist; its element type is not checked.
        Assert.True(names.ContainsKey("Brand"));
    }

    [Fact]
    public void UninstallerIsWrittenAndCleanedUp() {
        using (Client client = new Client(false)) {
            Phoenix p = client.Phoenix;
            p.PrepareRemoval();
            File.WriteAllText(p.Removal, "old");
            // The second call replaces the file holding "old" with the embedded uninstaller bytes,
            // leaving it as the only file in Data.
            p.PrepareRemoval();
            Assert.Equal(Client.Uninstaller(), File.ReadAllBytes(p.Removal));
            Assert.Single(Directory.GetFiles(p.Data));

            string other = Path.Combine(p.Data, "Update-old.exe");
            foreach (string file in new[] { "settings.ini", "Update-1.0.0.exe", "Update-0.9.1.2.exe", "Update-old.exe" })
                File.WriteAllText(Path.Combine(p.Data, file), "");
            p.CleanRemoval();
            // Only Update-old.exe is kept, since its name is not a version; settings.ini and both
            // versioned updaters are removed.
            Assert.Equal(new[] { other }, Directory.GetFiles(p.Data));
            File.Delete(other);
            p.PrepareRemoval();
            p.CleanRemoval();
            // With nothing else left in Data, CleanRemoval removes the folder itself.
            Assert.False(Directory.Exists(p.Data));
        }
    }
}
