/*
 * Reports whether Windows Firewall has an enabled inbound allow rule for an executable, separately
 * for the private and public profiles. It creates the firewall policy COM object by ProgID, scans
 * every rule, and sets a flag for each matching rule's profile bits. Failures are logged and leave
 * unfound flags false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using PhoneLink.Core;

namespace Torrolix.App;

internal static class FirewallCheck
{
    public sealed record Result(bool Private, bool Public);

    /// <summary>
    /// exePath should already be a full path, because only the rule's path is expanded and
    /// normalized before the case-insensitive comparison.
    /// </summary>
    public static Result Check(string exePath)
    {
        var privateAllow = false;
        var publicAllow = false;
        dynamic? policy = null;
        dynamic? rules = null;

        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type is null)
                return new Result(false, false);
            policy = Activator.CreateInstance(type);
            if (policy is null)
                return new Result(false, false);

            rules = policy.Rules;
            foreach (dynamic rule in rules)
            {
                // If reading or casting one rule's properties throws, only that rule is skipped
                // and the scan continues.
                try
                {
                    var appName = (string?)rule.ApplicationName;
                    if (appName is null)
                        continue;
                    if (!(bool)rule.Enabled)
                        continue;
                    if ((int)rule.Direction != 1)
                        continue;
                    if ((int)rule.Action != 1)
                        continue;
                    if (!string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(appName)),
                        exePath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var profiles = (int)rule.Profiles;
                    // Profiles is a bit mask, so 6 sets both flags, while the domain bit (1) is
                    // ignored.
                    if ((profiles & 0x2) != 0)
                        privateAllow = true;
                    if ((profiles & 0x4) != 0)
                        publicAllow = true;
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Each rule's COM wrapper is released on every iteration, whether or not the
                    // rule matched.
                    if (Marshal.IsComObject(rule))
                        Marshal.FinalReleaseComObject(rule);
                }
            }
        }
        catch (Exception ex)
        {
            PhoneLinkLog.Error("firewall check", ex);
        }
        finally
        {
            if (rules is not null && Marshal.IsComObject(rules))
                Marshal.FinalReleaseComObject(rules);
            if (policy is not null && Marshal.IsComObject(policy))
                Marshal.FinalReleaseComObject(policy);
        }

        return new Result(privateAllow, publicAllow);
    }
}
