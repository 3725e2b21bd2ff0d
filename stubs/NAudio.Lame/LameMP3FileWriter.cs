// Stand-in for the NAudio.Lame package, which no registry here serves: only the members that
// MeltaVo calls. The encoding itself is done by the system's LAME library (libmp3lame.so.0).
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

/// <summary>Encodes 16-bit interleaved PCM to MP3 and writes the frames to a stream.</summary>
public sealed class LameMP3FileWriter : IDisposable
{
    const string Lib = "libmp3lame.so.0";
    [DllImport(Lib)] static extern IntPtr lame_init();
    [DllImport(Lib)] static extern int lame_set_in_samplerate(IntPtr gf, int hz);
    [DllImport(Lib)] static extern int lame_set_num_channels(IntPtr gf, int n);
    [DllImport(Lib)] static extern int lame_set_brate(IntPtr gf, int kbps);
    [DllImport(Lib)] static extern int lame_init_params(IntPtr gf);
    [DllImport(Lib)] static extern int lame_encode_buffer(IntPtr gf, short[] l, short[] r, int n, byte[] mp3, int size);
    [DllImport(Lib)] static extern int lame_encode_buffer_interleaved(IntPtr gf, short[] pcm, int n, byte[] mp3, int size);
    [DllImport(Lib)] static extern int lame_encode_flush(IntPtr gf, byte[] mp3, int size);
    [DllImport(Lib)] static extern int lame_close(IntPtr gf);

    readonly Stream _cikis;
    readonly int _kanal;
    IntPtr _gf;
    short[] _pcm = Array.Empty<short>();
    byte[] _mp3 = new byte[7200];

    public LameMP3FileWriter(Stream cikis, WaveFormat format, int bitrate)
    {
        _cikis = cikis;
        _kanal = format.Channels;
        _gf = lame_init();
        if (_gf == IntPtr.Zero) throw new InvalidOperationException("lame_init failed");
        lame_set_in_samplerate(_gf, format.SampleRate);
        lame_set_num_channels(_gf, _kanal);
        lame_set_brate(_gf, bitrate);
        if (lame_init_params(_gf) < 0)
        {
            lame_close(_gf);
            _gf = IntPtr.Zero;
            throw new ArgumentException("LAME refused the format or bitrate");
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        if (_gf == IntPtr.Zero) throw new ObjectDisposedException(nameof(LameMP3FileWriter));
        var adet = count / 2;
        var kare = adet / _kanal;
        if (kare == 0) return;
        if (_pcm.Length < adet) _pcm = new short[adet];
        Buffer.BlockCopy(buffer, offset, _pcm, 0, kare * _kanal * 2);
        // LAME's own bound for the output buffer: 1.25 × samples + 7200 bytes.
        var boyut = kare + kare / 4 + 7200;
        if (_mp3.Length < boyut) _mp3 = new byte[boyut];
        var n = _kanal == 1
            ? lame_encode_buffer(_gf, _pcm, _pcm, kare, _mp3, _mp3.Length)
            : lame_encode_buffer_interleaved(_gf, _pcm, kare, _mp3, _mp3.Length);
        if (n < 0) throw new InvalidOperationException($"LAME encode error {n}");
        _cikis.Write(_mp3, 0, n);
    }

    // Flushes the frames LAME still holds, then frees the encoder; the stream is left open.
    public void Dispose()
    {
        if (_gf == IntPtr.Zero) return;
        var n = lame_encode_flush(_gf, _mp3, _mp3.Length);
        lame_close(_gf);
        _gf = IntPtr.Zero;
        if (n > 0) _cikis.Write(_mp3, 0, n);
        _cikis.Flush();
    }
}
