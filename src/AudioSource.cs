/*
 * Turns captured audio frames into interleaved stereo floats at 48 kHz and queues them in Fifo.
 * Each block goes through Process, which decodes every frame with Sample (16, 24 or 32-bit
 * integer, or 32-bit float), raises Peak, and then either writes the floats directly or resamples
 * them linearly. resPos and lastL/lastR carry the resampling position across blocks, so blocks
 * must be processed in order on one thread.
 */
using System;
using System.Threading;

namespace DersKaydedici;

/// <summary>Ses kaynağı → 48 kHz stereo Fifo (kanallar interleave). Örnekler cihaz formatından okunup
/// doğrusal enterpolasyonla 48 kHz'e taşınır.</summary>
internal sealed partial class AudioSource : IDisposable
{
    public readonly bool Loopback;
    /// <summary>False iken veri tüketilir ama kuyruğa alınmaz.</summary>
    public volatile bool Accept;
    public volatile float Peak; // önizleme seviyesi

    public readonly FloatFifo Fifo = new();
    private readonly Thread th;
    private volatile bool run = true;
    private readonly ManualResetEventSlim ready = new();
    private Exception? initError;
    private int rate, channels, block; private bool isFloat;
    private float[] inBuf = new float[4096], outBuf = new float[4096];
    private double resPos;
    private float lastL, lastR;

    public AudioSource(bool loopback)
    {
        Loopback = loopback;
        th = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest, Name = loopback ? "loopback" : "mic" };
        th.Start();
        // Waits up to 5 s for ready; if initError is set afterwards, the thread is stopped and the
        // error is rethrown to the caller.
        ready.Wait(5000);
        if (initError != null) { run = false; th.Join(1000); throw initError; }
    }

    private unsafe float Sample(byte* frame, int c)
    {
        // Sample width comes from the frame size, e.g. block 6 with 2 channels gives 3 bytes.
        int bytesPerSample = block / channels;
        byte* p = frame + c * bytesPerSample;
        if (isFloat && bytesPerSample == 4) return *(float*)p;
        switch (bytesPerSample)
        {
            case 2: return *(short*)p / 32768f;
            case 3:
                {
                    // İşaret uzatması için üst bayt (sbyte) olarak alınır.
                    int v = p[0] | (p[1] << 8) | ((sbyte)p[2] << 16);
                    // 8388608 is 2^23, so 24-bit values map into [-1, 1).
                    return v / 8388608f;
                }
            case 4: return *(int*)p / 2147483648f;
            default: return 0f;
        }
    }

    private unsafe void Process(byte* data, int n, bool silent)
    {
        if (n <= 0) return;
        // Holds two floats per frame; the buffer only grows.
        if (inBuf.Length < n * 2) inBuf = new float[n * 2];
        float peak = 0f;
        for (int i = 0; i < n; i++)
        {
            float l = 0f, r = 0f;
            // Silent blocks still produce zero frames, and mono input is copied to both sides.
            if (!silent) { var f = data + i * block; l = Sample(f, 0); r = channels > 1 ? Sample(f, 1) : l; }
            inBuf[2 * i] = l; inBuf[2 * i + 1] = r;
            float m = Math.Max(Math.Abs(l), Math.Abs(r)); if (m > peak) peak = m;
        }
        // Peak is only raised here, never lowered.
        if (peak > Peak) Peak = peak;
        if (!Accept) return;

        if (rate == 48000) { Fifo.Write(inBuf, n * 2); return; }

        // Doğrusal enterpolasyon [rate]→48 kHz; önceki bloğun son örneği lastL/lastR'de saklanır.
        double ratio = (double)rate / 48000;
        // Adds a margin of 4, e.g. rate 44100 and n 441 give ratio 0.91875 and 480 + 4 = 484
        // frames.
        int outN = (int)(n / ratio) + 4;
        if (outBuf.Length < outN * 2) outBuf = new float[outN * 2];
        int k = 0;
        while (true)
        {
            // i0 is -1 when resPos is in [-1, 0), which interpolates from the previous block's
            // last frame to this block's first.
            int i0 = (int)Math.Floor(resPos), i1 = i0 + 1;
            if (i1 > n - 1) break;
            float frac = (float)(resPos - i0);
            float aL = i0 < 0 ? lastL : inBuf[2 * i0], aR = i0 < 0 ? lastR : inBuf[2 * i0 + 1];
            float bL = inBuf[2 * i1], bR = inBuf[2 * i1 + 1];
            outBuf[2 * k] = aL + (bL - aL) * frac;
            outBuf[2 * k + 1] = aR + (bR - aR) * frac;
            k++; resPos += ratio;
        }
        // Rebases the position onto the next block, e.g. ratio 2 and n 4 output at 0 and 2, stop
        // at 4, and leave resPos at 0.
        resPos -= n;
        lastL = inBuf[2 * (n - 1)]; lastR = inBuf[2 * (n - 1) + 1];
        Fifo.Write(outBuf, k * 2);
    }

    public void Dispose() { run = false; th.Join(2000); }
}
