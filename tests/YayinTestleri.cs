/*
 * Runs Yayinci against a TcpListener on loopback that plays the server's part of the Icecast and
 * SHOUTcast handshakes on a background task. Each test builds a Yayinci with fixed host, mount and
 * password, collects its log lines, and checks what the client sent and how Baslat reports success
 * or refusal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MeltaVo.Audio;
using static MeltaVo.Tests.Yardim;

namespace MeltaVo.Tests;

// Yayinci, 127.0.0.1'de sunucuyu oynayan bir TcpListener'a karşı.
public class YayinTestleri : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Yeni reads the real one from LocalEndpoint.
    /// </summary>
    readonly TcpListener _dinle = new(IPAddress.Loopback, 0);
    readonly List<string> _log = new();
    readonly string _dir = Klasor();

    public YayinTestleri() => _dinle.Start();
    public void Dispose() { _dinle.Stop(); Directory.Delete(_dir, true); }

    Yayinci Yeni(string tip)
    {
        var y = new Yayinci(new YayinAyari
        {
            Tip = tip, Host = "127.0.0.1", Port = ((IPEndPoint)_dinle.LocalEndpoint).Port,
            Mount = "canli", Sifre = "gizli"
        });
        // Log can be raised from other threads, so additions to the list are locked.
        y.Log += s => { lock (_log) _log.Add(s); };
        return y;
    }

    /// <summary>Accepts one connection and plays the server's side of it on another thread.</summary>
    Task<T> Sunucu<T>(Func<NetworkStream, T> taraf) => Task.Run(() =>
    {
        // Blocks until the client connects, then runs the server side on that stream.
        using var c = _dinle.AcceptTcpClient();
        return taraf(c.GetStream());
    });

    /// <summary>Reads until the text received so far ends with son.</summary>
    static string Oku(NetworkStream s, string son)
    {
        var m = new MemoryStream();
        // Reads one byte at a time, decoding everything received so far after each byte, until the
        // expected ending appears.
        while (!Encoding.ASCII.GetString(m.ToArray()).EndsWith(son))
        {
            var c = s.ReadByte();
            // At end of stream it returns what it has. The 401 test uses "\0", which never
            // arrives, to wait until the client closes the connection.
            if (c < 0) break;
            m.WriteByte((byte)c);
        }
        return Encoding.ASCII.GetString(m.ToArray());
    }

    static void Yaz(NetworkStream s, string t) => s.Write(Encoding.ASCII.GetBytes(t));

    [Fact]
    public async Task Icecast_SourceIstegiVeMp3Akisi()
    {
        var sunucu = Sunucu(s =>
        {
            // The request headers end at the blank line.
            var istek = Oku(s, "\r\n\r\n");
            Yaz(s, "HTTP/1.0 200 OK\r\n\r\n");
            var mp3 = new byte[4096];
            var n = 0;
            while (n < mp3.Length && s.Read(mp3, n, mp3.Length - n) is > 0 and var k) n += k;
            return (istek, mp3[..n]);
        });
        using var eng = new AudioEngine();
        eng.DeckA.Yukle(Wav(Path.Combine(_dir, "a.wav"), 440, 2));
        eng.DeckA.Cal();
        var y = Yeni("Icecast");

        Assert.True(y.Baslat());
        Assert.True(y.Yayinda);
        eng.Yayin.YayinOrnekleri += y.OrnekGonder;
        // Pulling one second of the mix makes the tap call OrnekGonder, which sends MP3 data to
        // the server.
        Cek(eng.Yayin, 1);
        var (istek, mp3) = await sunucu.WaitAsync(TimeSpan.FromSeconds(10));
        y.Durdur();

        Assert.StartsWith("SOURCE /canli HTTP/1.0\r\n", istek);
        // Icecast source login: user name "source" and the configured password, Base64-encoded for
        // Basic auth.
        Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("source:gizli")), istek);
        Assert.Equal(4096, mp3.Length);
        // Her MP3 karesi 11 bitlik eşleme sözcüğüyle başlar.
        Assert.True(mp3[0] == 0xFF && (mp3[1] & 0xE0) == 0xE0);
        using var coz = new NLayer.MpegFile(new MemoryStream(mp3));
        var b = new float[4410];
        // Decoding a full 4410 samples shows the bytes form valid MP3 frames.
        Assert.Equal(b.Length, coz.ReadSamples(b, 0, b.Length));
    }

    [Fact]
    public async Task Icecast_401deBaslatYanlisDonerVeLoglar()
    {
        var sunucu = Sunucu(s =>
        {
            Oku(s, "\r\n\r\n");
            Yaz(s, "HTTP/1.0 401 Unauthorized\r\n\r\n");
            return Oku(s, "\0");
        });
        var y = Yeni("Icecast");

        Assert.False(y.Baslat());
        Assert.False(y.Yayinda);
        // The log line includes the server's status line.
        Assert.Contains("Icecast reddetti: HTTP/1.0 401 Unauthorized", _log);
        await sunucu.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Icecast_YazilirkenDurdurulurYenidenBaslatincaAkitir()
    {
        var y = Yeni("Icecast");
        // Ten rounds reuse one Yayinci, so Baslat must work again after Durdur.
        for (var tur = 0; tur < 10; tur++)
        {
            var geldi = new TaskCompletionSource<int>();
            var sunucu = Sunucu(s =>
            {
                Oku(s, "\r\n\r\n");
                Yaz(s, "HTTP/1.0 200 OK\r\n\r\n");
                // The first byte after the 200 reply is handed to the test, then the rest is
                // drained until the client closes.
                geldi.SetResult(s.ReadByte());
                s.CopyTo(Stream.Null);
                return 0;
            });
            Assert.True(y.Baslat());
            // Ses iş parçacığı gibi durmadan yazar; Durdur kodlayıcıyı yazarken kapatır.
            var yazar = Task.Run(() => { while (y.Yayinda) y.OrnekGonder(new float[4410], 4410); });
            // The first byte streamed must be 0xFF, the start of an MP3 frame.
            Assert.Equal(0xFF, await geldi.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await Task.Delay(20);
            Assert.True(y.Yayinda);
            y.Durdur();
            // The writer loop ends once Yayinda turns false.
            await yazar;
            await sunucu.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task Shoutcast_OnceSifreOkdenSonraIcyBasliklari()
    {
        var sunucu = Sunucu(s =>
        {
            // SHOUTcast sends the password line first, before any headers.
            var sifre = Oku(s, "\r\n");
            Yaz(s, "OK2\r\nicy-caps:11\r\n\r\n");
            // After the OK2 reply, the client sends its icy headers, ending with a blank line.
            return (sifre, Oku(s, "\r\n\r\n"));
        });
        var y = Yeni("SHOUTcast");

        Assert.True(y.Baslat());
        var (sifre, basliklar) = await sunucu.WaitAsync(TimeSpan.FromSeconds(10));
        y.Durdur();

        Assert.Equal("gizli\r\n", sifre);
        Assert.StartsWith("icy-name:MeltaVo Radyo\r\n", basliklar);
        // The test sets neither the station name nor the bitrate, so these values come from
        // YayinAyari's defaults.
        Assert.Contains("icy-br:128\r\n", basliklar);
    }

    [Fact]
    public void Shoutcast_YanitYoksaBaslatYanlisDoner()
    {
        // The server reads the password but never answers, so Baslat has to give up on its own.
        var sunucu = Sunucu(s => Oku(s, "\r\n"));
        var y = Yeni("SHOUTcast");

        Assert.False(y.Baslat());
        Assert.Contains(_log, s => s.StartsWith("SHOUTcast yanıt vermedi"));
    }
}
