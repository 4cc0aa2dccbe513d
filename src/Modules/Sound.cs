/*
 * Reads a RIFF wav file into mono 16-bit samples, averaging the channels, and keeps its sample
 * rate. Voice holds the playback state for one Clip. Its stop flag and gains are volatile, so
 * writes from one thread are seen by reads on another.
 */
using System;
using System.IO;

namespace PepsimanMod.Modules;

/// <summary>
/// A wav file decoded to mono 16-bit PCM.
/// </summary>
public sealed class Clip
{
    /// <summary>
    /// Mono samples.
    /// </summary>
    public short[] data;

    /// <summary>
    /// Stays 44100 unless Load reads a rate from the fmt chunk.
    /// </summary>
    public int rate = 44100;

    /// <summary>
    /// Track length in seconds.
    /// </summary>
    public float length
    {
        // For example, 88200 samples at 44100 Hz gives 2 seconds. With no data the length is 0.
        get { return data != null ? (float)data.Length / rate : 0f; }
    }

    public static Clip Load(string path)
    {
        try
        {
            var wav = File.ReadAllBytes(path);
            int ch = 1, rate = 44100, bits = 16, dataAt = -1, dataLen = 0;
            // Chunk walking starts right after the 12-byte RIFF header.
            int i = 12;
            while (i + 8 <= wav.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(wav, i, 4);
                int size = BitConverter.ToInt32(wav, i + 4);
                if (tag == "fmt ")
                {
                    // Channel count, sample rate and bits per sample are read at fixed offsets 10,
                    // 12 and 22 of the chunk.
                    ch = BitConverter.ToInt16(wav, i + 10);
                    rate = BitConverter.ToInt32(wav, i + 12);
                    bits = BitConverter.ToInt16(wav, i + 22);
                }
                else if (tag == "data")
                {
                    dataAt = i + 8;
                    // Clamped so a declared size longer than the file does not read past its end.
                    dataLen = Math.Min(size, wav.Length - dataAt);
                    break;
                }
                // Chunks are padded to an even length, so an odd size skips one more byte.
                i += 8 + size + (size & 1);
            }
            if (dataAt < 0 || bits != 16)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] unsupported wav " + path);
                return null;
            }
            // For example, 8 bytes of stereo data make 2 mono samples. Any trailing partial frame
            // is dropped.
            int n = dataLen / (2 * ch);
            var mono = new short[n];
            for (int s = 0; s < n; s++)
            {
                int sum = 0;
                for (int c = 0; c < ch; c++)
                {
                    sum += BitConverter.ToInt16(wav, dataAt + (s * ch + c) * 2);
                }
                // The sum is kept in an int, so adding channels cannot overflow before the
                // division.
                mono[s] = (short)(sum / ch);
            }
            return new Clip { data = mono, rate = rate };
        }
        catch (Exception e)
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] failed to load " + path + ": " + e.Message);
            return null;
        }
    }
}

/// <summary>
/// One playing clip.
/// </summary>
public sealed class Voice
{
    internal Clip clip;
    /// <summary>
    /// A step of 1 is the default step size.
    /// </summary>
    internal double pos, step = 1;
    internal bool loop;
    /// <summary>
    /// Stop only sets this flag.
    /// </summary>
    public volatile bool done;
    public void Stop()
    {
        done = true;
    }

    public volatile float gainL = 1, gainR = 1;
}
