using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// External disks matter: a “cleaned” USB stick reinserted on another PC is the most
/// common way malware keeps moving. This watches the standard mount roots for new
/// roots (macOS /Volumes, Linux /media, /run/media, /mnt) and raises an event the
/// host can scan on arrival. It never ejects or modifies anything — read-only.
/// On Windows this is a no-op.
/// </summary>
public sealed class VolumeMonitor : IDisposable
{
    public event Action<VolumeInfo>? Mounted;
    public event Action<string>? Unmounted;

    private readonly HashSet<string> _known = new(StringComparer.Ordinal);
    private readonly string[] _roots;
    private readonly TimeSpan _interval;
    private Timer? _timer;
    private int _busy;

    public VolumeMonitor(IEnumerable<string>? roots = null, TimeSpan? interval = null)
    {
        _roots = (roots ?? DefaultRoots()).ToArray();
        _interval = interval ?? TimeSpan.FromSeconds(3);
    }

    public static IEnumerable<string> DefaultRoots()
    {
        if (OperatingSystem.IsMacOS()) return ["/Volumes"];
        if (OperatingSystem.IsLinux()) return ["/media", "/run/media", "/mnt"];
        return [];
    }

    /// <summary>The volumes mounted below the watched roots now (on Linux, real disk file systems only).</summary>
    public IReadOnlyList<VolumeInfo> Current()
    {
        var list = new List<VolumeInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            var mount = d.RootDirectory.FullName.TrimEnd('/');
            if (!_roots.Any(r => mount.StartsWith(r.TrimEnd('/') + "/", StringComparison.Ordinal))) continue;
            try
            {
                if (!d.IsReady || (OperatingSystem.IsLinux() && !Linux.LinuxMounts.DiskFileSystems.Contains(d.DriveFormat))) continue;
                list.Add(new VolumeInfo(mount, string.IsNullOrEmpty(d.VolumeLabel) ? Path.GetFileName(mount) : d.VolumeLabel,
                    d.TotalSize, d.AvailableFreeSpace, d.DriveFormat));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* gone or denied: skip it */ }
        }
        return list;
    }

    /// <summary>Start polling. Existing volumes are recorded but not reported unless asked.</summary>
    public void Start(bool reportExisting = false)
    {
        // Existing mount points go into _known before the timer starts, so the first Poll does not
        // report them as new arrivals.
        foreach (var v in Current()) { _known.Add(v.MountPoint); if (reportExisting) Mounted?.Invoke(v); }
        _timer = new Timer(_ => Poll(), null, _interval, _interval);
    }

    /// <summary>One reconciliation pass. Public so tests can drive it deterministically.</summary>
    public void Poll()
    {
        // A timer tick that arrives while another pass is still running returns at once, so
        // _known, a plain HashSet, is only changed by one pass at a time.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var now = Current();
            var nowSet = now.Select(v => v.MountPoint).ToHashSet(StringComparer.Ordinal);

            foreach (var v in now.Where(v => !_known.Contains(v.MountPoint)))
            {
                _known.Add(v.MountPoint);
                Mounted?.Invoke(v);
            }
            // The ToList snapshot is needed because removing from _known while enumerating it
            // would throw.
            foreach (var gone in _known.Where(k => !nowSet.Contains(k)).ToList())
            {
                _known.Remove(gone);
                Unmounted?.Invoke(gone);
            }
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void Dispose() { _timer?.Dispose(); _timer = null; }
}
