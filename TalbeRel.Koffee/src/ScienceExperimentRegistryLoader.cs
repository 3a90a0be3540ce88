/*
 * Rebuilds the Koffee experiment registry from every KOFFEE_EXPERIMENTS node in the game database.
 * It registers each EXPERIMENT entry whose experimentID is non-blank and names an experiment
 * ResearchAndDevelopment knows. Blank IDs are logged as errors and unknown IDs as warnings, and
 * both are skipped.
 */
namespace TalbeRel.Koffee
{
    internal static class ScienceExperimentRegistryLoader
    {
        internal static void Load()
        {
            // Clearing first makes a repeated Load replace the earlier registrations rather than
            // add to them.
            ScienceExperimentKoffeeRegistry.Clear();
            foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes(
                "KOFFEE_EXPERIMENTS"))
            {
                foreach (ConfigNode node in root.GetNodes("EXPERIMENT"))
                {
                    string id = node.GetValue("experimentID");
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        UnityEngine.Debug.LogError("[Koffee] Invalid EXPERIMENT configuration; " +
                            "field 'experimentID' has value '" +
                            (id ?? "<missing>") + "'; entry ignored.");
                    }
                    else if (ResearchAndDevelopment.GetExperiment(id) == null)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[Koffee] Experiment definition not found; entry ignored: " + id);
                    }
                    else
                    {
                        ScienceExperimentKoffeeRegistry.Register(id);
                    }
                }
            }
        }

    }
}
