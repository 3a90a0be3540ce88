/*
 * Returns an existing experiment container state unchanged, or creates an available one with a
 * newly generated, non-empty container ID.
 */
using System;

namespace TalbeRel.Koffee
{
    internal static class ExperimentContainerRegistration
    {
        internal static ExperimentContainerState Register(
            ExperimentContainerState existing,
            string experimentId,
            Func<Guid> createId)
        {
            // When a state already exists, createId is never called and experimentId is ignored.
            if (existing != null)
            {
                return existing;
            }

            Guid containerId = createId();
            // An empty Guid from the generator throws instead of being stored.
            if (containerId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    "Container ID generator returned an empty ID.");
            }

            return ExperimentContainerState.CreateAvailable(
                experimentId,
                containerId);
        }
    }
}
