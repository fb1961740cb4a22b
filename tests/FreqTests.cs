/*
 * Checks the frequency plans FracSolver finds and the range and format checks Freq makes on entry,
 * using the default 156.25 MHz output and 114.144444 MHz reference wherever a test doesn't set
 * them.
 */
using Xunit;

namespace VG7050EAN_ECN_RegWriter.Tests
{
    public class FreqTests
    {
        [Fact]
        public void PlanInOneRange()
        {
            FracSolver solver = new FracSolver();
            solver.Search_ODIV_Canditate();

            Assert.Equal(20, solver.ODIV);
            Assert.Equal(9, solver.ODIV_index);
            Assert.Equal(27, solver.NINT);
            // 3125 / 114.144444 is about 27.38, so NINT holds the integer part 27 and NFRAC the
            // remainder near 0.38.
            Assert.Equal(156.25 * 20 / 114.144444 - 27, solver.NFRAC, 12);
        }

        /// <summary>
        /// Ratios with divider 20: 2600 / 114.144444 ≈ 22.78, 2631 / 114.144444 ≈ 23.05, and 2600 /
        /// 100 = 26.
        /// </summary>
        [Theory]
        [InlineData(130.0, 114.144444, 20)]     //both fractions at least 0.1 from an integer: lower divider
        [InlineData(131.55, 114.144444, 24)]    //20 gives a fraction within 0.1 of an integer: the other
        [InlineData(130.0, 100.0, 20)]          //20 gives an integer: taken as it is
        public void PlanBetweenTwoRanges(double out_freq, double ref_freq, int odiv)
        {
            FracSolver solver = new FracSolver();
            solver.OutFreq.Frequency = out_freq;
            solver.RefFreq.Frequency = ref_freq;
            solver.Search_ODIV_Canditate();

            Assert.Equal(odiv, solver.ODIV);
        }

        [Fact]
        public void FrequencyEntryKeepsValueOnBadInput()
        {
            Freq freq = new Freq();
            bool ok = true;

            Assert.Equal(1, Stand.CloseBoxes(() => ok = freq.SetFreq("800.1")));
            Assert.False(ok);
            Assert.Equal(1, Stand.CloseBoxes(() => ok = freq.SetFreq("12a")));
            Assert.False(ok);
            // Both rejected entries left the default in place.
            Assert.Equal(156.25, freq.Frequency);

            Assert.True(freq.SetFreq("100"));
            Assert.Equal(100.0, freq.Frequency);
            // Setting the property directly is checked too: 49 shows a box and the value stays.
            Assert.Equal(1, Stand.CloseBoxes(() => freq.Frequency = 49.0));
            Assert.Equal(100.0, freq.Frequency);
        }
    }
}
