/*
 * Bills electric charge for experiment, laboratory and service parts against each vessel's stock
 * resources, and estimates how many paid crew windows a work schedule would need.
 * StationStockPower.For returns a per-vessel session that remembers which part has already paid
 * for which time span. Begin, BeginLaboratory or BeginService open a Transaction, and its
 * Authorize draws only the unpaid share of each interval through a resource converter. Commit
 * records the paid spans, while Dispose without Commit refunds the charge that was drawn.
 * StationSupplyEstimator walks work spans through time, buying simulated windows of a fixed
 * duration wherever crew coverage runs out, and counts the purchases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace TalbeRel.Koffee {
    /// <summary>
    /// Session state for one vessel: the paid spans per part, kept separately for ordinary and
    /// service billing, plus the vessel, proto vessel, applies flag, last time and part topology
    /// that decide whether the session can be reused.
    /// </summary>
    internal sealed class StationStockPower {
        /// <summary>
        /// Keyed by vessel id; cleared whole when the current game object changes, and one entry at
        /// a time by Forget.
        /// </summary>
        private static readonly Dictionary<Guid, StationStockPower> sessions = new Dictionary<Guid, StationStockPower>();
        private static Game game;
        /// <summary>
        /// Reads the rate from the part's own ModuleKoffeePowerConsumer, falling back to the
        /// prefab's; a part with neither yields 0. A NaN, infinite or negative configured rate
        /// throws instead of being billed.
        /// </summary>
        internal static double Rate(Part part, bool laboratory = false) {
            ModuleKoffeePowerConsumer consumer = part.Modules.OfType<ModuleKoffeePowerConsumer>().FirstOrDefault() ?? part.partInfo?.partPrefab?.Modules.OfType<ModuleKoffeePowerConsumer>().FirstOrDefault();
            double rate = laboratory ? consumer?.laboratoryElectricChargePerSecond ?? 0 : consumer?.electricChargePerSecond ?? 0;
            if (!ExperimentContainerState.Finite(rate) || rate < 0) throw new InvalidOperationException("Invalid Koffee electrical rate.");
            return rate;
        }
        internal static void Clear() => sessions.Clear(); internal static void Forget(Vessel vessel) => sessions.Remove(vessel.id);
        private readonly bool applies;
        private PartModule context;
        internal static StationStockPower For(PartModule context, bool applies, double now) {
            // A different game object means the sessions belong to another game, so all are
            // dropped before use.
            if (!ReferenceEquals(game, HighLogic.CurrentGame)) { Clear(); game = HighLogic.CurrentGame; }
            Vessel vessel = context.vessel;
            // Fingerprint of the live parts, e.g. "12:7,15:9", so docking, undocking or losing a
            // part forces a fresh session.
            string topology = string.Join(",", vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).Select(p => p.persistentId.ToString() + ":" + p.flightID.ToString()));
            // A new session discards all paid spans; this happens when the vessel or proto vessel
            // object changed, the applies flag differs, time went backwards, or the topology
            // string changed.
            if (!sessions.TryGetValue(vessel.id, out StationStockPower session) || !ReferenceEquals(session.vessel, vessel) || !ReferenceEquals(session.proto, vessel.protoVessel) || session.applies != applies || session.lastUT > now || session.topology != topology) sessions[vessel.id] = session = new StationStockPower(context, applies);
            session.context = context;
            session.lastUT = now;
            session.topology = topology;
            // The pruning floor is the earliest last checkpoint among running, unfinished
            // experiments (now for one without a checkpoint), or now when none run; the lab
            // retention floor can lower it further.
            double floor = vessel.parts.SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>()).Where(m => m.State?.Status == ExperimentContainerStatus.Running && !m.State.WorkComplete()).Select(m => m.State.LastCheckpointUT ?? now).DefaultIfEmpty(now).Min();
            floor = Math.Min(floor, StationLaboratoryPower.RetentionFloor(vessel, now));
            // Spans ending before the floor are dropped from both the ordinary and the service
            // records.
            foreach (List<Range> ranges in session.paid.Values.Concat(session.servicePaid.Values)) ranges.RemoveAll(r => r.End < floor);
            return session;
        }
        /// <summary>
        /// Half-open span [Start, End). Rate is the multiplier recorded by a transaction or, after
        /// Commit, the part's rate times that multiplier; a Nominal span's rate is scaled by the
        /// current management factor when read back.
        /// </summary>
        internal readonly struct Range { internal readonly double Start, End, Rate; internal readonly bool Nominal; internal Range(double start,double end,double rate=0,bool nominal=false){Start=start;End=end;Rate=rate;Nominal=nominal;} internal bool Contains(double ut)=>Start<=ut&&ut<End; }
        /// <summary>
        /// One billing attempt over a set of consumer parts. Charge drawn by Process is tracked as
        /// debits so that Dispose can put it back unless Commit ran first.
        /// </summary>
        internal sealed class Transaction : IDisposable {
            private readonly StationStockPower owner;
            private readonly PartModule context;
            /// <summary>
            /// Set when an interval could not be fully powered, or when billing is suspended under
            /// the DBS policy.
            /// </summary>
            internal bool Blocked {
                get;
                private set;
            }
            internal bool ControlsWork => consumers.Values.Any(rate => rate > 0);
            private readonly List<Range> ranges = new List<Range>();
            /// <summary>
            /// Either owner.paid or owner.servicePaid, chosen by the service flag, so service
            /// billing never reads or offsets ordinary payments.
            /// </summary>
            private readonly Dictionary<Part,List<Range>> payments;
            private readonly List<KeyValuePair<PartResource,double>> debits = new List<KeyValuePair<PartResource,double>>(); private readonly EngineeringProcessingLease engineering = new EngineeringProcessingLease();
            private readonly List<EngineeringPowerDiagnostics.Sample> samples=new List<EngineeringPowerDiagnostics.Sample>();private bool committed; private readonly string engineer; private readonly double engineerSince; private readonly bool service;
            /// <summary>
            /// Service transactions get no controller: engineer stays empty and engineerSince is
            /// positive infinity, which disables the management factor in Authorize.
            /// </summary>
            internal Transaction(StationStockPower owner, Dictionary<Part,double> consumers, PartModule context, bool service=false){this.owner=owner;this.consumers=consumers;this.context=context;this.service=service;this.payments=service?owner.servicePaid:owner.paid;ExperimentManagerContext controller=service?null:ExperimentManagerService.Select(owner.vessel,Planetarium.GetUniversalTime(),false,out _,true);engineer=controller?.EngineerName??"";engineerSince=controller?.ValidSince??double.PositiveInfinity;}
            /// <summary>
            /// Returns how many seconds from the start of the interval were powered. The interval
            /// is cut into steps at engineer boundaries, at engineerSince and at every paid-span
            /// edge, so within a step both the factor and each part's already-paid rate are
            /// constant.
            /// </summary>
            internal double Authorize(double from,double to){
                if(!ExperimentContainerState.Finite(from)||!ExperimentContainerState.Finite(to)||from<0||to<from)throw new ArgumentException("Invalid electrical interval.");
                // When the session does not apply, the full interval is granted without drawing.
                // The exception is DBS being active with the station policy applying, which blocks
                // with zero seconds.
                if(!owner.applies){if(StationDbsIntegration.Active&&StationPowerPolicy.Applies(owner.vessel)){Blocked=true;return 0;}return to-from;}
                double cursor=from;
                // A factor below 1 shrinks the billed rate. Renewal windows are observed only when
                // the engineer is aboard, some consumer draws power, and the engineer's Systems
                // score yields a larger contribution under the first setting than under the
                // second.
                while(cursor<to){double factor=1;if(!string.IsNullOrEmpty(engineer)&&cursor>=engineerSince&&KomfortRuntime.Continuous(owner.vessel,cursor,to)){factor=EngineeringContribution.ManagementFactor(owner.vessel,engineer,cursor,false);ProtoCrewMember proto=owner.vessel.GetVesselCrew().FirstOrDefault(c=>c.name==engineer);if(proto!=null&&consumers.Values.Any(rate=>rate>0)&&KerbalSpecialtyScenario.TryGetEngineerProfile(engineer,out EngineerAffinityProfile candidateProfile)&&EngineeringSettingsLoader.Current.Contribution(candidateProfile.Score(EngineeringAffinity.Systems),true,KomfortRuntime.At(owner.vessel,cursor),false)>EngineeringSettingsLoader.Current.Contribution(candidateProfile.Score(EngineeringAffinity.Systems),false,KomfortRuntime.At(owner.vessel,cursor),false)){foreach(KaffeinatedWindow window in EngineeringRenewalCoordinator.CaptureWindows(proto).Where(w=>w.Contains(cursor)))EngineeringRenewalCoordinator.Observe(proto,window,engineering);}}
                    double next=service?to:Math.Min(to,EngineeringContribution.NextBoundary(owner.vessel,engineer,cursor));double unpaid=0;if(engineerSince>cursor)next=Math.Min(next,engineerSince);
                    // Only the gap between the wanted and the already-paid rate is charged.
                    // Example: parts A at 2 and B at 1 EC/s, factor 1, and A holding a paid span
                    // at rate 2 over the cursor: A adds 0 and B adds 1, so 1 EC/s is drawn.
                    foreach(var consumer in consumers){double already=0;if(payments.TryGetValue(consumer.Key,out List<Range> ranges))foreach(Range range in ranges){if(range.Contains(cursor))already=Math.Max(already,range.Nominal?range.Rate*factor:range.Rate);if(range.Start>cursor)next=Math.Min(next,range.Start);if(range.End>cursor)next=Math.Min(next,range.End);}unpaid+=Math.Max(0,consumer.Value*factor-already);}
                    // In the variable case the Komfort broker gets the unpaid rate divided by the
                    // factor plus a savings function, and the span stores multiplier 1 marked
                    // nominal. A step short of its length by more than 1e-9 sets Blocked and stops
                    // the loop, so the result ends at the shortfall.
                    bool variable=!service&&!string.IsNullOrEmpty(engineer)&&cursor>=engineerSince&&KomfortRuntime.Variable(owner.vessel,cursor,next)&&factor<1;double produced=Process(next-cursor,variable?unpaid/factor:unpaid,factor,cursor,variable);if(produced>0)ranges.Add(new Range(cursor,cursor+produced,variable?1:factor,variable));cursor+=produced;if(cursor+1e-9<next){Blocked=true;break;}cursor=next;}
                return cursor-from;
            }
            private readonly Dictionary<Part,double> consumers;
            /// <summary>
            /// A zero rate grants all seconds without touching resources. Flowing charge amounts
            /// are snapshotted first, and the finally block logs each decrease as a debit, so a
            /// throw after drawing still leaves a refundable record. Broker choice: Komfort
            /// wrapping DBS or stock, else DBS alone, else a plain converter. Granted seconds are
            /// capped by what the broker accepted or, for DBS, received divided by rate.
            /// </summary>
            private double Process(double seconds,double rate,double factor,double start,bool variable){if(!ExperimentContainerState.Finite(rate)||rate<0)throw new InvalidOperationException("Invalid total Koffee electrical rate.");if(rate==0)return seconds;PartResourceDefinition electric=PartResourceLibrary.Instance.GetDefinition("ElectricCharge");Dictionary<PartResource,double> before=context.vessel.parts.Where(p=>p!=null&&p.State!=PartStates.DEAD).Select(p=>p.Resources.GetFlowing(electric.id,true)).Where(r=>r!=null).Distinct().ToDictionary(r=>r,r=>r.amount);try{ConversionRecipe recipe=new ConversionRecipe();recipe.Inputs.Add(new ResourceRatio("ElectricCharge",rate,false,electric.resourceFlowMode));StationDbsResourceBroker dbs=StationDbsIntegration.Active?new StationDbsResourceBroker():null;KomfortVariablePowerBroker komfort=variable?new KomfortVariablePowerBroker(dbs??(IResourceBroker)new ResourceBroker(),rate,seconds,work=>rate*work*(1-EngineeringContribution.AverageSavings(owner.vessel,engineer,EngineeringAffinity.Systems,start,start+work))):null;ResourceConverter converter=komfort!=null?new ResourceConverter(komfort):dbs==null?new ResourceConverter():new ResourceConverter(dbs);EngineeringPowerDiagnostics.Sample sample=null;if(EngineeringPowerDiagnostics.Enabled&&!service){ConversionRecipe diagnosticRecipe=new ConversionRecipe();diagnosticRecipe.Inputs.Add(new ResourceRatio("ElectricCharge",rate/factor,false,electric.resourceFlowMode));bool coffee=EngineeringContribution.CoffeeAt(owner.vessel,engineer,start);int score=KerbalSpecialtyScenario.TryGetEngineerProfile(engineer,out EngineerAffinityProfile affinityProfile)?affinityProfile.Score(EngineeringAffinity.Systems):0;sample=EngineeringPowerDiagnostics.Begin(diagnosticRecipe,recipe,context.part,context,start,start+seconds,1f,"systems-unpaid-shared-group:"+string.Join(",",consumers.Keys.Select(p=>p.flightID)),engineer,EngineeringAffinity.Systems,score,owner.vessel.GetVesselCrew().FirstOrDefault(c=>c.name==engineer)?.experienceLevel??-1,coffee,KomfortRuntime.At(owner.vessel,start),1-factor);}double work;using(sample){if(sample!=null){sample.Deferred=true;samples.Add(sample);}work=converter.ProcessRecipe(seconds,recipe,context.part,context,1f).TimeFactor;if(sample!=null)sample.Complete(work);}if(komfort!=null)work=Math.Min(work,komfort.Accepted);else if(dbs!=null)work=Math.Min(work,dbs.Received/rate);if(!ExperimentContainerState.Finite(work)||work<0||work>seconds+1e-8)throw new InvalidOperationException("Stock returned invalid electrical seconds.");return Math.Min(seconds,work);}finally{foreach(KeyValuePair<PartResource,double> plan in before)if(plan.Key.amount<plan.Value)debits.Add(new KeyValuePair<PartResource,double>(plan.Key,plan.Value-plan.Key.amount));}}
            /// <summary>
            /// Each transaction span is copied to every consumer with its rate times the span
            /// multiplier; e.g. factor 0.8 and a part at 2 EC/s records 1.6. Calls after the first
            /// do nothing.
            /// </summary>
            internal void Commit(){if(committed)return;foreach(var consumer in consumers){if(!payments.TryGetValue(consumer.Key,out List<Range> ranges))payments.Add(consumer.Key,ranges=new List<Range>());ranges.AddRange(this.ranges.Select(range=>new Range(range.Start,range.End,consumer.Value*range.Rate,range.Nominal)));}committed=true;if(ranges.Count>0)engineering.MarkProgress();engineering.Complete(null);foreach(EngineeringPowerDiagnostics.Sample sample in samples)sample.Report("committed-research-billing-group");}
            /// <summary>
            /// Does nothing after Commit; otherwise the engineering lease is cancelled and each
            /// logged debit is added back to its resource.
            /// </summary>
            public void Dispose(){if(committed)return;engineering.Cancel();foreach(KeyValuePair<PartResource,double> undo in debits)undo.Key.amount+=undo.Value;debits.Clear();foreach(EngineeringPowerDiagnostics.Sample sample in samples)sample.Report("rollback-refunded-by-existing-transaction");}
        }
        internal static Dictionary<Part,double> Consumers(PartModule context,ModuleKoffeeExperiment experiment,StationExperimentDefinition definition,Part laboratory=null){
            // Takes the manager part, the experiment part and the required instrument, keeping
            // only live parts on the experiment's vessel. Distinct stops a part listed twice from
            // doubling its rate.
            Dictionary<Part,double> consumers=new Part[]{context.part,experiment.part,StationExperimentReadings.RequiredInstrument(definition,experiment.vessel,experiment.part)}.Where(p=>p!=null&&p.State!=PartStates.DEAD&&ReferenceEquals(p.vessel,experiment.vessel)&&experiment.vessel.parts.Contains(p)).Distinct().ToArray().ToDictionary(p=>p,p=>Rate(p));
            // When the laboratory is also one of those parts, the higher of its ordinary and
            // laboratory rates is used, not their sum.
            if(laboratory!=null&&laboratory.State!=PartStates.DEAD&&ReferenceEquals(laboratory.vessel,experiment.vessel)&&experiment.vessel.parts.Contains(laboratory))consumers[laboratory]=Math.Max(consumers.TryGetValue(laboratory,out double current)?current:0,Rate(laboratory,true));
            return consumers;
        }
        /// <summary>
        /// Bills under the session's stored manager module rather than the experiment module.
        /// </summary>
        internal Transaction Begin(ModuleKoffeeExperiment experiment,StationExperimentDefinition definition,Part laboratory=null)=>new Transaction(this,Consumers(context,experiment,definition,laboratory),context);
        internal Transaction BeginLaboratory(Part laboratory,PartModule caller)=>new Transaction(this,new Dictionary<Part,double>{[laboratory]=Rate(laboratory,true)},caller);
        internal Transaction BeginService(Part part,double rate,PartModule caller)=>new Transaction(this,new Dictionary<Part,double>{[part]=rate},caller,true);
        /// <summary>
        /// The vessel and proto vessel are held only for the identity comparisons in For.
        /// </summary>
        internal StationStockPower(PartModule manager, bool applies){context=manager;vessel=manager.vessel;proto=manager.vessel.protoVessel;this.applies=applies;} private readonly Vessel vessel;private readonly object proto;private double lastUT;private readonly Dictionary<Part,List<Range>> paid=new Dictionary<Part,List<Range>>();private readonly Dictionary<Part,List<Range>> servicePaid=new Dictionary<Part,List<Range>>();private string topology="";
    }
    internal readonly struct StationSupplyWork {
        internal readonly string Scientist, Engineer; internal readonly double StartUT, EndUT; internal readonly bool IncludeOptionalEngineer;
        internal StationSupplyWork(string scientist,string engineer,double start,double end,bool includeOptionalEngineer=false){Scientist=scientist;Engineer=engineer;StartUT=start;EndUT=end;IncludeOptionalEngineer=includeOptionalEngineer;}
    }
    internal sealed class StationSupplyEstimate {
        /// <summary>
        /// Engineer purchases are pooled into one count, while scientist purchases stay per name.
        /// </summary>
        internal IReadOnlyDictionary<string,int> ScientistPurchases {get;} internal int EngineerPurchases {get;} internal int TotalPurchases=>ScientistPurchases.Values.Sum()+EngineerPurchases;
        internal StationSupplyEstimate(Dictionary<string,int> scientists,int engineers){ScientistPurchases=new ReadOnlyDictionary<string,int>(scientists);EngineerPurchases=engineers;}
    }
    internal static class StationSupplyEstimator {
        /// <summary>
        /// Returns false, with a null estimate, for invalid input, a crew member acting as both
        /// scientist and engineer, a malformed paid window, or a schedule too long to simulate. The
        /// windows in paid are copied, not changed.
        /// </summary>
        internal static bool TryEstimate(IReadOnlyList<StationSupplyWork> work,IReadOnlyDictionary<string,IReadOnlyList<KaffeinatedWindow>> paid,double duration,out StationSupplyEstimate estimate) {
            estimate=null;
            if(!Finite(duration)||duration<=0||work==null||paid==null||work.Any(w=>string.IsNullOrEmpty(w.Scientist)||w.IncludeOptionalEngineer&&string.IsNullOrEmpty(w.Engineer)||w.Scientist==w.Engineer||!Finite(w.StartUT)||w.StartUT<0||!Finite(w.EndUT)||w.EndUT<w.StartUT))return false;
            HashSet<string> scientists=new HashSet<string>(work.Select(w=>w.Scientist),StringComparer.Ordinal),engineers=new HashSet<string>(work.Where(w=>w.IncludeOptionalEngineer).Select(w=>w.Engineer),StringComparer.Ordinal);if(scientists.Overlaps(engineers))return false;
            Dictionary<string,List<KaffeinatedWindow>> simulated=new Dictionary<string,List<KaffeinatedWindow>>(StringComparer.Ordinal);Dictionary<string,int> purchases=new Dictionary<string,int>(StringComparer.Ordinal),existing=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(string crewName in scientists.Concat(engineers)){List<KaffeinatedWindow> windows=paid.TryGetValue(crewName,out IReadOnlyList<KaffeinatedWindow> value)?value.ToList():new List<KaffeinatedWindow>();if(windows.Any(w=>!Finite(w.StartUT)||w.StartUT<0||!Finite(w.EndUT)||w.EndUT<=w.StartUT))return false;simulated.Add(crewName,windows);existing.Add(crewName,windows.Count);purchases.Add(crewName,0);}
            // Zero-length work is left out. The span check rejects schedules needing more than
            // 100000 windows of the given duration, and guard caps the loop at the same number of
            // steps.
            StationSupplyWork[] active=work.Where(w=>w.EndUT>w.StartUT).ToArray();double cursor=active.Select(w=>w.StartUT).DefaultIfEmpty(0).Min(),end=active.Select(w=>w.EndUT).DefaultIfEmpty(0).Max();if((end-cursor)/duration>100000)return false;int guard=0;
            while(cursor<end){if(++guard>100000)return false;double next=end;foreach(StationSupplyWork item in active){
                // next becomes the nearest event: a work item starting later, an item ending, a
                // future covered start, or a window end.
                if(item.StartUT>cursor){next=Math.Min(next,item.StartUT);continue;}if(item.EndUT<=cursor)continue;next=Math.Min(next,item.EndUT);
                // NextStart gives the cursor when the member is covered now or has no later
                // window, and otherwise the earliest later start. With an engineer the later of
                // the two values is taken, so both members must be ready.
                double nextCoveredBeginning=item.IncludeOptionalEngineer?Math.Max(NextStart(simulated[item.Scientist],cursor),NextStart(simulated[item.Engineer],cursor)):NextStart(simulated[item.Scientist],cursor);
                // If a paid window begins later, the simulation waits for it instead of buying.
                // Purchases happen only when each needed member is covered now or has nothing
                // later.
                if(nextCoveredBeginning>cursor){next=Math.Min(next,nextCoveredBeginning);continue;}
                // When no window covers the cursor, a window of length duration is bought starting
                // at the cursor. Only the slot at the crew member's original window count is
                // overwritten, so at most one simulated purchase is kept per crew member beyond the
                // supplied windows; each purchase still raises the count.
                foreach(string name in item.IncludeOptionalEngineer?new[]{item.Scientist,item.Engineer}:new[]{item.Scientist}){KaffeinatedWindow? window=At(simulated[name],cursor);if(window==null){double expiry=cursor+duration;if(!Finite(expiry)||expiry<=cursor)return false;window=new KaffeinatedWindow(cursor,expiry);int index=existing[name];if(simulated[name].Count==index)simulated[name].Add(window.Value);else simulated[name][index]=window.Value;purchases[name]++;}next=Math.Min(next,window.Value.EndUT);}}
                // A step that fails to advance would loop forever, so the estimate aborts.
                if(next<=cursor)return false;cursor=next;}
            estimate=new StationSupplyEstimate(scientists.ToDictionary(n=>n,n=>purchases[n],StringComparer.Ordinal),engineers.Sum(n=>purchases[n]));return true;
        }
        /// <summary>
        /// Returns the last containing window in list order, or null.
        /// </summary>
        static KaffeinatedWindow? At(List<KaffeinatedWindow> windows,double now) { KaffeinatedWindow? found=null;foreach(KaffeinatedWindow window in windows)if(window.Contains(now))found=window;return found; }
        static double NextStart(List<KaffeinatedWindow> windows,double now) { if(At(windows,now).HasValue)return now;double best=double.PositiveInfinity;foreach(KaffeinatedWindow window in windows)if(window.StartUT>now)best=Math.Min(best,window.StartUT);return double.IsPositiveInfinity(best)?now:best; }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
    }
}
