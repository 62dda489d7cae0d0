/*
 * Static helpers that scale lengths among millimetres, metres and inches by fixed factors, with
 * variants that round the result to four decimal places.
 */
using System;

namespace techdb
{
    internal class UnitConversion
    {
        /// <summary>
        /// Decimal places kept by the WithRoundOff variants; Math.Round with this overload rounds
        /// exact midpoints to the even digit.
        /// </summary>
        private const int PRECISION_UPTO = 4;
        // convert mm to meters
        public static double ConvertMMToMeters(double dValue)
        {
            return dValue * 0.001;
        }

        public static double ConvertInchesToMeters(double dValue)
        {
            return dValue * 0.0254;
        }

        public static double ConvertMetersToInches(double dValue)
        {
            return dValue * 39.37;
        }

        public static double ConvertMMToInches(double dValue)
        {
            return dValue / 25.4;

        }

        public static double ConvertMetersToMM(double dValue)
        {
            return dValue * 1000;
        }
        public static double ConvertMetersToMMWithRoundOff(double dValue)
        {
            return Math.Round(ConvertMetersToMM(dValue), PRECISION_UPTO);
        }
        public static double ConvertMetersToInchesWithRoundOff(double dValue)
        {
            return Math.Round(ConvertMetersToInches(dValue), PRECISION_UPTO);
        }
        /// <summary>
        /// For 10 mm, 10 / 25.4 gives 0.39370..., and rounding to four places returns 0.3937.
        /// </summary>
        public static double ConvertMMToInchesWithRoundOff(double dValue)
        {
            return Math.Round(ConvertMMToInches(dValue), PRECISION_UPTO);
        }
    }
}
