using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.Engine.Abstractions.Licensing;

/// <summary>
/// Persists the licence key and the last successful server entitlement,
/// bound to this machine's hardware id.
/// </summary>
public sealed class LicenceStore
{
    /// <summary>At most this much of cached entitlement may be used offline.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    private readonly string _path;

    /// <summary>
    /// Enums are stored by name, so renumbering LicenceStatus does not change the meaning of an
    /// existing file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public LicenceStore(string? path = null)
    {
        _path = path ?? AppPaths.LicenceFile;
    }

    public void Save(string key, LicenceEntitlement e)
    {
        // The hardware id is stamped at save time; Load discards any record whose id differs from
        // the current machine's.
        var rec = new Stored(HardwareId.Compute(), LicenceKey.Normalize(key), e);
        AppPaths.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(rec, Json));
    }

    /// <summary>
    /// The stored key and cached entitlement. An entitlement counts only when bound to
    /// THIS device's HardwareId (copying the file to another box must not import it).
    /// </summary>
    public (string? Key, LicenceEntitlement Entitlement) Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return (null, LicenceEntitlement.NotActivated());
            }

            var rec = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(_path), Json);
            // A record from another machine, or one that deserializes to null, reads as not
            // activated rather than failing.
            if (rec is null || rec.HwId != HardwareId.Compute())
            {
                return (null, LicenceEntitlement.NotActivated());
            }

            return (rec.Key, rec.Entitlement);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Corrupt JSON or an unreadable file also means not activated; any other exception
            // still propagates.
            return (null, LicenceEntitlement.NotActivated());
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }

    /// <summary>
    /// Best-effort revalidation. A server error falls back to the cached
    /// entitlement inside the grace window; outside it, scan only.
    /// </summary>
    public async Task<LicenceEntitlement> RecheckAsync(
        ActivationClient client,
        DateTimeOffset? now = null,
        CancellationToken ct = default)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        var (key, cached) = Load();
        // Only a stored key in a revalidatable state goes to the server; anything else is returned
        // as is.
        if (key is null || cached.Status is not (LicenceStatus.Active or LicenceStatus.ExpiredPendingRenewal
            or LicenceStatus.RecheckRequired))
        {
            return cached;
        }

        // A recently verified entitlement needs no request.
        if (cached.Status != LicenceStatus.RecheckRequired && t - cached.CheckedUtc < TimeSpan.FromDays(1))
        {
            return cached;
        }

        var fresh = await client.StatusAsync(key, ct).ConfigureAwait(false);
        if (fresh.Status == LicenceStatus.ServerError)
        {
            // Outside the grace window -> scan stays, updates stop.
            if (t - cached.CheckedUtc > OfflineGrace)
            {
                // CheckedUtc is kept, and RecheckRequired skips the one-day shortcut, so every
                // recheck contacts the server until it answers. Checked 8 days ago degrades;
                // exactly 7 does not.
                var degraded = cached with
                {
                    Status = LicenceStatus.RecheckRequired,
                    ScanAllowed = true,
                    UpdateAllowed = false,
                };
                Save(key, degraded);
                return degraded;
            }

            // Not re-saved, so the grace window still runs from the last real server answer.
            return cached;
        }

        // Any other answer replaces the cache.
        Save(key, fresh);
        return fresh;
    }

    /// <summary>The on-disk shape. Private so callers use the resolved <see cref="Load"/> form.</summary>
    private sealed record Stored(string HwId, string Key, LicenceEntitlement Entitlement);
}
