/*
 * Runs Setup.exe and the installed app as child processes and checks what they leave behind: the
 * entries of the embedded app.zip under the install folder, the per-user uninstall registry key,
 * and the shortcut file. Each test instance gets a fresh temp home; the constructor clears the
 * registry key first and Dispose deletes the home afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Setup and the installed app run as processes, as a user runs them, each test on its own
// XDG_DATA_HOME (the install folder) and current folder (the shortcut).
public class SetupTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\net.dorbevia.win";
    /// <summary>
    /// A new GUID per test instance keeps parallel or leftover runs from sharing folders.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    string AppDir { get { return Path.Combine(home, "data", "Programs", "Dorbevia"); } }

    public SetupTests() {
        Directory.CreateDirectory(home);
        // Passing false means a missing key is not an error, so the first run works.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    public void Dispose() {
        Directory.Delete(home, true);
    }

    int Run(string exe, params string[] args) {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = home };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // The ':' separator is the Unix one; the stubs folder comes before the inherited PATH.
        psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using (Process p = Process.Start(psi)) {
            // After 60 seconds the test fails instead of hanging on a stuck process.
            Assert.True(p.WaitForExit(60000), exe + " did not exit");
            return p.ExitCode;
        }
    }

    int Install() { return Run(Path.Combine(Bin, "Setup.exe"), "--no-launch"); }

    Process Sleep(string dir) {
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "Dorbevia.exe");
        // Copying sleep under the app's file name gives a running process whose executable path
        // lies in the chosen folder.
        File.Copy("/bin/sleep", exe);
        return Process.Start(exe, "60");
    }

    [Fact]
    public void InstallsThePayload() {
        Assert.Equal(0, Install());

        long bytes = 0;
        using (Stream raw = Assembly.LoadFrom(Path.Combine(Bin, "Setup.exe")).GetManifestResourceStream("app.zip"))
        using (var zip = new ZipArchive(raw)) {
            foreach (ZipArchiveEntry e in zip.Entries) {
                string path = Path.Combine(AppDir, e.FullName);
                // Zip entry names ending in "/" are folders; all others must exist as files.
                Assert.True(e.FullName.EndsWith("/") ? Directory.Exists(path) : File.Exists(path), e.FullName);
                bytes += e.Length;
            }
        }
        // No staging folder is left beside the install folder.
        Assert.Equal(new[] { AppDir }, Directory.GetDirectories(Path.GetDirectoryName(AppDir)));

        string exe = Path.Combine(AppDir, "Dorbevia.exe");
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) {
            Assert.Equal("0.1 (1270)", k.GetValue("DisplayVersion"));
            Assert.Equal("\"" + exe + "\" --uninstall", k.GetValue("UninstallString"));
            // The expected size is the total uncompressed bytes in KiB, rounded down: 5000 bytes
            // gives 4.
            Assert.Equal((int) (bytes / 1024), k.GetValue("EstimatedSize"));
        }
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Path.Combine(home, "Dorbevia.lnk")));
    }

    [Fact]
    public void ClosesOnlyTheInstalledApp() {
        using (Process installed = Sleep(AppDir))
        using (Process other = Sleep(Path.Combine(home, "other"))) {
            try {
                Assert.Equal(0, Install());
                // Setup must have ended the process started from the install folder before
                // returning.
                Assert.True(installed.HasExited);
                Assert.False(other.HasExited);
            } finally {
                // Killed in finally so the sleep does not outlive a failed assertion.
                other.Kill();
            }
        }
    }

    [Fact]
    public void UninstallRemovesTheInstall() {
        Assert.Equal(0, Install());

        Assert.Equal(0, Run(Path.Combine(AppDir, "Dorbevia.exe"), "--uninstall", "--quiet"));

        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Assert.False(File.Exists(Path.Combine(home, "Dorbevia.lnk")));
        // The folder may still exist when the uninstall process exits, so this polls up to 40 ×
        // 250 ms, ten seconds.
        for (int i = 0; i < 40 && Directory.Exists(AppDir); i++) Thread.Sleep(250);
        Assert.False(Directory.Exists(AppDir));
    }

    [Fact]
    public void UninstallRefusesACopyElsewhere() {
        Assert.Equal(0, Install());
        string copy = Path.Combine(home, "Dorbevia.exe");
        File.Copy(Path.Combine(AppDir, "Dorbevia.exe"), copy);

        // A copy outside the install folder must exit with 1 and remove nothing.
        Assert.Equal(1, Run(copy, "--uninstall", "--quiet"));

        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Key));
        Assert.True(File.Exists(Path.Combine(home, "Dorbevia.lnk")));
        Assert.True(Directory.Exists(AppDir));
    }
}
