// Stand-in for Windows Script Host's shell object, which Mono cannot activate: CreateShortcut and
// the shortcut members that Installed.WriteShortcut sets. Save writes them as "Name=value" lines.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript {
    [ProgId("WScript.Shell")]
    public class Shell {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }
    }

    public class Shortcut {
        internal string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save() {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                                             "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
