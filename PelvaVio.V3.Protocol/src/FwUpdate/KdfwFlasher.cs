using System.Buffers.Binary;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// Writes a <see cref="KdfwFile"/> to a board in its bootloader over a handshaken
/// <see cref="BootloaderSerialLink"/>: selects the image for the board's hardware, erases,
/// writes it in chunks, has the board verify its CRC, sends the signature, finalizes (the board
/// checks the signature) and waits for the board's boot OK. Anti-rollback is enforced by the
/// board at erase time.
/// </summary>
public sealed class KdfwFlasher
{
    private const int InfoTimeoutMs = 1000;
    private const int EraseTimeoutMs = 15000;
    private const int WriteTimeoutMs = 2000;
    private const int VerifyTimeoutMs = 5000;
    private const int FinalizeTimeoutMs = 5000;
    private const int BootTimeoutMs = 3000;
    private const int MaxChunk = 1024;

    private readonly BootloaderSerialLink link;
    private readonly IReadOnlyList<KdfwFile> images;

    public KdfwFlasher(BootloaderSerialLink link, IReadOnlyList<KdfwFile> images)
    {
        this.link = link;
        this.images = images;
    }

    /// <summary>Steps of a flash, reported through <see cref="IListener.OnPhase"/>.</summary>
    public enum Phase
    {
        Selecting,
        Erasing,
        Writing,
        Verifying,
        Signing,
        Finalizing,
        AwaitingBootOk,
    }

    /// <summary>Receives the flasher's progress (called on the flashing thread).</summary>
    public interface IListener
    {
        void OnPhase(Phase phase);
        void OnChunkProgress(long uploaded, long totalBytes);
        void OnLog(string line);
    }

    /// <summary>How a flash ended.</summary>
    public abstract record Outcome
    {
        /// <summary>The board verified, accepted and booted the image.</summary>
        public sealed record Success : Outcome;

        /// <summary>The board refused an image not newer than the one it runs.</summary>
        public sealed record VersionRollback(
            int InstalledMajor, int InstalledMinor, int InstalledPatch,
            int IncomingMajor, int IncomingMinor, int IncomingPatch) : Outcome;

        /// <summary>The CRC-32 the board computed over the written image differs from the file's.</summary>
        public sealed record CrcMismatch(uint Computed, uint Expected) : Outcome;

        /// <summary>The board did not accept the image's signature.</summary>
        public sealed record SignatureInvalid : Outcome;

        /// <summary>The board answered with an error status (or offered nothing it can take).</summary>
        public sealed record DeviceError(Phase Phase, string StatusName) : Outcome;

        /// <summary>The serial exchange itself failed (write, read, timeout).</summary>
        public sealed record TransportFailed(Phase Phase, string Reason) : Outcome;
    }

    /// <summary>The image chosen for the board's hardware; null until selected.</summary>
    public KdfwFile? SelectedImage { get; private set; }

