/*
 * Prints, once per second for the run length (the first argument, or 5 by default), how many
 * stereo frames each opened source delivered and its peak level. Microphone and system audio open
 * independently, so a failure only logs an error. The exit code is 1 only when neither source
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DersKaydedici;

/// <summary>Seviye önizlemesi: mikrofon ve sistem sesi [saniye] boyunca, saniyede bir satır.</summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        // int.Parse throws on a non-numeric argument.
        int seconds = args.Length > 0 ? int.Parse(args[0]) : 5;
        Console.WriteLine(Localizer.AppName);
        var open = new List<(string Name, AudioSource Src)>();
        foreach (var (loopback, name) in new[] { (false, Localizer.Translate("Mikrofon", "Microphone")), (true, Localizer.Translate("Sistem sesi", "System audio")) })
        {
            try { open.Add((name, new AudioSource(loopback) { Accept = true })); }
            catch (Exception e) { Console.Error.WriteLine(Localizer.Translate($"{name} açılamadı: {e.Message}", $"{name} could not be opened: {e.Message}")); }
        }
        if (open.Count == 0) return 1;
        // The loop below reads until the FIFO is empty, so a backlog larger than 96000 floats is
        // still counted in full.
        var buf = new float[96000];
        for (int s = 0; s < seconds; s++)
        {
            Thread.Sleep(1000);
            foreach (var (name, src) in open)
            {
                int floats = 0, n;
                while ((n = src.Fifo.Read(buf, buf.Length)) > 0) floats += n;
                // floats / 2 counts interleaved stereo frames: 96000 floats in one second gives
                // 48000 frames.
                Console.WriteLine(Localizer.Translate($"{name}: {floats / 2} kare, tepe {src.Peak:0.00}", $"{name}: {floats / 2} frames, peak {src.Peak:0.00}"));
                // Resetting the peak makes each line show that second's maximum.
                src.Peak = 0;
            }
        }
        foreach (var (_, src) in open) src.Dispose();
        return 0;
    }
}
