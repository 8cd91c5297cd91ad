/*
 * Tests the firmware and app update manifests, the .kdfw container, and KdfwFlasher against a
 * SimBoard in bootloader mode. ReleaseBuilder builds .kdfw bytes from a hardware id, a version and
 * the shared image, and KdfwFile.Parse reads them back. Flash hosts the board on a BoardHost port
 * and opens a BootloaderSerialLink. After a handshake it runs KdfwFlasher over the candidate
 * images, with a Listener that records phases and upload progress. The success test expects every
 * phase in order and a reboot into the new version. Each refusal test expects the board still in
 * its bootloader on the installed version.
 */
using PelvaVio.Stubs.BoardSim;
using PelvaVio.Stubs.UpdateServer;
using PelvaVio.V3.Protocol.FwUpdate;
using Xunit;

namespace PelvaVio.V3.Tests.FwUpdate;

/// <summary>Manifests, the .kdfw file and the flasher against the board stand-in's bootloader.</summary>
public sealed class FwUpdateTests
{
    /// <summary>
    /// 5000 bytes of i*7 truncated to a byte, so a dropped or shifted byte changes the data.
    /// </summary>
    private static readonly byte[] Image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void Manifests_parse_and_rank_versions()
    {
        var fw = FwUpdateManifest.FromJson(
            """{"latest":"1.10.0","notes":"n","sizeBytes":98376,"releaseDate":"2026-12-01","url":"http://h/a.kdfw","sha256":"ab"}""");
        Assert.Equal(("1.10.0", "n", 98376L, "2026-12-01", "http://h/a.kdfw", "ab"),
            (fw.Latest, fw.Notes, fw.SizeBytes, fw.ReleaseDate, fw.Url, fw.Sha256));
        // 1.10.0 is newer than 1.9.255 (numeric, not text order).
        Assert.True(fw.VersionRank > FwUpdateManifest.FromJson("""{"latest":"1.9.255","url":"u"}""").VersionRank);
        // A leading v and an -rc suffix do not stop the parse, and text with no digits gives
        // (0,0,0).
        Assert.Equal((3, 2, 0), FwUpdateManifest.ParseSemverTriplet("v3.2.0-rc1"));
        Assert.Equal((0, 0, 0), FwUpdateManifest.ParseSemverTriplet("—"));
        // A firmware manifest with no url is refused with FormatException.
        Assert.Throws<FormatException>(() => FwUpdateManifest.FromJson("""{"latest":"3.2.0"}"""));

        var app = AppUpdateManifest.FromJson(
            """{"latest":"1.0.15","build":15,"notes":"x","url":"http://h/s.exe","sha256":"cd","sizeBytes":83}""");
        Assert.Equal(("1.0.15", 15, "http://h/s.exe", 83L), (app.Latest, app.Build, app.Url, app.SizeBytes));
    }

    [Fact]
    public void KdfwFile_accepts_a_release_and_refuses_a_truncated_one()
    {
        // Parsing reads back the hardware compatibility id, the version string and the image size.
        var raw = ReleaseBuilder.BuildKdfw(12, "3.2.0", Image);
        var file = KdfwFile.Parse(raw);
        Assert.Equal((12, "3.2.0", 5000L), (file.HwCompatId, file.VersionString, file.TotalSize));
        // Dropping only the final byte is enough to make Parse throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => KdfwFile.Parse(raw[..^1]));
    }

    [Fact]
    public void Flasher_writes_the_board_and_it_boots_the_new_version()
    {
        var board = new SimBoard { Mode = BoardMode.Bootloader };
        // The image for another hardware id comes first, so the flasher has to pick by id rather
        // than by position.
        var other = KdfwFile.Parse(ReleaseBuilder.BuildKdfw(board.HwId + 1, "9.0.0", Image));
        var mine = KdfwFile.Parse(ReleaseBuilder.BuildKdfw(board.HwId, "3.2.0", Image));
        var listener = new Listener();

        var (outcome, flasher) = Flash(board, listener, other, mine);

        Assert.IsType<KdfwFlasher.Outcome.Success>(outcome);
        Assert.Same(mine, flasher.SelectedImage);
        // The listener saw each Phase value once, in declaration order.
        Assert.Equal(Enum.GetValues<KdfwFlasher.Phase>(), listener.Phases);
        Assert.Equal(5000, listener.LastUploaded);
        // The board leaves its bootloader asynchronously, so the test polls up to 3 s for app
        // mode.
        Assert.True(SpinWait.SpinUntil(() => board.Mode == BoardMode.App, 3000));
        Assert.Equal("3.2.0", board.FwVersion);
    }

    [Theory]
    [InlineData("rollback")]
    [InlineData("crc")]
    [InlineData("signature")]
    public void Flasher_reports_what_the_board_refuses(string fault)
    {
        var board = new SimBoard { Mode = BoardMode.Bootloader };
        var installed = board.FwVersion;
        // The rollback case offers the installed version again. The other cases use 9.0.0, so only
        // the injected fault can cause the refusal.
        var raw = ReleaseBuilder.BuildKdfw(board.HwId, fault == "rollback" ? installed : "9.0.0", Image);
        // A flipped image byte (past the 32-byte header) keeps the header's CRC (the board's check fails); a flipped
        // signature byte keeps the image intact (the signature check fails).
        if (fault == "crc") raw[32 + 100] ^= 0x01;
        if (fault == "signature") raw[^1] ^= 0x01;

        var (outcome, _) = Flash(board, new Listener(), KdfwFile.Parse(raw));

        var (maj, min, pat) = FwUpdateManifest.ParseSemverTriplet(installed);
        switch (fault)
        {
            case "rollback":
                // A rollback reports both the offered and the installed version, which here are
                // the same triplet.
                Assert.Equal(new KdfwFlasher.Outcome.VersionRollback(maj, min, pat, maj, min, pat), outcome);
                break;
            case "crc":
                var crc = Assert.IsType<KdfwFlasher.Outcome.CrcMismatch>(outcome);
                Assert.NotEqual(crc.Expected, crc.Computed);
                break;
            default:
                Assert.IsType<KdfwFlasher.Outcome.SignatureInvalid>(outcome);
                break;
        }
        // Every refusal leaves the board in its bootloader with its firmware version unchanged.
        Assert.Equal((BoardMode.Bootloader, installed), (board.Mode, board.FwVersion));
    }

    private static (KdfwFlasher.Outcome, KdfwFlasher) Flash(SimBoard board, Listener listener, params KdfwFile[] images)
    {
        // Host and link are disposed when Flash returns, after Run has finished.
        using var host = new BoardHost(board);
        using var link = new BootloaderSerialLink(host.PortName, 115200);
        link.Open();
        Assert.True(link.Handshake());
        var flasher = new KdfwFlasher(link, images);
        return (flasher.Run(listener), flasher);
    }

    private sealed class Listener : KdfwFlasher.IListener
    {
        public List<KdfwFlasher.Phase> Phases { get; } = new();
        public long LastUploaded { get; private set; }
        public void OnPhase(KdfwFlasher.Phase phase) => Phases.Add(phase);
        public void OnChunkProgress(long uploaded, long totalBytes) => LastUploaded = uploaded;
        public void OnLog(string line) { }
    }
}
