using System.Runtime.CompilerServices;

namespace CrowdControl.Tests;

// The tests keep the plug-in's settings and library in an application-data folder of their own.
static class AppData
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "crowdcontrol-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Use()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, true);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("APPDATA", Folder);
    }
}
