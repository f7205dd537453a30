/*
 * Measures each incoming block of float samples in [-1, 1]: Add computes RMS and peak in dBFS, a
 * level in 16-bit sample counts and a clipping flag from that block alone, while also copying the
 * samples into a 2048-sample ring. Once the ring is full, every Add also runs one Goertzel filter
 * per 25 Hz bin over the whole windowed ring, oldest sample first. It then publishes a new
 * Spectrum array and the frequency of its strongest bin.
 */
using System;

namespace AlvaBex {
    /// <summary>Per-buffer analysis of input audio: RMS/peak dBFS, JTDX-style level, and spectral peak.</summary>
    public class LevelAnalyzer {
        public const int N = 2048;
        public const double MinHz = 100, MaxHz = 3500, StepHz = 25;
        public double RmsDbfs = -120, PeakDbfs = -120;
        public double JtdxDb;     // JTDX-style level reading: 20*log10(rms*32768), clamped at 0
        public double DominantHz; // where the spectral peak is
        public float[] Spectrum;  // dBFS per bin, length Bins
        public bool Clipping;
        public readonly int Rate, Bins;
        readonly double[] coeff;  // Goertzel 2*cos(2*pi*f/Rate) per bin
        readonly double[] window;
        readonly float[] hist = new float[N];
        int pos, filled;
        public LevelAnalyzer(int rate) {
            Rate = rate;
            Bins = (int)Math.Round((MaxHz - MinHz) / StepHz) + 1; // 137 bins, 100..3500 Hz at 25 Hz
            coeff = new double[Bins];
            for (int i = 0; i < Bins; i++) coeff[i] = 2.0 * Math.Cos(2 * Math.PI * (MinHz + i * StepHz) / rate);
            window = new double[N];
            for (int i = 0; i < N; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1));
            Spectrum = new float[Bins];
        }
        public void Add(float[] s) {
            double sq = 0; int clip = 0; double peak = 0;
            foreach (float v in s) {
                double x = v; sq += x * x;
                double a = Math.Abs(x); if (a > peak) peak = a; if (a > 0.98) clip++;
                hist[pos] = v; pos = (pos + 1) % N;
            }
            filled = Math.Min(N, filled + s.Length);
            // Max(1, ...) keeps an empty block from dividing by zero. Such a block reports rms 0,
            // which the 1e-7 floor below turns into -140 dBFS.
            double rms = Math.Sqrt(sq / Math.Max(1, s.Length));
            RmsDbfs = 20 * Math.Log10(Math.Max(rms, 1e-7));
            PeakDbfs = 20 * Math.Log10(Math.Max(peak, 1e-7));
            // Scales RMS to 16-bit sample counts before taking dB. For example, rms 0.01 gives
            // 327.68 counts, about 50.3 dB, and anything under one count reads 0.
            JtdxDb = Math.Max(0, 20 * Math.Log10(Math.Max(rms * 32768, 1)));
            Clipping = clip > 2;
            if (filled >= N) ComputeSpectrum();
        }
        void ComputeSpectrum() {
            float maxP = float.MinValue; int best = 0;
            float[] spec = new float[Bins];
            for (int i = 0; i < Bins; i++) {
                double c = coeff[i], s1 = 0, s2 = 0;
                int p = pos; // start of circular buffer = oldest sample
                for (int n = 0; n < N; n++) {
                    double s = hist[p] * window[n] + c * s1 - s2; s2 = s1; s1 = s;
                    if (++p == N) p = 0;
                }
                // Goertzel power from the last two filter states. The 1e-12 floor makes a silent
                // bin read -120 dB instead of negative infinity.
                double pw = s1 * s1 + s2 * s2 - c * s1 * s2;
                spec[i] = (float)(10 * Math.Log10(Math.Max(pw, 1e-12)));
                if (spec[i] > maxP) { maxP = spec[i]; best = i; }
            }
            // A new array is assigned rather than filled in place, so a caller holding the
            // previous Spectrum keeps an unchanged copy. For DominantHz, best = 56 gives 100 + 56
            // * 25 = 1500 Hz.
            Spectrum = spec;
            DominantHz = MinHz + best * StepHz;
        }
    }
}
