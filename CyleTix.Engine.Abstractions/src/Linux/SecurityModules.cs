namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// LSM posture probes: AppArmor, SELinux, UEFI Secure Boot. The
/// parsing is pure; I/O is best-effort and never throws.
/// </summary>
public static class SecurityModules
{
    public const string SecureBootVar =
        "/sys/firmware/efi/efivars/SecureBoot-8be4df61-93ca-11d2-aa0d-00e098032b8c";

    /// <summary>"Y"/"y"/"1" → true, "N"/"n"/"0" → false, else null.</summary>
    public static bool? ParseAppArmorEnabled(string text) => text?.Trim() switch
    {
        "Y" or "y" or "1" => true,
        "N" or "n" or "0" => false,
        _ => null,
    };

    /// <summary>Counts (total, enforce, complain) from /sys/kernel/security/apparmor/profiles.</summary>
    public static (int Total, int Enforce, int Complain) ParseAppArmorProfiles(string text)
    {
        int total = 0, enf = 0, com = 0;
        // CRLF is flattened and blank lines dropped, so every non-empty line counts as one
        // profile. A line ending in neither mode counts only toward Total: "a (enforce)\nb
        // (complain)\nc (kill)" gives (3, 1, 1).
        foreach (var line in text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            total++;
            if (line.TrimEnd().EndsWith("(enforce)", StringComparison.Ordinal)) enf++;
            else if (line.TrimEnd().EndsWith("(complain)", StringComparison.Ordinal)) com++;
        }
        return (total, enf, com);
    }

    /// <summary>"1" → Enforcing, "0" → Permissive, else null.</summary>
    public static string? ParseSelinuxEnforce(string text) => text?.Trim() switch
    {
        "1" => "Enforcing",
        "0" => "Permissive",
        _ => null,
    };

    /// <summary>getenforce output: Enforcing / Permissive / Disabled → normalized; else null.</summary>
    public static string? ParseGetenforce(string text) => text?.Trim() switch
    {
        "Enforcing" => "Enforcing",
        "Permissive" => "Permissive",
        "Disabled" => "Disabled",
        _ => null,
    };

    /// <summary>mokutil --sb-state text → enabled / disabled / not-uefi / unknown.</summary>
    public static string ParseMokutil(string text)
    {
        var t = (text ?? "").ToLowerInvariant();
        // Matching is on lowercased substrings, and "enabled" is tested first, so text holding
        // both phrases reports "enabled".
        if (t.Contains("secureboot enabled")) return "enabled";
        if (t.Contains("secureboot disabled")) return "disabled";
        if (t.Contains("not supported") || t.Contains("efi variables are not")) return "not-uefi";
        return "unknown";
    }

    /// <summary>SecureBoot EFI variable: 4 attribute bytes + 1 data byte (1 = enabled).</summary>
    public static bool? ParseSecureBootVar(byte[] bytes) =>
        bytes is null || bytes.Length < 5 ? null : bytes[4] == 1;

    /// <summary>Detect posture; every probe is best-effort (never throws).</summary>
    public static SecurityModulesReport Detect()
    {
        // AppArmor: sysfs parameter, then aa-enabled fallback.
        bool? aaEnabled = ParseAppArmorEnabled(LinuxCommand.ReadText("/sys/module/apparmor/parameters/enabled", 16));
        if (aaEnabled is null)
        {
            var r = LinuxCommand.Run("aa-enabled", new[] { "--quiet" }, 3000);
            // A timeout leaves AppArmor unknown (null) rather than false.
            if (r is { TimedOut: false })
                aaEnabled = r.ExitCode == 0 ? true : null; // rc!=0 when inactive — leaning no here would guess wrong
        }
        int? aaTotal = null, aaEnf = null;
        // Profile counts stay null unless AppArmor is positively enabled and the profiles file was
        // read. The read is capped at 4 MiB.
        if (aaEnabled == true)
        {
            var txt = LinuxCommand.ReadText("/sys/kernel/security/apparmor/profiles", 4 * 1024 * 1024);
            if (txt is not null)
            {
                var (t, e, _) = ParseAppArmorProfiles(txt);
                aaTotal = t; aaEnf = e;
            }
        }

        // SELinux: sysfs enforce file, then getenforce fallback.
        string? sel = Directory.Exists("/sys/fs/selinux") ? ParseSelinuxEnforce(LinuxCommand.ReadText("/sys/fs/selinux/enforce", 16)) : null;
        // Reached when /sys/fs/selinux is absent or the enforce file held something other than
        // "0"/"1". Only getenforce can yield "Disabled".
        if (sel is null)
        {
            var r = LinuxCommand.Run("getenforce", null, 3000);
            if (r is { TimedOut: false }) sel = ParseGetenforce(r.StdOut);
        }

        // EFI Secure Boot state. A Linux host without efivars is reported as
        // "not-uefi" rather than guessed "disabled".
        string sb;
        if (!Directory.Exists("/sys/firmware/efi"))
        {
            // Without /sys/firmware/efi, only a Linux host exposing /sys/firmware is reported
            // "not-uefi". Anything else stays "unknown".
            sb = OperatingSystem.IsLinux() && Directory.Exists("/sys/firmware") ? "not-uefi" : "unknown";
        }
        else
        {
            bool? v = null;
            try
            {
                if (File.Exists(SecureBootVar)) v = ParseSecureBootVar(File.ReadAllBytes(SecureBootVar));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* fns guarantee no throw */ }
            // A missing file, a read error or a variable shorter than 5 bytes all land on
            // "unknown", which triggers the mokutil fallback.
            sb = v == true ? "enabled" : v == false ? "disabled" : "unknown";
            if (sb == "unknown")
            {
                var r = LinuxCommand.Run("mokutil", new[] { "--sb-state" }, 5000);
                // Both streams are joined so a match in either counts. A timeout keeps "unknown".
                if (r is { TimedOut: false }) sb = ParseMokutil(r.StdOut + "\n" + r.StdErr);
            }
        }

        return new SecurityModulesReport(aaEnabled, aaTotal, aaEnf, sel, sb);
    }
}
