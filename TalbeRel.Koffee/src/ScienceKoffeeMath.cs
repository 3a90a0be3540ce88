/*
 * Scales a stock science contribution by a Koffee bonus weighted by covered time, and returns the
 * contribution unchanged if any input or the result is unusable.
 */
using System;

namespace TalbeRel.Koffee
{
    internal static class ScienceKoffeeMath
    {
        internal static double Apply(
            double stockContribution,
            double koffeeBonus,
            double coveredSeconds,
            double intervalSeconds)
        {
            if (!Finite(koffeeBonus) || koffeeBonus <= 0.0 ||
                !Finite(coveredSeconds) || coveredSeconds <= 0.0 ||
                !Finite(intervalSeconds) || intervalSeconds <= 0.0 ||
                !Finite(stockContribution))
            {
                return stockContribution;
            }

            // Coverage is capped at 1. With bonus 0.5, 30 of 60 s covered turns 100 into 125,
            // while 90 of 60 s gives 150.
            double coverage = Math.Min(1.0, coveredSeconds / intervalSeconds);
            double result = stockContribution * (1.0 + koffeeBonus * coverage);
            return Finite(result) ? result : stockContribution;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
