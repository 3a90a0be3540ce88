/*
 * Declares the contracts the mod codes against: progression and technology unlock queries, a
 * resource account whose Amount can be written against a capacity, withdraw flag and priority, and
 * station background electricity hooks that take a vessel and the current time, one disposable and
 * one run before saving.
 */
using System;

namespace TalbeRel.Koffee
{
    internal interface IGameProgressionContext
    {
        bool IsSandbox { get; }
        bool HasTechnologyProgression { get; }
        bool CanQueryResearchAndDevelopment { get; }
        bool IsTechnologyUnlocked(string techId);
    }

    internal interface IResourceAccount
    {
        double Amount { get; set; }
        double Capacity { get; }
        bool CanWithdraw { get; }
        int Priority { get; }
        uint SourceId { get; }
    }

    internal interface IStationBackgroundElectricity : IDisposable
    {
        void Ensure(Vessel vessel, double now);
    }

    internal interface IStationBackgroundSaveFlush
    {
        void FlushBeforeSave(Vessel vessel, double now);
    }
}
