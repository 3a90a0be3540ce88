// Replacement of the background-resource mod: the vessel module that keeps an unloaded vessel's resources flowing
// between changepoints, and the small types it hands to behaviours and listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Collections;
using BackgroundResourceProcessing.Converter;
using BackgroundResourceProcessing.Core;

namespace BackgroundResourceProcessing
{
    // The game has a global ResourceConverter of its own.
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;

    public struct ChangepointEvent
    {
        public double LastChangepoint;
        public double CurrentChangepoint;
    }

    public class VesselState
    {
        public double CurrentTime;
    }

    public class ConverterResources
    {
        public List<ResourceRatio> Inputs { get; set; } = new List<ResourceRatio>();
        public List<ResourceRatio> Outputs { get; set; } = new List<ResourceRatio>();
        public double NextChangepoint { get; set; } = double.PositiveInfinity;
    }

    public struct AddConverterOptions
    {
        /// <summary>The converter may use every inventory of the vessel, whatever part or flow mode.</summary>
        public bool LinkToAll;
    }

    /// <summary>
    /// While its vessel is unloaded, holds the vessel's inventories (one per resource per part, plus those that stock
    /// modules keep) and converters (one per part module with a behaviour, plus those added by other code), and runs
    /// them: at each changepoint every behaviour gives its recipe, the solver (on a worker thread) picks each converter's rate, and the
    /// amounts move at those rates until the next changepoint, when a behaviour asks for one or an inventory empties
    /// or fills. The amounts are written back into the saved part resources at each step.
    ///
    /// When the vessel unloads (Vessel.Unload calls OnUnloadVessel while the parts still exist, after the saved
    /// snapshot is taken), the processor records the vessel and fires onVesselRecord. A vessel that is unloaded and
    /// was never recorded (loaded from a save without this module's state) is recorded from its saved parts on first
    /// use, its module converters read from each part type's modules with the part's saved values. When the vessel loads (OnLoadVessel, before onVesselLoaded), the processor
    /// catches up to now, writes the amounts into the live parts, fires onVesselRestore and forgets the record.
    /// Update advances the state when the next changepoint has come or something marked it dirty. The state is kept in
    /// the saved vessel's VESSELMODULES node after each change, so scene switches and saves carry it.
    /// </summary>
    public class BackgroundResourceProcessor : VesselModule
    {
        public static readonly EventData<BackgroundResourceProcessor> onVesselRecord = new EventData<BackgroundResourceProcessor>("onVesselRecord");
        public static readonly EventData<BackgroundResourceProcessor, ChangepointEvent> onStateUpdate = new EventData<BackgroundResourceProcessor, ChangepointEvent>("onStateUpdate");
        public static readonly EventData<BackgroundResourceProcessor> onVesselRestore = new EventData<BackgroundResourceProcessor>("onVesselRestore");

        static readonly BackgroundGenericConverter Generic = new BackgroundGenericConverter();
        readonly List<ResourceConverter> converters = new List<ResourceConverter>();
        readonly List<ResourceInventory> inventories = new List<ResourceInventory>();
        bool recorded, dirty, suppressNoProgress, running;
        double backoff = 1;

        public IReadOnlyList<ResourceConverter> Converters => converters;
        public IReadOnlyList<ResourceInventory> Inventories => inventories;
        public double LastChangepoint { get; private set; }
        public double NextChangepoint { get; private set; } = double.PositiveInfinity;

        public VesselState GetVesselState(double time) => new VesselState { CurrentTime = time };
        /// <summary>The rates are out of date: they are recomputed on the next update (the state is stored at once, so
        /// a scene switch before then keeps what was changed).</summary>
        public void MarkDirty()
        {
            dirty = true;
            if (recorded && !running) Store();
        }
        /// <summary>The next recompute that asks for another one at the same instant is expected and not an error.</summary>
        public void SuppressNoProgressError() => suppressNoProgress = true;

