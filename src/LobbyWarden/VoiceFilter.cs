/*
 * Suppresses steady background noise in voice audio by short-time spectral gating. Both Process
 * overloads lock and hand the interleaved buffer to Run, with the PCM16 overload going through a
 * float scratch copy. Run downmixes each frame to mono into the analysis frame and calls Frame
 * whenever a hop is complete. Frame transforms the windowed frame and tracks a per-bin noise
 * floor. It then detects speech and transients, computes held and floored Wiener gains, smooths
 * them, and overlap-adds the inverse transform into the next hop of output. Output therefore lags
 * input by one hop, and the same mono value goes to every channel.
 */
using System;

namespace LobbyWarden
{
    /// <summary>
    /// Noise suppression owned by the mod: a short-time FFT with root-Hann windows,
    /// a minimum-tracking noise floor, Wiener gains, speech hold and click gating —
    /// own code, no native dependency.
    /// </summary>
    internal sealed class VoiceFilter
    {
        /// <summary>Click/pop transients caught since the last reset.</summary>
        public int ClicksSeen;

        /// <summary>
        /// When false, or when Strength is 0 or below, Run leaves the audio untouched and only
        /// updates the meters.
        /// </summary>
        public volatile bool Enabled = true;
        /// <summary>Suppression strength 0..100.</summary>
        public volatile int Strength = 85;
        /// <summary>
        /// Selects gentler settings throughout Frame: higher transient thresholds, a longer speech
        /// hold, a raised gain floor with square-rooted gains in the voice band, and a slower gain
        /// drop.
        /// </summary>
        public volatile bool KeepVoice = true;

        private readonly object _gate = new object();
        private float[] _tmp = new float[0];

        // worker-thread smoothed meters (diagnostics bar)
        private volatile float _inRms, _outRms, _speechOut, _cutOut;
        /// <summary>
        /// Mono frames processed, changed with Interlocked.Add and read with Interlocked.Read so
        /// the 64-bit value is never read half-updated.
        /// </summary>
        private long _frames;

        public struct Reading
        {
            public float InputRms, OutputRms, Speech, CutDb;
            public long Frames;
        }

        /// <summary>
        /// Takes no lock: each volatile meter is read on its own, so one Reading can mix values
        /// from two Run calls.
        /// </summary>
        public Reading Read()
        {
            return new Reading
            {
                InputRms = _inRms,
                OutputRms = _outRms,
                Speech = _speechOut,
                CutDb = _cutOut,
                Frames = System.Threading.Interlocked.Read(ref _frames)
            };
        }

        /// <summary>Forget noise model and buffers (room change / mic switch).</summary>
        public void Reset()
        {
            lock (_gate)
            {
                // Before the first Setup the arrays do not exist, so there is nothing to clear.
                if (_n > 0) Clear();
            }
        }

        /// <summary>In-place PCM16 INTERLEAVED.</summary>
        public void Process(short[] buf, int rate, int ch)
        {
            if (buf == null || buf.Length == 0) return;
            int n = buf.Length;
            lock (_gate)
            {
                if (_tmp.Length < n) _tmp = new float[n];
                for (int i = 0; i < n; i++) _tmp[i] = buf[i] * (1f / 32768f);
                Run(_tmp, n, rate, ch);
                for (int i = 0; i < n; i++)
                {
                    float x = _tmp[i] * 32768f;
                    // Clamped, then truncated toward zero: a filtered 1.0 becomes 32768 and is
                    // clamped to 32767.
                    buf[i] = (short)(x > 32767f ? 32767 : (x < -32768f ? -32768 : (int)x));
                }
            }
        }

        /// <summary>In-place FLOAT32 INTERLEAVED (channels kept).</summary>
        public void Process(float[] buf, int len, int rate, int ch)
        {
            if (buf == null || len <= 0) return;
            if (len > buf.Length) len = buf.Length;
            lock (_gate)
            {
                Run(buf, len, rate, ch);
            }
        }

