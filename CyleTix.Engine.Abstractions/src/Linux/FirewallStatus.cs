using System.Diagnostics.CodeAnalysis;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>The state of the machine's firewall. Read-only.</summary>
/// <param name="Active">The firewall doing the filtering, or <c>null</c> if none is active.</param>
/// <param name="SettingsTool">The settings tool present (gufw, firewall-config), if any.</param>
public sealed record FirewallReport(
    string? Active,
    bool UfwInstalled, bool? UfwEnabled,
    bool FirewalldInstalled, bool? FirewalldRunning,
    bool NftablesInstalled, bool NftablesActive,
    bool IptablesInstalled,
    string? SettingsTool)
{
    /// <summary>On — a firewall is filtering, <c>null</c> when no firewall service is installed at all.</summary>
    public bool? IsOn => Active != null ? true : (UfwInstalled || FirewalldInstalled || NftablesInstalled) ? false : null;

    /// <summary>Plain-sentence status.</summary>
    public string Summary => Active switch
    {
        "ufw"        => "UFW (Uncomplicated Firewall) is ON — incoming connections are filtered.",
        "firewalld"  => "firewalld is running — incoming connections are filtered by its zones.",
        "nftables"   => "The nftables service is active (rules loaded at boot). CyleTix cannot read the rules without administrator rights.",
        _            => UfwInstalled        ? "UFW is installed but turned OFF. We recommend turning it on (sudo ufw enable, or the Firewall Configuration app)."
                      : FirewalldInstalled  ? "firewalld is installed but not running. We recommend starting it."
                      : NftablesInstalled || IptablesInstalled
                        ? "No firewall service is active. Firewall tools (nftables/iptables) are present, but CyleTix cannot see rules without administrator rights."
                        : "No firewall was found. Install UFW (sudo apt install ufw gufw) or firewalld and turn it on.",
    };
}

/// <summary>Reads the firewall state: UFW (config file + unit), firewalld and nftables — all unprivileged.</summary>
public static class FirewallStatus
{
    /// <summary><c>ENABLED=yes|no</c> in <c>/etc/ufw/ufw.conf</c> (may be absent on snapped/minimal systems).</summary>
    public static bool? ParseUfwConf(string? text)
    {
        // A null text means no config file. That gives null (unknown), which is distinct from
        // false (disabled).
        if (text is null) return null;
        // Only "yes", trimmed and case-insensitive, counts as enabled. "Yes " gives true and "1"
        // gives false. A missing ENABLED key gives null.
        return OsRelease.ParseKeyValues(text).TryGetValue("ENABLED", out string? v)
            ? v.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase)
            : null;
    }

    /// <summary>Probes for firewalls; inputs are injectable so the logic tests without a host.</summary>
    public static FirewallReport Detect(
        Func<string, string?>? readFile = null, Func<string, string?>? which = null,
        Func<string, string>? unitState = null, Func<string, string[], CommandResult?>? run = null)
    {
        readFile ??= p => LinuxCommand.ReadText(p, 65536);
        which ??= LinuxCommand.Which;
        unitState ??= u => LinuxCommand.SystemdState(u);
        run ??= (p, a) => LinuxCommand.Run(p, a, 5000);

        string? ufwConf = readFile("/etc/ufw/ufw.conf");
        // UFW counts as installed if either its config file exists or the binary is on the PATH.
        bool ufwInstalled = ufwConf != null || which("ufw") != null;
        bool? ufwConfEnabled = ParseUfwConf(ufwConf);
        // Unit state wins when it says otherwise (snap/aa-exec set-ups keep the conf semantics correct, but be conservative).
        string? ufwUnit = ufwInstalled ? unitState("ufw") : null;
        // Enabled needs ENABLED=yes and a unit state that is either unknown or "active". For
        // example, conf yes with unit "inactive" gives false, and a missing conf always gives
        // false.
        bool ufwEnabled = ufwConfEnabled == true && (ufwUnit == null || ufwUnit == "active");

        bool fwdInstalled = which("firewalld") != null || which("firewall-cmd") != null;
        bool? fwd = null;
        if (fwdInstalled)
        {
            string? unit = unitState("firewalld");
            // A null unit state leaves firewalld's state unknown rather than off.
            fwd = unit != null ? unit == "active" : null;
            // When the unit does not confirm it is active, firewall-cmd --state decides. A
            // completed run gives true only if it prints exactly "running". A timed-out or null
            // result keeps the unit-based answer.
            if (fwd != true && which("firewall-cmd") is not null)
            {
                CommandResult? st = run("firewall-cmd", new[] { "--state" });
                if (st is { TimedOut: false }) fwd = st.StdOut.Trim() == "running" || fwd == true;
            }
        }

        bool nftInstalled = which("nft") != null;
        // The nftables unit is only queried when nft is present.
        bool nftActive = nftInstalled && unitState("nftables") == "active";   // rules loaded at boot
        bool iptInstalled = which("iptables") != null;

        // The precedence is ufw, then firewalld, then nftables. Only the first active one is
        // reported, and iptables alone never counts as active.
        string? active = ufwEnabled ? "ufw" : fwd == true ? "firewalld" : nftActive ? "nftables" : null;
        // gufw is preferred over firewall-config when both are present.
        string? tool = which("gufw") != null ? "gufw" : which("firewall-config") != null ? "firewall-config" : null;
        return new FirewallReport(active, ufwInstalled, ufwConfEnabled is null ? null : ufwEnabled, fwdInstalled, fwd, nftInstalled, nftActive, iptInstalled, tool);
    }
}

/// <summary>Kernel security modules: AppArmor (default on Ubuntu), SELinux (Fedora/RHEL), Secure Boot. All unprivileged reads.</summary>
public sealed record SecurityModulesReport(
    bool? AppArmorEnabled, int? AppArmorProfiles, int? AppArmorEnforcing,
    string? SelinuxMode, string? SecureBoot)
{
    /// <summary>Plain-sentence AppArmor status.</summary>
    public string AppArmorText => AppArmorEnabled is true
        ? "AppArmor is enabled" + (AppArmorProfiles is { } p ? $" — {p} profile(s) loaded" + (AppArmorEnforcing is { } e ? $", {e} enforcing" : "") : "") + "."
        : AppArmorEnabled is false ? "AppArmor is available but disabled." : "AppArmor is not available on this system.";

    /// <summary>Plain-sentence SELinux status.</summary>
    public string SelinuxText => SelinuxMode switch
    {
        "Enforcing"  => "SELinux is enforcing its policy.",
        "Permissive" => "SELinux is in permissive mode — it only logs, it does not block.",
        "Disabled"   => "SELinux is disabled.",
        _            => "SELinux is not used on this system.",
    };

    /// <summary>Plain-sentence Secure Boot status.</summary>
    public string SecureBootText => SecureBoot switch
    {
        "enabled"  => "Secure Boot is ON — only signed boot loaders and kernels start.",
        "disabled" => "Secure Boot is OFF. Turning it on in the firmware (UEFI) settings protects against boot-level malware.",
        "not-uefi" => "This computer starts in legacy BIOS mode, so Secure Boot is not available.",
        _          => "Secure Boot state could not be read.",
    };

    /// <summary>True when mandatory access control is actually constraining processes (AppArmor enabled or SELinux enforcing).</summary>
    public bool MacActive => AppArmorEnabled is true || SelinuxMode == "Enforcing";
}
