/*
 * Tests AudioSource, FloatFifo and Program against generated WAV files. Each source test writes a
 * WAV, points STUB_MIC_WAV or STUB_LOOPBACK_WAV at it, and polls until enough interleaved floats
 * reach the FIFO. Because these variables are process-wide, parallel test runs are disabled.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DersKaydedici;
using NAudio.Wave;
using Xunit;

// STUB_* değişkenleri süreç genelinde: testler sırayla.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AudioTests
{
    /// <summary>
    /// Writes interleaved samples as sample(frame, channel). Each call gets its own temp directory,
    /// so paths never collide.
    /// </summary>
    static string Wav(WaveFormat fmt, int frames, Func<int, int, float> sample)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.wav");
        using var w = new WaveFileWriter(path, fmt);
        for (int k = 0; k < frames; k++) for (int c = 0; c < fmt.Channels; c++) w.WriteSample(sample(k, c));
        return path;
    }

    static void Env(string? mic, string? sys)
    {
        Environment.SetEnvironmentVariable("STUB_MIC_WAV", mic);
        Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", sys);
    }

    /// <summary>
    /// Polls every 10 ms for up to 10 s, and the final re-check counts a success that lands at the
    /// deadline.
    /// </summary>
    static bool Until(Func<bool> done)
    {
        var end = Environment.TickCount64 + 10000;
        while (!done() && Environment.TickCount64 < end) Thread.Sleep(10);
        return done();
    }

    static (float[] Data, float Peak) Capture(bool loopback, string wav, int floats)
    {
        // Sets only the chosen direction's variable and clears the other one.
        Env(loopback ? null : wav, loopback ? wav : null);
        using var src = new AudioSource(loopback) { Accept = true };
        Assert.True(Until(() => src.Fifo.Count >= floats));
        var data = new float[floats];
        src.Fifo.Read(data, floats);
        return (data, src.Peak);
    }

    static float Sine(double t) => 0.5f * (float)Math.Sin(2 * Math.PI * 440 * t);

    [Theory, InlineData(false), InlineData(true)]
    public void CapturesSineResampledTo48k(bool loopback)
    {
        // (1 - 2 * c) gives +sine on the left and -sine on the right. 19200 floats are 9600
        // frames, which is 0.2 s at 48 kHz.
        var (d, peak) = Capture(loopback, Wav(new WaveFormat(44100, 16, 2), 44100, (k, c) => (1 - 2 * c) * Sine(k / 44100.0)), 19200);
        for (int k = 0; k < 9600; k++)
        {
            // Output frame k is compared with source time k/48000, and the 0.002 tolerance absorbs
            // interpolation error.
            Assert.Equal(Sine(k / 48000.0), d[2 * k], 0.002f);
            Assert.Equal(-Sine(k / 48000.0), d[2 * k + 1], 0.002f);
        }
        Assert.Equal(0.5f, peak, 0.01f);
    }

    [Fact]
    public void FormatBranches()
    {
        // i * 37 % 200 spans 0..199, so V ranges from -100/128 to 99/128.
        static float V(int i) => (i * 37 % 200 - 100) / 128f;
        // 48 kHz float aynen geçer; 24 bit mono işaretini korur, iki yana kopyalanır.
        var (f, _) = Capture(false, Wav(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 4800, (k, c) => V(2 * k + c)), 9600);
        for (int i = 0; i < 9600; i++) Assert.Equal(V(i), f[i]);
        var (m, _) = Capture(false, Wav(new WaveFormat(48000, 24, 1), 4800, (k, c) => V(k)), 9600);
        // Mono frame k lands at indexes 2k and 2k+1, hence i / 2, and the tolerance allows for
        // 24-bit quantisation.
        for (int i = 0; i < 9600; i++) Assert.Equal(V(i / 2), m[i], 1e-6f);
    }

    [Fact]
    public void NotAcceptedMovesPeakOnly()
    {
        Env(Wav(new WaveFormat(48000, 16, 2), 48000, (k, c) => 0.25f), null);
        using var src = new AudioSource(false);
        Assert.True(Until(() => src.Peak > 0.2f));
        // Without Accept the peak still rises to 0.25, but nothing is queued.
        Assert.Equal(0, src.Fifo.Count);
    }

    [Fact]
    public void NoDeviceThrows()
    {
        Env(null, null);
        Assert.Throws<COMException>(() => new AudioSource(false));
    }

    [Fact]
    public void FloatFifoRules()
    {
        var q = new FloatFifo(); var buf = new float[200000]; int next = 0;
        void Put(int n) { for (int i = 0; i < n; i++) buf[i] = next++; q.Write(buf, n); }
        // After this read, 30000 values remain, starting at 60000.
        Put(90000); Assert.Equal(60000, q.Read(buf, 60000));
        Put(50000); Put(30000); // sarılmışken 96000'i aşar
        // 30000 + 50000 + 30000 come back in write order, so growth preserved order across the
        // wrap.
        Assert.Equal(110000, q.Read(buf, 200000));
        for (int i = 0; i < 110000; i++) Assert.Equal(60000 + i, buf[i]);
        // Drop discards the oldest 4, so the first value read is next - 6.
        Put(10); q.Drop(4); Assert.Equal(6, q.Read(buf, 10)); Assert.Equal(next - 6, buf[0]);
        Put(10); q.Clear(); Assert.Equal(0, q.Count);
    }

    [Fact]
    public void ProgramReportsEachSource()
    {
        var wav = Wav(new WaveFormat(48000, 16, 2), 48000, (k, c) => 0.5f);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o); Console.SetError(e);
        Env(wav, wav);
        // Runs with both sources, then microphone missing, then none. Output accumulates across
        // all three runs, so "System audio" appears twice.
        Assert.Equal(0, Program.Main(new[] { "1" }));
        Env(null, wav);
        Assert.Equal(0, Program.Main(new[] { "1" }));
        Env(null, null);
        Assert.Equal(1, Program.Main(new[] { "1" }));
        Assert.StartsWith(Localizer.AppName, o.ToString());
        Assert.Matches(@"Microphone: \d+ frames, peak 0\.50", o.ToString());
        Assert.Equal(2, o.ToString().Split("System audio: ").Length - 1);
        // Logged by the second run, where only the loopback WAV is set.
        Assert.Contains("Microphone could not be opened: ", e.ToString());
    }
}
