/*
 * Runs SpeechService against an empty temp directory, where no model can load. The tests check
 * decode routing, refusals from transcription and from model and language switches, and that
 * moving between two Indic ears releases the first. The log file in the base directory is held in
 * a BaseDirSnapshot for each test's lifetime, and the temp folder is deleted on dispose.
 */
namespace SottoVox.Tests;

[Collection("BaseDirectory")] // the service logs to SottoVox.log
public class SpeechServiceTests : IDisposable
{
    readonly BaseDirSnapshot _log = new("SottoVox.log");
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly Config _config;
    readonly SpeechService _service;

    // Every model path derives from WhisperModelPath or IndicModelRoot, both in the empty temp dir.
    public SpeechServiceTests()
    {
        _config = new Config
        {
            WhisperModelPath = Path.Combine(_dir, "ggml-tiny.en.bin"),
            IndicModelRoot = Path.Combine(_dir, "indic"),
        };
        _service = new SpeechService(_config);
    }

    public void Dispose()
    {
        // The service is disposed before its folder is deleted, so files it may still hold open do
        // not block the delete.
        _service.Dispose();
        Directory.Delete(_dir, true);
        _log.Dispose();
    }

    [Fact]
    public void SelectDecodeRoute_IndicToIndicEar_AnythingElseToEnglishWhisper()
    {
        // Case and surrounding spaces are ignored, so " KN " routes as "kn". Any other language,
        // French included, gets English Whisper transcription.
        var indic = SpeechService.SelectDecodeRoute(" KN ", logGuard: false);
        Assert.Equal(new DecodeRoute(DecodeEar.IndicEar, "kn", "two-stage-indic-ear"), indic);
        Assert.Equal(new DecodeRoute(DecodeEar.WhisperTranscribeOnly, "en", "transcribe"), SpeechService.SelectDecodeRoute("fr", logGuard: false));
    }

    [Fact]
    public void Constructor_WithoutModel_IsNotReady_AndFallsBackToFast()
    {
        // The constructor does not throw without a model; it reports not ready and keeps the
        // reason in LoadError.
        Assert.False(_service.IsReady);
        Assert.Equal("model not found: " + _config.WhisperModelPath, _service.LoadError);
        // Accurate was asked for but not installed, so the shared config is switched to fast.
        Assert.Equal("fast", _config.AccuracyMode);
    }

    [Fact]
    public async Task TranscribeAsync_RefusesAudioUnder8044Bytes()
    {
        // 7,999 PCM bytes plus the 44-byte header make 8,043, one byte under the 8,044 limit.
        using var wav = VadGate.BuildWavStream(new byte[7999]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.TranscribeAsync(wav));
        Assert.StartsWith("audio too short to transcribe (8043 bytes", ex.Message);
    }

    [Fact]
    public async Task TranscribeAsync_WithoutModel_ThrowsTheLoadError()
    {
        // 8,000 PCM bytes plus the header make exactly 8,044, so the length check passes and the
        // missing model is what fails. IsTranscribing is false again afterwards.
        using var wav = VadGate.BuildWavStream(new byte[8000]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.TranscribeAsync(wav));
        Assert.Equal("model not found: " + _config.WhisperModelPath, ex.Message);
        Assert.False(_service.IsTranscribing);
    }

    [Fact]
    public async Task SwitchModelAsync_RefusesEmptyAndMissingPaths()
    {
        // Whitespace counts as no model named.
        var empty = await _service.SwitchModelAsync(" ");
        Assert.False(empty.Ok);
        Assert.Equal("No model was named, so accuracy was left as it was.", empty.Message);

        // The accurate model's path gets the accurate-specific message, while any other missing
        // path gets the generic one.
        var accurate = await _service.SwitchModelAsync(_config.ResolveAccurateModelPath());
        Assert.False(accurate.Ok);
        Assert.Equal(_config.MissingAccurateModelMessage, accurate.Message);

        string other = Path.Combine(_dir, "other.bin");
        var missing = await _service.SwitchModelAsync(other);
        Assert.Equal("Model not found: " + other + ". Nothing was changed.", missing.Message);
    }

    [Fact]
    public async Task SwitchLanguageAsync_ToIndicWithoutModel_RefusesAndKeepsLanguage()
    {
        // Upper-case input is normalised to "kn" in the result, yet the service keeps using "en".
        var result = await _service.SwitchLanguageAsync("KN");
        Assert.False(result.Ok);
        Assert.Equal("kn", result.Language);
        Assert.Equal(_config.MissingIndicModelMessageFor("kn") + " Nothing has changed.", result.Message);
        Assert.Equal("en", _service.Language);
        Assert.False(_service.IsIndicActive);
    }

    [Fact]
    public async Task SwitchLanguageAsync_FromOneIndicEarToAnother_ReleasesTheFirst()
    {
        foreach (string code in new[] { "kn", "hi" })
        {
            string folder = Directory.CreateDirectory(Path.Combine(_dir, "indic", code)).FullName;
            // With no weights every frame scores just the bias [1, 0, 0], so class 0 wins
            // throughout. The expected transcript is the first vocabulary entry without its
            // word-start mark.
            TinyOnnx.WriteParakeetLike(Path.Combine(folder, "model.onnx"), new float[] { 1, 0, 0 });
            File.WriteAllText(Path.Combine(folder, "vocab.json"), "[\"▁ಕ\",\"ನ\"]");
        }
        Assert.True((await _service.SwitchLanguageAsync("kn")).Ok);
        // The engine is taken out by reflection so it can still be called after the service has
        // moved on to Hindi.
        var kannada = (IndicDictationEngine)typeof(SpeechService)
            .GetField("_indic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(_service)!;
        // 16,000 bytes is 8,000 samples, or 0.5 s of 16 kHz 16-bit audio.
        byte[] wav = VadGate.BuildWavStream(new byte[16000]).ToArray();
        Assert.Equal("ಕ", await kannada.TranscribeAsync(new MemoryStream(wav)));

        Assert.True((await _service.SwitchLanguageAsync("hi")).Ok);
        // The Kannada ear's session is gone, so it decodes no more.
        await Assert.ThrowsAnyAsync<Exception>(() => kannada.TranscribeAsync(new MemoryStream(wav)));
    }
}
