/*
 * Bundles a decoding ear with a language and task, and exposes two ear checks.
 */
namespace SottoVox;

public readonly record struct DecodeRoute(
    DecodeEar Ear,
    string Language,
    string Task)
{
    public bool UseWhisper => Ear == DecodeEar.WhisperTranscribeOnly;
    public bool UseIndicEar => Ear == DecodeEar.IndicEar;
}
