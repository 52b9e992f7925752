/*
 * Checks for a Windows Firewall inbound TCP allow rule that lets phones reach this host on a port,
 * and adds one if needed. IsAllowed reads the firewall policy through COM and tests each rule's
 * port list with PortMatches. AllowAsync runs netsh elevated to add the rule. IsAllowed returns
 * null when the policy cannot be read, so callers can tell "unknown" apart from "no rule".
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TorreNex.Host.Install;

public static class PhoneFirewall
{
    /// <summary>
    /// AllowAsync names its new rule with this, but IsAllowed ignores rule names and accepts any
    /// rule that qualifies.
    /// </summary>
    public const string RuleName = "torreNex (phones)";

    /// <summary>
    /// Whether an enabled firewall rule already allows torreNex inbound on <paramref name="port"/> for the
    /// currently active profiles. True = nothing to do. Windows only; runs no process.
    /// </summary>
    public static bool? IsAllowed(int port)
    {
        try
        {
            // The lookup gives null where the COM class is not registered, and that case reports
            // an unknown state.
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType == null)
            {
                return null;
            }
            dynamic policy = Activator.CreateInstance(policyType)!;
            int activeProfiles = policy.CurrentProfileTypes;
            dynamic rules = policy.Rules;
            foreach (dynamic rule in rules)
            {
                bool inbound = (int)rule.Direction == 1;
                bool actionAllow = (int)rule.Action == 1;
                bool enabled = (bool)rule.Enabled;
                int protocol = (int)rule.Protocol;
                if (!inbound || !actionAllow || !enabled || (protocol != 6 && protocol != 256)) // TCP / Any
                {
                    continue;
                }
                // This ANDs the active-profile bitmask with the rule's profile bitmask. A zero
                // result means the rule covers none of the profiles now in force.
                if ((activeProfiles & (int)rule.Profiles) == 0)
                {
                    continue;
                }
                string appName = (string)rule.ApplicationName ?? "";
                // An empty application name means the rule covers every program. Otherwise it must
                // name this executable, compared without regard to case.
                if (!appName.Equals("") && !string.Equals(appName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (PortMatches((string?)rule.LocalPorts, port)) return true;
            }
            return false;
        }
        catch (Exception)
        {
            // Any COM, dynamic-binding or cast failure becomes null (unknown), not false.
            return null;
        }
    }

    internal static bool PortMatches(string? ports, int port)
    {
        // A null, blank or "*" list means all ports.
        if (string.IsNullOrWhiteSpace(ports) || ports.Trim() == "*")
        {
            return true;
        }
        foreach (var token in ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // For example, with "80, 5000-5010" and port 5005, "80" fails and "5000-5010" gives a
            // range of 5000 to 5010, so the result is true. Tokens that don't parse are skipped.
            var bounds = token.Split('-');
            if (bounds.Length == 1 && int.TryParse(bounds[0], out int single) && single == port)
            {
                return true;
            }
            if (bounds.Length == 2 && int.TryParse(bounds[0], out int from) && int.TryParse(bounds[1], out int to)
                && port >= from && port <= to)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Prompt for the firewall allow rule (UAC elevated) for phone access. True if it was added.</summary>
    public static async Task<bool> AllowAsync(int port)
    {
        // netsh is Windows' own; elsewhere there is no firewall rule to add.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // The "runas" verb raises the UAC prompt and needs UseShellExecute. The rule leaves out
        // the public profile.
        var si = new ProcessStartInfo("netsh")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            Arguments =
                $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={port} profile=private,domain",
        };
        try
        {
            using var p = Process.Start(si);
            if (p == null)
            {
                return false;
            }
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
