/*
 * A disposable, named engine that turns a WAV stream into text asynchronously, with optional
 * cancellation.
 */
namespace SottoVox;

public interface IDictationEngine : IDisposable
{
    string EngineName { get; }

    Task<string> TranscribeAsync(Stream wavStream, CancellationToken cancellationToken = default);
}