        private void Run(float[] buf, int len, int rate, int ch)
        {
            if (ch < 1) ch = 1;
            // Rates below 8000 are treated as 48000; a changed rate makes Setup rebuild every
            // table and discard all filter state.
            if (rate < 8000) rate = 48000;
            if (rate != _rate || _n == 0) Setup(rate);

            double inSum = 0;
            for (int i = 0; i < len; i++) inSum += buf[i] * buf[i];
            float rms = (float)Math.Sqrt(inSum / len);

            // The bypass keeps the buffer as it is but marks the filter off, so the next enabled
            // call starts from a cleared model.
            if (!(Enabled && Strength > 0))
            {
                _wasOn = false;
                _inRms = rms;
                _outRms = rms;
                _speechOut = 0;
                _cutOut = 0;
                System.Threading.Interlocked.Add(ref _frames, len / ch);
                return;
            }
            if (!_wasOn)
            {
                // Clearing also empties the output queue, so the first hop after switching on
                // comes out silent.
                Clear();
                _wasOn = true;
            }

            int frames = len / ch;
            for (int f = 0; f < frames; f++)
            {
                int baseI = f * ch;
                float mono = 0;
                for (int c = 0; c < ch; c++) mono += buf[baseI + c];
                mono /= ch;

                // New samples fill the second half of the analysis frame while the first half
                // still holds the previous hop, giving 50% overlap.
                _inFrame[_hop + _fill] = mono;
                // The output sample is taken before Frame can refill _outQ, which delays the
                // signal by exactly one hop: 512 samples, about 10.7 ms at 48 kHz.
                float o = _outQ[_fill];
                if (++_fill == _hop)
                {
                    Frame();
                    _fill = 0;
                }
                if (o > 1f) o = 1f;
                else if (o < -1f) o = -1f;
                // The filtered mono value replaces every channel, so any stereo difference is
                // lost, and samples after the last whole frame stay unchanged.
                for (int c = 0; c < ch; c++) buf[baseI + c] = o;
            }

            double outSum = 0;
            for (int i = 0; i < len; i++) outSum += buf[i] * buf[i];
            _inRms = rms;
            _outRms = (float)Math.Sqrt(outSum / len);
            _speechOut = _speech;
            _cutOut = _cutAvg;
            System.Threading.Interlocked.Add(ref _frames, frames);
        }

        // ---------------------------------------------------------------
        // internals

        private int _rate, _n, _hop, _bins;
        private int _fill;                 // mono samples collected for the next hop
        private float[] _win;              // root-Hann analysis+synthesis window
        private float[] _inFrame;          // input analysis frame (overlap scratch)
        private float[] _acc;              // overlap-add accumulator
        private float[] _outQ;             // ready mono output (one hop)
        private float[] _re, _im;          // FFT scratch
        private float[] _cos, _sin;        // twiddles (forward sign)
        private int[] _rev;                // bit-reversal table
        private int _bitsN;
        // per-bin state
        private float[] _smooth;           // mic spectrum smoothed over time
        private float[] _min;              // room noise floor estimate (tracking min)
        private float[] _clean;            // cleaned spectrum estimate (for the gain rule)
        private float[] _gain;             // per-bin suppression gain
        private float[] _gSmooth;          // smoothed gain (click defence)
        // detectors
        private bool _started;
        private bool _wasOn;
        private float _speech;             // speech occupancy 0..1
        private float _bandPrev;           // previous frame's peak band energy
        /// <summary>
        /// Per-hop multipliers for the floor when it is not falling; Setup derives them from the
        /// hop rate.
        /// </summary>
        private float _riseFree, _riseTalk;
        /// <summary>
        /// Per-bin power of the current frame, with a tiny offset so that logs and ratios stay
        /// finite.
        /// </summary>
        private float[] _pow;
        private float _cutAvg;             // average cut level dB
        /// <summary>
        /// Hops left in the speech hold and in the transient cut.
        /// </summary>
        private int _holdTalk, _holdClick;
        /// <summary>
        /// _framesSeen counts hops since Clear; _talkRun counts hops in the current speech-or-hold
        /// run.
        /// </summary>
        private int _framesSeen, _talkRun;

