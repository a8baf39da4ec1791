using System.Diagnostics;

namespace Torrolix.App;

/// <summary>Adds the inbound rule FirewallCheck looks for. Only an administrator may change the
/// firewall, so netsh runs elevated and Windows asks the user first.</summary>
internal static class FirewallHelper
{
    /// <summary>Completes when netsh has ended. A refused elevation throws Process.Start's
    /// Win32Exception, which the caller logs.</summary>
    public static async Task AddRuleElevatedAsync(string name, string exePath)
    {
        using var p = Process.Start(new ProcessStartInfo("netsh",
            $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exePath}\" enable=yes profile=private")
        {
            Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
        })!;
        await p.WaitForExitAsync();
    }
}
