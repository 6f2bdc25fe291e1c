// Stand-in for the installed Dorbevia app: an empty window titled with the app's name, and
// Installed.Uninstall when started with --uninstall (--quiet asks nothing).
using System;
using System.Windows.Forms;

internal static class App {
    [STAThread]
    static int Main(string[] args) {
        if (Array.IndexOf(args, "--uninstall") >= 0)
            return Installed.Uninstall(Array.IndexOf(args, "--quiet") >= 0);
        Application.Run(new Form { Text = Baked.AppName });
        return 0;
    }
}