        /// <summary>
        /// Needs the arrays from Setup. Gains restart at 1, meaning no cut, and the next Frame
        /// snaps the floor to its own spectrum.
        /// </summary>
        private void Clear()
        {
            Array.Clear(_inFrame, 0, _n);
            Array.Clear(_acc, 0, _n);
            Array.Clear(_outQ, 0, _hop);
            Array.Clear(_smooth, 0, _bins);
            Array.Clear(_min, 0, _bins);
            Array.Clear(_clean, 0, _bins);
            for (int i = 0; i < _bins; i++)
            {
                _gain[i] = 1f;
                _gSmooth[i] = 1f;
            }
            _fill = 0;
            _started = false;
            _speech = 0;
            _bandPrev = 0;
            _holdTalk = 0;
            _holdClick = 0;
            _framesSeen = 0;
            _talkRun = 0;
            _cutAvg = 0;
        }

        private void Setup(int rate)
        {
            _rate = rate;
            // windowed-OLA safety: the root-Hann pair only sums to one at hop=N/2
            _n = rate >= 32000 ? 1024 : (rate >= 16000 ? 512 : 256);
            // _n is 1024 at 32 kHz and above, 512 from 16 kHz, and 256 otherwise, always a power
            // of two for the radix-2 FFT. At 48 kHz that gives a hop of 512 and 513 bins from 0 to
            // Nyquist.
            _hop = _n / 2;
            _bins = _n / 2 + 1;
            _bitsN = 0;
            while ((1 << _bitsN) < _n) _bitsN++;
            _win = new float[_n];
            // Square root of a periodic Hann window. It is applied at both analysis and synthesis,
            // so the product is Hann, whose copies at a half-frame shift sum to one.
            for (int i = 0; i < _n; i++)
                _win[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / _n));
            _cos = new float[_n / 2];
            _sin = new float[_n / 2];
            for (int k = 0; k < _n / 2; k++)
            {
                _cos[k] = (float)Math.Cos(2.0 * Math.PI * k / _n);
                _sin[k] = (float)Math.Sin(2.0 * Math.PI * k / _n);
            }
            _rev = new int[_n];
            // Reverses each index over _bitsN bits; with _n of 1024, index 1 maps to 512.
            for (int i = 0; i < _n; i++)
            {
                int r = 0, v = i;
                for (int b = 0; b < _bitsN; b++)
                {
                    r = (r << 1) | (v & 1);
                    v >>= 1;
                }
                _rev[i] = r;
            }
            _inFrame = new float[_n];
            _acc = new float[_n];
            _outQ = new float[_hop];
            _re = new float[_n];
            _im = new float[_n];
            _smooth = new float[_bins];
            _min = new float[_bins];
            _clean = new float[_bins];
            _gain = new float[_bins];
            _gSmooth = new float[_bins];
            _pow = new float[_bins];
            float hps = rate / (float)_hop;
            // hps is hops per second, 93.75 at 48 kHz. Multiplying by 10^(0.3/hps) per hop raises
            // the floor by 10^0.3, about twice the power, each second.
            _riseFree = (float)Math.Pow(10, 0.3 / hps);  // ~+3 dB/s floor rise unheld
            _riseTalk = (float)Math.Pow(10, 0.07 / hps); // ~+0.7 dB/s on hold: speech
                                                         // never becomes the floor
            Clear();
        }

        private int Bin(float hz)
        {
            // Rounds a frequency to the nearest bin and clamps it to 0.._bins-1: 1000 Hz at 48 kHz
            // with _n of 1024 gives 21.33, rounded to 21.
            int b = (int)(hz * _n / _rate + 0.5f);
            return b < 0 ? 0 : (b >= _bins ? _bins - 1 : b);
        }

