/*
 * Tests Config's value normalisers, its model-path resolution and the load/save cycle of
 * config.json in the application base directory. BaseDirSnapshot copies config.json, its .bad
 * backup and the log before each test and puts them back afterwards, so tests that overwrite those
 * files leave the directory as they found it. The class joins the "BaseDirectory" xUnit
 * collection, so it never runs in parallel with other classes that touch the same files. Each test
 * also gets its own fresh temp folder for the rooted-path cases.
 */
using System.Text.Json;

namespace SottoVox.Tests;

/// <summary>Saves the named files of AppContext.BaseDirectory and puts them back (or deletes
/// them if they were absent) on Dispose.</summary>
internal sealed class BaseDirSnapshot : IDisposable
{
    /// <summary>
    /// Maps each full path to the bytes it held at construction, or to null when the file was
    /// absent; on Dispose a null means delete instead of rewrite.
    /// </summary>
    readonly Dictionary<string, byte[]?> _saved = new();

    public BaseDirSnapshot(params string[] names)
    {
        foreach (var name in names)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name);
            // The whole file is read now, so whatever the test writes later cannot change what
            // gets restored.
            _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    public void Dispose()
    {
        // Each path is restored on its own. The when filter lets attempts 0 to 49 sleep 20 ms and
        // try again, which tolerates about a second of contention; on attempt 50 the filter is
        // false and the IOException propagates.
        foreach (var saved in _saved)
            // Another thread may be appending to the log; retry briefly on a sharing violation.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // A null value means the file did not exist before the test, so any copy the
                    // test created is removed rather than left behind.
                    if (saved.Value is null) File.Delete(saved.Key);
                    else File.WriteAllBytes(saved.Key, saved.Value);
                    break;
                }
                catch (IOException) when (attempt < 50) { Thread.Sleep(20); }
            }
    }
}

