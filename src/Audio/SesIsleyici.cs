/*
 * Processes float samples in place, one sample at a time: high-pass, high-shelf boost, compressor
 * with makeup gain, then a peak limiter. Filter and envelope state persists between Isle calls, so
 * one instance should get one continuous stream at the rate given to the constructor.
 */
using NAudio.Dsp;

namespace MeltaVo.Audio;

/// <summary>
/// Ses işleme zinciri: yüksek-geçiren (rumble at) → presence →
/// kompresör → tavan sınırlayıcı.
/// </summary>
public sealed class SesIsleyici
{
    public bool Aktif { get; set; } = true;
    readonly BiQuadFilter _hpf, _presence;
    float _env, _gainDb;
    readonly float _attA, _relA, _grAtt, _grRel;
    /// <summary>
    /// Compresses above -22 dB at 3.5:1 and adds 6 dB of makeup gain afterwards.
    /// </summary>
    const float ThrDb = -22f, Ratio = 3.5f, MakeupDb = 6f;
    float _limEnv;
    readonly float _limRel;
    const float Ceil = 0.95f;

    public SesIsleyici(int sampleRate = 48000)
    {
        _hpf = BiQuadFilter.HighPassFilter(sampleRate, 100f, 0.707f);
        _presence = BiQuadFilter.HighShelf(sampleRate, 4500f, 0.707f, 5f);
        // One-pole coefficient exp(-1/(rate·τ)); at 48000 Hz and 6 ms this is exp(-1/288) ≈
        // 0.9965.
        _attA = MathF.Exp(-1f / (sampleRate * 0.006f));
        _relA = MathF.Exp(-1f / (sampleRate * 0.12f));
        _grAtt = MathF.Exp(-1f / (sampleRate * 0.006f));
        _grRel = MathF.Exp(-1f / (sampleRate * 0.12f));
        _limRel = MathF.Exp(-1f / (sampleRate * 0.05f));
    }

    public void Isle(float[] buf, int n)
    {
        if (!Aktif) return;
        for (int i = 0; i < n; i++)
        {
            float x = _hpf.Transform(buf[i]);
            x = _presence.Transform(x);
            float a = x < 0 ? -x : x;
            _env = a > _env ? _attA * _env + (1 - _attA) * a : _relA * _env + (1 - _relA) * a;
            float db = 20f * MathF.Log10(_env + 1e-9f);
            // An envelope at -10 dB is 12 dB over the threshold, so want = -12 × (1 − 1/3.5) ≈
            // -8.6 dB.
            float want = db > ThrDb ? (ThrDb - db) * (1f - 1f / Ratio) : 0f;
            // Gain moves toward more reduction with the attack coefficient and back toward less
            // with the release coefficient.
            _gainDb = want < _gainDb ? _grAtt * _gainDb + (1 - _grAtt) * want : _grRel * _gainDb + (1 - _grRel) * want;
            x *= MathF.Pow(10f, (_gainDb + MakeupDb) / 20f);
            float y = x < 0 ? -x : x;
            // The limiter envelope rises instantly and releases over 50 ms; above 0.95, the sample
            // is scaled so peaks land on Ceil.
            _limEnv = y > _limEnv ? y : y + (_limEnv - y) * _limRel;
            if (_limEnv > Ceil) x *= Ceil / _limEnv;
            buf[i] = x;
        }
    }
}
