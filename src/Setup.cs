using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
    [STAThread]
    static int Main(string[] args) {
        string title = Baked.AppName + " Setup";
        bool launch = Array.IndexOf(args, "--no-launch") < 0;

        try {
            // Nothing locked underneath. Refusing outright is kinder than pulling the app off
            // someone's screen mid-task.
            if (!Installed.CloseRunning()) {
                MessageBox.Show("Dorbevia is open and did not close. Close it, then run Setup again.", title,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            string appDir = Installed.Dir;
            // Staging sits beside the install folder, so Directory.Move later stays on one volume,
            // where it is a rename. The process id keeps two Setups from sharing one staging
            // folder.
            string staging = appDir + ".setup-" + Process.GetCurrentProcess().Id;
            // A folder left by an earlier run whose process had the same id would otherwise leak
            // stale files into this install.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);

            long bytes = Unpack(staging);

            // The name swap. Setup runs somewhere else and only touches Dorbevia folders.
            if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
            Directory.Move(staging, appDir);

            Installed.WriteShortcut();
            // EstimatedSize is in KB and the division truncates: 5,000,000 bytes gives 4882.
            Installed.WriteEntry((int) (bytes / 1024));

            // --no-launch is for unattended checks; nobody wants a window appearing uninvited.
            if (launch) {
                var psi = new ProcessStartInfo(Installed.Exe) { UseShellExecute = true, WorkingDirectory = appDir };
                Process.Start(psi);
            }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Setup could not install " + Baked.AppName + ":\n\n" + ex.Message, title,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Every entry is checked against the folder it is allowed to land in. The payload is
    // ours, but "ours" is not a reason to trust paths inside it.
    static long Unpack(string into) {
        long total = 0;
        // The trailing separator matters. Without it, root "C:\a\s" would accept an entry
        // resolving to "C:\a\s2\x".
        string root = Path.GetFullPath(into).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip")) {
            if (raw == null) throw new InvalidOperationException("this Setup carries no app");
            using (var zip = new ZipArchive(raw, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Zip names use '/', so they are converted before the directory check below.
                    string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string full = Path.GetFullPath(Path.Combine(into, rel));
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("an entry points outside the app folder: " + entry.FullName);

                    // Directory entries carry no data, but creating them keeps empty folders from
                    // the payload.
                    if (rel.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                        Directory.CreateDirectory(full);
                        continue;
                    }
                    // An entry's parent folders may not have their own entries in the zip.
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // The staging folder starts empty, so overwriting only matters when a name
                    // appears twice. The later entry wins.
                    entry.ExtractToFile(full, true);
                    total += entry.Length;
                }
            }
        }
        return total;
    }
}

// Where this copy lives on this machine, and how Windows knows about it.
internal static class Installed {
    public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Baked.AppName); } }
    public static string Exe { get { return Path.Combine(Dir, Baked.AppName + ".exe"); } }
    // Data lives in its own folder named after the channel: two channels on a machine means
    // two data folders out of the box.
    public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Baked.AppName); } }

    static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Baked.AppName + ".lnk"); } }
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    // Ask Dorbevia to exit and wait for it to. Never kills: the windows close the way they
    // close when the user quits, so an open session writes its state out first.
    public static bool CloseRunning() {
        List<Process> running = Running();
        if (running.Count == 0) return true;
        foreach (Process p in running) { try { p.CloseMainWindow(); } catch (Exception) {} }
        // 40 checks of 250 ms each make at most 10 s of waiting.
        for (int i = 0; i < 40; i++) {
            Thread.Sleep(250);
            // Processes are looked up again on each check, so one that started during the wait is
            // also counted.
            if (Running().Count == 0) return true;
        }
        return false;
    }

    // Matched by path, not by process name alone: a developer's stock Electron, or a Stable
    // copy running on the same machine, is the same process name and not ours.
    static List<Process> Running() {
        var hits = new List<Process>();
        // Leaving out this process matters during --uninstall, where the running exe is the
        // installed one.
        int self = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName(Baked.AppName)) {
            try {
                // MainModule throws for processes it cannot read, and those are skipped rather
                // than counted.
                if (p.Id != self && string.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase)) hits.Add(p);
            } catch (Exception) {}
        }
        return hits;
    }

    public static void WriteShortcut() {
        object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        Type shellType = shell.GetType();
        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
        Type linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Exe });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Dir });
        // ",0" selects the first icon in the exe.
        linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Exe + ",0" });
        linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { Baked.AppName });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    // HKCU, so no elevation anywhere in the product.
    public static void WriteEntry(int sizeKb) {
        // CreateSubKey also opens an existing key, so a reinstall rewrites the same entry.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallRoot + Baked.AppId)) {
            k.SetValue("DisplayName", Baked.AppName);
            k.SetValue("DisplayVersion", Baked.Version + " (" + Baked.Build + ")");
            k.SetValue("Publisher", "Dorbevia");
            k.SetValue("DisplayIcon", Exe + ",0");
            k.SetValue("InstallLocation", Dir);
            // The installed exe with --uninstall, which re-derives this path from its own
            // location rather than trusting a value on disk.
            k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
            k.SetValue("URLInfoAbout", "https://vendor.example");
            // These two values hide the Modify and Repair choices in the Programs list.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
        }
    }

    // run from the app itself via --uninstall. The running exe re-derives what it is allowed
    // to remove from where it stands, so this cannot be pointed at somewhere else - a forged
    // uninstall entry still only removes the real install folder.
    public static int Uninstall(bool quiet) {
        // Both sides are trimmed of a trailing backslash so that only the folder itself is
        // compared.
        string here = Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath)).TrimEnd('\\');
        if (!string.Equals(here, Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
            if (!quiet) MessageBox.Show("This copy of " + Baked.AppName + " was not installed by its Setup, so there is nothing to uninstall here:\n\n" + here,
                                        Baked.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        if (!quiet && MessageBox.Show("Remove " + Baked.AppName + " from this PC?\n\nYour sign-in and settings stay in " + DataDir +
                                      " - delete that folder too if you want them gone.",
                                      Baked.AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return 0;
        if (!CloseRunning()) {
            if (!quiet) MessageBox.Show("Dorbevia is still open. Close it, then uninstall again.", Baked.AppName,
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        try { File.Delete(Shortcut); } catch (Exception) {}
        // With false, a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + Baked.AppId, false);

        // Windows will not remove the folder its own exe is running from, so hand that last
        // step to cmd and let it go once we have let go.
        var psi = new ProcessStartInfo("cmd.exe", "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Dir + "\"");
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        // If cmd's current folder were Dir, cmd would keep rmdir from removing it.
        psi.WorkingDirectory = Path.GetTempPath();
        Process.Start(psi);
        return 0;
    }
}
