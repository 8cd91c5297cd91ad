/*
 * Drives a USB firmware update for a board, first asking an update server whether a newer release
 * exists and then flashing an image fetched from that server or read from a local file. The update
 * runs on a Task.Run worker that blocks on sleeps and on synchronous waits over async HTTP calls.
 * It finds the bootloader serial port by polling, opens it and completes a handshake, then hands
 * the link to KdfwFlasher. Afterwards it polls for the application port and reconnects through the
 * view model. A timestamped in-memory log, cleared at the start of each attempt, feeds the failure
 * text, the log file on disk and LastLogText, while each stage raises Progress events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol.FwUpdate;
using PelvaVio.V3.Transport;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Desktop orchestrator for the firmware update over USB.
///
/// Flow:
/// 1. Hardware id — connected: the live board's HW_COMPAT.
///    Not connected: a bootloader present → HW_COMPAT candidates 2, then 1;
///    none present → unknown hardware.
/// 2. Manifest — UpdateEndpoints.FirmwareManifestUrlFor(hw).
/// 3. Download + sha256 check (one retry on a checksum mismatch).
/// 4. If connected: tell the app "bootloader" and tear down its port.
/// 5. Open the bootloader COM port, handshake, then let the flasher write
///    and verify the image.
/// 6. Watch for the app port to return and reconnect. If the board stays in
///    update mode, prompt the user to replug it rather than waiting forever.
/// </summary>
public sealed class FirmwareUpdateService
{
    /// <summary>
    /// Shared by all instances; the two-minute timeout is the outer cap on each request, while the
    /// manifest calls add their own linked 10-second cancel.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(2)
    };

    /// <summary>
    /// View model shared with the UI; connection state is read here from the worker thread, and
    /// changes to it go through Dispatcher.UIThread.
    /// </summary>
    private readonly MainWindowViewModel vm;
    /// <summary>
    /// Guarded by locking on the list itself, since the worker thread writes it while the UI may
    /// read it through LastLogText.
    /// </summary>
    private readonly List<string> log = new();

    public FirmwareUpdateService(MainWindowViewModel main)
    {
        vm = main;
    }

    public event Action<FwProgress>? Progress;

    /// <summary>
    /// Raised synchronously on the calling thread, which during an update is the Task.Run worker,
    /// so subscribers that touch the UI must marshal themselves.
    /// </summary>
    private void Report(FwProgress p) => Progress?.Invoke(p);

    private void Log(string line)
    {
        // Local time with milliseconds, e.g. "14:03:07.412  handshake ok (OKBL)".
        lock (log) log.Add($"{DateTime.Now:HH:mm:ss.fff}  {line}");
    }

    /// <summary>Full in-memory log of the last update attempt (for the failure panel).</summary>
    public string LastLogText()
    {
        // Returns an empty string if no update has run yet.
        lock (log) return string.Join("\n", log);
    }

    /// <summary>Flush the log to disk; returns the path (empty on failure).</summary>
    private string FlushLog()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaVio",
                "logs");
            Directory.CreateDirectory(dir);
            // The name has one-second resolution, so two flushes within the same second write to
            // the same file name.
            var file = Path.Combine(dir, $"fwupdate-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // Writes the whole log, not just the tail, and holds the lock so no line is added
            // halfway through the write.
            lock (log) File.WriteAllLines(file, log);
            return file;
        }
        catch
        {
            // Any I/O or permission error leaves the log in memory only; Fail then leaves out the
            // "Full log" line.
            return "";
        }
    }

    /// <summary>
    /// Builds the user-facing failure; inBootloader tells the caller whether the board is already
    /// known to be sitting in update mode (true only after the bootloader link was opened).
    /// </summary>
    private FwFlashResult Fail(string title, string detail, bool inBootloader)
    {
        Log("FAIL: " + title + " — " + detail);
        var path = FlushLog();
        string tail;
        // The last six entries include the FAIL line just logged, so the user sees it plus the
        // five steps before it.
        lock (log) tail = string.Join("\n", log.TakeLast(6));
        var msg = detail + "\n\nLast steps:\n" + tail + (path.Length > 0 ? "\n\nFull log: " + path : "");
        return new FwFlashResult.Failed(title, msg, inBootloader);
    }

    // ── Check for update ──────────────────────────────────────────────────

    /// <summary>Check the server for a firmware release for the resolved hardware.</summary>
    public async Task<FwCheckResult> CheckAsync(CancellationToken ct)
    {
        // Only the first candidate is queried here; when nothing is connected and no bootloader is
        // found, that candidate is null and the URL is built for unknown hardware.
        var candidates = ResolveHwCandidates();
        FwUpdateManifest manifest;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10-second limit cancels the linked token, not ct, so a timeout is not caught by
            // the "canceled" filter and ends in the general catch, reported by its exception type
            // name.
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await Http.GetAsync(
                UpdateEndpoints.FirmwareManifestUrlFor(candidates[0]), cts.Token).ConfigureAwait(false);
            // A 404 means no release is published for this hardware, which is reported apart from
            // other HTTP errors.
            if (resp.StatusCode == HttpStatusCode.NotFound) return new FwCheckResult.NoRelease();
            if (!resp.IsSuccessStatusCode) return new FwCheckResult.Failed($"HTTP {(int)resp.StatusCode}");
            manifest = FwUpdateManifest.FromJson(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new FwCheckResult.Failed("canceled");
        }
        catch (Exception e)
        {
            return new FwCheckResult.Failed(e.GetType().Name + ": " + e.Message);
        }

        // When the board is not connected there is no current version, so any manifest found is
        // reported as Available.
        var current = vm.IsConnected ? NormalizeVersion(vm.FirmwareVersion) : null;
        // Both sides are compared as ranks; a board reporting "1.2.3" ranks 66051, and a manifest
        // rank at or below that counts as up to date.
        if (current != null && manifest.VersionRank <= RankOf(current))
            return new FwCheckResult.UpToDate(current);
        return new FwCheckResult.Available(manifest, current);
    }

    // ── Run update (server) ───────────────────────────────────────────────

    public Task<FwFlashResult> UpdateAsync(CancellationToken ct) =>
        Task.Run(() => RunServerUpdate(ct), ct);

    /// <summary>
    /// Task.Run is needed because the update body blocks with Thread.Sleep and synchronous HTTP
    /// waits; if ct is already canceled, the body never starts.
    /// </summary>
    public Task<FwFlashResult> UpdateFromLocalAsync(string path, CancellationToken ct) =>
        Task.Run(() => RunLocalUpdate(path, ct), ct);

    private FwFlashResult RunServerUpdate(CancellationToken ct)
    {
        // Clearing here makes LastLogText and the flushed file cover only this attempt.
        lock (log) log.Clear();
        var candidates = ResolveHwCandidates();
        Log("flash start: server, hw candidates = [" + string.Join(", ", candidates.Select(c => c?.ToString() ?? "any")) + "]");

        var images = new List<KdfwFile>();
        // Every candidate is tried, and each image that parses is kept rather than stopping at the
        // first one; the flasher later picks among them, in this order.
        foreach (var hw in candidates)
        {
            var label = hw?.ToString() ?? "any";
            // FetchManifest swallows every exception, including a user cancel, so a cancel at this
            // point only skips the candidate and the loop goes on.
            var manifest = FetchManifest(hw, ct, out var manifestError);
            if (manifest == null)
            {
                Log($"hw {label}: manifest fetch failed: {manifestError}");
                continue;
            }

            Report(new FwProgress(FwStep.Download, "Downloading firmware…", 0, manifest.SizeBytes, true));
            byte[] raw;
            try
            {
                raw = DownloadAndVerify(manifest, ct);
            }
            // Only the user's cancel ends the update; a client timeout is a failed download and
            // the next candidate is tried.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Fail("Update canceled", "Download canceled.", false);
            }
            catch (Exception e)
            {
                Log($"hw {label}: download failed: {e.Message}");
                continue;
            }

            try
            {
                var parsed = KdfwFile.Parse(raw);
                Log($"hw {label}: kdfw ready — hw_compat {parsed.HwCompatId}, v{parsed.VersionString}, {parsed.TotalSize} bytes");
                images.Add(parsed);
            }
            catch (Exception e)
            {
                Log($"hw {label}: parse failed: {e.Message}");
            }
        }

        // Reached when every candidate failed to fetch, download, verify or parse; each reason is
        // already in the log.
        if (images.Count == 0)
            return Fail("Download failed", "Could not download a firmware image for this board.", false);

        return FlashImages(images, ct);
    }

    private FwFlashResult RunLocalUpdate(string path, CancellationToken ct)
    {
        lock (log) log.Clear();
        Log("flash start: local " + path);

        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            return Fail("Read failed", e.Message, false);
        }

        // A local file has no download phase, so progress is reported as complete in one step.
        Report(new FwProgress(FwStep.Download, "Loaded local firmware file.", raw.Length, raw.Length, false));

        KdfwFile file;
        try
        {
            file = KdfwFile.Parse(raw);
            Log($"kdfw parsed: v{file.VersionString}, {file.TotalSize} bytes");
        }
        catch (Exception e)
        {
            return Fail("Invalid firmware file", e.Message, false);
        }

        // The single parsed image skips hardware resolution; the flasher and the board decide
        // whether it fits.
        return FlashImages(new List<KdfwFile> { file }, ct);
    }

    /// <summary>
    /// HW_COMPAT candidates, in priority order. A single null entry means the
    /// hardware is unknown.
    /// </summary>
    private IReadOnlyList<int?> ResolveHwCandidates()
    {
        // A live connection wins and gives exactly one candidate, the board's own HW_COMPAT.
        if (vm.IsConnected) return new int?[] { vm.HwCompat };

        // A board already in its bootloader cannot report its id, so both known ids are tried, 2
        // first.
        if (BootloaderPresent()) return new int?[] { 2, 1 };

        return new int?[] { null };
    }

    /// <summary>
    /// Unlike CheckAsync, a 404 here is just another error string ("HTTP 404"); error stays empty
    /// only when a manifest is returned.
    /// </summary>
    private static FwUpdateManifest? FetchManifest(int? hwCompat, CancellationToken ct, out string error)
    {
        error = "";
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            // Blocks the worker thread on the async call; this is safe only because callers run
            // inside Task.Run.
            using var resp = Http.GetAsync(
                UpdateEndpoints.FirmwareManifestUrlFor(hwCompat), cts.Token).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                error = $"HTTP {(int)resp.StatusCode}";
                return null;
            }

            return FwUpdateManifest.FromJson(
                resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult());
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    private FwFlashResult FlashImages(IReadOnlyList<KdfwFile> images, CancellationToken ct)
    {
        // Until the flasher selects an image, the first one supplies the progress totals and the
        // fallback version.
        var first = images[0];
        Report(new FwProgress(FwStep.EnterUpdate, "Entering update mode…", 0, first.TotalSize, true));

        var wasConnected = vm.IsConnected;
        if (wasConnected)
        {
            Log("sending \"bootloader\" + tearing down app connection (on UI thread)");
            // VM state must change on the UI thread.
            _ = Dispatcher.UIThread.Invoke(() => vm.SuspendForFirmwareUpdate());
        }

        // Wait for the bootloader port to enumerate.
        var bootloaderEndpoint = WaitForEndpoint(isBootloader: true, timeoutMs: 12000, ct);
        // The flag is false because no link to the bootloader was opened, so the board cannot be
        // shown to be in update mode.
        if (bootloaderEndpoint == null)
            return Fail(
                "Bootloader not found",
                "The board did not re-enumerate in update mode. Reset the board and try again, or keep it on the same USB port.",
                false);
        Log("bootloader port found: " + bootloaderEndpoint.PortName);

        // The returned link belongs to this method; each exit below disposes it before returning.
        var link = OpenBootloaderWithRetry(bootloaderEndpoint, ct, out var openErr);
        if (link == null)
            return Fail(
                "Could not open the board in update mode",
                $"{bootloaderEndpoint.PortName}: {openErr}\n\n" +
                "The board is in update mode — retry the update, or unplug and replug it and retry.",
                true);

        // The link is open but not yet usable, so it is disposed before reporting.
        if (!HandshakeWithRetry(link))
        {
            link.Dispose();
            return Fail(
                "Board did not respond in update mode",
                "The bootloader did not answer the handshake. Retry the update, or " +
                "unplug and replug the board and retry.",
                true);
        }
        Log("handshake ok (OKBL)");

        Report(new FwProgress(FwStep.Writing, "Writing firmware image…", 0, first.TotalSize, false));
        var flasher = new KdfwFlasher(link, images);
        // Run blocks until the flasher finishes; the listener turns its phases and chunk counts
        // into Progress events and log lines.
        var outcome = flasher.Run(new FlashListener(this, first.TotalSize));
        Log("flash outcome: " + outcome.GetType().Name);

        // SelectedImage is the image the flasher chose from the list; when it is null, the first
        // image is assumed for the result.
        var finalImage = flasher.SelectedImage ?? first;
        // Any outcome other than Success disposes the link and fails with inBootloader true, since
        // the board is left in update mode.
        switch (outcome)
        {
            case KdfwFlasher.Outcome.Success:
                break;
            case KdfwFlasher.Outcome.VersionRollback rb:
                link.Dispose();
                return Fail(
                    "Update rejected (anti-rollback)",
                    $"The board already runs {rb.InstalledMajor}.{rb.InstalledMinor}.{rb.InstalledPatch}, " +
                    $"which is newer than or equal to the offered {rb.IncomingMajor}.{rb.IncomingMinor}.{rb.IncomingPatch}.",
                    true);
            case KdfwFlasher.Outcome.CrcMismatch crc:
                link.Dispose();
                return Fail(
                    "Verification failed (CRC)",
                    $"computed 0x{crc.Computed:X8} ≠ expected 0x{crc.Expected:X8}. The download may be corrupt — retry the update.",
                    true);
            case KdfwFlasher.Outcome.SignatureInvalid:
                link.Dispose();
                return Fail("Verification failed (signature)", "The firmware signature did not verify on the board. Refusing to boot it.", true);
            case KdfwFlasher.Outcome.DeviceError de:
                link.Dispose();
                return Fail("Bootloader error", $"{de.Phase}: {de.StatusName}", true);
            case KdfwFlasher.Outcome.TransportFailed tf:
                link.Dispose();
                return Fail("USB transport error", $"{tf.Phase}: {tf.Reason}\n\nRetry the update, or unplug and replug the board and retry.", true);
            default:
                link.Dispose();
                return Fail("Unknown error", outcome.ToString() ?? "?", true);
        }

        // The serial port is released before watching for the board to reboot into its
        // application.
        link.Dispose();
        var reconnected = WaitForAppAndReconnect(wasConnected, finalImage.VersionString, ct);
        // The log is saved on success too; the returned path is not needed here.
        FlushLog();
        Report(new FwProgress(FwStep.VerifyRestart, "Done.", finalImage.TotalSize, finalImage.TotalSize, false));
        return new FwFlashResult.Success(finalImage.VersionString, reconnected);
    }

    private BootloaderSerialLink? OpenBootloaderWithRetry(
        UsbDeviceEndpoint initial,
        CancellationToken ct,
        out string error)
    {
        error = "";
        // Gives the newly enumerated port time to become openable before the first try.
        Thread.Sleep(700); // enumeration settle
        var port = initial.PortName;
        // Six tries with 450 ms pauses after each failure: about 0.7 + 6 × 0.45 ≈ 3.4 s of
        // sleeping, plus the time spent opening.
        for (int attempt = 1; attempt <= 6; attempt++)
        {
            if (ct.IsCancellationRequested)
            {
                error = "canceled";
                return null;
            }

            // Re-resolve each pass: the bootloader port may have re-enumerated
            // under a new COM number.
            var enumerated = UsbDeviceDiscovery.Scan().FirstOrDefault(e => e.IsBootloader);
            // If the scan finds no bootloader, the port from the last pass, or the initial one, is
            // tried again.
            if (enumerated != null) port = enumerated.PortName;

            var link = new BootloaderSerialLink(port, 115200);
            try
            {
                link.Open();
                Log($"opened {port} on attempt {attempt}");
                return link;
            }
            catch (Exception e)
            {
                // On exhausting the attempts, error holds the message of the last failure only.
                error = e.Message;
                Log($"open attempt {attempt} failed: {e.Message}");
                link.Dispose();
                Thread.Sleep(450);
            }
        }
        return null;
    }

    private bool HandshakeWithRetry(BootloaderSerialLink link)
    {
        // Four tries, 250 ms apart; the caller disposes the link when every attempt fails.
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            // Drops stale bytes left in the port so a leftover reply is not read as the handshake
            // answer.
            link.ClearPending();
            if (link.Handshake()) return true;
            Log($"handshake attempt {attempt} failed — retrying");
            Thread.Sleep(250);
        }
        return false;
    }

    private bool WaitForAppAndReconnect(bool wasConnected, string newVersion, CancellationToken ct)
    {
        Report(new FwProgress(FwStep.VerifyRestart,
            "Board is restarting — waiting for it to come back…", 0, 0, true));
        Log("waiting for app PID to re-enumerate");

        // Don't prompt at once — keep watching until a real deadline.
        var promptAfter = DateTime.UtcNow.AddSeconds(15);
        // The whole watch lasts 50 s from now: a replug prompt may appear at 15 s, and the watch
        // ends at 50 s.
        var giveUpAt = promptAfter.AddSeconds(35);
        bool prompted = false;

        while (DateTime.UtcNow < giveUpAt)
        {
            // Cancel ends the watch through the same "did not return" path, giving false.
            if (ct.IsCancellationRequested) break;
            var candidate = UsbDeviceDiscovery.Scan().FirstOrDefault(e => e.IsRuntime);
            if (candidate != null)
            {
                Log("app PID found: " + candidate.PortName);
                // If the app was not connected before the update, seeing the app port is enough;
                // false only means no reconnect happened.
                if (!wasConnected) return false; // nothing to reconnect to in the app
                if (TryConnect(candidate))
                {
                    Log("reconnected to app");
                    return true;
                }
            }
            else if (!prompted && DateTime.UtcNow >= promptAfter)
            {
                prompted = true;
                Log("auto-jump appears stuck — prompting replug");
                Report(new FwProgress(FwStep.VerifyRestart,
                    "Firmware installed. If the board doesn't come back on its own, " +
                    "unplug it and plug it back in — it will boot the new firmware and reconnect automatically.",
                    0, 0, true));
            }
            Thread.Sleep(500);
        }

        Log("app did not return within the watch window");
        return false;
    }

    private bool TryConnect(UsbDeviceEndpoint appEp)
    {
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // The sleep runs before every try, the first included, giving the new port time to
            // settle; three tries add at least 2.4 s.
            Thread.Sleep(800);
            try
            {
                // ConnectToPort changes view-model state, so it runs synchronously on the UI
                // thread; success is judged only by IsConnected afterwards.
                Dispatcher.UIThread.Invoke(() => vm.ConnectToPort(appEp));
            }
            catch (Exception e)
            {
                Log($"connect attempt {attempt} threw: {e.Message}");
            }
            if (vm.IsConnected) return true;
        }
        return false;
    }

    // ── Download with checksum + one retry ────────────────────────────────

    private byte[] DownloadAndVerify(FwUpdateManifest manifest, CancellationToken ct)
    {
        // Two download passes: a checksum mismatch on the first starts a fresh download, and a
        // mismatch on the second throws.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var raw = StreamDownload(manifest, ct);
            // The hash is lowercase hex and is compared exactly against manifest.Sha256.
            var got = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
            // An empty or missing checksum in the manifest accepts the bytes without checking.
            if (string.IsNullOrEmpty(manifest.Sha256) || got == manifest.Sha256) return raw;
            if (attempt == 1)
                throw new InvalidOperationException(
                    $"checksum mismatch: got {got[..12]}…, expected {manifest.Sha256[..12]}…");
        }
        throw new InvalidOperationException("download failed");
    }

    private byte[] StreamDownload(FwUpdateManifest manifest, CancellationToken ct)
    {
        // ResponseHeadersRead returns after the headers, so the body can be streamed in chunks
        // with progress instead of buffered whole first.
        using var resp = Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct)
            .GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();
        // A missing Content-Length falls back to the manifest size, so the progress total still
        // has a value.
        var total = resp.Content.Headers.ContentLength ?? manifest.SizeBytes;
        using var stream = resp.Content.ReadAsStream(ct);
        // Pre-sizes the buffer to the expected length; the minimum of 1 keeps the capacity
        // positive when the total is 0.
        using var ms = new MemoryStream((int)Math.Max(total, 1));
        var buf = new byte[64 * 1024];
        long done = 0;
        int n;
        // The read takes the token, so a cancel also ends a read that a stalled server blocks.
        while ((n = stream.ReadAsync(buf, ct).AsTask().GetAwaiter().GetResult()) > 0)
        {
            ct.ThrowIfCancellationRequested();
            ms.Write(buf, 0, n);
            done += n;
            // One event per 64 KiB read at most, e.g. a 512 KiB image gives at least eight
            // download updates.
            Report(new FwProgress(FwStep.Download, "Downloading firmware…", done, total, false));
        }
        return ms.ToArray();
    }

    // ── Port helpers ──────────────────────────────────────────────────────

    private static UsbDeviceEndpoint? WaitForEndpoint(bool isBootloader, int timeoutMs, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (ct.IsCancellationRequested) return null;
            foreach (var ep in UsbDeviceDiscovery.Scan())
                if (ep.IsBootloader == isBootloader && ep.IsRuntime != isBootloader) return ep;
            Thread.Sleep(300);
        }
        return null;
    }

    /// <summary>
    /// One scan only; public and static so it can be called without a service instance.
    /// </summary>
    public static bool BootloaderPresent() =>
        UsbDeviceDiscovery.Scan().Any(e => e.IsBootloader);

    private static string? NormalizeVersion(string raw)
    {
        // The dash is the view model's placeholder for an unknown version, so it is treated like
        // empty.
        if (string.IsNullOrWhiteSpace(raw) || raw == "—") return null;
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"(\d+)\.(\d+)\.(\d+)");
        // Takes the first dotted triple anywhere in the text, e.g. "v1.4.2-rc1 (build 7)" becomes
        // "1.4.2".
        return m.Success ? $"{m.Groups[1].Value}.{m.Groups[2].Value}.{m.Groups[3].Value}" : null;
    }

    private static long RankOf(string version)
    {
        var (maj, min, pat) = FwUpdateManifest.ParseSemverTriplet(version);
        // Packs the triple into one number: 1.2.3 gives 65536 + 512 + 3 = 66051.
        return ((long)maj << 16) | ((long)min << 8) | pat;
    }

    /// <summary>
    /// Routes the flasher's callbacks into the service's private log and progress events; it is
    /// created per run with the first image's total size.
    /// </summary>
    private sealed class FlashListener : KdfwFlasher.IListener
    {
        private readonly FirmwareUpdateService svc;
        private readonly long total;

        public FlashListener(FirmwareUpdateService svc, long total)
        {
            this.svc = svc;
            this.total = total;
        }

        public void OnPhase(KdfwFlasher.Phase phase)
        {
            // Verifying reuses the writing text so the user sees one continuous write stage;
            // phases without byte counts report 0 against the stored total.
            var (step, text, indeterminate) = phase switch
            {
                KdfwFlasher.Phase.Selecting => (FwStep.EnterUpdate, "Preparing the board…", true),
                KdfwFlasher.Phase.Erasing => (FwStep.EnterUpdate, "Erasing the application area…", true),
                KdfwFlasher.Phase.Writing => (FwStep.Writing, "Writing firmware image…", false),
                KdfwFlasher.Phase.Verifying => (FwStep.Writing, "Writing firmware image…", false),
                KdfwFlasher.Phase.Signing => (FwStep.Writing, "Writing signature…", false),
                KdfwFlasher.Phase.Finalizing => (FwStep.VerifyRestart, "Verifying signature & checksum…", true),
                KdfwFlasher.Phase.AwaitingBootOk => (FwStep.VerifyRestart, "Booting the new firmware…", true),
                _ => (FwStep.Writing, "Working…", true),
            };
            svc.Log($"phase: {phase}");
            svc.Report(new FwProgress(step, text, 0, total, indeterminate));
        }

        /// <summary>
        /// Uses the byte total supplied by the flasher, which can differ from the size stored in
        /// the listener.
        /// </summary>
        public void OnChunkProgress(long uploaded, long totalBytes) =>
            svc.Report(new FwProgress(FwStep.Writing, "Writing firmware image…", uploaded, totalBytes, false));

        public void OnLog(string line) => svc.Log("flasher: " + line);
    }
}
