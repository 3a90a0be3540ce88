// Replacement of the Lonapse cue mod (assembly Lonapse): the cues that other mods may trigger come from LONAPSE_CUE nodes
// (id, line, seconds). In flight a triggered cue waits its turn, then plays as its speaker's line on screen for its
// seconds; Cancel takes it back, waiting or playing.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Lonapse
{
    /// <summary>What other mods call: a cue by id for a vessel and a speaker; true when the cue is known and on its way.</summary>
    public static class LonapseApi
    {
        public static int ApiVersion => 1;
        /// <summary>Cues play only while the player runs (in flight).</summary>
        public static bool Available => LonapsePlayer.Instance != null;
        public static bool Trigger(string eventId, Vessel vessel, ProtoCrewMember kerbal, IDictionary<string, double> numbers, IDictionary<string, string> texts) =>
            LonapsePlayer.Instance != null && LonapsePlayer.Instance.Queue(eventId, kerbal?.name ?? vessel?.vesselName ?? "");
        public static bool Cancel(string eventId) => LonapsePlayer.Instance != null && LonapsePlayer.Instance.Stop(eventId);
    }

    /// <summary>Plays the triggered cues one after another, in flight.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class LonapsePlayer : MonoBehaviour
    {
        public static LonapsePlayer Instance { get; private set; }
        sealed class Cue { public string Id, Line; public float Seconds; }
        sealed class Turn { public Cue Cue; public string Speaker; public float Until; }
        readonly Dictionary<string, Cue> cues = new Dictionary<string, Cue>();
        readonly List<Turn> waiting = new List<Turn>();
        Turn playing;

        protected void Awake()
        {
            Instance = this;
            foreach (var n in GameDatabase.Instance.GetConfigNodes("LONAPSE_CUE"))
            {
                string id = n.GetValue("id");
                if (string.IsNullOrEmpty(id)) continue;
                float.TryParse(n.GetValue("seconds") ?? "3", NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds);
                cues[id] = new Cue { Id = id, Line = n.GetValue("line") ?? id, Seconds = seconds > 0 ? seconds : 3 };
            }
        }
        protected void OnDestroy() { if (Instance == this) Instance = null; }

        internal bool Queue(string id, string speaker)
        {
            if (id == null || !cues.TryGetValue(id, out var cue)) return false;
            if (playing?.Cue != cue && waiting.All(t => t.Cue != cue)) waiting.Add(new Turn { Cue = cue, Speaker = speaker });
            return true;
        }

        internal bool Stop(string id)
        {
            int stopped = waiting.RemoveAll(t => t.Cue.Id == id);
            if (playing != null && playing.Cue.Id == id) { playing = null; stopped++; }
            if (stopped > 0) Debug.Log("[Lonapse] cancelled " + id);
            return stopped > 0;
        }

        protected void Update()
        {
            if (playing != null && Time.realtimeSinceStartup >= playing.Until) playing = null;
            if (playing != null || waiting.Count == 0) return;
            playing = waiting[0];
            waiting.RemoveAt(0);
            playing.Until = Time.realtimeSinceStartup + playing.Cue.Seconds;
            Debug.Log("[Lonapse] playing " + playing.Cue.Id);
            ScreenMessages.PostScreenMessage((playing.Speaker == "" ? "" : playing.Speaker + ": ") + playing.Cue.Line, playing.Cue.Seconds, ScreenMessageStyle.UPPER_CENTER);
        }
    }
}