        public void AddConverter(ResourceConverter converter, AddConverterOptions options)
        {
            if (converter == null || converters.Contains(converter)) return;
            converter.LinkToAll = options.LinkToAll;
            if (converter.Behaviour != null && converter.Behaviour.Vessel == null) converter.Behaviour.Vessel = Vessel;
            converters.Add(converter);
            dirty = true;
            Store();
        }

        /// <summary>Brings the unloaded vessel's state up to now: through every changepoint that has come, then at now.</summary>
        public void UpdateBackgroundState()
        {
            if (Vessel == null || Vessel.loaded) return;
            if (running) { dirty = true; return; }
            EnsureRecorded();
            if (!recorded) return;
            Run(Planetarium.GetUniversalTime());
            Store();
        }

        void Update()
        {
            if (Vessel == null || Vessel.loaded) return;
            EnsureRecorded();
            if (recorded && !running && (dirty || Planetarium.GetUniversalTime() >= NextChangepoint)) UpdateBackgroundState();
        }

        public override void OnUnloadVessel() => Record();

        public override void OnLoadVessel() => Restore();

        // ---- record and restore ----

        void EnsureRecorded()
        {
            if (!recorded && Vessel != null && !Vessel.loaded && Vessel.protoVessel != null) Record();
        }

        void Record()
        {
            var vessel = Vessel;
            if (vessel?.protoVessel == null) return;
            double now = Planetarium.GetUniversalTime();
            // Converters that other code added before the record stay; those of part modules are made anew.
            converters.RemoveAll(c => c.FlightId.HasValue);
            inventories.Clear();
            recorded = true; dirty = true; suppressNoProgress = false; backoff = 1;
            LastChangepoint = NextChangepoint = now;
            foreach (var part in vessel.protoVessel.protoPartSnapshots)
                foreach (var r in part.resources)
                    inventories.Add(new ResourceInventory { ResourceName = r.resourceName, FlightId = part.flightID, Amount = r.amount, OriginalAmount = r.amount, MaxAmount = r.maxAmount, Snapshot = r });
            // The live parts' modules, or those of each saved part's type (read with the part's saved values).
            var modules = vessel.loaded
                ? vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.Select(m => (saved: (ProtoPartSnapshot)null, module: m)))
                : vessel.protoVessel.protoPartSnapshots.Where(p => p.partPrefab != null && p.state != PartStates.DEAD).SelectMany(p => p.partPrefab.Modules.Select(m => (saved: p, module: m)));
            foreach (var (saved, module) in modules.ToArray())
            {
                ModuleBehaviour found;
                try { found = saved == null ? Generic.GetBehaviour(module) : Generic.SavedBehaviour(saved, module); }
                catch (Exception e) { LogUtil.Error("Behaviour of " + module.moduleName + " on " + module.part.partInfo?.name + " failed: " + e); continue; }
                if (found?.Behaviour == null) continue;
                found.Behaviour.Vessel = vessel;
                if (string.IsNullOrEmpty(found.Behaviour.SourceModule)) found.Behaviour.SourceModule = module.moduleName;
                var converter = new ResourceConverter(found.Behaviour) { FlightId = BackgroundGenericConverter.FlightId(saved, module), ModuleId = BackgroundGenericConverter.ModuleId(saved, module) };
                converter.PullModules.AddRange(found.PullModules.Select(m => BackgroundGenericConverter.ModuleId(saved, m)));
                converter.PushModules.AddRange(found.PushModules.Select(m => BackgroundGenericConverter.ModuleId(saved, m)));
                converters.Add(converter);
                foreach (var inventory in found.Inventories)
                {
                    if (inventories.Any(i => i.FlightId == inventory.FlightId && i.ModuleId == inventory.ModuleId && i.ResourceName == inventory.ResourceName)) continue;
                    inventory.ModuleSnapshot = ModuleSnapshot(inventory);
                    inventories.Add(inventory);
                }
            }
            Store();
            onVesselRecord.Fire(this);
            Store();
        }

