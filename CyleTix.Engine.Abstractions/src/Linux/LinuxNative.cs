using System.Runtime.InteropServices;

namespace CyleTix.Engine.Abstractions.Linux;

/// Thin P/Invoke surface for the two things the runtime does not expose:
/// the effective uid of this process, and the uid that owns a path.
public static class LinuxNative
{
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEuid();

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int Statx(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
                                    int flags, uint mask, byte[] buf);

    /// <summary>
    /// AT_FDCWD resolves a relative path against the current directory. AT_SYMLINK_NOFOLLOW makes a
    /// symlink report its own owner.
    /// </summary>
    private const int AT_FDCWD = -100;
    private const int AT_SYMLINK_NOFOLLOW = 0x100;
    private const uint STATX_UID = 0x00000008;

    /// Effective uid of this process.
    public static uint? EffectiveUid()
    {
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }
        try
        {
            return GetEuid();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// uid owning <paramref name="path"/> (symlinks not followed), or null when
    /// it cannot be determined. Uses statx(2) — there is no managed stat.
    public static uint? OwnerUid(string path)
    {
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }
        try
        {
            // 256 bytes is the size of struct statx.
            var buf = new byte[256];
            if (Statx(AT_FDCWD, path, AT_SYMLINK_NOFOLLOW, STATX_UID, buf) != 0)
            {
                return null;
            }
            // stx_mask tells which fields the kernel filled, and without the uid bit the owner is
            // unknown. Offset 20 = 4 (mask) + 4 (blksize) + 8 (attributes) + 4 (nlink).
            uint mask = BitConverter.ToUInt32(buf, 0);
            // stx_uid follows stx_mask, stx_blksize, stx_attributes and stx_nlink.
            return (mask & STATX_UID) == 0 ? null : BitConverter.ToUInt32(buf, 20);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// True only when <paramref name="path"/> is owned by this very process.
    public static bool OwnedByMe(string path)
    {
        var me = EffectiveUid();
        var owner = OwnerUid(path);
        // The null check keeps two failed lookups from comparing equal. A root process counts as
        // owning root-owned paths.
        return me != null && owner == me;
    }
}
