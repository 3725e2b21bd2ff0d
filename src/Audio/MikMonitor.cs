/*
 * Plays microphone PCM pushed in by Besle through a small buffer to an output device, with a
 * volume stage that can boost above 1. Baslat tears down any earlier output, then tries
 * shared-mode WASAPI on the default render device at that device's mix rate. If any step throws,
 * it falls back to a WaveOutEvent on aygitNo with a larger buffer. Besle drops data while no
 * output is running, and every state change uses one lock.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeltaVo.Audio;

// Mikrofonu düşük gecikmeyle kulaklığa/hoparlöre veren öz-monitör.
// Önce varsayılan çıkışta paylaşımlı WASAPI denenir, olmazsa WaveOutEvent'e düşülür.
public sealed class MikMonitor : IDisposable
{
    private readonly object _kilit = new();
    private IWavePlayer? _cikis;
    private BufferedWaveProvider? _tampon;
    private VolumeSampleProvider? _vol;

    public bool Aktif { get; private set; }
    public float Volume { get; set; } = 1.8f;

    public void Baslat(int aygitNo = -1)
    {
        lock (_kilit)
        {
            DurdurIc();
            _tampon = new BufferedWaveProvider(Mikrofon.GirisFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(150)
            };
            try
            {
                using var sayici = new MMDeviceEnumerator();
                // This path always uses the default device; aygitNo applies only to the fallback
                // below.
                var aygit = sayici.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var hedefHiz = aygit.AudioClient.MixFormat.SampleRate;
                ISampleProvider s = new MonoToStereoSampleProvider(_tampon.ToSampleProvider());
                // Resampling is skipped only when the device runs at the mic input format's rate.
                if (hedefHiz != Mikrofon.GirisFormat.SampleRate)
                    s = new WdlResamplingSampleProvider(s, hedefHiz);
                _vol = new VolumeSampleProvider(s) { Volume = Volume };
                var wasapi = new WasapiOut(aygit, AudioClientShareMode.Shared, true, 25);
                // Stored before Init, so the catch below disposes it when Init or Play throws.
                _cikis = wasapi;
                wasapi.Init(_vol);
                wasapi.Play();
                Aktif = true;
                return;
            }
            catch
            {
                DurdurIc();
            }

            // The fallback gets a fresh 500 ms buffer because DurdurIc dropped the first one.
            // WaveOutEvent takes the microphone format without resampling, and any exception here
            // reaches the caller.
            _tampon = new BufferedWaveProvider(Mikrofon.GirisFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(500)
            };
            _vol = new VolumeSampleProvider(new MonoToStereoSampleProvider(_tampon.ToSampleProvider())) { Volume = Volume };
            var yedek = new WaveOutEvent
            {
                DesiredLatency = 120,
                NumberOfBuffers = 3,
                DeviceNumber = aygitNo
            };
            yedek.Init(_vol);
            yedek.Play();
            _cikis = yedek;
            Aktif = true;
        }
    }

    public void Besle(byte[] pcm, int bytes)
    {
        lock (_kilit)
        {
            if (!Aktif || _tampon is null) return;
            // Volume is copied on each block, so a change reaches the output with the next
            // microphone data.
            if (_vol != null) _vol.Volume = Volume;
            try { _tampon.AddSamples(pcm, 0, bytes); } catch { }
        }
    }

    public void Durdur()
    {
        lock (_kilit) DurdurIc();
    }

    private void DurdurIc()
    {
        try { _cikis?.Stop(); } catch { }
        _cikis?.Dispose();
        _cikis = null;
        _tampon = null;
        _vol = null;
        Aktif = false;
    }

    public void Dispose() => Durdur();
}
