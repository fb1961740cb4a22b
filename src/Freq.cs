/*
 * Holds one frequency in MHz together with an inclusive allowed range. Values set through
 * Frequency or parsed by SetFreq are checked against that range; a rejected value leaves the
 * stored one unchanged after a message box states the limits.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace VG7050EAN_ECN_RegWriter
{
    public class Freq
    {
        private double _freq;
        private double _max_freq;
        private double _min_freq;

        public Freq(double max_freq, double min_freq, double default_freq)
        {
            _max_freq = max_freq;
            _min_freq = min_freq;
            _freq = default_freq;
        }
        /// <summary>
        /// Defaults give a 49.9999999 to 800.0 range with 156.25 as the starting value.
        /// </summary>
        public Freq() {
            _max_freq = 800.0;
            _min_freq = 49.9999999;
            _freq = 156.25;
        }

        /// <summary>
        /// Both bounds are inclusive: with the defaults, 800.0 passes, while 800.0001 is rejected
        /// with an error dialog.
        /// </summary>
        bool check_boundary(double freq)
        {
            if (freq >= _min_freq && freq <= _max_freq )
            {
                return true;
            }
            else
            {
                string msg = String.Format("Out of Frequency Range. Frequency must be from {0} MHz to {1} MHz.", _min_freq, _max_freq);
                MessageBox.Show(msg, "Frequency setting error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public double Frequency
        {
            get
            {
                return _freq;
            }

            // An out-of-range value is dropped without any signal to the caller, and the previous
            // value stays.
            set
            {
                if (check_boundary(value))
                {
                    _freq = value;
                }
            }
        }

        /// <summary>
        /// Changing either bound does not recheck the current frequency, so it may end up outside
        /// the new range.
        /// </summary>
        public double MaxFrequency
        {
            get {
                return _max_freq;
            }
            set {
                _max_freq = value;
            }
        }

        public double MinFrequency
        {
            get
            {
                return _min_freq;
            }
            set
            {
                _min_freq = value;
            }
        }

        /// <summary>
        /// Parses the text with double.TryParse under the current culture, then applies the same
        /// range check. "156.25" stores 156.25 and returns true, while "abc" shows a conversion
        /// error and returns false.
        /// </summary>
        public bool SetFreq (string freq_str)
        {
            double result_val;
            if (double.TryParse(freq_str, out result_val))
            {
                if (check_boundary(result_val))
                {
                    _freq = result_val;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                string msg = String.Format("Sorry, Can't convert it to frequency: {0}", freq_str);
                MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