        void Restore()
        {
            if (!recorded) return;
            var vessel = Vessel;
            Run(Planetarium.GetUniversalTime());
            foreach (var inventory in inventories)
            {
                var part = vessel.parts.FirstOrDefault(p => p != null && p.flightID == inventory.FlightId);
                if (part == null) continue;
                if (!inventory.ModuleId.HasValue)
                {
                    var live = part.Resources[inventory.ResourceName];
                    if (live != null) live.amount = Math.Max(0, Math.Min(inventory.Amount, live.maxAmount));
                }
                else
                {
                    var module = part.Modules.FirstOrDefault(m => m.PersistentId == inventory.ModuleId.Value);
                    if (module != null && inventory.ModuleKey != null) BackgroundGenericConverter.Write(module, inventory.ModuleKey, inventory.Amount);
                }
            }
            onVesselRestore.Fire(this);
            converters.Clear();
            inventories.Clear();
            recorded = false; dirty = false;
            NextChangepoint = double.PositiveInfinity;
            Store();
        }

        ProtoPartModuleSnapshot ModuleSnapshot(ResourceInventory inventory)
        {
            var part = Vessel?.protoVessel?.protoPartSnapshots.FirstOrDefault(p => p.flightID == inventory.FlightId);
            if (part == null) return null;
            string id = inventory.ModuleId?.ToString(CultureInfo.InvariantCulture);
            return part.modules.FirstOrDefault(m => m.moduleValues?.GetValue("persistentId") == id)
                ?? part.modules.FirstOrDefault(m => m.moduleName == inventory.ModuleName);
        }

        // ---- stepping ----

        void Run(double now)
        {
            running = true;
            try
            {
                // Changes made to the saved amounts by others since the last write are taken in.
                foreach (var inventory in inventories)
                {
                    double saved = inventory.SavedAmount;
                    if (saved == inventory.OriginalAmount) continue;
                    inventory.Amount = Math.Max(0, Math.Min(inventory.MaxAmount, inventory.Amount + saved - inventory.OriginalAmount));
                    inventory.WriteBack();
                    dirty = true;
                }
                int sameInstant = 0;
                for (int step = 0; step < 10000; step++)
                {
                    double t = Math.Max(LastChangepoint, Math.Min(NextChangepoint, now));
                    bool atNow = t >= now;
                    Advance(t);
                    Recompute(t);
                    if (NextChangepoint > t) { backoff = 1; sameInstant = 0; if (atNow) return; continue; }
                    // A recompute asked for another one at the same instant.
                    if (suppressNoProgress && ++sameInstant <= 16) { suppressNoProgress = false; continue; }
                    suppressNoProgress = false;
                    LogUtil.Error("Vessel " + Vessel.vesselName + " (" + Vessel.id + ") made no progress at UT " + t.ToString("R", CultureInfo.InvariantCulture) +
                                  "; trying again in " + backoff.ToString(CultureInfo.InvariantCulture) + " s.");
                    NextChangepoint = t + backoff;
                    backoff = Math.Min(backoff * 2, 86400);
                    sameInstant = 0;
                    if (atNow) return;
                }
                dirty = true;
            }
            finally { running = false; }
        }

        /// <summary>Moves the amounts at the current rates up to time t, writes them back, and fires onStateUpdate when time passed.</summary>
        void Advance(double t)
        {
            double last = LastChangepoint, dt = t - last;
            if (dt > 0)
            {
                foreach (var inventory in inventories)
                {
                    double amount = inventory.Amount + inventory.Rate * dt, eps = 1e-9 * Math.Max(1, inventory.MaxAmount);
                    if (amount < eps) amount = 0;
                    if (amount > inventory.MaxAmount - eps) amount = Math.Max(0, inventory.MaxAmount);
                    inventory.Amount = amount;
                }
                foreach (var converter in converters) if (converter.Rate > 0) converter.ActiveTime += dt;
            }
            foreach (var inventory in inventories) inventory.WriteBack();
            LastChangepoint = t;
            if (dt > 0) onStateUpdate.Fire(this, new ChangepointEvent { LastChangepoint = last, CurrentChangepoint = t });
        }

