using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PelvaVio.V3.Protocol.FwUpdate;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Outcome of an app-update check.
/// </summary>
public abstract record AppCheckResult
{
    public sealed record Available(AppUpdateManifest Manifest) : AppCheckResult;
    public sealed record UpToDate : AppCheckResult;
    /// <summary>
    /// No installer has been published to the pc-app channel yet (HTTP 404) — a
    /// distinct, friendlier state than a generic failure.
    /// </summary>
    public sealed record NoChannel : AppCheckResult;
    public sealed record Failed(string Reason) : AppCheckResult;
}

/// <summary>Outcome of downloading an app installer.</summary>
public abstract record AppDownloadResult
{
    /// <param name="FilePath">Where the installer landed locally.</param>
    public sealed record Downloaded(string FilePath) : AppDownloadResult;
    public sealed record Failed(string Reason) : AppDownloadResult;
}

/// <summary>Checks the public release channel for a newer PelvaVio build and
/// downloads its installer.
///
/// A static HTTPS manifest is fetched, the installer's raw bytes are written under
/// %LocalAppData%, and SHA-256 verification runs before the file is written.
///
/// The download is a plain HTTP GET streamed with live progress — not a
/// Range/resume download.</summary>
public sealed class AppUpdateService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMilliseconds(120_000),
    };

    /// <summary>(downloaded, total) bytes. Invoked from a background thread.</summary>
    public event Action<long, long>? DownloadProgress;

    public async Task<AppCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(10_000);
            using var resp = await Http.GetAsync(UpdateEndpoints.PcManifestUrl, cts.Token)
                .ConfigureAwait(false);

            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new AppCheckResult.NoChannel();
            if (!resp.IsSuccessStatusCode)
                return new AppCheckResult.Failed($"HTTP {(int)resp.StatusCode}");

            var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            var manifest = AppUpdateManifest.FromJson(json);
            return manifest.Build > 14
                ? new AppCheckResult.Available(manifest)
                : new AppCheckResult.UpToDate();
        }
        catch (Exception ex)
        {
            return new AppCheckResult.Failed(ex.GetType().Name + ": " + ex.Message);
        }
    }

    public Task<AppDownloadResult> DownloadAsync(AppUpdateManifest manifest, CancellationToken ct) =>
        Task.Run<AppDownloadResult>(() =>
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelvaVio", "updates");
                Directory.CreateDirectory(dir);

                var dest = Path.Combine(dir, SafeFileName(manifest));
                var bytes = StreamDownload(manifest, ct);

                if (!string.IsNullOrEmpty(manifest.Sha256))
                {
                    var hex = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                    if (hex != manifest.Sha256)
                        return new AppDownloadResult.Failed(
                            $"checksum mismatch: got {hex[..12]}…, expected {manifest.Sha256[..12]}…");
                }

                File.WriteAllBytes(dest, bytes);
                return new AppDownloadResult.Downloaded(dest);
            }
            catch (OperationCanceledException)
            {
                return new AppDownloadResult.Failed("canceled");
            }
            catch (Exception ex)
            {
                return new AppDownloadResult.Failed(ex.Message);
            }
        }, ct);

    /// <summary>
    /// Plain (non-Range) streamed GET that reports progress as it reads.
    /// </summary>
    private byte[] StreamDownload(AppUpdateManifest manifest, CancellationToken ct)
    {
        using var resp = Http.GetAsync(manifest.Url,
            HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();

        long total = resp.Content.Headers.ContentLength ?? manifest.SizeBytes;
        using var stream = resp.Content.ReadAsStream(ct);
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        long got = 0;
        int n;
        // The read takes the token, so a cancel also ends a read that a stalled server blocks.
        while ((n = stream.ReadAsync(buf, ct).AsTask().GetAwaiter().GetResult()) > 0)
        {
            ct.ThrowIfCancellationRequested();
            ms.Write(buf, 0, n);
            got += n;
            DownloadProgress?.Invoke(got, total);
        }
        return ms.ToArray();
    }

    private static string SafeFileName(AppUpdateManifest manifest)
    {
        try
        {
            var name = new Uri(manifest.Url).Segments[^1];
            if (!string.IsNullOrWhiteSpace(name) && name != "/")
            {
                foreach (var c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                return name;
            }
        }
        catch { /* fall through */ }
        return $"ForcePelvaVioor-{manifest.Latest}-setup.exe";
    }
}
