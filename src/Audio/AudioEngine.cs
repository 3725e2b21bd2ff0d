/*
 * Builds and drives the mixing graph: both decks and the jingle player feed one mixer, whose
 * output passes through the master equalizer and the broadcast tap. The tap's output, scaled by
 * the monitor volume, is mixed with the cue bus and played on a wave output device. Nothing is
 * read until Baslat starts that output, because the device pulls every block through the chain, so
 * recording and the tap's events only receive audio while it plays. The microphone's raw PCM goes
 * separately to the self-monitor. Dispose ends recording before it releases the outputs and the
 * decks.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeltaVo.Audio;

// İki deck + jingle → master EQ → yayın kaynağı (mikrofon eklenir).
// Monitör busu = yayın kaynağı (ses ayarlı) + cue busu, hoparlöre çalınır.
public sealed class AudioEngine : IDisposable
{
    private readonly MixingSampleProvider _yayin;   // deck + jingle
    private readonly MixingSampleProvider _cue;     // ön dinleme
    private readonly MixingSampleProvider _monitor; // hoparlöre giden miks
    private readonly BroadcastTap _tap;             // yayın + mikrofon
    private VolumeSampleProvider _monitorVol;
    private IWavePlayer? _cikis;

    public Equalizer MasterEq { get; }
    public BroadcastTap Yayin => _tap;
    public MixingSampleProvider CueBus => _cue;
    public MixingSampleProvider YayinBus => _yayin;
    public Deck DeckA { get; } = new();
    public Deck DeckB { get; } = new();
    public Mikrofon Mik { get; } = new();
    public JinglePlayer Jingle { get; } = new();
    public Kayitci Kayit { get; } = new();

    private readonly MikMonitor _mikMon = new();
    private int _cikisAygit = -1;

    public AudioEngine()
    {
        // ReadFully makes the mixer return full zero-filled blocks even when it has no inputs, so
        // the output stream never ends. Every input added to these mixers must match yayinFormat,
        // which is 44.1 kHz stereo float.
        _yayin = new MixingSampleProvider(yayinFormat) { ReadFully = true };
        _yayin.AddMixerInput(DeckA);
        _yayin.AddMixerInput(DeckB);
        _yayin.AddMixerInput(Jingle);
        MasterEq = new Equalizer(_yayin);
        _tap = new BroadcastTap(MasterEq, Mik);

        _cue = new MixingSampleProvider(yayinFormat) { ReadFully = true };
        _monitorVol = new VolumeSampleProvider(_tap) { Volume = 1f };
        _monitor = new MixingSampleProvider(yayinFormat) { ReadFully = true };
        _monitor.AddMixerInput(_monitorVol);
        _monitor.AddMixerInput(_cue);

        // Mikrofonun ham PCM'i ayrı, düşük gecikmeli kulaklık monitörüne gider.
        Mik.HamPcm += _mikMon.Besle;
    }

    private static readonly WaveFormat yayinFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public float MonitorSesi
    {
        get => _monitorVol.Volume;
        // Clamped to the range 0..1; for example, 1.4 is stored as 1 and -0.2 as 0.
        set => _monitorVol.Volume = value < 0 ? 0 : value > 1 ? 1 : value;
    }

    public float OzMonitor
    {
        get => _mikMon.Aktif ? _mikMon.Volume : 0f;
        set
        {
            // Zero or a negative value stops the self-monitor. A positive value sets its level
            // and, if it is not already running, starts it on the device given to the last Baslat.
            if (value <= 0f)
            {
                _mikMon.Durdur();
                return;
            }
            _mikMon.Volume = value;
            if (!_mikMon.Aktif) _mikMon.Baslat(_cikisAygit);
        }
    }

    public void Baslat(int aygitNo = -1)
    {
        // The previous output is stopped and released first, so two players never pull the same
        // graph.
        Durdur();
        _cikisAygit = aygitNo;
        var cikis = new WaveOutEvent
        {
            DesiredLatency = 200,
            NumberOfBuffers = 3,
            DeviceNumber = aygitNo
        };
        cikis.Init(_monitor);
        cikis.Play();
        _cikis = cikis;
    }

    public void Durdur()
    {
        _cikis?.Stop();
        _cikis?.Dispose();
        _cikis = null;
    }

    // ── Kayıt: yayın kaynağının örnekleri (mikrofon dahil) MP3'e yazılır.
    public string KayitBaslat(string klasor, int bitrate = 192)
    {
        var dosya = Kayit.Baslat(klasor, bitrate);
        // Unsubscribed first, so a second call never writes every block twice.
        _tap.YayinOrnekleri -= Kayit.Yaz;
        _tap.YayinOrnekleri += Kayit.Yaz;
        return dosya;
    }

    public string? KayitDurdur()
    {
        _tap.YayinOrnekleri -= Kayit.Yaz;
        return Kayit.Durdur();
    }

    // ── Crossfade: 50 ms'lik adımlarla ses seviyelerini değiştirir.
    public async Task Crossfade(Deck nereden, Deck nereye, int ms = 4000)
    {
        nereye.Volume = 0f;
        nereye.Cal();
        // With the default 4000 ms, dilim is 80 and the loop runs 81 steps for i from 0 to 80. The
        // target rises 0, 0.0125 … 1 while the source falls the same way, over about 4.05 s. Any
        // ms below 100 gives dilim 1, a jump in two steps.
        var dilim = Math.Max(1, ms / 50);
        for (var i = 0; i <= dilim; i++)
        {
            var x = (float)i / dilim;
            nereye.Volume = x;
            nereden.Volume = 1f - x;
            await Task.Delay(50);
        }
        // The source is paused rather than rewound, and its volume is reset to 1 so the next Cal
        // on it plays at full level.
        nereden.Duraklat();
        nereden.Volume = 1f;
        nereye.Volume = 1f;
    }

    public static (int no, string ad)[] CikisAygitlari()
    {
        // Index -1 comes first as the default device; the rest are wave-out device numbers from 0,
        // which is the numbering Baslat's aygitNo expects.
        var l = new List<(int, string)> { (-1, "Varsayılan") };
        for (var i = 0; i < WaveOut.DeviceCount; i++)
            l.Add((i, WaveOut.GetCapabilities(i).ProductName));
        return l.ToArray();
    }

    public void Dispose()
    {
        // Recording stops first, so the MP3 file is closed before the outputs are torn down.
        KayitDurdur();
        _mikMon.Dispose();

        Durdur();
        DeckA.Dispose(); DeckB.Dispose();
    }
}
