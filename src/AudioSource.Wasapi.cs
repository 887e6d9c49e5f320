/*
 * Runs the capture thread for an AudioSource by opening the default WASAPI endpoint, which is the
 * render device in loopback and the capture device otherwise. It stores the mix format's rate,
 * channels, block size and float flag in shared fields, then polls packets into Process until run
 * is cleared. ready is set on both the success and failure paths, and initError is set first on
 * failure.
 */
using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DersKaydedici;

internal sealed partial class AudioSource
{
    /// <summary>Yakalama iş parçacığı: varsayılan cihazı WASAPI paylaşımlı modda açar, paketleri Process'e verir.</summary>
    private unsafe void Run()
    {
        AudioClient client; AudioCaptureClient cap;
        try
        {
            client = new MMDeviceEnumerator().GetDefaultAudioEndpoint(Loopback ? DataFlow.Render : DataFlow.Capture, Role.Console).AudioClient;
            var fmt = client.MixFormat;
            rate = fmt.SampleRate; channels = fmt.Channels; block = fmt.BlockAlign;
            // Extensible formats report their sample type only through the subformat, so the
            // converted standard format is checked too.
            isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                || fmt is WaveFormatExtensible x && x.ToStandardWaveFormat().Encoding == WaveFormatEncoding.IeeeFloat;
            // 100 ms tampon (100 ns birimiyle)
            client.Initialize(AudioClientShareMode.Shared, Loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None, 1_000_000, 0, fmt, Guid.Empty);
            cap = client.AudioCaptureClient;
            client.Start();
        }
        catch (Exception e) { initError = e; ready.Set(); return; }
        // Reached only after Start succeeds, because a setup failure has already returned.
        ready.Set();
        while (run)
        {
            // Drains every pending packet before sleeping, and the 5 ms pause keeps polling well
            // inside the 100 ms buffer.
            while (cap.GetNextPacketSize() > 0)
            {
                var ptr = cap.GetBuffer(out int frames, out var flags);
                // The silent flag tells Process that the packet holds silence.
                Process((byte*)ptr, frames, (flags & AudioClientBufferFlags.Silent) != 0);
                // Releases exactly the frame count that was obtained.
                cap.ReleaseBuffer(frames);
            }
            Thread.Sleep(5);
        }
        client.Stop(); client.Dispose();
    }
}
