/*
 * Wraps the Windows waveform-audio API for continuous mono 16-bit capture and playback. WinMM
 * holds the native declarations, struct layouts and device listing. AudioIn and ToneOut each open
 * a device with event signalling and keep a fixed ring of unmanaged buffers queued with the
 * driver. Each runs a background thread that wakes on the event, services completed buffers
 * strictly in ring order and queues them again. AudioIn converts recorded buffers to floats and
 * raises Samples, while ToneOut refills played buffers with a sine tone; both must be ended with
 * Stop or Dispose, which stops the thread before resetting the device and freeing the buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AlvaBex {
    /// <summary>Minimal P/Invoke wrapper for MMSystem wave input/output (works on all Windows, no extra DLLs needed).</summary>
    internal static class WinMM {
        /// <summary>
        /// Passed as the open flags so the driver signals the event handle given as the callback
        /// argument whenever a buffer completes.
        /// </summary>
        public const int CALLBACK_EVENT = 0x00050000;
        /// <summary>
        /// Bit the driver sets in WAVEHDR.dwFlags once it has finished with a buffer; both loops
        /// poll it.
        /// </summary>
        public const int WHDR_DONE = 1;

        [DllImport("winmm.dll")] public static extern int waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] public static extern int waveInGetDevCaps(IntPtr id, ref WAVEINCAPS caps, int size);
        [DllImport("winmm.dll")] public static extern int waveInOpen(out IntPtr h, int dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] public static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveInClose(IntPtr h);

        [DllImport("winmm.dll")] public static extern int waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] public static extern int waveOutGetDevCaps(IntPtr id, ref WAVEOUTCAPS caps, int size);
        [DllImport("winmm.dll")] public static extern int waveOutOpen(out IntPtr h, int dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] public static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveOutClose(IntPtr h);

        /// <summary>
        /// Pack = 2 keeps the native 18-byte layout, with no padding added after cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WAVEFORMATEX {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR {
            public IntPtr lpData; public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser; public int dwFlags, dwLoops;
            public IntPtr lpNext; public IntPtr reserved;
        }
        /// <summary>
        /// CharSet.Auto keeps this struct and the capability call using the same string width;
        /// szPname holds up to 32 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WAVEINCAPS {
            public short wMid, wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public int dwFormats;
            public short wChannels, wReserved1;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WAVEOUTCAPS {
            public short wMid, wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public int dwFormats;
            public short wChannels, wReserved1;
            public int dwSupport;
        }

        /// <summary>
        /// Describes PCM (format tag 1) with one channel and two bytes per sample, so block align
        /// is 2 and the byte rate is twice the sample rate, e.g. 96000 at 48 kHz.
        /// </summary>
        public static WAVEFORMATEX Mono16(int rate) {
            return new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = rate,
                nAvgBytesPerSec = rate * 2, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0 };
        }

        /// <summary>Daftar nama device input; indeks = ID seperti di UI (sesuai JTDX/WSJT-X).</summary>
        public static List<string> InputDevices() {
            // A name's position in the returned list is the device ID to pass to AudioIn.Start.
            // Any exception from the native calls is swallowed, leaving a partial or empty list.
            var r = new List<string>();
            try {
                int n = waveInGetNumDevs();
                for (int i = 0; i < n; i++) { WAVEINCAPS c = new WAVEINCAPS(); waveInGetDevCaps((IntPtr)i, ref c, Marshal.SizeOf(typeof(WAVEINCAPS))); r.Add(c.szPname); }
            } catch { }
            return r;
        }
        /// <summary>
        /// Same as InputDevices but for playback devices; indexes match the device argument of
        /// ToneOut.Start.
        /// </summary>
        public static List<string> OutputDevices() {
            var r = new List<string>();
            try {
                int n = waveOutGetNumDevs();
                for (int i = 0; i < n; i++) { WAVEOUTCAPS c = new WAVEOUTCAPS(); waveOutGetDevCaps((IntPtr)i, ref c, Marshal.SizeOf(typeof(WAVEOUTCAPS))); r.Add(c.szPname); }
            } catch { }
            return r;
        }
    }

    /// <summary>Input audio continu (mono 16-bit, event-driven), kirim sampel float ke pelanggan.</summary>
    public class AudioIn : IDisposable {
        /// <summary>
        /// Six buffers stay queued with the driver, so capture continues while the loop thread is
        /// busy handing a buffer to subscribers.
        /// </summary>
        const int NBUF = 6;
        IntPtr hWave = IntPtr.Zero;
        readonly IntPtr[] hdrs = new IntPtr[NBUF], datas = new IntPtr[NBUF];
        System.Threading.AutoResetEvent evt;
        System.Threading.Thread thread;
        volatile bool running;
        int hdrSize, bufSamples;
        public int SampleRate { get; private set; }
        public bool IsRunning { get { return running; } }
        /// <summary>
        /// Raised on the capture thread with a new array per buffer, values in [-1, 1); exceptions
        /// thrown by handlers are swallowed.
        /// </summary>
        public event Action<float[]> Samples;
        public void Start(int device, int rate, int bufferSamples) {
            // Closes any device already open, so Start can be called again to switch device or
            // rate.
            Stop();
            SampleRate = rate; bufSamples = bufferSamples;
            var fmt = WinMM.Mono16(rate);
            evt = new System.Threading.AutoResetEvent(false);
            int rc = WinMM.waveInOpen(out hWave, device, ref fmt, evt.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WinMM.CALLBACK_EVENT);
            // On failure the handle and event are released before throwing, so Start can be tried
            // again.
            if (rc != 0) { hWave = IntPtr.Zero; evt.Dispose(); evt = null; throw new Exception("Input audio tidak bisa dibuka (kode " + rc + "). Mungkin sedang dipakai aplikasi lain atau izin mikrofon Windows dimatikan."); }
            hdrSize = Marshal.SizeOf(typeof(WinMM.WAVEHDR));
            // Every buffer is prepared and queued before recording starts, so the driver has
            // somewhere to write from the first sample.
            for (int i = 0; i < NBUF; i++) {
                datas[i] = Marshal.AllocHGlobal(bufferSamples * 2);
                hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                var h = new WinMM.WAVEHDR { lpData = datas[i], dwBufferLength = bufferSamples * 2 };
                Marshal.StructureToPtr(h, hdrs[i], false);
                WinMM.waveInPrepareHeader(hWave, hdrs[i], hdrSize);
                WinMM.waveInAddBuffer(hWave, hdrs[i], hdrSize);
            }
            running = true;
            // The thread starts before waveInStart, so it is already waiting when the first buffer
            // completes.
            thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "AudioIn" };
            thread.Start();
            WinMM.waveInStart(hWave);
        }
        void Loop() {
            short[] s = new short[bufSamples];
            int idx = 0;
            while (running) {
                // The 100 ms timeout lets the loop notice running going false even if the event is
                // never signalled again.
                evt.WaitOne(100);
                // Drains every completed buffer in queue order, since one signal may cover several
                // completions, and stops at the first buffer still in use.
                while (running) {
                    var hdr = (WinMM.WAVEHDR)Marshal.PtrToStructure(hdrs[idx], typeof(WinMM.WAVEHDR));
                    if ((hdr.dwFlags & WinMM.WHDR_DONE) == 0) break;
                    // Two bytes per sample. count never exceeds bufSamples, because each buffer
                    // was queued with a length of bufSamples * 2.
                    int count = hdr.dwBytesRecorded / 2;
                    if (count > 0) {
                        Marshal.Copy(datas[idx], s, 0, count);
                        float[] f = new float[count];
                        for (int j = 0; j < count; j++) f[j] = s[j] / 32768f;
                        try { var ev = Samples; if (ev != null) ev(f); } catch { }
                    }
                    if (!running) break;
                    // The header stays prepared. Clearing DONE and the byte count, then adding the
                    // buffer again, returns it to the end of the driver's queue.
                    hdr.dwFlags &= ~WinMM.WHDR_DONE; hdr.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(hdr, hdrs[idx], false);
                    WinMM.waveInAddBuffer(hWave, hdrs[idx], hdrSize);
                    idx = (idx + 1) % NBUF;
                }
            }
        }
        public void Stop() {
            if (hWave == IntPtr.Zero) return;
            running = false;
            // Waits for the loop first so it is no longer queueing buffers while they are reset
            // and freed; the wait is capped at 500 ms.
            if (thread != null) { thread.Join(500); thread = null; }
            // Reset returns all pending buffers to the application, so they can then be unprepared
            // and freed.
            WinMM.waveInReset(hWave);
            for (int i = 0; i < NBUF; i++) {
                if (hdrs[i] != IntPtr.Zero) { WinMM.waveInUnprepareHeader(hWave, hdrs[i], hdrSize); Marshal.FreeHGlobal(hdrs[i]); hdrs[i] = IntPtr.Zero; }
                if (datas[i] != IntPtr.Zero) { Marshal.FreeHGlobal(datas[i]); datas[i] = IntPtr.Zero; }
            }
            WinMM.waveInClose(hWave); hWave = IntPtr.Zero;
            if (evt != null) { evt.Dispose(); evt = null; }
        }
        public void Dispose() { Stop(); }
    }

    /// <summary>Output audio continu mono 16-bit (event-driven): nada Tune, atau two-tone (700/1900 Hz).</summary>
    public class ToneOut : IDisposable {
        /// <summary>
        /// Each buffer holds 2400 samples, 50 ms at 48 kHz, so four buffers queue about 200 ms of
        /// audio. Changes to the public settings can take up to that long to be heard.
        /// </summary>
        const int NBUF = 4, Rate = 48000, BufSamples = 2400;
        IntPtr hWave = IntPtr.Zero;
        readonly IntPtr[] hdrs = new IntPtr[NBUF], datas = new IntPtr[NBUF];
        System.Threading.AutoResetEvent evt;
        System.Threading.Thread thread;
        volatile bool running;
        int hdrSize;
        /// <summary>
        /// phase and curAmp carry over between buffers, so the sine and its level stay continuous
        /// across buffer boundaries.
        /// </summary>
        double phase;
        double curAmp;
        public volatile float FrequencyHz = 1500f;
        public volatile float Volume = 0.5f;
        public volatile bool TwoTone = false;
        /// <summary>
        /// Counts samples generated since construction; only used to time the two-tone switching.
        /// </summary>
        long sampleCount;
        readonly short[] tmp = new short[BufSamples];
        public bool IsRunning { get { return running; } }
        public void Start(int device) {
            Stop();
            var fmt = WinMM.Mono16(Rate);
            evt = new System.Threading.AutoResetEvent(false);
            int rc = WinMM.waveOutOpen(out hWave, device, ref fmt, evt.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WinMM.CALLBACK_EVENT);
            if (rc != 0) { hWave = IntPtr.Zero; evt.Dispose(); evt = null; throw new Exception("Output audio tidak bisa dibuka (kode " + rc + ")."); }
            hdrSize = Marshal.SizeOf(typeof(WinMM.WAVEHDR));
            // Amplitude restarts from zero, so each start fades in from silence.
            curAmp = 0; phase = 0;
            // Set before the first Fill, because Fill aims for silence when running is false.
            running = true;
            for (int i = 0; i < NBUF; i++) {
                datas[i] = Marshal.AllocHGlobal(BufSamples * 2);
                hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                Fill(i);
                WinMM.waveOutPrepareHeader(hWave, hdrs[i], hdrSize);
                WinMM.waveOutWrite(hWave, hdrs[i], hdrSize);
            }
            thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "ToneOut" };
            thread.Start();
        }
        void Fill(int i) {
            // Volume is clamped to 0..1 and capped at 0.9 of full scale; when not running the
            // target is zero.
            double targetAmp = running ? Math.Max(0, Math.Min(1, Volume)) * 0.9 : 0;
            for (int n = 0; n < BufSamples; n++) {
                // One-pole smoothing: each sample closes 0.2% of the remaining gap. That gives a
                // time constant of about 500 samples (roughly 10 ms at 48 kHz), so level changes
                // ramp rather than step.
                curAmp += (targetAmp - curAmp) * 0.002;
                double f = FrequencyHz;
                // Alternates every 12000 samples (250 ms): sampleCount 0..11999 plays 700 Hz,
                // 12000..23999 plays 1900 Hz, and so on.
                if (TwoTone) f = ((sampleCount / 12000) % 2 == 0) ? 700 : 1900;
                phase += 2 * Math.PI * f / Rate;
                // Wrapping keeps phase small, so the sine argument does not grow without bound
                // over long runs.
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                tmp[n] = (short)(Math.Sin(phase) * curAmp * 32767);
                sampleCount++;
            }
            Marshal.Copy(tmp, 0, datas[i], BufSamples);
            // Writes a fresh header with zeroed flags, which is why Loop unprepares the buffer
            // before refilling and prepares it again afterwards.
            var h = new WinMM.WAVEHDR { lpData = datas[i], dwBufferLength = BufSamples * 2 };
            Marshal.StructureToPtr(h, hdrs[i], false);
        }
        void Loop() {
            int idx = 0;
            while (running) {
                evt.WaitOne(100);
                // Refills and queues again every buffer the driver has finished, in ring order,
                // until it reaches one still playing.
                while (running) {
                    var hdr = (WinMM.WAVEHDR)Marshal.PtrToStructure(hdrs[idx], typeof(WinMM.WAVEHDR));
                    if ((hdr.dwFlags & WinMM.WHDR_DONE) == 0) break;
                    WinMM.waveOutUnprepareHeader(hWave, hdrs[idx], hdrSize);
                    Fill(idx);
                    WinMM.waveOutPrepareHeader(hWave, hdrs[idx], hdrSize);
                    WinMM.waveOutWrite(hWave, hdrs[idx], hdrSize);
                    idx = (idx + 1) % NBUF;
                }
            }
        }
        public void Stop() {
            if (hWave == IntPtr.Zero) return;
            running = false;
            if (thread != null) { thread.Join(500); thread = null; }
            // Stops playback at once and returns the queued buffers, so they can be unprepared and
            // freed.
            WinMM.waveOutReset(hWave);
            for (int i = 0; i < NBUF; i++) {
                if (hdrs[i] != IntPtr.Zero) { WinMM.waveOutUnprepareHeader(hWave, hdrs[i], hdrSize); Marshal.FreeHGlobal(hdrs[i]); hdrs[i] = IntPtr.Zero; }
                if (datas[i] != IntPtr.Zero) { Marshal.FreeHGlobal(datas[i]); datas[i] = IntPtr.Zero; }
            }
            WinMM.waveOutClose(hWave); hWave = IntPtr.Zero;
            if (evt != null) { evt.Dispose(); evt = null; }
        }
        public void Dispose() { Stop(); }
    }
}
