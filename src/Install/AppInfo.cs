using System.Reflection;

using Velopack.Locators;

namespace TorreNex.Host.Install;

/// <summary>Version and install details for the panel and the updater.</summary>
public static class AppInfo
{
    /// <summary>The running version, without build metadata (for example <c>2.0.9</c>).</summary>
    public static string Version { get; } = (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    /// <summary>Whether this copy of torreNex 2 was installed by Velopack (as opposed to running from a folder during development).</summary>
    public static bool Installed
    {
        get
        {
            // Outside a Velopack install the locator can throw, which is read as a development run
            // rather than an error.
            try { return VelopackLocator.Current.CurrentlyInstalledVersion is not null; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The app to launch — the installed copy's stub, else this executable.</summary>
    public static string LaunchPath
    {
        get
        {
            try
            {
                var root = VelopackLocator.Current.RootAppDir;
                if (root is not null)
                {
                    // The stub in the root folder stays put across updates, so start-with-Windows
                    // and relaunches should point at it rather than at the versioned executable.
                    var stub = Path.Combine(root, "torreNex.exe");
                    if (File.Exists(stub)) return stub;
                }
            }
            catch (Exception) { }
            // A development run, or an install without the stub, falls back to the running
            // process.
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "TorreNex.Host.exe");
        }
    }
}
