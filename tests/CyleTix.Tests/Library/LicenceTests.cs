/*
 * Covers licence key handling and how the activation server's JSON reply becomes a licence state.
 * Keys must normalise to five dash-joined blocks of five, and unknown or malformed replies must
 * map to ServerError.
 */
using CyleTix.Engine.Abstractions.Licensing;

namespace CyleTix.Tests.Library;

public class LicenceTests
{
    const string Key = "ABCDE-FGHJK-MNPQR-STUVW-XY234";

    [Fact]
    public void LicenceKey_NormalizesValidatesAndMasks()
    {
        // Normalising uppercases, drops spaces, underscores and dots and regroups the 25
        // characters into five blocks of five.
        Assert.Equal(Key, LicenceKey.Normalize(" abcde fghjk-mnpqr_stuvw.xy234 "));
        // An ungrouped lower-case key is accepted just like the grouped form.
        Assert.True(LicenceKey.IsValid("abcdefghjkmnpqrstuvwxy234"));
        Assert.False(LicenceKey.IsValid("ABCDE-FGHJK-MNPQR-STUVW-XY23O"));   // O is not in the alphabet
        Assert.False(LicenceKey.IsValid("ABCDE-FGHJK-MNPQR-STUVW-XY23"));    // too short
        // Masking hides all but the last four characters while keeping the dashes in place.
        Assert.Equal("•••••-•••••-•••••-•••••-•Y234", LicenceKey.Mask(Key));
        Assert.Equal("Y234", LicenceKey.Last4(Key));
    }

    [Fact]
    public void ParseResponse_MapsTheServersAnswer()
    {
        var active = ActivationClient.ParseResponse(
            """{"status":"active","expiry_date":"2031-02-03T00:00:00Z","seats_total":3,"seats_used":2,"manage_url":"https://m.example"}""", Key);
        Assert.Equal(LicenceStatus.Active, active.Status);
        Assert.True(active.IsLicensed && active.ScanAllowed && active.UpdateAllowed);
        Assert.Equal("Y234", active.KeyLast4);
        Assert.Equal(new DateTimeOffset(2031, 2, 3, 0, 0, 0, TimeSpan.Zero), active.ExpiryUtc);
        Assert.Equal("https://m.example", active.ManageUrl);

        // Marked active, but 4 seats used of 3 must become DeviceLimit.
        Assert.Equal(LicenceStatus.DeviceLimit,
            ActivationClient.ParseResponse("""{"status":"active","seats_total":3,"seats_used":4}""", Key).Status);
        var expired = ActivationClient.ParseResponse("""{"status":"expired","scan_allowed":true}""", Key);
        // An expired status overrides a scan_allowed flag sent by the server.
        Assert.False(expired.IsLicensed || expired.ScanAllowed || expired.UpdateAllowed);
        Assert.False(ActivationClient.ParseResponse("""{"status":"trial","update_allowed":false}""", Key).UpdateAllowed);
        // An unknown status word and a non-JSON body both map to ServerError rather than throwing.
        Assert.Equal(LicenceStatus.ServerError, ActivationClient.ParseResponse("""{"status":"weird"}""", Key).Status);
        Assert.Equal(LicenceStatus.ServerError, ActivationClient.ParseResponse("<html>", Key).Status);
    }
}
