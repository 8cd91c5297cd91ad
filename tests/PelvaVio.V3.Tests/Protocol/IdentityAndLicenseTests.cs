/*
 * These tests check the two connect-time parsers. DeviceIdentity.TryParse reads the version line,
 * and LicenseCheck.Evaluate turns the licence and UID reply strings into a state and an upper-case
 * UID.
 */
using PelvaVio.V3.Protocol;
using Xunit;

namespace PelvaVio.V3.Tests.Protocol;

/// <summary>The connect-time checks: the version line's identity and the board's licence report.</summary>
public class IdentityAndLicenseTests
{
    [Theory]
    [InlineData("Force Knock Detector V3 fw=1.4.2 sn=KD3A0001", true, true)]
    [InlineData("Force Knock Detector V2 fw=2.0.1 sn=KD2A0001", true, false)]
    [InlineData("pong", false, false)]
    [InlineData("Force Knock Detector V3 fw=1.4 sn=KD3A0001", false, false)]
    public void Version_line_is_accepted_only_from_this_product(string line, bool parses, bool isBoard)
    {
        // A V2 line still parses but is not flagged as this board. A two-part firmware version
        // like "1.4" does not parse at all, and neither does a "pong" line.
        Assert.Equal(parses, DeviceIdentity.TryParse(line, out var id));
        if (!parses) return;
        Assert.Equal(isBoard, id.IsForcePelvaVioor);
        if (isBoard) Assert.Equal(("Force Knock Detector V3", "1.4.2", "KD3A0001"), (id.Name, id.FwVersion, id.Serial));
    }

    [Theory]
    [InlineData("licensed", "fadca9eef99fac8a2c0ed489", LicenseState.Licensed, "FADCA9EEF99FAC8A2C0ED489")]
    [InlineData("unlicensed", "FADCA9EEF99FAC8A2C0ED489", LicenseState.Unlicensed, "FADCA9EEF99FAC8A2C0ED489")]
    [InlineData(null, null, LicenseState.Unknown, null)]
    [InlineData("lic#3", "not-hex", LicenseState.Unknown, null)]
    public void Licence_reply_evaluates_to_its_state(string? license, string? uid, LicenseState state, string? uidHex)
    {
        // Lower-case hex UIDs come back upper-cased. A null reply, or one with an unknown licence
        // word or a non-hex UID, gives Unknown and a null UidHex.
        var r = LicenseCheck.Evaluate(license, uid);
        Assert.Equal((state, uidHex), (r.State, r.UidHex));
    }
}
