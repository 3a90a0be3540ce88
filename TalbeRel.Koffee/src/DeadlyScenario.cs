/*
 * Tracks breathable air and crew health for every vessel and kerbal in flight, tracking station
 * and space center scenes, advances them over time, kills crew whose health runs out and saves the
 * whole state into the scenario node. Game events and Baseline register vessels, crew and part
 * ownership; Advance is driven from elsewhere with a time span and a conditions callback and walks
 * that span in steps that stop at each predicted death. State lives in one live instance reached
 * through Current, which returns null once loading or a rename detects ambiguous data, so every
 * static helper then does nothing. Update later turns queued notices into popups and
 * vessel-modified events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;
namespace TalbeRel.Koffee
{
  [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
  public sealed class DeadlyScenario : ScenarioModule
  {
    /// <summary>
    /// vessels is keyed by vessel id; health and evas are keyed by crew name with ordinal
    /// comparison, so a rename must move the keys (see Renamed).
    /// </summary>
    static DeadlyScenario current; Game game; readonly Dictionary<Guid, Entry> vessels = new Dictionary<Guid, Entry>();
    readonly Dictionary<string, DeadlyHealth> health = new Dictionary<string, DeadlyHealth>(StringComparer.Ordinal);
    readonly Dictionary<string, DeadlyEva> evas = new Dictionary<string, DeadlyEva>(StringComparer.Ordinal);
    /// <summary>
    /// Maps each part persistentId to the vessel entry that last claimed it, so a vessel built from
    /// docked or split parts can inherit the air of the vessels those parts came from.
    /// </summary>
    readonly Dictionary<uint, Guid> partOrigins = new Dictionary<uint, Guid>();
    /// <summary>
    /// opaque holds save nodes that failed validation so OnSave writes them back unchanged; blocked
    /// disables processing; applying guards against re-entry while Advance runs.
    /// </summary>
    readonly List<ConfigNode> opaque = new List<ConfigNode>(); bool blocked; bool applying;
    /// <summary>
    /// Bumped whenever emergency devices or energy support are switched by this class.
    /// </summary>
    internal static long Revision { get; private set; }
    /// <summary>
    /// Returns null when the instance belongs to another game or processing is blocked, which makes
    /// every static entry point a no-op.
    /// </summary>
    static DeadlyScenario Current => current != null && current.game == HighLogic.CurrentGame && !current.blocked ? current : null;
    internal static DeadlyGameParameters Settings => HighLogic.CurrentGame?.Parameters.CustomParams<DeadlyGameParameters>();
    /// <summary>
    /// With no game parameters, the feature reads as disabled with a 12 * 3600 second value.
    /// </summary>
    internal static DeadlyOptions OptionsAt(double ut) => Settings?.At(ut) ?? new DeadlyOptions(false, 12 * 3600);
    internal static double Boundary(double ut) => Settings?.NextBoundary(ut) ?? double.PositiveInfinity;
    /// <summary>
    /// Subscribes to every event handler below; OnDestroy removes the same set, so any handler
    /// added here must be removed there too.
    /// </summary>
    public override void OnAwake()
    {
      base.OnAwake(); game = HighLogic.CurrentGame; current = this;
      GameEvents.onPartCouple.Add(BeforeCouple); GameEvents.onPartUndock.Add(BeforeUndock); GameEvents.onPartDeCouple.Add(BeforeUndock);
      GameEvents.onGameSceneLoadRequested.Add(BeforeScene); GameEvents.onCrewOnEva.Add(CrewEnvironmentChanged); GameEvents.onCrewBoardVessel.Add(CrewEnvironmentChanged);
      GameEvents.onCrewTransferred.Add(CrewTransferred);
      GameEvents.onKerbalNameChanged.Add(Renamed);
    }
    /// <summary>
    /// Brings both vessels' experiment state up to date before they merge; the second Close is
    /// skipped when both parts already share a vessel, so it is not ticked twice.
    /// </summary>
    void BeforeCouple(GameEvents.FromToAction<Part, Part> change)
    {
      Close(change.from?.vessel); if (change.from?.vessel != change.to?.vessel) Close(change.to?.vessel);
    }
    /// <summary>
    /// Undock and decouple close only the part's current vessel; a scene change flushes all
    /// vessels.
    /// </summary>
    void BeforeUndock(Part part) => Close(part?.vessel); void BeforeScene(GameScenes scene) => FlushAll();
    internal static void BeforeCrewRemoval(Part part) => Current?.Close(part?.vessel);
    void CrewTransferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> change) => CrewEnvironmentChanged(new GameEvents.FromToAction<Part, Part>(change.from, change.to));
    /// <summary>
    /// Crew moving between vessels or parts changes who breathes which air, so each affected vessel
    /// is baselined again and its Komfort cache rebuilt at the current time.
    /// </summary>
    void CrewEnvironmentChanged(GameEvents.FromToAction<Part, Part> change)
    {
      double now = Planetarium.GetUniversalTime();
      foreach(var vessel in new[]{ change.from?.vessel, change.to?.vessel }.Where(v=>v!=null).Distinct()) { Baseline(vessel, now); KomfortRuntime.Invalidate(vessel); KomfortRuntime.Observe(vessel, now); }
    }
    void Renamed(ProtoCrewMember crew, string oldName, string newName)
    {
      // If the new name already has health or suit state, merging the two records would be
      // ambiguous, so processing stops for this game rather than choose one.
      if (health.ContainsKey(newName) || evas.ContainsKey(newName)) { blocked = true; Debug.LogError("[Koffee] Ambiguous renamed crew; Deadly processing disabled."); return; }
      if (health.TryGetValue(oldName, out var h)) { health.Remove(oldName); health.Add(newName, h); }
      if (evas.TryGetValue(oldName, out var e)) { evas.Remove(oldName); evas.Add(newName, e); }
      // Vessel member lists are rebuilt, not edited in place, so every entry holding the old name
      // points at the new one.
      foreach (var entry in vessels.Values) entry.Members = entry.Members.Select(n => n == oldName ? newName : n).ToArray();
    }
    internal static void FlushAll()
    {
      var owner = Current;
      // Runs only with a usable owner, outside an Advance pass, and in the three scenes the
      // scenario lives in.
      if (owner == null || owner.applying || (HighLogic.LoadedScene != GameScenes.FLIGHT && HighLogic.LoadedScene != GameScenes.TRACKSTATION && HighLogic.LoadedScene != GameScenes.SPACECENTER)) return;
      double now = Planetarium.GetUniversalTime();
      if (HighLogic.LoadedScene == GameScenes.FLIGHT && !FlightGlobals.ready) return;
      if (!OptionsAt(now).Enabled || !KomfortRuntime.OptionsAt(now).Enabled) return;
      // The vessel list is copied first because ticking can change FlightGlobals.Vessels. Loaded
      // vessels tick live; unloaded ones use a save-flush provider when one is installed, else the
      // background tick.
      foreach (var vessel in FlightGlobals.Vessels.ToArray())
      {
        if (vessel == null) continue;
        if (vessel.loaded) StationExperimentRuntime.Tick(vessel, now, electricalMode: false);
        else if (StationBackgroundElectricity.Provider is IStationBackgroundSaveFlush provider) provider.FlushBeforeSave(vessel, now);
        else StationExperimentBackground.Tick(vessel, now);
      }
    }
    /// <summary>
    /// Ticks a single vessel up to now; skipped during Advance, when this instance is not Current,
    /// or when the feature is off.
    /// </summary>
    void Close(Vessel vessel)
    {
      if (applying || vessel == null || Current != this || !OptionsAt(Planetarium.GetUniversalTime()).Enabled) return;
      double now = Planetarium.GetUniversalTime();
      if (vessel.loaded) StationExperimentRuntime.Tick(vessel, now, electricalMode: false); else StationExperimentBackground.Tick(vessel, now);
    }
    public void OnDestroy()
    {
      GameEvents.onPartCouple.Remove(BeforeCouple); GameEvents.onPartUndock.Remove(BeforeUndock); GameEvents.onPartDeCouple.Remove(BeforeUndock);
      GameEvents.onGameSceneLoadRequested.Remove(BeforeScene); GameEvents.onCrewOnEva.Remove(CrewEnvironmentChanged); GameEvents.onCrewBoardVessel.Remove(CrewEnvironmentChanged);
      GameEvents.onCrewTransferred.Remove(CrewTransferred);
      GameEvents.onKerbalNameChanged.Remove(Renamed); if (current == this) current = null;
    }
    /// <summary>
    /// Living crew names: loaded vessels read non-dead parts, unloaded ones read proto snapshots;
    /// dead roster entries are dropped and names are deduplicated and sorted ordinally, so two
    /// lists for the same crew compare equal in order.
    /// </summary>
    internal static string[] Members(Vessel v)=>(v.loaded?v.parts.Where(p=>p!=null&&p.State!=PartStates.DEAD).SelectMany(p=>(IEnumerable<ProtoCrewMember>)p.protoModuleCrew):(v.protoVessel?.protoPartSnapshots??new List<ProtoPartSnapshot>()).SelectMany(p=>(IEnumerable<ProtoCrewMember>)p.protoModuleCrew)).Where(c=>c!=null&&c.rosterStatus!=ProtoCrewMember.RosterStatus.Dead).Select(c=>c.name).Distinct(StringComparer.Ordinal).OrderBy(n=>n,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Part persistentIds from the same sources, skipping zero and duplicates; an unloaded vessel
    /// without a protoVessel yields an empty array.
    /// </summary>
    static uint[] Parts(Vessel v) => (v.loaded ? v.parts.Where(p=>p!=null && p.State!=PartStates.DEAD).Select(p=>p.persistentId) : (v.protoVessel?.protoPartSnapshots ?? new List<ProtoPartSnapshot>()).Select(p=>p.persistentId)).Where(p=>p!=0).Distinct().ToArray();
    /// <summary>
    /// Registers or refreshes a vessel's entry at time now: members, parts, air start, crew health
    /// records, EVA suits and the emergency supply state.
    /// </summary>
    internal static void Baseline(Vessel vessel, double now)
    {
      // When the feature is off, only vessels that are already tracked are refreshed; untracked
      // ones are not added.
      var owner = Current; if (owner == null || (!OptionsAt(now).Enabled && !owner.vessels.ContainsKey(vessel.id))) return;
      string[] members = Members(vessel); uint[] parts = Parts(vessel);
      if (!owner.vessels.TryGetValue(vessel.id, out var entry)) { entry = new Entry(); owner.vessels.Add(vessel.id, entry); }
      // On EVA, each member without a suit record gets a new suit whose air starts at now;
      // existing suits are kept.
      if (!vessel.isEVA)
      {
        // Collects initialized entries of the vessels that last owned any of these parts; an
        // uncrewed entry counts only if it is this vessel's own.
        Entry[] inherited=parts.Where(owner.partOrigins.ContainsKey).Select(p=>owner.partOrigins[p]).Distinct().Where(owner.vessels.ContainsKey).Select(id=>owner.vessels[id]).Where(e=>e.State.Initialized&&(e.Members.Length>0||e == entry)).ToArray();
        // The merged vessel takes the worst air among them: docking parts from a vessel with 3600
        // and one with 7200 leaves 3600.
        if (inherited.Length > 0) entry.State.Air=inherited.Min(e=>e.State.Air);
        // Crew aboard a non-EVA vessel no longer need suit state, and all its parts are claimed by
        // this vessel id.
        foreach (var member in members) owner.evas.Remove(member);
        foreach (uint part in parts) owner.partOrigins[part] = vessel.id;
      } else foreach (string name in members) if (!owner.evas.ContainsKey(name)) { var suit = new DeadlyEva(); suit.Air.Start(now); owner.evas.Add(name, suit); }
      // Health UT only moves forward, so time already applied to a kerbal is not applied again.
      foreach (string name in members) { if (!owner.health.TryGetValue(name, out var h)) owner.health.Add(name, h = new DeadlyHealth()); h.UT = Math.Max(h.UT, now); }
      entry.Members = members; entry.Parts = parts; entry.Name = vessel.vesselName; entry.State.Start(now);
      // Suit air is rebased to now so time before the EVA baseline is not counted against the
      // suit.
      foreach (string name in members) if (vessel.isEVA) owner.evas[name].Air.Rebase(now);
      // Emergency mode holds only for non-EVA vessels with an enabled supplier while both features
      // are on.
      var suppliers = EmergencySupport.Capture(vessel); bool emergency = !vessel.isEVA && suppliers.Any(d=>d.Enabled) && OptionsAt(now).Enabled && KomfortRuntime.OptionsAt(now).Enabled;
      entry.State.Emergency = emergency; if (emergency) entry.ShortagePending = false;
      // Otherwise enabled suppliers are switched off and normal energy support restored; Revision
      // counts each change.
      if (emergency) { if (EnergySupportControl.Suppress(vessel)) Revision++; }
      else { foreach (var device in suppliers.Where(d => d.Enabled)) { device.Switch?.Invoke(false); Revision++; } if (EnergySupportControl.Restore(vessel, now)) Revision++; }
    }
    /// <summary>
    /// Limits an integration step so it ends no later than when air runs out, letting the caller
    /// stop before health starts to fall.
    /// </summary>
    internal static double SafeBoundary(Vessel vessel, double from, double to)
    {
      var owner = Current; if (owner == null || !OptionsAt(from).Enabled || !KomfortRuntime.OptionsAt(from).Enabled) return to;
      // An untracked vessel is limited to one second so it gets baselined soon.
      if (!owner.vessels.TryGetValue(vessel.id, out var entry)) return Math.Min(to, from + 1);
      // When air or suit filter is zero, the step is limited by the lowest positive health of the
      // crew, or DeadlyHealth.Maximum when none has a record.
      double fallback = entry.Members.Where(owner.health.ContainsKey).Select(n=>owner.health[n].Points).Where(p=>p>0).DefaultIfEmpty(DeadlyHealth.Maximum).Min();
      // EVA uses each suit's filter first, then its air; the 0.0000001 floor keeps the step from
      // being zero. For example, air 600 from UT 1000 caps the step at 1600.
      if (vessel.isEVA) { foreach (string name in entry.Members) if (owner.evas.TryGetValue(name, out var suit)) to = Math.Min(to, from + Math.Max(0.0000001, suit.Filter > 0 ? suit.Filter : (suit.Air.Air > 0 ? suit.Air.Air : fallback))); }
      else to = Math.Min(to, from + Math.Max(0.0000001, entry.State.Air > 0 ? entry.State.Air : fallback));
      return to;
    }
    /// <summary>
    /// True only for a tracked, non-EVA vessel in emergency mode while both features are enabled.
    /// </summary>
    internal static bool Active(Vessel vessel) => vessel != null && !vessel.isEVA && (Read(vessel.id)?.Emergency ?? false) && OptionsAt(Planetarium.GetUniversalTime()).Enabled && KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled;
    /// <summary>
    /// When either feature turns off, suppliers are switched off, emergency cleared and energy
    /// support restored before the Komfort cache is rebuilt.
    /// </summary>
    internal static void SettingsChanged(Vessel vessel, double now)
    {
      var state = Read(vessel.id); if (state == null) return;
      if (!OptionsAt(now).Enabled || !KomfortRuntime.OptionsAt(now).Enabled) { foreach (var device in EmergencySupport.Capture(vessel)) device.Switch?.Invoke(false); state.Emergency = false; EnergySupportControl.Restore(vessel, now); Revision++; }
      KomfortRuntime.Invalidate(vessel); KomfortRuntime.Observe(vessel, now);
    }
    /// <summary>
    /// Ticks experiments and baselines first, so the emergency flag matches the current device
    /// switches before it is compared with the request.
    /// </summary>
    internal static void SetEmergency(Vessel vessel, bool enabled)
    {
      double now=Planetarium.GetUniversalTime(); if(vessel==null||!vessel.loaded||!OptionsAt(now).Enabled||!KomfortRuntime.OptionsAt(now).Enabled)return; StationExperimentRuntime.Tick(vessel, now, electricalMode:false); Baseline(vessel, now);
      // Nothing happens when state is missing, emergency is requested with no suppliers, or the
      // flag already matches.
      var state=Read(vessel.id); var suppliers=EmergencySupport.Capture(vessel); if(state==null||(enabled&&suppliers.Count==0)||state.Emergency==enabled)return;
      // Turning on clears a queued shortage notice; turning off ends the current air episode.
      state.Emergency=enabled;if(enabled)Current.vessels[vessel.id].ShortagePending=false;else state.Episode=false;if(enabled)EnergySupportControl.Suppress(vessel);
      foreach(var device in suppliers) device.Switch?.Invoke(enabled);
      if(!enabled)EnergySupportControl.Restore(vessel,now);Revision++;KomfortRuntime.Invalidate(vessel);KomfortRuntime.Observe(vessel,now);StationExperimentRuntime.Tick(vessel, now, electricalMode:false);KoffeeLonapse.EmergencyChanged(vessel,enabled);
    }
    /// <summary>
    /// Integrates air and health for one vessel from from to to. conditions is queried on every
    /// step, crewChanged gets the new crew count after a death, and suppliedDevice reports whether
    /// an emergency device really had supply.
    /// </summary>
    internal static void Advance(Vessel vessel, double from, double to, KomfortOptions komfort, Func<DeadlyConditions> conditions, Action<int> crewChanged, Func<uint, bool> suppliedDevice = null)
    {
      // The applying flag set below makes nested calls from death and crew events return here and
      // in Close and FlushAll.
      var owner = Current; if (owner == null || owner.applying) return;
      if (!owner.vessels.TryGetValue(vessel.id, out var entry)) { if (!OptionsAt(from).Enabled) return; Baseline(vessel, from); entry = owner.vessels[vessel.id]; }
      bool enabled = OptionsAt(from).Enabled && komfort.Enabled; owner.applying = true;
      try
      {
        // Starts at the later of from and the state's UT: from 100 with state UT 150 starts at
        // 150.
        double cursor = Math.Max(from, entry.State.UT);
        while (cursor < to)
        {
          // Invalid conditions or an empty crew skip the rest of the span by rebasing to to, with
          // no air or health change.
          var c = conditions(); if (!c.Valid) { entry.State.Rebase(to); return; }
          string[] members = Members(vessel); if (members.Length == 0) { entry.State.Rebase(to); return; }
          // Emergency air counts only if some enabled supplier was actually supplied during this
          // span.
          bool emergency = entry.State.Emergency && EmergencySupport.Capture(vessel).Any(d=>d.Enabled && (suppliedDevice?.Invoke(d.Id) ?? false)); bool sufficient = c.Sufficient || emergency; double end = to;
          foreach (string name in members)
          {
            // Crew without a record get one dated at the cursor, so no earlier time is charged to
            // them.
            if (!owner.health.ContainsKey(name)) owner.health.Add(name, new DeadlyHealth { UT = cursor }); var h = owner.health[name]; var air = vessel.isEVA ? owner.evas[name].Air : entry.State;
            bool breathing = vessel.isEVA ? owner.evas[name].Filter > 0 || c.Oxygen : sufficient;
            // A kerbal who cannot breathe dies once air and health are both used up; air 300 and
            // health 3600 at cursor 0 cap end at 3900.
            if (enabled && !breathing) { h.Recovering = false; end = Math.Min(end, cursor + air.Air + h.Points); }
            // A suit filter running out also ends the step, so the switch to outside air is taken
            // at the right time.
            if (enabled && vessel.isEVA && owner.evas[name].Filter > 0) end = Math.Min(end, cursor + owner.evas[name].Filter);
          }
          // Deaths already due are handled before stepping, so dead crew are not integrated.
          if (enabled) foreach (string name in members.Where(n => owner.health[n].Points <= 0)) Died(owner, vessel, entry, name, crewChanged);
          // A zero-length step reruns only when a death changed the crew count; otherwise the pass
          // ends.
          if (end <= cursor) { if (Members(vessel).Length != members.Length) continue; return; }
          // On EVA each living kerbal's own suit air is stepped and its filter drained by the step
          // length; the vessel state is just rebased to end.
          if (vessel.isEVA)
          {
            foreach (string name in members.Where(n => owner.health[n].Points > 0))
            { var suit = owner.evas[name]; bool filtered = suit.Filter > 0 || c.Oxygen; Step(suit.Air, new[] { name }, filtered, ref cursor, ref end, owner, entry, enabled); if (enabled) suit.Filter = Math.Max(0, suit.Filter - (end - cursor)); }
            entry.State.Rebase(end);
          }
          else Step(entry.State, members, sufficient, ref cursor, ref end, owner, entry, enabled);
          // After the step each member's health UT moves to end, critical notices are raised and
          // kerbals at zero health die.
          foreach (string name in members)
          {
            var h = owner.health[name]; h.UT = Math.Max(h.UT, end);
            // The critical notice fires once per crew member, at one hour of health or less, and
            // not while recovering. Health rising above Critical again clears the flag.
            if (enabled && h.Points <= DeadlyHealth.Critical && h.Points > 0 && !h.Recovering && !h.CriticalAnnounced) { h.CriticalAnnounced = true; entry.Raise(DeadlyNotice.Critical); }
            if (enabled && h.Points <= 0) Died(owner, vessel, entry, name, crewChanged);
          }
          // The next step starts where this one ended, so steps tile the span without gaps.
          cursor = end;
        }
      }
      finally { owner.applying = false; }
    }
    /// <summary>
    /// Removes a named kerbal from a loaded part or from an unloaded snapshot and marks them dead;
    /// returns false when the kerbal is not found, so no death is recorded.
    /// </summary>
    static bool Kill(Vessel vessel, string name)
    {
      ProtoCrewMember crew;
      if (vessel.loaded) { var part=vessel.parts.FirstOrDefault(p=>p.protoModuleCrew.Any(c=>c.name==name)); crew=part?.protoModuleCrew.FirstOrDefault(c=>c.name==name); if(part==null||crew==null)return false;
      if(crew.rosterStatus!=ProtoCrewMember.RosterStatus.Dead)crew.Die();
      part.RemoveCrewmember(crew); crew.rosterStatus=ProtoCrewMember.RosterStatus.Dead;
      // A kerbal on EVA is the whole vessel, so that part or vessel is destroyed too.
      if(vessel.isEVA&&part.State!=PartStates.DEAD)part.Die();}
      else { var part=vessel.protoVessel?.protoPartSnapshots.FirstOrDefault(p=>p.protoModuleCrew.Any(c=>c.name==name));crew=part?.protoModuleCrew.FirstOrDefault(c=>c.name==name);if(part==null||crew==null)return false;part.RemoveCrew(crew);vessel.RemoveCrew(crew);if(crew.rosterStatus!=ProtoCrewMember.RosterStatus.Dead)crew.Die();if(vessel.isEVA)vessel.Die();}
      return true;
    }
    /// <summary>
    /// Advances one air state over the step; the callback applies the exposure to every listed
    /// kerbal's health, and any notice the air state returns is queued on the entry.
    /// </summary>
    static void Step(DeadlyAirState air, string[] exposed, bool sufficient, ref double cursor, ref double end, DeadlyScenario owner, Entry entry, bool enabled)
      => entry.Raise(air.Advance(cursor, end, enabled, sufficient, (c, d, recovery) => { foreach (string n in exposed) owner.health[n].Apply(c, d, recovery); }));
    /// <summary>
    /// Records a death only if the kerbal was found and killed.
    /// </summary>
    static void Died(DeadlyScenario owner, Vessel vessel, Entry e, string name, Action<int> crewChanged)
    {
      var h=owner.health[name];if(!Kill(vessel,name))return;
      // Names join the first-death list only once per kerbal, separated by commas, so a later save
      // or repeat call does not add them twice.
      if(!h.DeathApplied){e.FirstDeath=string.IsNullOrEmpty(e.FirstDeath)?name:e.FirstDeath+", "+name;e.Raise(DeadlyNotice.FirstDeath);} h.DeathApplied=true;
      // The suit record is dropped, members recomputed, and CrewDirty makes Update fire a
      // vessel-modified event on the next frame.
      owner.evas.Remove(name);e.Members=Members(vessel);e.CrewDirty=true;crewChanged(e.Members.Length);
    }
    /// <summary>
    /// These lookups all go through Current, so they return false or null when processing is
    /// blocked.
    /// </summary>
    internal static bool Tracking(Guid vesselId)=>Current?.vessels.ContainsKey(vesselId)??false;
    internal static DeadlyAirState Read(Guid vesselId){Entry e=null;return Current?.vessels.TryGetValue(vesselId,out e)==true?e.State:null;}
    internal static DeadlyHealth Health(string name){DeadlyHealth h=null;return Current?.health.TryGetValue(name,out h)==true?h:null;}
    internal static DeadlyEva Eva(string name){DeadlyEva e=null;return Current?.evas.TryGetValue(name,out e)==true?e:null;}
    /// <summary>
    /// Health as a fraction of DeadlyHealth.Maximum, or null when off or unknown.
    /// </summary>
    internal static double? HealthFraction(string name)=>OptionsAt(Planetarium.GetUniversalTime()).Enabled&&Health(name)!=null?Health(name).Points/DeadlyHealth.Maximum:(double?)null;
    /// <summary>
    /// Uses the first member's suit air if any, else the vessel's; lastKnown is set when that air
    /// was last updated before now.
    /// </summary>
    internal static double? AirFraction(Guid id,out bool lastKnown){lastKnown=false;var owner=Current;if(!OptionsAt(Planetarium.GetUniversalTime()).Enabled||owner==null||!owner.vessels.TryGetValue(id,out var entry))return null;var air=entry.Members.Select(Eva).FirstOrDefault(s=>s!=null)?.Air??entry.State;if(!air.Initialized)return null;lastKnown=air.UT<Planetarium.GetUniversalTime();return air.Air/DeadlyAirState.AirMaximum;}
    internal static string Warning(Guid vesselId)
    {
      Entry entry=null;
      // Empty unless both features are on and either a non-emergency air episode is running or a
      // member's suit is in one.
      if(!(Current?.vessels.TryGetValue(vesselId,out entry)??false)||!OptionsAt(Planetarium.GetUniversalTime()).Enabled||!KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled||((entry.State.Emergency||!entry.State.Episode)&&!entry.Members.Any(n=>Eva(n)?.Air.Episode==true)))return"";
      return Localizer.Format("#Koffee_Deadly_Warning");
    }
    internal static string Display(Guid vesselId)
    {
      if(!OptionsAt(Planetarium.GetUniversalTime()).Enabled||Read(vesselId)==null)return"";
      var state=Read(vesselId);
      // Air at or below zero reads as Dangerous, at AirMaximum as Clean, anything between as
      // Deteriorating.
      return Localizer.Format("#Koffee_Health_Air"+(state.Air<=0?"Dangerous":state.Air>=DeadlyAirState.AirMaximum?"Clean":"Deteriorating"));
    }
    /// <summary>
    /// Runs per frame in the scenario's scenes once flight is ready, handling work queued during
    /// Advance outside its callbacks.
    /// </summary>
    public void Update()
    {
      if (Current != this || (HighLogic.LoadedScene == GameScenes.FLIGHT && !FlightGlobals.ready) || (HighLogic.LoadedScene != GameScenes.FLIGHT && HighLogic.LoadedScene != GameScenes.TRACKSTATION && HighLogic.LoadedScene != GameScenes.SPACECENTER)) return;
      // The filtered pairs are copied first because the loop body changes the flags it filtered
      // on.
      foreach (var pair in vessels.Where(p => p.Value.CrewDirty).ToArray())
      {
        pair.Value.CrewDirty = false;
        var vessel = FlightGlobals.Vessels.FirstOrDefault(v => v != null && v.id == pair.Key);
        if (vessel != null) GameEvents.onVesselWasModified.Fire(vessel);
      }
      foreach (var pair in vessels.Where(p => p.Value.Pending != DeadlyNotice.None || p.Value.ShortagePending).ToArray())
      {
        var entry = pair.Value;
        // A shortage that has ended with no emergency and no vessel or suit episode is dropped
        // before it can show.
        if (!entry.State.Emergency && !entry.State.Episode && !entry.Members.Any(n=>Eva(n)?.Air.Episode==true)) entry.ShortagePending = false;
        if (!entry.ShortagePending && entry.Pending == DeadlyNotice.None) continue;
        string message = entry.ShortagePending ? Localizer.Format("#Koffee_Health_NoticeShortage", entry.Name) : "";
        if (entry.Pending != DeadlyNotice.None) message += (message == "" ? "" : "\n") + Localizer.Format("#Koffee_Health_Notice" + entry.Pending, entry.Name, entry.FirstDeath);
        // Time warp is stopped so the player sees the popup before more time passes.
        if (TimeWarp.CurrentRateIndex > 0 || TimeWarp.CurrentRate > 1f) TimeWarp.SetRate(0, true, true);
        // The dialog name combines the vessel id and notice, so each vessel and notice kind gets
        // its own popup.
        PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new MultiOptionDialog("KoffeeDeadly" + pair.Key.ToString("N") + entry.Pending,
          message, Localizer.Format("#Koffee_Deadly_Settings"), HighLogic.UISkin, new DialogGUIButton(Localizer.Format("#autoLOC_190905"), delegate { })), false, HighLogic.UISkin);
        // Cleared after showing, so each notice shows once.
        entry.Pending = DeadlyNotice.None; entry.FirstDeath = ""; entry.ShortagePending = false;
      }
    }
    /// <summary>
    /// Writes vessels, health and suits as child nodes; old ones are removed first so repeated
    /// saves do not duplicate them.
    /// </summary>
    public override void OnSave(ConfigNode node)
    {
      base.OnSave(node);
      foreach (string name in new[] { "DEADLY_AIR", "DEADLY_HEALTH", "DEADLY_EVA" }) node.RemoveNodes(name);
      // Rejected nodes from the last load are written back as they were.
      foreach (var child in opaque) node.AddNode(child.CreateCopy());
      foreach (var pair in vessels)
      {
        var child = node.AddNode("DEADLY_AIR"); child.AddValue("id", pair.Key.ToString("N")); child.AddValue("name", pair.Value.Name); child.AddValue("pending", pair.Value.Pending.ToString()); child.AddValue("deaths", pair.Value.FirstDeath); child.AddValue("shortagePending", pair.Value.ShortagePending.ToString());
        foreach (string crew in pair.Value.Members) child.AddValue("crew", crew);
        // Only parts still owned by this vessel are written, so a part claimed by two entries is
        // saved once.
        foreach (uint part in pair.Value.Parts.Where(p=>partOrigins.TryGetValue(p,out Guid o)&&o==pair.Key)) child.AddValue("part", part.ToString(CultureInfo.InvariantCulture));
        DeadlyStateCodec.Write(child, pair.Value.State);
      }
      foreach (var pair in health)
      {
        // Health records are tagged schema 2; OnLoad rejects any other schema value.
        var child = node.AddNode("DEADLY_HEALTH"); child.AddValue("crew", pair.Key); child.AddValue("schema", "2"); DeadlyStateCodec.Number(child, "hp", pair.Value.Points);
        DeadlyStateCodec.Number(child, "ut", pair.Value.UT); child.AddValue("recovering", pair.Value.Recovering.ToString()); child.AddValue("dead", pair.Value.DeathApplied.ToString()); child.AddValue("criticalAnnounced", pair.Value.CriticalAnnounced.ToString());
      }
      foreach (var pair in evas)
      {
        var child = node.AddNode("DEADLY_EVA"); child.AddValue("crew", pair.Key); DeadlyStateCodec.Number(child, "filter", pair.Value.Filter); DeadlyStateCodec.Write(child, pair.Value.Air);
      }
    }
    /// <summary>
    /// Rebuilds all state from the node; anything that fails validation is preserved unchanged and
    /// blocks processing for this game.
    /// </summary>
    public override void OnLoad(ConfigNode node)
    {
      base.OnLoad(node); game=HighLogic.CurrentGame; current=this; vessels.Clear(); health.Clear(); evas.Clear(); partOrigins.Clear(); opaque.Clear(); blocked=false;
      foreach (var child in node.GetNodes("DEADLY_AIR"))
      {
        // Part ids must be plain digits, nonzero and unique within the node.
        var parts=new List<uint>(); bool ok=true; foreach(string value in child.GetValues("part"))
        {
          if(!uint.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out uint part)||part==0||parts.Contains(part))ok=false;else parts.Add(part);
        }
        string[] crew=child.GetValues("crew");
        // A vessel node is accepted only with exactly one of each key, a valid unused id, parts
        // not claimed by an earlier node, a defined notice, death names whenever the notice is
        // FirstDeath, and unique non-blank crew names.
        if (ok&&!parts.Any(partOrigins.ContainsKey) && DeadlyStateCodec.One(child,"id") && Guid.TryParseExact(child.GetValue("id"), "N", out Guid id) && id != Guid.Empty && !vessels.ContainsKey(id) && DeadlyStateCodec.TryRead(child, out var air) && DeadlyStateCodec.One(child,"name") && DeadlyStateCodec.One(child,"pending") && Enum.TryParse(child.GetValue("pending"), out DeadlyNotice notice) && Enum.IsDefined(typeof(DeadlyNotice), notice) && DeadlyStateCodec.One(child,"deaths") && (notice!=DeadlyNotice.FirstDeath||!string.IsNullOrWhiteSpace(child.GetValue("deaths"))) && DeadlyStateCodec.Boolean(child,"shortagePending",out bool shortage) && !crew.Any(string.IsNullOrWhiteSpace) && crew.Distinct(StringComparer.Ordinal).Count()==crew.Length)
        { vessels.Add(id, new Entry { State = air, Parts = parts.ToArray(), Members=crew, Name=child.GetValue("name"), Pending=notice, FirstDeath=child.GetValue("deaths"), ShortagePending=shortage }); foreach(uint part in parts)partOrigins.Add(part,id); }
        else Preserve(child);
      }
      // Health must be read before suits: suit nodes are accepted only for crew that already have
      // health.
      foreach (var child in node.GetNodes("DEADLY_HEALTH"))
      {
        string crew = child.GetValue("crew") ?? ""; var state = new DeadlyHealth();
        if (!DeadlyStateCodec.One(child,"crew")||string.IsNullOrWhiteSpace(crew) || health.ContainsKey(crew)
            || !DeadlyStateCodec.One(child,"schema")||child.GetValue("schema") != "2"
            || !DeadlyStateCodec.ReadNumber(child, "hp", DeadlyHealth.Maximum, out state.Points)
            || !DeadlyStateCodec.ReadNumber(child, "ut", double.MaxValue, out state.UT)
            || !DeadlyStateCodec.Boolean(child, "recovering", out state.Recovering)
            || !DeadlyStateCodec.Boolean(child, "dead", out state.DeathApplied)
            || !DeadlyStateCodec.Boolean(child, "criticalAnnounced", out state.CriticalAnnounced)) Preserve(child);
        else if (state.DeathApplied && state.Points != 0) Preserve(child);
        else health.Add(crew, state);
      }
      // The suit's air is rebuilt from the read state: started at its UT, then given its air and
      // episode.
      foreach (var child in node.GetNodes("DEADLY_EVA"))
      {
        string crew = child.GetValue("crew") ?? "";
        if (!DeadlyStateCodec.One(child,"crew")||!health.ContainsKey(crew) || evas.ContainsKey(crew) || !DeadlyStateCodec.TryRead(child, out var state) || !DeadlyStateCodec.ReadNumber(child, "filter", DeadlyEva.FilterMaximum, out double filter)) Preserve(child);
        else { var value = new DeadlyEva { Filter = filter }; value.Air.Start(state.UT); value.Air.Air = state.Air; value.Air.Episode = state.Episode; evas.Add(crew, value); }
      }
      // Every crew member named by a vessel must have a health record, or processing is blocked.
      if (vessels.Values.SelectMany(e => e.Members).Any(n => !health.ContainsKey(n))) { blocked = true; Debug.LogError("[Koffee] Missing personal Deadly state; processing disabled."); }
    }
    /// <summary>
    /// Keeps a copy for OnSave and blocks processing rather than guess at the data.
    /// </summary>
    void Preserve(ConfigNode child) { opaque.Add(child.CreateCopy()); blocked = true; Debug.LogError("[Koffee] Ambiguous Deadly save preserved; processing disabled."); }
    /// <summary>
    /// Per-vessel record: shared air state, last known members and parts, display name, and notices
    /// waiting for Update.
    /// </summary>
    sealed class Entry
    {
      internal DeadlyNotice Pending; internal bool CrewDirty; internal bool ShortagePending;
      internal DeadlyAirState State=new DeadlyAirState(); internal string[] Members=Array.Empty<string>(); internal uint[] Parts=Array.Empty<uint>();
      internal string Name = "", FirstDeath = "";
      /// <summary>
      /// A shortage is queued only outside emergency mode; other notices keep the highest enum
      /// value, so a later lower notice does not replace a pending higher one.
      /// </summary>
      internal void Raise(DeadlyNotice notice)
      {
        if (notice == DeadlyNotice.Shortage) { ShortagePending = !State.Emergency; return; }
        if (notice > Pending) Pending = notice;
      }
    }
  }
}
