/*
 * Passes the master mix unchanged to the monitor chain and gives YayinOrnekleri subscribers a
 * separate copy with the microphone added. The microphone reaches the returned buffer only when
 * OzMonitor is above zero. Each call returns count, and any shortfall from either source is filled
 * with silence, so the mixer reading this tap keeps it as an input.
 */
using NAudio.Wave;

namespace MeltaVo.Audio;

// Yayın kaynağı: master miks okunur; YayinOrnekleri'ne mikrofon eklenmiş bir
// kopya verilir. OzMonitor > 0 ise mikrofon monitör çıkışına da karıştırılır.
public sealed class BroadcastTap : ISampleProvider
{
    private readonly ISampleProvider _kaynak;
    private readonly ISampleProvider? _mik;

    public BroadcastTap(ISampleProvider kaynak, ISampleProvider? mik = null)
    {
        _kaynak = kaynak;
        _mik = mik;
    }

    public WaveFormat WaveFormat => _kaynak.WaveFormat;

    public float OzMonitor { get; set; }
    public event Action<float[], int>? YayinOrnekleri;
    private float[] _mikTampon = Array.Empty<float>();

    public int Read(float[] buffer, int offset, int count)
    {
        var n = _kaynak.Read(buffer, offset, count);
        if (n < count) Array.Clear(buffer, offset + n, count - n);

        if (_mik == null)
        {
            var dinleyici = YayinOrnekleri;
            if (dinleyici != null)
            {
                // A fresh array is made for each block, because subscribers may keep it after Read
                // returns.
                var kopya = new float[count];
                Array.Copy(buffer, offset, kopya, 0, count);
                dinleyici(kopya, count);
            }
            return count;
        }

        if (_mikTampon.Length < count) _mikTampon = new float[count];
        // _mikTampon is reused between calls and only grows; samples the microphone did not supply
        // are set to zero.
        for (var i = _mik.Read(_mikTampon, 0, count); i < count; i++) _mikTampon[i] = 0f;

        var yayinDinleyici = YayinOrnekleri;
        if (yayinDinleyici != null)
        {
            var yayin = new float[count];
            for (var i = 0; i < count; i++)
                yayin[i] = buffer[offset + i] + _mikTampon[i];
            yayinDinleyici(yayin, count);
        }

        var oz = OzMonitor;
        if (oz > 0f)
        {
            for (var i = 0; i < count; i++)
                buffer[offset + i] += _mikTampon[i] * oz;
        }
        return count;
    }
}
