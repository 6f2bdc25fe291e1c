using System;

// Everything the Setup needs to know that differs per channel lives in this one file - it is
// the only file that differs between a Stable and an Insider Setup, so the two cannot drift
// apart silently: they are the same app with this file swapped.
internal static class Baked {
    public const string Origin  = "https://app.vendor.example";
    public const string AppName = "Dorbevia";     // display name, shortcut, install folder, data folder
    /// <summary>
    /// Uninstall finds its registry key by this value. Changing it leaves an earlier install's
    /// entry behind.
    /// </summary>
    public const string AppId   = "net.dorbevia.win"; // registry key
    public const string Stamp   = "c0a60c2";
    public const string Version = "0.1";
    public const int    Build   = 1270;
    public const bool   DevTools = false;
}
