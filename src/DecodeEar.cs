/*
 * Two numbered decode choices; WhisperTranscribeOnly is zero, so it is the default.
 */
namespace SottoVox;

public enum DecodeEar
{
    WhisperTranscribeOnly = 0,
    IndicEar = 1,
}
