/*
 * Computes per-part electrical demand for Koffee station modules and publishes it to
 * ModuleKoffeePowerConsumer fields, and runs the lid-opening step that precedes solar experiment
 * starts. Capture combines experiment, lab and komfort rates, Refresh writes them into each
 * consumer module, and Editor gives the editor figure. StationExperimentAnimationPreparation keeps
 * one pending attempt per experiment container. Begin snapshots the vessel and scene, and Update
 * cancels the attempt when anything changes, or starts the experiment once the lid is open and
 * solar data can be read. The background driver ticks experiments twice per real second in the
 * tracking station and space centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Localization;
namespace TalbeRel.Koffee {
internal static class StationElectricalDemand {
    /// <summary>
    /// Takes the larger of the two stock rates, then adds the komfort service rate.
    /// </summary>
    internal static double Editor(Part part)=>Math.Max(StationStockPower.Rate(part,false),StationStockPower.Rate(part,true))+KomfortRuntime.ServiceRate(part);
    internal static Dictionary<Part,double> Capture(Vessel vessel) {
        // An empty result means no demand, and Refresh then writes zero for every consumer.
        var result=new Dictionary<Part,double>();if(vessel==null||!vessel.loaded||!StationPowerPolicy.Applies(vessel))return result;
        double now=Planetarium.GetUniversalTime();ExperimentManagerContext manager;bool hasCrew;StationExperimentPauseReason pause;
        manager=ExperimentManagerService.Select(vessel,now,false,out pause,true);
        if(manager?.Part!=null){
            // First throws if the manager's part lacks a ModuleKoffeeExperimentManager.
            var controller=manager.Part.Modules.OfType<ModuleKoffeeExperimentManager>().First();
            // Counts only running, reserved, unfinished units that have a definition. Units paused
            // for lack of electricity still count, while units paused for any other reason add
            // nothing.
            foreach(var unit in StationExperimentRuntime.Capture(vessel))if(unit.Module.ElectricalWorkReady&&unit.State?.Status==ExperimentContainerStatus.Running&&!unit.WorkComplete&&unit.Definition!=null&&unit.Reservation.HasValue)
                if((unit.PauseReason==StationExperimentPauseReason.None||unit.PauseReason==StationExperimentPauseReason.NoElectricity))
                    foreach(var pair in StationStockPower.Consumers(controller,unit.Module,unit.Definition,unit.Reservation.Value.Laboratory.part))
                        Add(result,pair.Key,pair.Value*EngineeringContribution.ManagementFactor(vessel,manager.EngineerName,now,true));
        }
        foreach(var part in vessel.parts.Where(p=>p!=null&&p.State!=PartStates.DEAD)){
            // Labs with native power active add the stock active rate. It is scaled by the manager
            // factor when a manager was selected, and by 1 otherwise.
            if(part.Modules.OfType<ModuleKoffeeLab>().Any(l=>l.NativePowerActive()))Add(result,part,StationStockPower.Rate(part,true)*(manager==null?1:EngineeringContribution.ManagementFactor(vessel,manager.EngineerName,now,true)));
        }
        hasCrew=vessel.GetVesselCrew().Count>0;
        foreach(var part in vessel.parts.Where(p=>p!=null&&p.State!=PartStates.DEAD)){
            // Komfort is summed on top rather than maxed. A part with experiment demand 2, lab
            // demand 3 and komfort 1 ends at 3 + 1 = 4.
            double komfort=KomfortRuntime.ServiceRate(part,false,hasCrew);if(komfort>0)result[part]=(result.TryGetValue(part,out var v)?v:0)+komfort;
        }
        return result;
    }
    /// <summary>
    /// Keeps the larger rate per part instead of summing, so several experiments and a lab on one
    /// part don't stack: rates of 2 then 3 leave 3.
    /// </summary>
    static void Add(Dictionary<Part,double> demand,Part part,double rate){demand[part]=Math.Max(demand.TryGetValue(part,out var value)?value:0,rate);}
    internal static void Refresh(Vessel vessel) {
        // While the DBS integration is inactive, every consumer's flight demand is reset to 0.
        var demand=StationDbsIntegration.Active?Capture(vessel):new Dictionary<Part,double>();
        foreach(var part in vessel.parts.Where(p=>p!=null))
            foreach(var module in part.Modules.OfType<ModuleKoffeePowerConsumer>()){
                // Editor demand is refreshed only in the editor scene, whereas flight demand is
                // written in every scene.
                if(HighLogic.LoadedSceneIsEditor)module.dbsEditorDemand=Editor(part);
                module.dbsFlightDemand=demand.TryGetValue(part,out var watts)?watts:0;
            }
    }
}
internal static class StationExperimentAnimationPreparation {
    internal const string SolarClip="RSA_Lid_Open";
    /// <summary>
    /// Only solar irradiance experiments need an animation clip. Others pass an empty clip name to
    /// Find.
    /// </summary>
    internal static string Clip(StationExperimentDefinition d)=>d.ResultReading==StationResultReading.SolarIrradiance?SolarClip:"";
    /// <summary>
    /// Snapshot taken at Begin. Valid compares each captured reference and value with the current
    /// state to detect any change.
    /// </summary>
    sealed class Attempt {
        internal PartModule Requester;internal ModuleKoffeeExperiment Owner;internal StationExperimentDefinition Definition;
        internal ModuleKoffeeExperimentAnimation Controller;internal ExperimentContainerState State;internal Vessel Vessel;
        internal Vessel Active;internal object Game;internal Part[] Parts=Array.Empty<Part>();internal string Body="";internal string Situation="";
        /// <summary>
        /// OpenPhysics stays -1 until the lid is seen open, then holds the physics time of that
        /// first observation.
        /// </summary>
        internal float Started;internal float OpenPhysics=-1;
    }
    /// <summary>
    /// Holds at most one attempt per experiment container. Requests tells an animation controller
    /// whether any attempt wants it.
    /// </summary>
    static readonly Dictionary<ModuleKoffeeExperiment,Attempt> pending=new();
    internal static bool Pending(ModuleKoffeeExperiment owner)=>pending.ContainsKey(owner);
    internal static bool Requests(ModuleKoffeeExperimentAnimation controller)=>pending.Values.Any(a=>ReferenceEquals(a.Controller,controller));
    internal static bool Begin(PartModule requester,ModuleKoffeeExperiment owner,StationExperimentDefinition d,out string error) {
        error="";if(owner.State?.Status!=ExperimentContainerStatus.Available||!owner.State.HasAssignment){error=Localizer.Format("#Koffee_Station_Error_ContainerUnavailable");return false;}
        // A repeat request while an attempt is pending succeeds without creating a second attempt.
        if(Pending(owner))return true;
        var controller=ModuleKoffeeExperimentAnimation.Find(StationExperimentReadings.RequiredInstrument(d,owner.vessel,owner.part),Clip(d));
        // Refuses to begin unless the instrument controller reports state, the vessel is unpacked
        // and time runs at 1x.
        if(controller==null||!controller.TryState(out _,out _)||owner.vessel.packed||TimeWarp.CurrentRateIndex!=0||TimeWarp.CurrentRate!=1f){
            error=StationSolarAcquisition.Error("LidClosed");return false;
        }
        var vessel=owner.vessel;
        pending.Add(owner,new Attempt{Requester= requester,Owner=owner,Definition=d,Controller=controller,State=owner.State,Vessel=vessel,
            Active=FlightGlobals.ActiveVessel,Game=HighLogic.CurrentGame,Parts=vessel.parts.ToArray(),Body=StationExperimentRuntime.CurrentBody(vessel),
            Situation=StationExperimentRuntime.CurrentSituation(vessel),Started=UnityEngine.Time.realtimeSinceStartup});
        // Refreshes after adding, so the controller now sees Requests as true.
        controller.Refresh();return true;
    }
    /// <summary>
    /// The attempt becomes invalid on any change in scene, game, active vessel, part list, body,
    /// situation, container state, instrument or warp, or once more than 15 real seconds have
    /// passed since Begin.
    /// </summary>
    static bool Valid(Attempt a)=>HighLogic.LoadedSceneIsFlight&&FlightGlobals.ready&&ReferenceEquals(a.Game,HighLogic.CurrentGame)&&ReferenceEquals(a.Active,FlightGlobals.ActiveVessel)&&
        a.Owner!=null&&a.Requester!=null&&a.Controller!=null&&a.Owner.part!=null&&a.Vessel.loaded&&!a.Vessel.packed&&ReferenceEquals(a.Owner.vessel,a.Vessel)&&ReferenceEquals(a.Requester.vessel,a.Vessel)&&
        ReferenceEquals(a.Controller.vessel,a.Vessel)&&a.Parts.SequenceEqual(a.Vessel.parts)&&a.Vessel.parts.Contains(a.Owner.part)&&a.Owner.part.State!=PartStates.DEAD&&
        a.Controller.part.State!=PartStates.DEAD&&ReferenceEquals(a.State,a.Owner.State)&&a.State.Status==ExperimentContainerStatus.Available&&a.Body==StationExperimentRuntime.CurrentBody(a.Vessel)&&
        a.Situation==StationExperimentRuntime.CurrentSituation(a.Vessel)&&ReferenceEquals(StationExperimentReadings.RequiredInstrument(a.Definition,a.Vessel,a.Owner.part),a.Controller.part)&&
        TimeWarp.CurrentRateIndex==0&&TimeWarp.CurrentRate==1f&&UnityEngine.Time.realtimeSinceStartup-a.Started<=15;
    internal static void Update() {
        // Iterates over a copy because Cancel and Remove change pending during the loop.
        foreach(var attempt in pending.Values.ToArray()){
            if(!Valid(attempt)||!attempt.Controller.TryState(out _,out _)){Cancel(attempt.Owner);continue;}attempt.Controller.Refresh();
            // Closing the lid resets the open time. A start needs a physics step after the first
            // open observation and a successful solar reading.
            if(!attempt.Controller.Open)attempt.OpenPhysics=-1;else if(attempt.OpenPhysics<0)attempt.OpenPhysics=UnityEngine.Time.fixedTime;
            else if(UnityEngine.Time.fixedTime>attempt.OpenPhysics&&StationSolarPublication.TryRead(attempt.Vessel,Planetarium.GetUniversalTime(),out _,out _)){
                // Removed before Start, so the attempt is no longer pending while the start runs
                // and the following Refresh sees no request from it.
                pending.Remove(attempt.Owner);
                bool started=StationExperimentCommands.Start(attempt.Requester,attempt.State.ContainerId,out var error,attempt.Controller.part);attempt.Controller.Refresh();
                if(!started)ScreenMessages.PostScreenMessage(error,5,ScreenMessageStyle.UPPER_LEFT);
            }
        }
    }
    /// <summary>
    /// Refreshes the controller so it no longer sees a request from the cancelled attempt.
    /// </summary>
    internal static void Cancel(ModuleKoffeeExperiment owner) {
        if(!pending.TryGetValue(owner,out var attempt))return;pending.Remove(owner);
        if(attempt.Controller!=null)attempt.Controller.Refresh();
    }
    internal static void Invalidate(Vessel vessel) {foreach(var a in pending.Values.Where(a=>ReferenceEquals(a.Vessel,vessel)).ToArray())Cancel(a.Owner);}
    /// <summary>
    /// Matches either the requesting part or the experiment owner's part.
    /// </summary>
    internal static void Dismiss(Part part) {foreach(var a in pending.Values.Where(a=>ReferenceEquals(a.Requester.part,part)||ReferenceEquals(a.Owner.part,part)).ToArray())Cancel(a.Owner);}
    internal static void Clear() {foreach(var owner in pending.Keys.ToArray())Cancel(owner);}
}
internal static class StationExperimentBackgroundDriver {
    static float nextUpdate;
    /// <summary>
    /// Throttles ticking to once per 0.5 real seconds. nextUpdate is shared, so both coordinators
    /// follow one schedule, and its initial 0 lets the first call tick at once.
    /// </summary>
    internal static void Update() {
        if(UnityEngine.Time.realtimeSinceStartup<nextUpdate)return;
        nextUpdate=UnityEngine.Time.realtimeSinceStartup+.5f;
        StationExperimentBackground.TickAll(Planetarium.GetUniversalTime());
    }
}
/// <summary>
/// Drives background experiment ticks while the tracking station scene is loaded.
/// </summary>
[KSPAddon(KSPAddon.Startup.TrackingStation,false)]
public sealed class StationExperimentTrackingCoordinator : UnityEngine.MonoBehaviour {
    void Update() { StationExperimentBackgroundDriver.Update(); }
}
/// <summary>
/// Drives the same throttled background ticks while the space centre scene is loaded.
/// </summary>
[KSPAddon(KSPAddon.Startup.SpaceCentre,false)]
public sealed class StationExperimentSpaceCenterCoordinator : UnityEngine.MonoBehaviour {
    void Update() { StationExperimentBackgroundDriver.Update(); }
}
}
