/*
 * Synthesizes short mono effect clips at 44.1 kHz from sine tones, exponential decays and
 * low-passed noise. Each generator fills a float array and hands it to Make. Make scales the array
 * so the loudest sample sits at 0.9 and wraps it in a non-streamed AudioClip.
 */
using UnityEngine;

namespace TrollPack
{
    internal static class SoundGen
    {
        private const int Rate = 44100;

        private static AudioClip Make(string name, float[] data)
        {
            // Starting the peak at 0.0001 keeps the gain finite for an all-silent array, which
            // then stays zeros scaled by 9000.
            float peak = 0.0001f;
            int i;
            for (i = 0; i < data.Length; i++) { float a = Mathf.Abs(data[i]); if (a > peak) peak = a; }
            float g = 0.9f / peak;
            for (i = 0; i < data.Length; i++) data[i] *= g;
            AudioClip c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }

        // Two low thumps (lub-dub) at ~55 and ~48 Hz for 0.6 s.
        public static AudioClip Heartbeat()
        {
            // Multiplying before dividing keeps the integer math exact: 44100 * 6 / 10 = 26460
            // samples.
            int n = Rate * 6 / 10;
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float b1 = Mathf.Sin(2 * Mathf.PI * 55f * t) * Mathf.Exp(-t * 25f);
                // The second beat starts 0.22 s in. Before that point t2 is negative and adds
                // nothing, and its 0.7 factor keeps it quieter than the first beat.
                float t2 = t - 0.22f;
                float b2 = t2 > 0 ? Mathf.Sin(2 * Mathf.PI * 48f * t2) * Mathf.Exp(-t2 * 28f) * 0.7f : 0f;
                d[i] = b1 + b2;
            }
            return Make("tp_heart", d);
        }

        // Muffled low thud — 0.5 s.
        public static AudioClip Thud()
        {
            int n = Rate / 2;
            float[] d = new float[n];
            // The seed comes from Unity's random, so each thud gets different noise.
            System.Random r = new System.Random(UnityEngine.Random.Range(1, 100000));
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(r.NextDouble() * 2 - 1);
                lp += 0.2f * (noise - lp); // low-pass the noise so it thuds, not hisses
                // The noise decays twice as fast as the 55 Hz tone (rate 18 against 9), leaving
                // the tone as the tail.
                d[i] = Mathf.Sin(2 * Mathf.PI * 55f * t) * Mathf.Exp(-t * 9f)
                     + lp * Mathf.Exp(-t * 18f) * 0.6f;
            }
            return Make("tp_thud", d);
        }

        // Phone-style ring: two mixed sines at ~3300 & ~4100 Hz, 4 s.
        public static AudioClip Ringing()
        {
            int n = Rate * 4;
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = Mathf.Sin(2 * Mathf.PI * 3300f * t) + 0.6f * Mathf.Sin(2 * Mathf.PI * 4100f * t);
                // A decay rate of 0.9 per second leaves about exp(-3.6), roughly 2.7% of the
                // starting amplitude, at the 4 s end.
                d[i] = s * Mathf.Exp(-t * 0.9f);
            }
            return Make("tp_ring", d);
        }
    }
}
