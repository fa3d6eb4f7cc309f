namespace LobbyWarden
{
    /// <summary>
    /// Microphone loop for the test: your OWN filtered voice back. Mono float ring
    /// at the mic's rate, capped so nothing snowballs if the consumer stalls.
    /// </summary>
    internal sealed class MicLoop
    {
        public volatile bool IsEnabled;

        private readonly object _gate = new object();
        /// <summary>
        /// One second at 48 kHz until the first write sets the real rate.
        /// </summary>
        private float[] _buf = new float[48000];
        private int _rate = 48000;
        private int _w, _r, _count;

        public int Rate { get { return _rate; } }

        public void Write(short[] src, int ch, int rate)
        {
            if (src == null) return;
            if (ch < 1) ch = 1;
            lock (_gate)
            {
                // A rate change throws away everything buffered.
                SetRate(rate);
                // downmix to mono as we push
                for (int i = 0; i + ch <= src.Length; i += ch)
                {
                    float m = 0;
                    for (int c = 0; c < ch; c++) m += src[i + c];
                    Push(m / ch * (1f / 32768f));
                }
            }
        }

        public void Write(float[] src, int len, int ch, int rate)
        {
            if (src == null) return;
            if (ch < 1) ch = 1;
            if (len > src.Length) len = src.Length;
            lock (_gate)
            {
                SetRate(rate);
                for (int i = 0; i + ch <= len; i += ch)
                {
                    float m = 0;
                    for (int c = 0; c < ch; c++) m += src[i + c];
                    Push(m / ch);
                }
            }
        }

        public void Read(float[] dst)
        {
            if (dst == null) return;
            lock (_gate)
            {
                for (int i = 0; i < dst.Length; i++)
                {
                    if (_count > 0)
                    {
                        dst[i] = _buf[_r];
                        _r = (_r + 1) % _buf.Length;
                        _count--;
                    }
                    else dst[i] = 0;        // underrun: silence, never stale garbage
                }
            }
        }

        private void SetRate(int rate)
        {
            if (rate < 8000) rate = 48000;
            if (rate == _rate) return;
            _rate = rate;
            // The capacity is always one second at the current rate, well above the 250 ms cap.
            _buf = new float[rate];         // 1 second
            _w = _r = _count = 0;
        }

        private void Push(float x)
        {
            _buf[_w] = x;
            _w = (_w + 1) % _buf.Length;
            if (_count < _buf.Length) _count++;
            else _r = (_r + 1) % _buf.Length;   // full: drop oldest
            // hard cap at 250 ms: anything more is lag, never the point
            int cap = _rate / 4;
            while (_count > cap)
            {
                _r = (_r + 1) % _buf.Length;
                _count--;
            }
        }
    }
}
