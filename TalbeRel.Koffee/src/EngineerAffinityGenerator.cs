/*
 * Draws an engineer's affinity profile: a primary affinity, a different secondary one, and a score
 * for every affinity. Indices come from System.Random or from a supplied function, and each draw
 * is range-checked.
 */
using System;
using System.Collections.Generic;

namespace TalbeRel.Koffee
{
    sealed class EngineerAffinityGenerator
    {
        readonly Func<int, int> nextIndex;

        internal EngineerAffinityGenerator() : this(new Random()) { }

        internal EngineerAffinityGenerator(Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            nextIndex = random.Next;
        }

        internal EngineerAffinityGenerator(Func<int, int> nextIndex)
        {
            if (nextIndex == null) throw new ArgumentNullException("nextIndex");
            this.nextIndex = nextIndex;
        }

        internal EngineerAffinityProfile Generate()
        {
            int primary = Next(EngineeringAffinities.All.Count);
            // Draws from one fewer slot and shifts past the primary. For example, with 5
            // affinities and primary 2, a draw of 2 or 3 becomes 3 or 4, so secondary never equals
            // primary.
            int secondary = Next(EngineeringAffinities.All.Count - 1);
            if (secondary >= primary) secondary++;
            var primaryValue = EngineeringAffinities.All[primary];
            var secondaryValue = EngineeringAffinities.All[secondary];
            var scores = new Dictionary<EngineeringAffinity, int>();
            // Scores: primary 8–10, secondary 5–7, every other affinity 1–4.
            foreach (var affinity in EngineeringAffinities.All)
                scores.Add(affinity,
                    affinity == primaryValue ? 8 + Next(3) :
                    affinity == secondaryValue ? 5 + Next(3) :
                    1 + Next(4));
            return new EngineerAffinityProfile(primaryValue, secondaryValue, scores);
        }

        int Next(int exclusiveMaximum)
        {
            int value = nextIndex(exclusiveMaximum);
            // Guards a supplied function. With fewer than two affinities, a draw cannot fall below
            // its maximum, so Generate throws.
            if (value < 0 || value >= exclusiveMaximum)
                throw new InvalidOperationException("Random source returned an out-of-range index.");
            return value;
        }
    }
}