        private void Frame()
        {
            int n = _n;
            for (int i = 0; i < n; i++)
            {
                _re[i] = _inFrame[i] * _win[i];
                _im[i] = 0;
            }
            Fft(false);

            float strength = Strength / 100f;
            if (strength < 0) strength = 0;
            else if (strength > 1) strength = 1;
            bool keep = KeepVoice;
            // gain floor -6..-36 dB; noise margin 1.5..3.0
            float floorGain = (float)Math.Pow(10, -(6 + 30 * strength) / 20.0);
            // At Strength 85 the gain floor is -31.5 dB, about 0.027, and the noise margin capBase
            // is 1.5 × 1.85 = 2.775.
            float capBase = 1.5f * (1f + strength);

            for (int k = 0; k < _bins; k++)
                _pow[k] = _re[k] * _re[k] + _im[k] * _im[k] + 1e-14f;
            // Fresh state at stream start: snap smooth/min to this frame's own
            // energy instead of waiting for "learning".
            if (!_started)
            {
                // On the first frame after Clear, the floor and the smoothed spectrum start at
                // this frame's power instead of zero.
                for (int i = 0; i < _bins; i++)
                {
                    _smooth[i] = _pow[i];
                    _min[i] = _pow[i];
                    _clean[i] = 0;
                }
                _started = true;
            }

            // --- per-band floor tracker ---
            float rise = _holdTalk > 0 ? _riseTalk : _riseFree;
            for (int k = 0; k < _bins; k++)
            {
                // The floor follows the smoothed power down at once and otherwise climbs by the
                // rise factor.
                _smooth[k] = 0.75f * _smooth[k] + 0.25f * _pow[k];
                // jump down at once, then a SLOW climb (slower while speech is held)
                if (_smooth[k] < _min[k]) _min[k] = _smooth[k];
                else _min[k] *= rise;
                // For the first 48 hops, a floor below half the smoothed level is pulled 10% of
                // the way toward that half, so a start-up dip does not stick as the floor.
                if (_framesSeen < 48 && _min[k] < _smooth[k] * 0.5f)
                    _min[k] = 0.9f * _min[k] + 0.1f * _smooth[k] * 0.5f;
            }
            _framesSeen++;

            // --- speech occupancy: 250-3800 Hz SNR, crest factor 1000-10000 Hz ---
            int b0 = Bin(250f);
            // Speech band energy is compared against 1.5 times the floor over 250-3800 Hz.
            int b1 = Bin(3800f);
            double es = 0, en = 0;
            for (int k = b0; k <= b1; k++)
            {
                es += _pow[k];
                en += _min[k] * 1.5f;
            }
            float snr = (float)(10 * Math.Log10((es + 1e-12) / (en + 1e-12)));
            // Logistic map from SNR to speech likelihood: 0.5 at 6 dB, about 0.97 at 12 dB and
            // about 0.03 at 0 dB.
            float target = 1f / (1f + (float)Math.Exp(-(snr - 6f) / 1.8f));
            int hi0 = Bin(1000f);
            int hi1 = Bin(Math.Min(10000f, _rate * 0.45f));
            double sA = 0, logSum = 0;
            int cnt = 0;
            for (int k = hi0; k <= hi1; k++)
            {
                sA += _pow[k];
                logSum += Math.Log(_pow[k]);
                cnt++;
            }
            // Geometric over arithmetic mean of power in 1000-10000 Hz, capped at 45% of the rate;
            // it is near 1 for a flat, noise-like spectrum and near 0 for a peaky one.
            float crest = cnt > 0 && sA > 0 ? (float)(Math.Exp(logSum / cnt) / (sA / cnt)) : 0;
            // --- transients: peak energy of the sample differences over the
            //     4 quarters of the new hop ---
            int q = _hop / 4;
            // Peak energy of first differences in each quarter of the new hop; the differences
            // emphasise sharp clicks, and the first quarter reaches one sample back into the
            // previous hop.
            float peak = 0;
            for (int s = 0; s < 4; s++)
            {
                double e = 0;
                int st = _hop + s * q;
                for (int i2 = st; i2 < st + q; i2++)
                {
                    float dd = _inFrame[i2] - _inFrame[i2 - 1];
                    e += dd * dd;
                }
                if (e > peak) peak = (float)e;
            }
            float atk = peak / (_bandPrev + 1e-12f);
            // A transient counts only after 4 hops, at Strength 30 or more, outside an established
            // speech run, with a sharp rise over the average and a flat-enough spectrum; KeepVoice
            // asks for a bigger jump and a flatter spectrum.
            bool plosive = _framesSeen > 4 && strength >= 0.3f && !(_holdTalk > 0 && _talkRun > 1)
                && atk > (keep ? 10f : 6f) && crest > (keep ? 0.35f : 0.28f);
            // The average skips transient hops and the cut that follows them, so a click does not
            // raise the baseline.
            if (_framesSeen <= 1) _bandPrev = peak;
            else if (!plosive && _holdClick == 0) _bandPrev = 0.9f * _bandPrev + 0.1f * peak;

            // --- reaction to a transient: hold the cut for 3 frames ---
            if (plosive)
            {
                // A click is counted only when no cut is running; each new one restarts the 3-hop
                // cut and forces the speech target to zero.
                if (_holdClick == 0) ClicksSeen++;
                _holdClick = 3;
                target = 0;
            }

            // --- speech occupancy level: fast onset, slow decay + hold ---
            if (target > _speech) _speech = 0.5f * _speech + 0.5f * target;
            else _speech = 0.85f * _speech + 0.15f * target;
            // Above 0.6 the hold restarts at 0.35 s or 0.12 s, which is 32 or 11 hops at 48 kHz;
            // _talkRun restarts only if the hold had run out.
            if (target > 0.6f)
            {
                if (_holdTalk <= 0) _talkRun = 0;
                _talkRun++;
                _holdTalk = (int)((keep ? 0.35f : 0.12f) * _rate / _hop);   // 0.35 s / 0.12 s
            }
            else if (_holdTalk > 0)
            {
                _holdTalk--;
                _talkRun++;
            }
            // --- gain per bin ---
            // hold band 80-5000 Hz
            int bLo = Bin(80f);
            int bHi = Bin(5000f);
            // With KeepVoice the held-band floor is four times floorGain but at most 0.35, about
            // 0.11 at Strength 85.
            float floor = keep ? Math.Min(0.35f, floorGain * 4f) : floorGain;
            float gSm = keep ? 0.78f : 0.55f;
            for (int k = 0; k < _bins; k++)
            {
                // Decision-directed estimate: the a-priori SNR mixes 92% of last hop's cleaned
                // power with 8% of this hop's excess over the noise, with the noise scaled by
                // capBase.
                float n0 = _min[k] * capBase + 1e-14f;    // snapshot noise + margin
                float post = _pow[k] / n0;                // instantaneous SNR
                float a = 0.92f * (_clean[k] / n0) + 0.08f * Math.Max(post - 1f, 0);
                if (a < 0.003f) a = 0.003f;               // a-priori SNR floor
                // Wiener gain
                float g = a / (1f + a);
                bool hold = _holdTalk > 0 && k >= bLo && k <= bHi;
                // For example, 0.01 (-40 dB) becomes 0.1 (-20 dB).
                if (hold && keep) g = (float)Math.Sqrt(g);  // halves the cut in dB
                float f = hold ? floor : floorGain;
                if (g < f) g = f;
                // During a transient cut, every bin from 300 Hz up drops to floorGain, ignoring
                // the speech hold.
                if (_holdClick > 0 && k >= Bin(300f)) g = Math.Min(g, floorGain);
                _clean[k] = g * g * _pow[k];
                _gain[k] = g;
            }
            if (_holdClick > 0) _holdClick--;

            // --- smooth the gains across neighbour bins and over time,
            //     track the average energy cut ---
            double ewInSum = 0, ewCleanSum = 0;
            for (int k = 0; k < _bins; k++)
            {
                // Gains are spread 1-2-1 over neighbours, then smoothed over time: rises take 70%
                // of the new value, but falls take only 1-gSm, so cuts set in slowly and lift
                // quickly.
                float gl = _gain[k > 0 ? k - 1 : 0], gc = _gain[k], gr = _gain[k < _bins - 1 ? k + 1 : k];
                float gs = 0.25f * gl + 0.5f * gc + 0.25f * gr;
                float sv = _gSmooth[k];
                gs = gs > sv ? 0.30f * sv + 0.70f * gs : gSm * sv + (1 - gSm) * gs;
                _gSmooth[k] = gs;
                ewInSum += _pow[k];
                ewCleanSum += gs * gs * _pow[k];
            }
            // Energy ratio before versus after the gains, in dB, averaged with 10% per hop into
            // the CutDb meter.
            float now = (float)(10 * Math.Log10((ewInSum + 1e-12) / (ewCleanSum + 1e-12)));
            _cutAvg = 0.90f * _cutAvg + 0.10f * now;

            // apply the gains symmetrically so the result stays real
            _re[0] *= _gSmooth[0];
            _im[0] *= _gSmooth[0];
            _re[n / 2] *= _gSmooth[n / 2];
            _im[n / 2] *= _gSmooth[n / 2];
            // Bins k and n-k get the same gain, keeping conjugate symmetry, so the inverse is real
            // and its imaginary part can be dropped.
            for (int k = 1; k < n / 2; k++)
            {
                float g = _gSmooth[k];
                _re[k] *= g;
                _im[k] *= g;
                _re[n - k] *= g;
                _im[n - k] *= g;
            }

            Fft(true);
            // Synthesis window, then overlap-add; the first hop of _acc now has both of its
            // contributions and is complete.
            for (int i = 0; i < n; i++) _acc[i] += _re[i] * _win[i];
            Array.Copy(_acc, 0, _outQ, 0, _hop);
            // Shifts the accumulator and the analysis frame by one hop for the next frame.
            Array.Copy(_acc, _hop, _acc, 0, n - _hop);
            Array.Clear(_acc, n - _hop, _hop);
            Array.Copy(_inFrame, _hop, _inFrame, 0, n - _hop);
        }

