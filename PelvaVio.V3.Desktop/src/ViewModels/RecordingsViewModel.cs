/*
 * Lists the .kdlog recordings in MainWindowViewModel.RecordingsDir, newest first, and lets the UI
 * open, delete, refresh or import them through commands. Load rebuilds the Recordings collection
 * from disk each time, reading each file's header for its start time, duration and event count.
 * Delete and ImportFiles both call Load afterward so the list matches the folder. Opening hands a
 * ReplayViewModel to the parent window, and failures go to the parent's status line instead of
 * propagating.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using PelvaVio.V3.Protocol.KdLog;

namespace PelvaVio.V3.Desktop.ViewModels;

// ── Item type ──────────────────────────────────────────────────────────
public sealed class RecordingItem
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string DateLabel { get; init; } = "";
    public string DurationLabel { get; init; } = "";
    public string SizeLabel { get; init; } = "";
    public string EventsLabel { get; init; } = "";
}

// ── View-model (lives in the Recordings browser card) ──────────────────
public sealed class RecordingsViewModel : ViewModelBase
{
    private readonly MainWindowViewModel parent;

    public RecordingsViewModel(MainWindowViewModel parent)
    {
        this.parent = parent;
        RefreshCommand = new RelayCommand(_ => Load());
        // A command parameter that is not a RecordingItem is ignored, so a null or mistyped
        // binding does nothing.
        OpenCommand = new RelayCommand(o => { if (o is RecordingItem it) Open(it); });
        DeleteCommand = new RelayCommand(o => { if (o is RecordingItem it) Delete(it); });
        Load();
    }

    public ObservableCollection<RecordingItem> Recordings { get; } = new();
    public bool IsEmpty => Recordings.Count == 0;
    public ICommand RefreshCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand DeleteCommand { get; }

    private void Open(RecordingItem it)
    {
        try
        {
            // If building the ReplayViewModel throws, ShowContent is never reached, so the current
            // view stays and only the status line changes.
            parent.ShowContent(new ReplayViewModel(parent, it.Path));
        }
        catch (Exception ex)
        {
            parent.SetStatus("Could not open recording: " + ex.Message);
        }
    }

    private void Load()
    {
        // Clearing first means a missing folder yields an empty list rather than stale items.
        Recordings.Clear();
        string dir = MainWindowViewModel.RecordingsDir;
        if (Directory.Exists(dir))
        {
            string[] files = Directory.GetFiles(dir, "*.kdlog");
            // Newest first.
            foreach (string f in files.OrderByDescending(File.GetLastWriteTime))
            {
                try
                {
                    // A header that can't be read throws into the catch below, so one corrupt log
                    // is skipped without hiding the others.
                    KdLogHeader h = KdLogReader.ReadHeader(f);
                    FileInfo fi = new(f);
                    // The date label prefers the header's start time and falls back to the file's
                    // last-write time when StartUnixMs is zero; the size is in MB with one
                    // decimal, e.g. 1,572,864 bytes gives "1.5 MB".
                    Recordings.Add(new RecordingItem
                    {
                        Path = f,
                        Name = Path.GetFileNameWithoutExtension(f),
                        DateLabel = h.StartUnixMs > 0
                            ? DateTimeOffset.FromUnixTimeMilliseconds(h.StartUnixMs).LocalDateTime.ToString("g")
                            : fi.LastWriteTime.ToString("g"),
                        DurationLabel = FmtDur(h.DurationMs),
                        SizeLabel = $"{fi.Length / 1024.0 / 1024.0:F1} MB",
                        EventsLabel = $"{h.EventCount} event{(h.EventCount == 1 ? "" : "s")}",
                    });
                }
                catch
                {
                    /* skip unreadable/corrupt files */
                }
            }
        }

        // IsEmpty is derived from Recordings and has no setter, so its change must be raised by
        // hand after every reload.
        Raise(nameof(IsEmpty));
    }

    private void Delete(RecordingItem it)
    {
        // A failed delete is swallowed; the reload then shows whether the file is still there.
        try { File.Delete(it.Path); } catch { /* ignore */ }
        Load();
    }

    /// <summary>
    /// Copy the chosen .kdlog files into the recordings folder (renaming on
    /// collision) so they show up in the list right away.
    /// </summary>
    public void ImportFiles(IEnumerable<string> paths)
    {
        string dir = MainWindowViewModel.RecordingsDir;
        Directory.CreateDirectory(dir);

        int imported = 0;
        int skipped = 0;
        foreach (string src in paths)
        {
            try
            {
                // Only the extension is checked here; the header read below throws for files that
                // aren't valid logs, which lands them in the skip count.
                if (!src.EndsWith(".kdlog", StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }
                // Validate it's really a PelvaVio log before copying.
                KdLogReader.ReadHeader(src);
                // UniquePath picks an unused name, so File.Copy, which does not overwrite by
                // default, won't fail on a same-named recording.
                string dest = UniquePath(Path.Combine(dir, Path.GetFileName(src)));
                File.Copy(src, dest);
                imported++;
            }
            catch
            {
                skipped++;
            }
        }

        Load();

        string status = imported > 0
            ? $"Imported {imported} log{(imported == 1 ? "" : "s")}."
            : "Nothing imported — pick a valid .kdlog file.";
        // The skipped count is appended only when something was imported; otherwise the generic
        // message stands alone.
        if (skipped > 0 && imported > 0) status += $" ({skipped} skipped)";
        parent.SetStatus(status);
    }

    /// <summary>
    /// Returns the path unchanged when free, else inserts " (n)" before the extension with the
    /// lowest free n, e.g. "run.kdlog" taken gives "run (1).kdlog", then "run (2).kdlog".
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        int n = 1;
        while (true)
        {
            string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>
    /// Hours appear only from one hour up and aren't capped at 24: 3,725,000 ms gives "1:02:05",
    /// 65,000 ms gives "01:05".
    /// </summary>
    private static string FmtDur(uint ms)
    {
        TimeSpan t = TimeSpan.FromMilliseconds(ms);
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
    }
}