        /// <summary>Asks every behaviour for its recipe at t, solves the rates, and sets the next changepoint.</summary>
        void Recompute(double t)
        {
            var state = GetVesselState(t);
            foreach (var converter in converters.ToArray())
            {
                ConverterResources resources = null;
                try { resources = converter.Behaviour?.GetResources(state); }
                catch (Exception e) { LogUtil.Error("GetResources of " + converter.Behaviour?.GetType().Name + " failed: " + e); }
                converter.Inputs.Clear();
                converter.Outputs.Clear();
                Merge(converter.Inputs, resources?.Inputs);
                Merge(converter.Outputs, resources?.Outputs);
                double next = resources?.NextChangepoint ?? double.PositiveInfinity;
                converter.NextChangepoint = double.IsNaN(next) ? double.PositiveInfinity : next;
            }
            // The solver works on the recorded data alone, on a worker thread; the processor waits for its answer.
            double untilInventory = Task.Run(Solve).GetAwaiter().GetResult();
            var evt = new ConverterBehaviour.RateCalculatedEvent { CurrentTime = t };
            foreach (var converter in converters.ToArray())
            {
                try { converter.Behaviour?.OnRatesComputed(this, converter, evt); }
                catch (Exception e) { LogUtil.Error("OnRatesComputed of " + converter.Behaviour?.GetType().Name + " failed: " + e); }
            }
            double next2 = t + untilInventory;
            foreach (var converter in converters) next2 = Math.Min(next2, converter.NextChangepoint);
            NextChangepoint = double.IsNaN(next2) ? t : Math.Max(t, next2);
            dirty = false;
        }

        static void Merge(Dictionary<string, ResourceRatio> into, List<ResourceRatio> ratios)
        {
            if (ratios == null) return;
            foreach (var r in ratios)
            {
                if (string.IsNullOrEmpty(r.ResourceName) || double.IsNaN(r.Ratio)) continue;
                into[r.ResourceName] = into.TryGetValue(r.ResourceName, out var had)
                    ? new ResourceRatio(r.ResourceName, had.Ratio + r.Ratio, had.DumpExcess && r.DumpExcess, had.FlowMode) : r;
            }
        }

        // ---- the solver ----

        /// <summary>Whether the converter's ratio can use the inventory: same resource, not locked, and in reach (every
        /// inventory when linked to all; a module's inventory only from that module or the modules named for it; a
        /// part's inventory anywhere on the vessel, or only on the converter's part for resources that do not flow).</summary>
        static bool Reaches(ResourceConverter converter, ResourceInventory inventory, ResourceRatio ratio, bool push)
        {
            if (inventory.ResourceName != ratio.ResourceName || inventory.Locked) return false;
            if (converter.LinkToAll) return true;
            if (inventory.ModuleId.HasValue)
                return inventory.ModuleId == converter.ModuleId || (push ? converter.PushModules : converter.PullModules).Contains(inventory.ModuleId.Value);
            var mode = ratio.FlowMode == ResourceFlowMode.NULL
                ? PartResourceLibrary.Instance.GetDefinition(ratio.ResourceName)?.resourceFlowMode ?? ResourceFlowMode.ALL_VESSEL : ratio.FlowMode;
            return mode == ResourceFlowMode.NO_FLOW || mode == ResourceFlowMode.NULL ? inventory.FlightId == converter.FlightId : true;
        }

