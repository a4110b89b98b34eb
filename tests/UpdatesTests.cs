/*
 * Updates as install, --verify-release, --check-updates and --apply-update call it.
 */
using System;
using System.IO;
using CordPlus;
using Xunit;

public class UpdatesTests {
    /// <summary>
    /// The built program under test, used both as the file to install and as a release to check.
    /// </summary>
    static readonly string Program = typeof(Phoenix).Assembly.Location;

    [Fact]
    public void InstallCopiesTheProgramToItsUpdater() {
        using (Client client = new Client(false)) {
            Updates.Install(client.Phoenix, Program);
            // The updater name carries VersionNumber, so this release writes Update-1.0.0.exe.
            Assert.Equal(File.ReadAllBytes(Program), File.ReadAllBytes(Path.Combine(client.Phoenix.Data, "Update-1.0.0.exe")));
        }
    }

    [Fact]
    public void ReleaseChecksAcceptOnlyThisCompleteRelease() {
        Updates.Verify(File.ReadAllBytes(Program));
        Updates.CheckVersion(Program, Phoenix.VersionNumber);
        Assert.Throws<IOException>(() => Updates.Verify(Client.Uninstaller()));
        // Bytes that are no loadable assembly are turned from BadImageFormatException into
        // IOException.
        Assert.Throws<IOException>(() => Updates.Verify(new byte[] { 77, 90, 0, 1 }));
        Assert.Throws<IOException>(() => Updates.CheckVersion(Program, new Version(1, 0, 1, 0)));
    }

    [Fact]
    public void CheckHandsOverOnlyToANewerVerifiedUpdater() {
        using (Client client = new Client()) {
            Phoenix p = client.Phoenix;
            Directory.CreateDirectory(p.Data);
            File.Copy(Program, Path.Combine(p.Data, "Update-1.0.1.exe"));
            // The client is not running yet, so Starting is false and Check returns before reading
            // any updater.
            Assert.Equal(0, Updates.Check(p));
            p.Launch();
            Assert.True(p.Started());
            File.Move(Path.Combine(p.Data, "Update-1.0.1.exe"), Path.Combine(p.Data, "Update-1.0.0.exe"));
            // An updater at the program's own version is not newer, so no handover takes place.
            Assert.Equal(0, Updates.Check(p));
            File.Copy(Program, Path.Combine(p.Data, "Update-1.0.1.exe"));
            // Update-1.0.1.exe passes Verify, but its file version is still 1.0.0, so CheckVersion
            // throws.
            Assert.Throws<IOException>(() => Updates.Check(p));
        }
    }

    [Fact]
    public void RunRefusesAnUnsupportedClientAndChangesNothing() {
        using (Client client = new Client()) {
            Phoenix p = client.Phoenix;
            byte[] before = File.ReadAllBytes(p.Client);
            Exception error = Assert.Throws<IOException>(() => Updates.Run(p, p.Client + ".cordplus-previous", "0"));
            Assert.Equal("The Discord file does not match a supported build. No files were changed.", error.Message);
            Assert.Equal(before, File.ReadAllBytes(p.Client));
            Assert.False(File.Exists(p.Original));
        }
    }
}
