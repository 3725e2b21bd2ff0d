/*
 * Streams the mix as MP3 to an Icecast or SHOUTcast server over TCP. Baslat connects, performs the
 * source handshake, then creates a LAME encoder whose output GonderAkis pushes into a bounded
 * queue. A background thread drains that queue into the socket, so OrnekGonder only waits on the
 * network when the queue is full. _calisiyor is the shared running flag: OrnekGonder checks it,
 * the sender clears it when the connection fails, and Kapat clears it before tearing down the
 * queue, encoder, socket and sender thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using NAudio.Lame;
using NAudio.Wave;

namespace MeltaVo.Audio;

public sealed class YayinAyari
{
    public string Tip { get; set; } = "Icecast";   // Icecast | SHOUTcast
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;
    public string Mount { get; set; } = "/live";
    public string Sifre { get; set; } = "";
    public int Bitrate { get; set; } = 128;
    public string Ad { get; set; } = "MeltaVo Radyo";
}

/// <summary>Sunucuya MP3 akıtır. Icecast (HTTP SOURCE) ve SHOUTcast (ICY) destekli.</summary>
public sealed class Yayinci : IDisposable
{
    readonly YayinAyari _ay;
    readonly object _kilit = new();
    /// <summary>
    /// Bounded to 400 blocks; when full, Add waits until the sender takes one.
    /// </summary>
    BlockingCollection<byte[]> _kuyruk = new(400);
    TcpClient? _cli;
    NetworkStream? _net;
    LameMP3FileWriter? _mp3;
    Thread? _gonderici;
    volatile bool _calisiyor;
    public bool Yayinda => _calisiyor;
    public event Action<string>? Log;

    public Yayinci(YayinAyari ay) => _ay = ay;

    public bool Baslat()
    {
        try
        {
            _cli = new TcpClient { SendTimeout = 8000, ReceiveTimeout = 8000 };
            _cli.Connect(_ay.Host, _ay.Port);
            _net = _cli.GetStream();
            // The handshake reply wait is limited to 6 seconds.
            _net.ReadTimeout = 6000;
            // Tip is compared case-insensitively; any value other than SHOUTcast uses the Icecast
            // handshake.
            bool tamam = _ay.Tip.Equals("SHOUTcast", StringComparison.OrdinalIgnoreCase)
                       ? ElSikismaShoutcast() : ElSikismaIcecast();
            if (!tamam) { Kapat(); return false; }

            // Kapat completes the queue, so each start gets a new one.
            _kuyruk = new(400);
            // The encoder input is fixed at 44.1 kHz, 16-bit stereo, matching the advertised audio
            // info, so callers must supply interleaved stereo at that rate.
            _mp3 = new LameMP3FileWriter(new GonderAkis(_kuyruk),
                new WaveFormat(44100, 16, 2), _ay.Bitrate);
            _calisiyor = true;
            _gonderici = new Thread(GonderDongu) { IsBackground = true, Name = "MeltaVo-Yayin" };
            _gonderici.Start();
            Log?.Invoke($"Yayında ({_ay.Tip}): {_ay.Host}:{_ay.Port} · {_ay.Bitrate} kbps");
            return true;
        }
        catch (Exception ex)
        {
            Log?.Invoke("Bağlanamadı: " + ex.Message);
            Kapat();
            return false;
        }
    }

    bool ElSikismaIcecast()
    {
        // HTTP Basic credentials with the user name "source" and the configured password.
        string yetki = Convert.ToBase64String(Encoding.ASCII.GetBytes("source:" + _ay.Sifre));
        var sb = new StringBuilder();
        // The mount is normalised to one leading slash, so "live" and "/live" both become "/live".
        sb.Append($"SOURCE /{_ay.Mount.TrimStart('/')} HTTP/1.0\r\n");
        sb.Append($"Authorization: Basic {yetki}\r\n");
        sb.Append("User-Agent: MeltaVo/1.0\r\n");
        sb.Append("Content-Type: audio/mpeg\r\n");
        sb.Append($"ice-name: {_ay.Ad}\r\nice-url: https://radyo.example\r\nice-genre: Music\r\nice-public: 0\r\n");
        sb.Append($"ice-audio-info: bitrate={_ay.Bitrate};channels=2;samplerate=44100\r\n\r\n");
        var b = Encoding.ASCII.GetBytes(sb.ToString());
        _net!.Write(b, 0, b.Length);
        _net.Flush();
        string r = Yanit();
        // Any reply containing " 200" is accepted; otherwise its first line is logged.
        if (!r.Contains(" 200")) { Log?.Invoke("Icecast reddetti: " + r.Split('\n')[0].Trim()); return false; }
        return true;
    }

    bool ElSikismaShoutcast()
    {
        var sb = new StringBuilder();
        // The password goes alone first; the icy headers are sent only after the reply is checked.
        byte[] sifre = Encoding.ASCII.GetBytes(_ay.Sifre + "\r\n");
        _net!.Write(sifre, 0, sifre.Length);
        _net.Flush();
        string r = Yanit();
        // An empty reply also covers a read timeout or error, because Yanit returns "" in those
        // cases.
        if (string.IsNullOrWhiteSpace(r))
        {
            Log?.Invoke("SHOUTcast yanıt vermedi — port yanlış olabilir (Shoutcast'te kaynak portu çoğu zaman dinleme portu+1'dir) ya da sunucu Shoutcast değil."); return false;
        }
        // Matches "OK" anywhere in the reply, ignoring case.
        if (r.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
        { Log?.Invoke("SHOUTcast bağlantı reddedildi (şifre/port?): " + r.Split('\n')[0].Trim()); return false; }
        sb.Append($"icy-name:{_ay.Ad}\r\nicy-genre:Music\r\nicy-pub:0\r\nicy-br:{_ay.Bitrate}\r\nicy-url:https://radyo.example\r\ncontent-type:audio/mpeg\r\n\r\n");
        var b = Encoding.ASCII.GetBytes(sb.ToString());
        _net.Write(b, 0, b.Length);
        _net.Flush();
        return true;
    }

    string Yanit()
    {
        try
        {
            var buf = new byte[512];
            // A single read of up to 512 bytes; a reply split across packets is only partly seen.
            int n = _net!.Read(buf, 0, buf.Length);
            return Encoding.ASCII.GetString(buf, 0, n);
        }
        catch { return ""; }
    }

    /// <summary>Miksten gelen zaten 44.1 kHz stereo — MP3'e yaz.</summary>
    public void OrnekGonder(float[] f, int adet)
    {
        if (!_calisiyor || _mp3 == null) return;
        // adet counts interleaved samples, not frames, at two bytes each.
        var pcm = new byte[adet * 2];
        for (int i = 0; i < adet; i++)
        {
            float v = f[i]; if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
            short s = (short)(v * 32767f);
            pcm[i * 2] = (byte)(s & 0xFF); pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        // Encoder errors are swallowed so the audio thread is not interrupted by a dropped stream.
        // The lock keeps Kapat from freeing the encoder in the middle of a write.
        try { lock (_kilit) _mp3?.Write(pcm, 0, pcm.Length); } catch { }
    }

    void GonderDongu()
    {
        try
        {
            foreach (var blok in _kuyruk.GetConsumingEnumerable())
            {
                // Checked per block so that Kapat stops writes even while blocks remain queued.
                if (!_calisiyor) break;
                _net!.Write(blok, 0, blok.Length);
            }
        }
        catch (Exception ex) { Log?.Invoke("Yayın koptu: " + ex.Message); }
        finally { _calisiyor = false; }
    }

    public void Durdur() { Log?.Invoke("Yayın durduruldu."); Kapat(); }

    void Kapat()
    {
        _calisiyor = false;
        // Completing the queue ends the consuming loop and makes later GonderAkis adds throw,
        // which they swallow.
        try { _kuyruk.CompleteAdding(); } catch { }
        lock (_kilit) try { _mp3?.Dispose(); } catch { }
        // Disposing the socket before Join releases a sender blocked in Write.
        try { _net?.Dispose(); } catch { }
        try { _cli?.Dispose(); } catch { }
        // The sender is released by now; waiting for it keeps it off the next Baslat's stream.
        _gonderici?.Join();
        // References are cleared so a later Baslat starts from fresh objects.
        _mp3 = null; _net = null; _cli = null;
    }

    public void Dispose() => Kapat();

    /// <summary>LAME'in yazdığı MP3 baytlarını kuyruğa aktarır.</summary>
    sealed class GonderAkis : Stream
    {
        readonly BlockingCollection<byte[]> _k;
        public GonderAkis(BlockingCollection<byte[]> k) => _k = k;
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Each chunk is copied into its own array, so the queued block does not depend on the
            // caller's buffer.
            if (count <= 0) return;
            var b = new byte[count];
            Array.Copy(buffer, offset, b, 0, count);
            // Adding after the queue is completed throws, so those bytes are dropped without
            // notice.
            try { _k.Add(b); } catch { }
        }
        public override bool CanWrite => true;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        /// <summary>
        /// Write-only and forward-only: length and position are fixed at 0, and seeking does
        /// nothing.
        /// </summary>
        public override long Length => 0;
        public override long Position { get => 0; set { } }
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) => 0;
        public override long Seek(long o, SeekOrigin r) => 0;
        public override void SetLength(long v) { }
    }
}
