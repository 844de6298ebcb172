using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace SottoVox;

/// <summary>
/// Keeps dictation clips as .wav next to their text in index.jsonl, for long-horizon recognition
/// tuning. The writes go through a queue drained by one background task, so a slow disk can never
/// sit on the dictation hot path; a failing save is logged once until a save succeeds again.
/// </summary>
public static class DictationCorpus
{
    private static readonly object Gate = new();
    private static readonly ConcurrentQueue<Action> Queue = new();
    private static bool _workerStarted;
    private static bool _unhealthy;
    private static int _sequence;

    /// <summary>Queues one clip for writing. Never blocks the caller.</summary>
    public static void Enqueue(string directory, int maxMb, byte[] wav, string text, string language)
    {
        // Empty audio or blank text is dropped without queueing or logging anything.
        if (wav.Length == 0 || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // The clip is still saved. The warning repeats on every enqueue while the path contains
        // one of these names.
        if (directory.Contains("OneDrive", StringComparison.OrdinalIgnoreCase) ||
            directory.Contains("Dropbox", StringComparison.OrdinalIgnoreCase) ||
            directory.Contains("Google Drive", StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn($"Corpus: '{directory}' looks inside a cloud-sync folder. Point DictationAudioDirectory at a local drive, or the voice data will be uploaded by the sync client.");
        }
        // The clip is queued before the flag is checked, so a worker that is already running can
        // pick it up.
        Queue.Enqueue(() => Write(directory, maxMb, wav, text, language));
        // The flag keeps the worker count to one, so clips are written one at a time in queue
        // order.
        lock (Gate)
        {
            if (_workerStarted)
            {
                return;
            }
            _workerStarted = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                if (!Queue.TryDequeue(out Action? item))
                {
                    lock (Gate)
                    {
                        // A clip queued since the empty check keeps this worker going; otherwise
                        // the flag is cleared under the same lock, so the next Enqueue starts a
                        // fresh worker.
                        if (!Queue.IsEmpty) continue;
                        _workerStarted = false;
                    }
                    return;
                }
                try
                {
                    item();
                    // Any success clears the flag, so the next failure is logged again.
                    _unhealthy = false;
                }
                catch (Exception ex)
                {
                    if (!_unhealthy)
                    {
                        _unhealthy = true;
                        Log.Error("Corpus: save failed and the saver is now marked unhealthy until a save succeeds: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        });
    }

    private static void Write(string directory, int maxMb, byte[] wav, string text, string language)
    {
        Directory.CreateDirectory(directory);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        // The process-wide counter keeps two clips from the same millisecond apart. D3 pads 7 to
        // "007", and counts past 999 simply get longer.
        string name = $"{stamp}-{Interlocked.Increment(ref _sequence):D3}.wav";
        string path = Path.Combine(directory, name);
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, wav);
        // Only a complete .wav may carry the real extension: a sweep must never catch a
        // half-written clip.
        File.Move(temp, path);
        // The index line is appended only after the move, so a new line always names a complete
        // clip.
        string line = JsonSerializer.Serialize(new { file = name, text, language, bytes = wav.Length, at = DateTimeOffset.Now });
        File.AppendAllText(Path.Combine(directory, "index.jsonl"), line + Environment.NewLine);
        Log.Info($"Corpus: saved {name} ({wav.Length} bytes) and {text.Length} chars of text.");
        Prune(directory, maxMb);
    }

    /// <summary>Deletes oldest clips until the folder fits the size cap and .tmp files older than an
    /// hour, then rebuilds index.jsonl to the clips that survived - so the index never points at
    /// audio that is gone.</summary>
    private static void Prune(string directory, int maxMb)
    {
        // Oldest first by last write time, so the newest clips are the last to go.
        List<FileInfo> wavs = new DirectoryInfo(directory).GetFiles("*.wav").OrderBy(f => f.LastWriteTimeUtc).ToList();
        long total = wavs.Sum(f => f.Length);
        // The cast to long comes before multiplying: 2048 MB is 2,147,483,648 bytes, which
        // overflows int.
        long limit = (long)maxMb * 1024 * 1024;
        DateTime nowUtc = DateTime.UtcNow;
        foreach (FileInfo file in wavs)
        {
            // Recent clips that are skipped keep their bytes in the total, so the folder can stay
            // over the cap until a later sweep.
            if (total <= limit)
            {
                break;
            }
            if ((nowUtc - file.LastWriteTimeUtc).TotalSeconds < 5)
            {
                continue; // just written; never race the caller that is about to open it
            }
            try
            {
                long bytes = file.Length;
                file.Delete();
                // The total only shrinks when a delete succeeds.
                total -= bytes;
                Log.Info($"Corpus: pruned {file.Name} ({bytes} bytes) to stay under {maxMb} MB.");
            }
            catch (Exception ex)
            {
                Log.Warn($"Corpus: could not prune {file.Name} (locked?): {ex.GetType().Name}: {ex.Message}");
            }
        }
        foreach (FileInfo tmp in new DirectoryInfo(directory).GetFiles("*.tmp"))
        {
            if ((nowUtc - tmp.LastWriteTimeUtc).TotalHours < 1)
            {
                continue; // could be the clip being written right now
            }
            try
            {
                tmp.Delete();
            }
            catch (Exception)
            {
                // best-effort cleanup; the next sweep will try again
            }
        }
        // The index is rebuilt on every save, even when nothing was deleted.
        RebuildIndex(directory);
    }

    /// <summary>Rewrites index.jsonl keeping only the lines whose clip still exists.</summary>
    private static void RebuildIndex(string directory)
    {
        string path = Path.Combine(directory, "index.jsonl");
        // File names are matched ignoring case, as Windows does.
        HashSet<string> survivors = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.wav"))
        {
            survivors.Add(file.Name);
        }
        List<string> kept = new();
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    // Parsed rather than matched as a substring, so an escaped file name still
                    // compares as the name it stands for.
                    using JsonDocument document = JsonDocument.Parse(line);
                    string? file = document.RootElement.TryGetProperty("file", out JsonElement value) ? value.GetString() : null;
                    if (file is not null && survivors.Contains(file))
                    {
                        kept.Add(line);
                    }
                }
                catch (JsonException)
                {
                    // An unreadable line names no clip, so it cannot survive a rebuild.
                }
            }
        }
        // Written to a temp file and then swapped in, so an interrupted rewrite leaves the old
        // index whole.
        string temp = path + ".tmp";
        File.WriteAllLines(temp, kept);
        if (File.Exists(path))
        {
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>Deletes every .wav in the folder (and the index). Returns the count and bytes removed.</summary>
    public static (int Files, long Bytes) DeleteAll(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return (0, 0);
        }
        int count = 0;
        long bytes = 0;
        // The pattern also catches index.jsonl.tmp. Leftover .wav.tmp files are not removed.
        foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.wav").Concat(new DirectoryInfo(directory).GetFiles("index.jsonl*")))
        {
            try
            {
                bytes += file.Length;
                file.Delete();
                count++;
            }
            catch (Exception ex)
            {
                Log.Warn($"Corpus: could not delete {file.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }
        return (count, bytes);
    }
}
