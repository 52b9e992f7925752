using Microsoft.Win32;

namespace TorreNex.Host.Install;

/// <summary>
/// Starting torreNex at sign-in: a value under HKCU\...\CurrentVersion\Run that runs <see cref="AppInfo.LaunchPath"/>.
/// Off Windows it's never on, and switching it does nothing.
/// </summary>
public static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "torreNex";

    // Quoted, since the install folder's path may hold spaces.
    private static string Command => $"\"{AppInfo.LaunchPath}\"";

    /// <summary>Whether Windows starts this copy of torreNex at sign-in.</summary>
    public static bool IsOn
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A value left behind by a copy elsewhere doesn't start this one, so it doesn't count.
            return key?.GetValue(ValueName) is string command && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Switches starting at sign-in on (pointing at this copy) or off.</summary>
    public static void Set(bool on)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
        {
            key.SetValue(ValueName, Command, RegistryValueKind.String);
        }
        else
        {
            // Already off is fine.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