[Collection("BaseDirectory")] // load/save use AppContext.BaseDirectory/config.json
public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test takes its own snapshot before it
    /// runs.
    /// </summary>
    readonly BaseDirSnapshot _files = new("config.json", "config.json.bad", "SottoVox.log");
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        // The temp folder is removed first and the base-directory files are restored last.
        Directory.Delete(_dir, true);
        _files.Dispose();
    }

    [Fact]
    public void Normalisers_AcceptKnownValuesInAnyCase_AndDefaultTheRest()
    {
        Assert.Equal("fast", Config.NormaliseAccuracyMode(" FAST "));
        Assert.Equal("accurate_in_noise", Config.NormaliseAccuracyMode("Accurate_In_Noise"));
        // An unknown value such as "turbo" gets the default "accurate" instead of an error; known
        // values are trimmed and lower-cased first.
        Assert.Equal("accurate", Config.NormaliseAccuracyMode("turbo"));
        Assert.Equal("off", Config.NormaliseVadGate(" Off"));
        Assert.Equal("on", Config.NormaliseVadGate(null));
        Assert.Equal("clause", Config.NormaliseVadMode("CLAUSE"));
        Assert.Equal("stream", Config.NormaliseVadMode("batch"));
        Assert.Equal("off", Config.NormaliseGrammarPass("OFF"));
        Assert.Equal("harper", Config.NormaliseGrammarPass(""));
        Assert.Equal("off", Config.NormaliseNumberNormalise("off "));
        // "no" is not a recognised value, so it falls back to the default "on" and is not read as
        // "off".
        Assert.Equal("on", Config.NormaliseNumberNormalise("no"));
        Assert.Equal("kn", Config.NormaliseLanguage(" KN "));
        Assert.Equal("en", Config.NormaliseLanguage("  "));
        // The second argument is the fallback, used when the first is not a known voice.
        Assert.Equal("male", Config.NormaliseVoice(" Male", "female"));
        Assert.Equal("female", Config.NormaliseVoice("robot", "female"));
    }

    [Fact]
    public void IsIndicLanguage_MatchesListedCodesAfterNormalising()
    {
        Assert.True(Config.IsIndicLanguage(" TA "));
        Assert.False(Config.IsIndicLanguage("en"));
    }

    [Fact]
    public void ResolvedFastModelPath_RelativeJoinsBaseDirectory_RootedKept_BlankDefaults()
    {
        var config = new Config { WhisperModelPath = Path.Combine("m", "tiny.bin") };
        // A relative model path is joined to the base directory, and ModelsDirectory is the folder
        // that holds that file.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "m", "tiny.bin"), config.ResolvedFastModelPath());
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "m"), config.ModelsDirectory);

        string rooted = Path.Combine(_dir, "tiny.bin");
        // Surrounding spaces are trimmed before the rooted check, so the padded rooted path comes
        // back unchanged.
        config.WhisperModelPath = " " + rooted + " ";
        Assert.Equal(rooted, config.ResolvedFastModelPath());
        Assert.Equal(_dir, config.ModelsDirectory);

        // A blank path falls back to models/ggml-tiny.en.bin under the base directory.
        config.WhisperModelPath = " ";
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "models", "ggml-tiny.en.bin"), config.ResolvedFastModelPath());
    }

    [Fact]
    public void ModelPathForMode_AccuratePrefersQuantisedModelWhenPresent()
    {
        string fast = Path.Combine(_dir, "ggml-tiny.en.bin");
        var config = new Config { WhisperModelPath = fast };
        Assert.Equal(fast, config.ModelPathForMode("FAST"));
        // The accurate modes look in the fast model's folder; with no quantised file present they
        // expect ggml-small.bin.
        Assert.Equal(Path.Combine(_dir, "ggml-small.bin"), config.ModelPathForMode("accurate_in_noise"));

        string quantised = Path.Combine(_dir, "ggml-small-q5_1.bin");
        // An empty file is enough here, because only the quantised file's existence decides the
        // choice.
        File.WriteAllText(quantised, "");
        Assert.Equal(quantised, config.ModelPathForMode("accurate"));
    }

    [Fact]
    public void WantsParakeet_OnlyInFastMode_WithItsFolderUnderModels()
    {
        // The mixed-case "Fast" still counts as fast mode.
        var config = new Config { WhisperModelPath = Path.Combine(_dir, "ggml-tiny.en.bin"), AccuracyMode = "Fast" };
        Assert.True(config.WantsParakeet);
        Assert.Equal(Path.Combine(_dir, "parakeet"), config.ParakeetModelDirectory);
        config.AccuracyMode = "accurate_in_noise";
        Assert.False(config.WantsParakeet);
    }

    [Fact]
    public void LoadOrCreate_KeepsUnknownKeysThroughLoadAndSave_NormalisingKnownOnes()
    {
        // Input with a padded upper-case language, an invalid thread count of 0, an unknown nested
        // key and an invalid voice value.
        File.WriteAllText(Config.FilePath,
            "{\"Language\":\" KN \",\"Threads\":0,\"FutureKey\":{\"a\":[1,2]},\"KannadaVoiceGender\":\"x\"}");

        var config = Config.LoadOrCreate();

        Assert.Equal("kn", config.Language);
        // A thread count of 0 is replaced by 4.
        Assert.Equal(4, config.Threads);
        using var saved = JsonDocument.Parse(File.ReadAllText(Config.FilePath));
        // The unknown nested key and its array survive the load and the save that follows.
        Assert.Equal(2, saved.RootElement.GetProperty("FutureKey").GetProperty("a")[1].GetInt32());
        // The invalid voice key is dropped from the saved file, not written back.
        Assert.False(saved.RootElement.TryGetProperty("KannadaVoiceGender", out _));
        Assert.Equal("kn", saved.RootElement.GetProperty("Language").GetString());
    }

    [Fact]
    public void LoadOrCreate_BacksUpMalformedFileAndUsesDefaults()
    {
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(Config.FilePath, "{ \"Language\": ");

        var config = Config.LoadOrCreate();

        Assert.Equal("en", config.Language);
        Assert.Equal("accurate", config.AccuracyMode);
        // The malformed original is kept byte for byte in config.json.bad before defaults
        // overwrite config.json.
        Assert.Equal("{ \"Language\": ", File.ReadAllText(Config.FilePath + ".bad"));
        using var saved = JsonDocument.Parse(File.ReadAllText(Config.FilePath));
        Assert.Equal("en", saved.RootElement.GetProperty("Language").GetString());
    }

    [Fact]
    public void LoadOrCreate_WithoutFileWritesDefaults()
    {
        File.Delete(Config.FilePath);
        var config = Config.LoadOrCreate();
        // A missing file sets ConfigFileWasCreatedThisRun and writes a defaults file to disk.
        Assert.True(config.ConfigFileWasCreatedThisRun);
        Assert.True(File.Exists(Config.FilePath));
    }
}
