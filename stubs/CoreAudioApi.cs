// Stand-in for the sound device and NAudio.Wasapi's side of it, built only off Windows (no COM, no
// sound device), with just what AudioSource.Run calls: the microphone plays the WAV file named by
// STUB_MIC_WAV, the system audio (loopback) the one named by STUB_LOOPBACK_WAV, in real time.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture }
public enum Role { Console }
public enum AudioClientShareMode { Shared }
public enum AudioClientStreamFlags { None, Loopback }
[Flags] public enum AudioClientBufferFlags { None, Silent }

public class MMDeviceEnumerator
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role)
    {
        var path = Environment.GetEnvironmentVariable(flow == DataFlow.Capture ? "STUB_MIC_WAV" : "STUB_LOOPBACK_WAV");
        // Cihaz yoksa Windows gibi: 0x80070490, öğe bulunamadı.
        if (string.IsNullOrEmpty(path)) throw new COMException("Element not found.", unchecked((int)0x80070490));
        return new MMDevice(new AudioClient(new AudioCaptureClient(new WaveFileReader(path))));
    }
}

public class MMDevice(AudioClient client) { public AudioClient AudioClient => client; }

public class AudioClient(AudioCaptureClient capture) : IDisposable
{
    public WaveFormat MixFormat => capture.File.WaveFormat;
    public AudioCaptureClient AudioCaptureClient => capture;
    public void Initialize(AudioClientShareMode mode, AudioClientStreamFlags flags, long bufferDuration, long periodicity, WaveFormat format, Guid session) { }
    public void Start() => capture.Clock.Start();
    public void Stop() => capture.Clock.Stop();
    public void Dispose() { Marshal.FreeHGlobal(capture.Mem); capture.File.Dispose(); }
}

public class AudioCaptureClient
{
    internal readonly WaveFileReader File;
    internal readonly Stopwatch Clock = new();
    internal readonly IntPtr Mem;
    private readonly byte[] data;
    private readonly int frames; // 10 ms'lik paket
    private long given;

    internal AudioCaptureClient(WaveFileReader file)
    {
        File = file; frames = file.WaveFormat.SampleRate / 100;
        data = new byte[frames * file.WaveFormat.BlockAlign]; Mem = Marshal.AllocHGlobal(data.Length);
    }

    public int GetNextPacketSize() => Clock.Elapsed.TotalSeconds * File.WaveFormat.SampleRate >= given + frames ? frames : 0;

    public IntPtr GetBuffer(out int numFrames, out AudioClientBufferFlags flags)
    {
        // Dosya bitince sessiz paketler sürer.
        numFrames = File.Read(data, 0, data.Length) / File.WaveFormat.BlockAlign;
        flags = numFrames > 0 ? AudioClientBufferFlags.None : AudioClientBufferFlags.Silent;
        if (numFrames == 0) numFrames = frames;
        Marshal.Copy(data, 0, Mem, data.Length);
        return Mem;
    }

    public void ReleaseBuffer(int numFrames) => given += numFrames;
}
