/*
 * Clamped linear rates are integrated exactly over a span, and a bisection search finds how far a
 * move can go before its integral exceeds a budget, using whatever integral function the caller
 * passes in.
 */
namespace TalbeRel.Koffee
{
    internal static class KomfortRate
    {
        /// <summary>
        /// Area under the rate as it moves linearly from a to b over the span, each point clamped
        /// to [lower, upper]. Example: a=0, b=1, seconds=4 gives 0.25 for the first quarter, then
        /// 0.25 to 1, total 2.125.
        /// </summary>
        internal static double Integral(double a, double b, double seconds, double lower = 0.25, double upper = 1.0)
        {
            // An empty or inverted clamp range short-circuits to a constant rate of upper.
            if (upper <= lower)
                return upper * seconds;

            var breakpoints = new System.Collections.Generic.List<double> { 0.0, 1.0 };
            // Equal endpoints would divide by zero below, and a flat line never crosses a limit.
            if (a != b)
            {
                foreach (var limit in new[] { lower, upper })
                {
                    // The fraction of the span where the line reaches this limit, e.g. 0.25 for
                    // a=0, b=1, lower=0.25.
                    var u = (limit - a) / (b - a);
                    if (u > 0.0 && u < 1.0)
                        breakpoints.Add(u);
                }
            }
            // When b is below a, the upper crossing precedes the lower one, so the breakpoints
            // must be sorted.
            breakpoints.Sort();

            var total = 0.0;
            for (var i = 0; i + 1 < breakpoints.Count; i++)
            {
                var u0 = breakpoints[i];
                var u1 = breakpoints[i + 1];
                var rate0 = System.Math.Max(lower, System.Math.Min(upper, a + (b - a) * u0));
                var rate1 = System.Math.Max(lower, System.Math.Min(upper, a + (b - a) * u1));
                // Between breakpoints the clamped rate is linear, so the trapezoid area is exact.
                total += (rate0 + rate1) * 0.5 * (u1 - u0) * seconds;
            }
            return total;
        }

        internal static double Limit(double from, double to, double budget, System.Func<double, double, double> integral, bool conservative = false)
        {
            if (integral(from, to) <= budget)
                return to;

            var low = from;
            var high = to;
            // Sixty halvings shrink the bracket by a factor of 2^60, and the search assumes the
            // integral grows as the endpoint moves toward to.
            for (var i = 0; i < 60; i++)
            {
                var mid = low + (high - low) * 0.5;
                if (integral(from, mid) <= budget)
                    low = mid;
                else
                    high = mid;
            }
            // low always stays within budget, while high is the nearest endpoint found to exceed
            // it.
            return conservative ? low : high;
        }
    }
}