        /// <summary>
        /// Inventories of a resource that a converter can reach together form one pool. A converter that lacks a
        /// place to draw an input from or to put an output in runs at 0. An empty pool can give no more than is put
        /// into it, and a full pool take no more than is drawn from it (outputs that dump excess spill instead).
        /// Higher-priority converters are served first; converters of one priority that share a shortage are slowed
        /// to the same fraction, the others run at full rate. Sets each converter's Rate, Pull and Push and each
        /// inventory's rate (a draining pool drains its inventories in proportion to what they hold, a filling one
        /// fills them in proportion to their room), and returns the time until the first pool empties or fills.
        /// </summary>
        double Solve()
        {
            int n = inventories.Count, m = converters.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            var inputs = new List<(int converter, double ratio, int pool)>[m];
            var outputs = new List<(int converter, double ratio, bool dump, int pool)>[m];
            var rate = new double[m];
            var first = new Dictionary<(int, string, bool), int>();
            for (int c = 0; c < m; c++)
            {
                var converter = converters[c];
                converter.Pull = new BitSet(n);
                converter.Push = new BitSet(n);
                foreach (var side in new[] { false, true })
                    foreach (var ratio in (side ? converter.Outputs : converter.Inputs).Values)
                        for (int i = 0; i < n; i++)
                        {
                            if (!Reaches(converter, inventories[i], ratio, side)) continue;
                            if (side) converter.Push[i] = true; else converter.Pull[i] = true;
                            if (first.TryGetValue((c, ratio.ResourceName, side), out int j)) parent[Find(i)] = Find(j);
                            else first[(c, ratio.ResourceName, side)] = i;
                        }
            }
            for (int c = 0; c < m; c++)
            {
                rate[c] = 1;
                inputs[c] = new List<(int, double, int)>();
                outputs[c] = new List<(int, double, bool, int)>();
                foreach (var r in converters[c].Inputs.Values)
                {
                    int pool = first.TryGetValue((c, r.ResourceName, false), out int i) ? i : -1;
                    if (pool < 0) { if (r.Ratio > 0) rate[c] = 0; continue; }
                    inputs[c].Add((c, Math.Max(0, r.Ratio), pool));
                }
                foreach (var r in converters[c].Outputs.Values)
                {
                    int pool = first.TryGetValue((c, r.ResourceName, true), out int i) ? i : -1;
                    if (pool < 0) { if (r.Ratio > 0 && !r.DumpExcess) rate[c] = 0; continue; }
                    outputs[c].Add((c, Math.Max(0, r.Ratio), r.DumpExcess, pool));
                }
            }
            var takes = inputs.SelectMany(l => l).Select(x => (x.converter, x.ratio, pool: Find(x.pool))).ToList();
            var gives = outputs.SelectMany(l => l).Select(x => (x.converter, x.ratio, x.dump, pool: Find(x.pool))).ToList();
            var pools = takes.Select(x => x.pool).Concat(gives.Select(x => x.pool)).Distinct().ToList();
            var held = new Dictionary<int, double>();
            var room = new Dictionary<int, double>();
            foreach (int p in pools) { held[p] = 0; room[p] = 0; }
            for (int i = 0; i < n; i++)
                if (held.ContainsKey(Find(i))) { held[Find(i)] += inventories[i].Amount; room[Find(i)] += inventories[i].MaxAmount; }
            bool Empty(int p) => held[p] <= 1e-9 * Math.Max(1, room[p]);
            bool Full(int p) => held[p] >= room[p] - 1e-9 * Math.Max(1, room[p]);

            // Each empty pool must get at least what is drawn from it, each full pool must take at least what is put
            // into it without spilling: sum over converters of coefficient * rate <= 0.
            var constraints = new List<double[]>();
            foreach (int p in pools)
            {
                if (Empty(p))
                {
                    var k = new double[m];
                    foreach (var x in takes.Where(x => x.pool == p)) k[x.converter] += x.ratio;
                    foreach (var x in gives.Where(x => x.pool == p)) k[x.converter] -= x.ratio;
                    constraints.Add(k);
                }
                if (Full(p))
                {
                    var k = new double[m];
                    foreach (var x in gives.Where(x => x.pool == p && !x.dump)) k[x.converter] += x.ratio;
                    foreach (var x in takes.Where(x => x.pool == p)) k[x.converter] -= x.ratio;
                    constraints.Add(k);
                }
            }
            // Converters that only help every constraint run at full rate. Then priority by priority, highest first,
            // with the lower ones still stopped: the converters of one priority rise together from 0 until a
            // constraint binds; those that push it are held there, the others rise on, up to 1.
            var done = new bool[m];
            for (int c = 0; c < m; c++)
            {
                done[c] = rate[c] == 0 || constraints.All(k => k[c] <= 0);
                if (rate[c] != 0 && !done[c]) rate[c] = 0;
            }
            foreach (int level in converters.Select(c => c.Priority).Distinct().OrderByDescending(l => l))
            {
                var free = Enumerable.Range(0, m).Where(c => converters[c].Priority == level && !done[c]).ToList();
                while (free.Count > 0)
                {
                    double best = 1;
                    var binding = new List<double[]>();
                    foreach (var k in constraints)
                    {
                        double slope = free.Sum(c => k[c]);
                        if (slope <= 1e-15) continue;
                        double fixedPart = Enumerable.Range(0, m).Where(c => !free.Contains(c)).Sum(c => k[c] * rate[c]);
                        double lambda = Math.Max(0, -fixedPart / slope);
                        if (lambda < best - 1e-12) { best = lambda; binding.Clear(); binding.Add(k); }
                        else if (lambda <= best + 1e-12 && best < 1) binding.Add(k);
                    }
                    foreach (int c in free) rate[c] = best;
                    if (best >= 1) break;
                    free.RemoveAll(c => binding.Any(k => k[c] > 0));
                }
            }

            for (int c = 0; c < m; c++) converters[c].Rate = rate[c];
            foreach (var inventory in inventories) inventory.Rate = 0;
            double until = double.PositiveInfinity;
            foreach (int p in pools)
            {
                double net = gives.Where(x => x.pool == p).Sum(x => rate[x.converter] * x.ratio) - takes.Where(x => x.pool == p).Sum(x => rate[x.converter] * x.ratio);
                if (Full(p)) net = Math.Min(net, 0);
                if (Empty(p)) net = Math.Max(net, 0);
                if (net == 0) continue;
                double space = room[p] - held[p];
                for (int i = 0; i < n; i++)
                {
                    if (Find(i) != p) continue;
                    var inventory = inventories[i];
                    inventory.Rate = net < 0 ? net * inventory.Amount / held[p] : space > 0 ? net * (inventory.MaxAmount - inventory.Amount) / space : 0;
                }
                until = Math.Min(until, net < 0 ? held[p] / -net : space / net);
            }
            if (Settings.DebugLogging)
                LogUtil.Log("Vessel " + Vessel.vesselName + " at UT " + LastChangepoint.ToString("R", CultureInfo.InvariantCulture) + ": " +
                            string.Join(", ", converters.Select(c => (c.Behaviour?.GetType().Name ?? "?") + (string.IsNullOrEmpty(c.Behaviour?.SourceModule) ? "" : " (" + c.Behaviour.SourceModule + ")") +
                                " " + c.Rate.ToString("0.####", CultureInfo.InvariantCulture))) +
                            "; an inventory empties or fills in " + until.ToString("0.###", CultureInfo.InvariantCulture) + " s.");
            return until;
        }