    /// <summary>Runs the whole flash; blocks until it ends.</summary>
    public Outcome Run(IListener listener)
    {
        listener.OnPhase(Phase.Selecting);
        if (!Exchange(Phase.Selecting, BootloaderProtocol.Info, Array.Empty<byte>(), InfoTimeoutMs, out var info, out var failed))
            return failed!;
        if (info!.Status != BootloaderProtocol.StatusOk || info.Data.Length < 7)
            return new Outcome.DeviceError(Phase.Selecting, BootloaderProtocol.StatusName(info.Status));
        int hw = BinaryPrimitives.ReadUInt16LittleEndian(info.Data);
        int chunk = Math.Min(MaxChunk, (int)BinaryPrimitives.ReadUInt16LittleEndian(info.Data.AsSpan(5)));
        if (chunk <= 0) chunk = MaxChunk;
        listener.OnLog($"board: hw {hw}, installed {info.Data[2]}.{info.Data[3]}.{info.Data[4]}, chunk {chunk}");

        var image = images.FirstOrDefault(i => i.HwCompatId == hw);
        if (image is null)
        {
            listener.OnLog("no image for hw " + hw + " among [" + string.Join(", ", images.Select(i => i.HwCompatId)) + "]");
            return new Outcome.DeviceError(Phase.Selecting, $"no image for hardware {hw}");
        }
        SelectedImage = image;
        listener.OnLog($"selected v{image.VersionString} for hw {hw}, {image.TotalSize} bytes");

        listener.OnPhase(Phase.Erasing);
        var erase = new byte[9];
        BinaryPrimitives.WriteUInt32LittleEndian(erase, (uint)image.Image.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(erase.AsSpan(4), (ushort)image.HwCompatId);
        erase[6] = image.Major;
        erase[7] = image.Minor;
        erase[8] = image.Patch;
        if (!Exchange(Phase.Erasing, BootloaderProtocol.Erase, erase, EraseTimeoutMs, out var erased, out failed))
            return failed!;
        if (erased!.Status == BootloaderProtocol.StatusRollback && erased.Data.Length >= 3)
            return new Outcome.VersionRollback(erased.Data[0], erased.Data[1], erased.Data[2],
                image.Major, image.Minor, image.Patch);
        if (erased.Status != BootloaderProtocol.StatusOk)
            return new Outcome.DeviceError(Phase.Erasing, BootloaderProtocol.StatusName(erased.Status));

        listener.OnPhase(Phase.Writing);
        long total = image.Image.Length;
        for (int offset = 0; offset < image.Image.Length; offset += chunk)
        {
            int n = Math.Min(chunk, image.Image.Length - offset);
            var write = new byte[4 + n];
            BinaryPrimitives.WriteUInt32LittleEndian(write, (uint)offset);
            Buffer.BlockCopy(image.Image, offset, write, 4, n);
            if (!Exchange(Phase.Writing, BootloaderProtocol.Write, write, WriteTimeoutMs, out var written, out failed))
                return failed!;
            if (written!.Status != BootloaderProtocol.StatusOk)
                return new Outcome.DeviceError(Phase.Writing, BootloaderProtocol.StatusName(written.Status));
            listener.OnChunkProgress(offset + n, total);
        }

        listener.OnPhase(Phase.Verifying);
        var verify = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(verify, image.ImageCrc);
        if (!Exchange(Phase.Verifying, BootloaderProtocol.Verify, verify, VerifyTimeoutMs, out var verified, out failed))
            return failed!;
        if (verified!.Data.Length >= 4)
        {
            uint computed = BinaryPrimitives.ReadUInt32LittleEndian(verified.Data);
            listener.OnLog($"crc: board 0x{computed:X8}, file 0x{image.ImageCrc:X8}");
            if (verified.Status == BootloaderProtocol.StatusCrcMismatch || computed != image.ImageCrc)
                return new Outcome.CrcMismatch(computed, image.ImageCrc);
        }
        if (verified.Status != BootloaderProtocol.StatusOk)
            return new Outcome.DeviceError(Phase.Verifying, BootloaderProtocol.StatusName(verified.Status));

        listener.OnPhase(Phase.Signing);
        if (!Exchange(Phase.Signing, BootloaderProtocol.Signature, image.Signature, WriteTimeoutMs, out var signed, out failed))
            return failed!;
        if (signed!.Status != BootloaderProtocol.StatusOk)
            return new Outcome.DeviceError(Phase.Signing, BootloaderProtocol.StatusName(signed.Status));

        listener.OnPhase(Phase.Finalizing);
        if (!Exchange(Phase.Finalizing, BootloaderProtocol.Finalize, Array.Empty<byte>(), FinalizeTimeoutMs, out var finalized, out failed))
            return failed!;
        if (finalized!.Status == BootloaderProtocol.StatusSignatureInvalid)
            return new Outcome.SignatureInvalid();
        if (finalized.Status != BootloaderProtocol.StatusOk)
            return new Outcome.DeviceError(Phase.Finalizing, BootloaderProtocol.StatusName(finalized.Status));

        listener.OnPhase(Phase.AwaitingBootOk);
        if (!Exchange(Phase.AwaitingBootOk, BootloaderProtocol.Boot, Array.Empty<byte>(), BootTimeoutMs, out var booted, out failed))
            return failed!;
        if (booted!.Status != BootloaderProtocol.StatusOk)
            return new Outcome.DeviceError(Phase.AwaitingBootOk, BootloaderProtocol.StatusName(booted.Status));
        listener.OnLog("boot OK");
        return new Outcome.Success();
    }

    /// <summary>One command; false with <paramref name="failed"/> set when no reply came back.</summary>
    private bool Exchange(Phase phase, int cmd, byte[] payload, int timeoutMs,
        out BootloaderResponse? response, out Outcome? failed)
    {
        response = null;
        failed = null;
        switch (link.Send(cmd, payload, timeoutMs))
        {
            case BootloaderResult.Ok ok:
                response = ok.Response;
                return true;
            case BootloaderResult.WriteFailed w:
                failed = new Outcome.TransportFailed(phase, "write failed: " + w.Reason);
                return false;
            case BootloaderResult.ReadFailed r:
                failed = new Outcome.TransportFailed(phase, "read failed: " + r.Reason);
                return false;
            default:
                failed = new Outcome.TransportFailed(phase, $"no reply within {timeoutMs} ms");
                return false;
        }
    }
}
