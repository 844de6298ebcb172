using System.Text.Json;

namespace SottoVox;

/// <summary>Outcome of gating a captured WAV before ASR.</summary>
public sealed record VadGateResult(bool Dropped, byte[] GatedPcm, int SpeechMs, int KeptMs, int TotalMs, double ElapsedMs);