        // ---- persistence ----

        /// <summary>Keeps the saved vessel's copy of this module's state up to date.</summary>
        void Store()
        {
            var saved = Vessel?.protoVessel?.vesselModules;
            if (saved == null) return;
            var node = new ConfigNode(GetType().Name);
            Save(node);
            saved.RemoveNodes(GetType().Name);
            saved.AddNode(node);
        }

        protected override void OnSave(ConfigNode node)
        {
            node.AddValue("recorded", recorded);
            if (!recorded) return;
            node.AddValue("lastChangepoint", LastChangepoint);
            node.AddValue("nextChangepoint", NextChangepoint);
            node.AddValue("dirty", dirty);
            foreach (var inventory in inventories)
            {
                var n = node.AddNode("INVENTORY");
                n.AddValue("resourceName", inventory.ResourceName);
                n.AddValue("flightId", inventory.FlightId);
                if (inventory.ModuleId.HasValue)
                {
                    n.AddValue("moduleId", inventory.ModuleId.Value);
                    n.AddValue("moduleName", inventory.ModuleName);
                    n.AddValue("moduleKey", inventory.ModuleKey);
                }
                n.AddValue("amount", inventory.Amount);
                n.AddValue("originalAmount", inventory.OriginalAmount);
                n.AddValue("maxAmount", inventory.MaxAmount);
                n.AddValue("rate", inventory.Rate);
            }
            foreach (var converter in converters)
            {
                if (converter.Behaviour == null) continue;
                var n = node.AddNode("CONVERTER");
                if (converter.FlightId.HasValue) n.AddValue("flightId", converter.FlightId.Value);
                if (converter.ModuleId.HasValue) n.AddValue("moduleId", converter.ModuleId.Value);
                n.AddValue("priority", converter.Priority);
                n.AddValue("nextChangepoint", converter.NextChangepoint);
                n.AddValue("rate", converter.Rate);
                n.AddValue("activeTime", converter.ActiveTime);
                n.AddValue("linkToAll", converter.LinkToAll);
                foreach (var id in converter.PullModules) n.AddValue("pullModule", id);
                foreach (var id in converter.PushModules) n.AddValue("pushModule", id);
                converter.Behaviour.Save(n.AddNode("BEHAVIOUR"));
            }
        }