        // iterative radix-2 Cooley-Tukey; inverse divides by n

        private void Fft(bool inverse)
        {
            int n = _n;
            // Bit-reversal permutation; swapping only when r > i exchanges each pair once.
            for (int i = 0; i < n; i++)
            {
                int r = _rev[i];
                if (r > i)
                {
                    float t = _re[i];
                    _re[i] = _re[r];
                    _re[r] = t;
                    t = _im[i];
                    _im[i] = _im[r];
                    _im[r] = t;
                }
            }
            // Butterfly stages of doubling size; tstep picks every (n/len)-th twiddle, so one
            // half-circle table serves all stages.
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1;
                int tstep = n / len;
                for (int b0 = 0; b0 < n; b0 += len)
                {
                    for (int j = 0; j < half; j++)
                    {
                        float wr = _cos[j * tstep];
                        float wi = inverse ? _sin[j * tstep] : -_sin[j * tstep];
                        int u = b0 + j, v = u + half;
                        float tr = _re[v] * wr - _im[v] * wi;
                        float ti = _re[v] * wi + _im[v] * wr;
                        _re[v] = _re[u] - tr;
                        _im[v] = _im[u] - ti;
                        _re[u] += tr;
                        _im[u] += ti;
                    }
                }
            }
            if (inverse)
            {
                // Scaling by 1/n makes a forward transform followed by the inverse return the
                // input.
                float s = 1f / n;
                for (int i = 0; i < n; i++)
                {
                    _re[i] *= s;
                    _im[i] *= s;
                }
            }
        }
    }
}
