/*
 * Chooses an output divider for the target output frequency and derives the integer and fractional
 * parts of the multiplier applied to the reference frequency. Search_ODIV_Canditate collects every
 * FreqRange band that contains OutFreq. A single match is taken directly, and two matches are
 * settled by Judge_frac0109. NINT, NFRAC, ODIV and ODIV_index all read the chosen band, so they
 * are valid only after a search has picked one. The static tables map between divider values,
 * register settings and the divider's text form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VG7050EAN_ECN_RegWriter
{
    public class FracSolver
    {
        public Freq OutFreq;
        public Freq RefFreq;


        /// <summary>
        /// range_answer stays null until a search finds one or two bands. A later search that finds
        /// none, or more than two, leaves the previous choice in place.
        /// </summary>
        List<FreqRange> range_canditate;
        FreqRange range_answer;
        int _NINT;
        double _NFRAC;

        public int NINT
        {
            get
            {

                // Integer part of OutFreq × divider / RefFreq. With the defaults, 156.25 MHz
                // selects divider 20, and 156.25 × 20 / 114.144444 ≈ 27.38 gives 27.
                _NINT = (int)Math.Floor(OutFreq.Frequency * range_answer.Div / RefFreq.Frequency);
                return _NINT;
            }
        }
        public double NFRAC
        {
            get
            {
                // Fractional remainder of the same ratio, about 0.38 in the default example. It is
                // recomputed on every read.
                double temp = OutFreq.Frequency * range_answer.Div / RefFreq.Frequency;
                _NFRAC = temp - Math.Floor(temp);
                return _NFRAC;
            }
        }
        public int ODIV_index 
        { 
            get
            {
                // Every divider in freq_range_list is a key in ODIV_Div_to_index, so the lookup
                // succeeds for any chosen band.
                return ODIV_Div_to_index[range_answer.Div];
            }
        }
        public int ODIV
        {
            get
            {
                return range_answer.Div;
            }
        }
        public FracSolver()
        {
            // OutFreq allows 49.9999999 to 800 MHz and starts at 156.25; RefFreq allows 100 to 130
            // MHz and starts at 114.144444.
            OutFreq = new Freq(800.0, 49.9999999, 156.25);
            RefFreq = new Freq(130.0, 100.00000, 114.144444);
            range_canditate = new List<FreqRange>();
            SetFreqRangeList();

        }



        FreqRange[] freq_range_list;
        public void SetFreqRangeList()
        {
            #region ODIV testing 20180511
            // FreqRange divides each entry's limits by its divider, giving output bands such as
            // 637.5 to 800.25 for divider 4, or about 45.5 to 57.1 for divider 56. List order
            // decides which band becomes candidate 0 when two match.
            freq_range_list = new FreqRange[]
            {
                new FreqRange(2550, 3201,  4,  0),
                new FreqRange(2550, 3200,  5,  1),
                new FreqRange(2550, 3200,  6,  2),
                new FreqRange(2550, 3200,  7,  3),
                new FreqRange(2550, 3200,  8,  4),
                new FreqRange(2550, 3200, 10,  5),
                new FreqRange(2550, 3200, 12,  6),
                new FreqRange(2550, 3200, 14,  7),
                new FreqRange(2550, 3200, 16,  8),
                new FreqRange(2550, 3200, 20,  9),
                new FreqRange(2550, 3200, 24,  10),
                new FreqRange(2550, 3200, 28,  11),
                new FreqRange(2550, 3200, 32,  12),
                new FreqRange(2550, 3200, 40,  13),
                new FreqRange(2550, 3200, 48,  14),
                new FreqRange(2549, 3200, 56,  15)
            };
            #endregion ODIV testing

        }

        public void Search_ODIV_Canditate()
        {
            range_canditate.Clear();
            for (int i = 0; i < freq_range_list.Length; i++)
            {
                if (freq_range_list[i].is_inside(OutFreq.Frequency))
                {
                    range_canditate.Add(freq_range_list[i]);
                }
            }
            // With the defaults, 156.25 MHz falls only in the divider-20 band (156.25 × 20 =
            // 3125), so that band is taken directly.
            if (range_canditate.Count == 1)
            {
                range_answer = range_canditate[0];
            }
            else if (range_canditate.Count == 2)
            {

                range_answer = Judge_frac0109();
            }
            
        }

        /// <summary>
        /// Picks between two matching bands by how close each multiplier is to an integer. Each
        /// fractional part is folded to its distance from the nearest integer (0.7 becomes 0.3),
        /// and an exact integer wins at once. If both distances are at least 0.1, the smaller
        /// divider wins. For 130 MHz with reference 114.144444, dividers 20 and 24 give about 0.22
        /// and 0.33, so divider 20 is chosen. Otherwise the band with the larger distance is
        /// returned.
        /// </summary>
        private FreqRange Judge_frac0109()
        {
            FreqRange ret_val;
            double TempA = OutFreq.Frequency * range_canditate[0].Div / RefFreq.Frequency;
            double TempB = OutFreq.Frequency * range_canditate[1].Div / RefFreq.Frequency;

            TempA = TempA - Math.Floor(TempA);
            TempB = TempB - Math.Floor(TempB);

            if( 0.5 < TempA )
            {
                TempA = 1.0 - TempA;
            }
            if( TempB > 0.5 )
            {
                TempB = 1.0 - TempB;
            }
            if (TempA == 0.0)
            {
                ret_val = range_canditate[0];
            }
            else if (TempB == 0.0)
            {
                ret_val = range_canditate[1];
            }
            else if (TempA >= 0.1 && TempB >= 0.1)
            {
                // Frequency appears on both sides, so this compares the two dividers alone.
                if (OutFreq.Frequency * range_canditate[0].Div < OutFreq.Frequency * range_canditate[1].Div)
                {
                    ret_val = range_canditate[0];
                }
                else
                {
                    ret_val = range_canditate[1];
                }
            }
            else if (TempA < TempB)
            {
                ret_val = range_canditate[1];
            }
            else
            {
                ret_val = range_canditate[0];
            }

            return ret_val;
        }


        /// <summary>
        /// Text form of each divider mapped to its register setting. The values match div_setting
        /// in freq_range_list.
        /// </summary>
        public static Dictionary<string, int> ODIV_Setting_to_reg = new Dictionary<string, int>()
        {
            {"4",0},
            {"5",1},
            {"6",2},
            {"7",3},
            {"8",4},
            {"10",5},
            {"12",6},
            {"14",7},
            {"16",8},
            {"20",9},
            {"24",10},
            {"28",11},
            {"32",12},
            {"40",13},
            {"48",14},
            {"56",15}
        };

        /// <summary>
        /// Inverse of the table above, keyed by register setting.
        /// </summary>
        public static Dictionary<int, int> ODIV_Reg_to_div = new Dictionary<int, int>()
        {
            {0,4},
            {1,5},
            {2,6},
            {3,7},
            {4,8},
            {5,10},
            {6,12},
            {7,14},
            {8,16},
            {9,20},
            {10,24},
            {11,28},
            {12,32},
            {13,40},
            {14,48},
            {15,56}
        };

        /// <summary>
        /// Divider value mapped to its register index, used by ODIV_index.
        /// </summary>
        public static Dictionary<int, int> ODIV_Div_to_index = new Dictionary<int, int>()
        {
            {4,0} ,
            {5,1} ,
            {6,2} ,
            {7,3} ,
            {8,4} ,
            {10,5},
            {12,6},
            {14,7},
            {16,8},
            {20,9},
            {24,10},
            {28,11},
            {32,12},
            {40,13},
            {48,14},
            {56,15}
        };
    }
}
