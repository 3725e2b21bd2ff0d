// Stand-in for the RNNoise.NET package, which no registry here serves. It is NOT a denoiser: it
// leaves the samples as they are and reports them all as kept, so the microphone chain runs.
namespace RNNoise.NET;

public sealed class Denoiser : IDisposable
{
    /// <summary>Returns how many samples are left in the span: all of them, unchanged.</summary>
    public int Denoise(Span<float> ornekler) => ornekler.Length;

    public void Dispose() { }
}
