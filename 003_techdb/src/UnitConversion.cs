/*
 * Static helpers convert lengths between millimetres, metres and inches, and the WithRoundOff
 * variants round each result to PRECISION_UPTO decimal places.
 */
using System;

namespace techdb
{
    internal class UnitConversion
    {
        /// <summary>
        /// Decimal places for the WithRoundOff methods; Math.Round by default rounds halves to
        /// even.
        /// </summary>
        private const int PRECISION_UPTO = 4;

        public static double ConvertMMToMeters(double dValue)
        {
            return dValue / 1000;
        }

        public static double ConvertInchesToMeters(double dValue)
        {
            double dInchToMeter = 0.0254;
            return dValue * dInchToMeter;
        }

        public static double ConvertMetersToInches(double dValue)
        {
            // Converts through feet: 1 m / 0.3048 gives about 3.28084 ft, and times 12 gives
            // 39.3701 in after rounding.
            double dFeetToMeter = 0.3048;

            double dValFeet = dValue / dFeetToMeter;
            return dValFeet * 12;
        }

        public static double ConvertMMToInches(double dValue)
        {
            // Example: 50.8 mm / 25.4 = 2 in.
            double dInchToMM = 25.4;
            return dValue / dInchToMM;
        }

        public static double ConvertMetersToMM(double dValue)
        {
            return dValue * 1000;
        }

        public static double ConvertMetersToMMWithRoundOff(double dValue)
        {
            return Math.Round(UnitConversion.ConvertMetersToMM(dValue), PRECISION_UPTO);
        }


        public static double ConvertMetersToInchesWithRoundOff(double dValue)
        {
            return Math.Round(UnitConversion.ConvertMetersToInches(dValue), PRECISION_UPTO);
        }


        public static double ConvertMMToInchesWithRoundOff(double dValue)
        {
            return Math.Round(UnitConversion.ConvertMMToInches(dValue), PRECISION_UPTO);
        }

    }

}
