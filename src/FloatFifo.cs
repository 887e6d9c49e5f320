/*
 * Unbounded FIFO of floats guarded by one lock, so a producer and a consumer on different threads
 * can share it. When a write doesn't fit, the contents are unwrapped into a larger array starting
 * at index 0.
 */
using System;

namespace DersKaydedici;

/// <summary>Kayan (float) örnek ring-buffer'ı — tüm kanallar interleave.</summary>
internal sealed class FloatFifo
{
    private float[] b = new float[96000];
    private int head;   // okuma indeksi
    private int count;  // geçerli eleman sayısı (floatlar)
    private readonly object lk = new();

    public int Count { get { lock (lk) return count; } }

    public void Write(float[] src, int n)
    {
        lock (lk)
        {
            if (count + n > b.Length)
            {
                // Doubles or grows to fit, e.g. capacity 96000, count 90000 and n 10000 give
                // max(192000, 100000) = 192000.
                var nb = new float[Math.Max(b.Length * 2, count + n)];
                for (int i = 0; i < count; i++) nb[i] = b[(head + i) % b.Length];
                b = nb; head = 0;
            }
            int w = (head + count) % b.Length;
            for (int i = 0; i < n; i++) { b[w] = src[i]; if (++w == b.Length) w = 0; }
            count += n;
        }
    }

    public int Read(float[] dst, int n)
    {
        lock (lk)
        {
            // Reads at most what is queued and returns how many floats were copied.
            n = Math.Min(n, count);
            for (int i = 0; i < n; i++) { dst[i] = b[head]; if (++head == b.Length) head = 0; }
            count -= n;
            return n;
        }
    }

    public void Drop(int n)
    {
        // Discards the oldest n floats without copying them.
        lock (lk) { n = Math.Min(n, count); head = (head + n) % b.Length; count -= n; }
    }

    /// <summary>
    /// Empties the queue but keeps the current capacity.
    /// </summary>
    public void Clear() { lock (lk) { head = 0; count = 0; } }
}
