/*
 * Answers technology-progression questions from a game mode fixed at construction and an optional
 * lookup delegate. Sandbox reports every non-blank technology as unlocked. Career and Science ask
 * the lookup when one was supplied. Any other mode, a missing lookup or a lookup that throws
 * reports the technology as locked. The explicit interface members forward to the internal
 * properties, so both views always agree.
 */
using System;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// KSP-owned progression facts. Rules receive this immutable meaning
    /// through ISP-scoped interfaces instead of reading KSP types directly.
    /// </summary>
    internal sealed class GameProgressionContext : IGameProgressionContext
    {
        private readonly KoffeeGameMode mode;
        /// <summary>
        /// Optional; when null, CanQueryResearchAndDevelopment is false and IsTechnologyUnlocked
        /// returns false in every mode except Sandbox.
        /// </summary>
        private readonly Func<string, bool> technologyLookup;

        internal bool IsSandbox => mode == KoffeeGameMode.Sandbox;

        internal bool HasTechnologyProgression
        {
            get
            {
                return mode == KoffeeGameMode.Career
                    || mode == KoffeeGameMode.Science;
            }
        }

        internal bool CanQueryResearchAndDevelopment
        {
            get
            {
                return HasTechnologyProgression && technologyLookup != null;
            }
        }

        bool IGameProgressionContext.IsSandbox => IsSandbox;

        bool IGameProgressionContext.HasTechnologyProgression =>
            HasTechnologyProgression;

        bool IGameProgressionContext.CanQueryResearchAndDevelopment =>
            CanQueryResearchAndDevelopment;

        internal GameProgressionContext(
            KoffeeGameMode mode,
            Func<string, bool> technologyLookup = null)
        {
            this.mode = mode;
            this.technologyLookup = technologyLookup;
        }

        /// <summary>
        /// The checks run in a fixed order, and the blank-id test comes first, so Sandbox with an
        /// empty or whitespace id still returns false. Only Career or Science with a lookup ever
        /// reach the delegate.
        /// </summary>
        public bool IsTechnologyUnlocked(string techId)
        {
            if (string.IsNullOrWhiteSpace(techId))
            {
                return false;
            }
            if (IsSandbox)
            {
                return true;
            }
            if (!CanQueryResearchAndDevelopment)
            {
                return false;
            }
            try
            {
                return technologyLookup.Invoke(techId);
            }
            catch
            {
                return false;
            }
        }
    }
}
