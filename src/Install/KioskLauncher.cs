using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace TorreNex.Host.Install;

using TorreNex.Host.Settings;

/// <summary>
/// Opens Microsoft Edge as a borderless screen for the web app — one for the remote
/// (<c>torreNex</c>), one for the TV (<c>cvPlayer</c>).
/// </summary>
public static class KioskLauncher
{
    public const string KioskWindow = "torreNex";
    public const string PlayerWindow = "cvPlayer";

    /// <summary>Opens the chosen screen, or brings it back if it's already up. Null on success, else a message.</summary>
    public static string? Open(int kioskPort, bool tv, ILogger? log = null)
    {
        // If the screen is already up, bring it to the front and stop there.
        var window = Displays.FindEdgeWindow(tv ? PlayerWindow : KioskWindow);
        // A nonzero handle means a window with that title is already open, so no second Edge is
        // launched.
        if (window != 0)
        {
            // Restore first so a minimized window comes back before it is brought forward.
            ShowWindow(window, SwRestore);
            SetForegroundWindow(window);
            return null;
        }
        var edge = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
        }.FirstOrDefault(File.Exists);
        if (edge is null)
        {
            log?.LogWarning("Microsoft Edge not found; open http://127.0.0.1:{Port}/ in a browser.", kioskPort);
            return "Microsoft Edge isn't installed on this PC.";
        }
        // A profile of its own, and a fresh debugging port on each launch.
        var psi = new ProcessStartInfo(edge) { UseShellExecute = false };
        // The TV screen opens the player page full screen; the remote screen opens the root page
        // maximized. Autoplay is allowed so playback can start without a click. Port 0 lets Edge
        // choose a free debugging port, so two instances never clash.
        string[] arguments = [
            $"--app=http://127.0.0.1:{kioskPort}/{(tv ? "player" : "")}",
            tv ? "--start-fullscreen" : "--start-maximized",
            "--autoplay-policy=no-user-gesture-required",
            "--user-data-dir=" + EdgeDevTools.ProfileDirectory,
            "--no-first-run",
            "--remote-debugging-port=0" ];
        foreach (var arg in arguments)
        {
            psi.ArgumentList.Add(arg);
        }
        try
        {
            // Only the process handle is released here; Edge keeps running after it is disposed.
            using var process = Process.Start(psi);
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            log?.LogWarning(e, "Couldn't open the kiosk window.");
            return "Couldn't open the kiosk window.";
        }
    }

    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    private const int SwRestore = 9;
}