        protected override void OnLoad(ConfigNode node)
        {
            converters.Clear();
            inventories.Clear();
            bool.TryParse(node.GetValue("recorded"), out recorded);
            if (!recorded) { NextChangepoint = double.PositiveInfinity; return; }
            LastChangepoint = Number(node, "lastChangepoint");
            NextChangepoint = Number(node, "nextChangepoint");
            bool.TryParse(node.GetValue("dirty"), out dirty);
            foreach (var n in node.GetNodes("INVENTORY"))
            {
                var inventory = new ResourceInventory
                {
                    ResourceName = n.GetValue("resourceName"), FlightId = (uint)Number(n, "flightId"),
                    ModuleId = n.HasValue("moduleId") ? (uint)Number(n, "moduleId") : (uint?)null,
                    ModuleName = n.GetValue("moduleName"), ModuleKey = n.GetValue("moduleKey"),
                    Amount = Number(n, "amount"), OriginalAmount = Number(n, "originalAmount"), MaxAmount = Number(n, "maxAmount"), Rate = Number(n, "rate")
                };
                var part = Vessel?.protoVessel?.protoPartSnapshots.FirstOrDefault(p => p.flightID == inventory.FlightId);
                if (inventory.ModuleId.HasValue) inventory.ModuleSnapshot = ModuleSnapshot(inventory);
                else inventory.Snapshot = part?.resources.FirstOrDefault(r => r.resourceName == inventory.ResourceName);
                inventories.Add(inventory);
            }
            foreach (var n in node.GetNodes("CONVERTER"))
            {
                var b = n.GetNode("BEHAVIOUR");
                var behaviour = b == null ? null : ConverterBehaviour.Load(b, Vessel);
                if (behaviour == null) continue;
                var converter = new ResourceConverter(behaviour)
                {
                    FlightId = n.HasValue("flightId") ? (uint)Number(n, "flightId") : (uint?)null,
                    ModuleId = n.HasValue("moduleId") ? (uint)Number(n, "moduleId") : (uint?)null,
                    Priority = (int)Number(n, "priority"), NextChangepoint = Number(n, "nextChangepoint"),
                    Rate = Number(n, "rate"), ActiveTime = Number(n, "activeTime")
                };
                bool.TryParse(n.GetValue("linkToAll"), out converter.LinkToAll);
                converter.PullModules.AddRange(n.GetValues("pullModule").Select(v => (uint)Number(v)));
                converter.PushModules.AddRange(n.GetValues("pushModule").Select(v => (uint)Number(v)));
                converters.Add(converter);
            }
        }

        static double Number(ConfigNode node, string key) => Number(node.GetValue(key));
        static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }
}
