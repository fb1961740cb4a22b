/*
 * Describes one output-divider band. The constructor divides the given limits by the divider, so
 * the stored bounds are output frequencies in the same unit.
 */
namespace VG7050EAN_ECN_RegWriter
{
    class FreqRange
    {
        double f_min;
        double f_max;
        int div;
        byte div_setting;
        public FreqRange(double f_min, double f_max, int div, byte div_setting)
        {
            this.f_min = f_min / div;
            this.f_max = f_max / div;
            this.div = div;
            this.div_setting = div_setting;
        }
        /// <summary>
        /// Lower bound inclusive, upper bound exclusive: for divider 20 the band is 127.5 to 160,
        /// so 160 itself falls outside.
        /// </summary>
        public bool is_inside(double freq)
        {
            if (this.f_min <= freq && freq < this.f_max)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public int Div 
        { 
            get{ 
                return div; 
            }
        } 
        public byte Div_RegValue
        {
            get
            {
                return div_setting;
            }
        }
        public double FMin 
        {
            get
            {
                return f_min;
            }
        }
        public double FMax 
        {
            get
            {
                return f_max;
            }
        }
    }
}
