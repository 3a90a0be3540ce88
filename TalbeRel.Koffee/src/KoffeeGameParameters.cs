/*
 * Holds Koffee's per-save settings, with each setter ignoring values outside its allowed set, plus
 * a timed history of earlier research-speed multipliers. When the multiplier changes, Accept keeps
 * the earlier rate as pending, so EffectiveMultiplier stays at the old rate until
 * ActivateAfterLoad closes an interval at that moment. MultiplierAt and NextBoundary then tell
 * which rate applied at a given universal time. OnSave and OnLoad write and re-check the history,
 * and KoffeeResearchRates reads the current game's node, falling back to defaults when no game is
 * loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
  public sealed class KoffeeGameParameters : GameParameters.CustomParameterNode
  {
    private float rp = 1f;
    private string duration = "1×";
    private readonly struct Boundary
    {
      internal readonly double UntilUT;
      internal readonly double Multiplier;
      internal Boundary(double until, double multiplier)
      {
        UntilUT = until;
        Multiplier = multiplier;
      }
    }
    /// <summary>
    /// Kept in non-decreasing UntilUT order, because OnLoad and ActivateAfterLoad reject any time
    /// earlier than the last boundary.
    /// </summary>
    private readonly List<Boundary> history = new List<Boundary>();
    [GameParameters.CustomParameterUI("#Koffee_Salary_Enable",
        toolTip = "#Koffee_Salary_EnableHelp", autoPersistance = true)]
    public bool SalaryEnabled { get; set; } = true;
    private float salaryBase = 6f;
    private float salaryPerLevel = 2f;
    public override string Title => Localizer.Format("#Koffee_Settings_Title");
    public override string Section => "Koffee";
    public override string DisplaySection => "Koffee";
    public override int SectionOrder => 0;
    public override GameParameters.GameMode GameMode =>
        GameParameters.GameMode.SANDBOX
        | GameParameters.GameMode.CAREER
        | GameParameters.GameMode.SCIENCE
        | GameParameters.GameMode.CUSTOM;
    public override bool HasPresets => false;
    [GameParameters.CustomFloatParameterUI("#Koffee_Settings_RP",
        toolTip = "#Koffee_Settings_RPHelp", minValue = 0.1f, maxValue = 10f,
        stepCount = 100, displayFormat = "F1", asPercentage = false,
        autoPersistance = true)]
    public float ResearchSpeedMultiplier {
      get => rp;
      // NaN, infinite and out-of-range values are dropped, keeping the previous rate.
      set {
        if (!float.IsNaN(value) && !float.IsInfinity(value)
            && value >= 0.1f && value <= 10f)
          rp = value;
      }
    }
    private static readonly string[] durations =
        { "0.1×", "0.5×", "1×", "2×", "4×" };
    /// <summary>
    /// Paired by index with durations: "2×" is index 3, giving a factor of 2.
    /// </summary>
    private static readonly double[] factors =
        { 0.1, 0.5, 1, 2, 4 };
    private static readonly float[] salaryBaseSteps =
        { 0f, 2f, 4f, 6f, 8f, 10f, 12f, 14f, 16f };
    private static readonly float[] salaryLevelSteps =
        { 0f, 1f, 2f, 3f, 4f, 5f };
    [GameParameters.CustomParameterUI("#Koffee_Settings_Duration",
        toolTip = "#Koffee_Settings_LaunchDurationHelp",
        autoPersistance = true)]
    public string ExperimentDuration {
      get => duration;
      set {
          // Only labels from durations are stored, which keeps the lookup in DurationMultiplier
          // from ever getting index -1.
          if (Array.IndexOf(durations, value) >= 0)
              duration = value;
      }
    }
    /// <summary>
    /// Also snaps the stored salary values to the listed steps before returning them, since the
    /// setters accept anything from 0 to 1,000,000.
    /// </summary>
    public override IList ValidValues(MemberInfo member)
    {
      if (member.Name == nameof(SalaryBase)) {
        salaryBase = NearestSalaryStep(salaryBase, 16, 2);
        return Array.AsReadOnly(salaryBaseSteps);
      }
      if (member.Name == nameof(SalaryPerLevel)) {
        salaryPerLevel = NearestSalaryStep(salaryPerLevel, 5, 1);
        return Array.AsReadOnly(salaryLevelSteps);
      }
      if (member.Name != nameof(ExperimentDuration))
        return base.ValidValues(member);
      return Array.AsReadOnly(durations);
    }

    /// <summary>
    /// Caps at maximum, then rounds to the nearest multiple of step with halves going away from
    /// zero. For example, 7 with step 2 is 3.5, which rounds to 4 and gives 8; 20 with maximum 16
    /// gives 16.
    /// </summary>
    private static float NearestSalaryStep(float value, int maximum,
        int step) =>
        (float)(Math.Round(Math.Min(maximum, value) / step,
            MidpointRounding.AwayFromZero) * step);

    internal double DurationMultiplier =>
        factors[Array.IndexOf(durations, duration)];
    internal double Multiplier => rp;
    [GameParameters.CustomStringParameterUI("", autoPersistance = false,
        lines = 10)]
    public string ReloadNotice {
      get => Localizer.Format("#Koffee_Settings_LaunchReloadNotice");
      set { }
    }
    [GameParameters.CustomParameterUI("#Koffee_Salary_Base",
        toolTip = "#Koffee_Salary_RateHelp", autoPersistance = true)]
    public float SalaryBase {
      get => salaryBase;
      set { if (ValidSalary(value)) salaryBase = value; }
    }
    [GameParameters.CustomParameterUI("#Koffee_Salary_PerLevel",
        toolTip = "#Koffee_Salary_RateHelp", autoPersistance = true)]
    public float SalaryPerLevel {
      get => salaryPerLevel;
      set { if (ValidSalary(value)) salaryPerLevel = value; }
    }
    private static bool ValidSalary(float value) => !float.IsNaN(value)
        && !float.IsInfinity(value) && value >= 0f && value <= 1000000f;
    internal double SalaryBaseValue => salaryBase;
    internal double SalaryPerLevelValue => salaryPerLevel;
    private double? pendingPreviousRate;
    /// <summary>
    /// The rate in force now: the earlier rate while a change is waiting for ActivateAfterLoad,
    /// otherwise the setting.
    /// </summary>
    internal double EffectiveMultiplier =>
        pendingPreviousRate ?? Multiplier;

    /// <summary>
    /// Copies the previous node's history, and stores the previous effective rate as pending only
    /// if it differs from the new setting. Example: an old rate of 1 with a new setting of 2 leaves
    /// pending at 1.
    /// </summary>
    internal void Accept(KoffeeGameParameters previous, double ut)
    {
      if (!ScientistLevelHistory.Time(ut))
        throw new ArgumentOutOfRangeException(nameof(ut));
      history.Clear();
      history.AddRange(previous.history);
      double old = previous.EffectiveMultiplier;
      pendingPreviousRate = Multiplier != old ? old : (double?)null;
    }
    internal void ActivateAfterLoad(double ut)
    {
      if (pendingPreviousRate is null)
        return;
      if (!ScientistLevelHistory.Time(ut)
          || (history.Count > 0 && ut < history[history.Count - 1].UntilUT))
        throw new InvalidOperationException(
            "Research activation precedes its saved history.");
      // Closes the old rate at ut. Continuing the example, activation at 5000 appends (5000, 1),
      // after which MultiplierAt(4000) is 1, MultiplierAt(6000) is 2 and NextBoundary(4000) is
      // 5000.
      history.Add(new Boundary(ut, pendingPreviousRate.Value));
      pendingPreviousRate = null;
    }
    internal double MultiplierAt(double ut)
    {
      // The history is ordered, so the first segment ending after ut holds its rate; at or past
      // every boundary, the current effective rate applies.
      foreach (var segment in history)
        if (ut < segment.UntilUT)
          return segment.Multiplier;
      return EffectiveMultiplier;
    }
    internal double NextBoundary(double ut)
    {
      foreach (var segment in history)
        if (ut < segment.UntilUT)
          return segment.UntilUT;
      return double.PositiveInfinity;
    }
    public override void OnSave(ConfigNode node)
    {
      // "R" with the invariant culture writes a value that parses back to the same double whatever
      // the locale.
      if (pendingPreviousRate is double pending)
        node.AddValue("pendingPreviousRate",
            pending.ToString("R", CultureInfo.InvariantCulture));
      foreach (var segment in history) {
        var child = node.AddNode("RESEARCH_RATE_INTERVAL");
        child.AddValue("untilUT",
            segment.UntilUT.ToString("R", CultureInfo.InvariantCulture));
        child.AddValue("effectiveMultiplier",
            segment.Multiplier.ToString("R", CultureInfo.InvariantCulture));
      }
    }
    public override void OnLoad(ConfigNode node)
    {
      // Starts empty so a reload does not append to earlier entries; any unparsable, out-of-range
      // or out-of-order value throws instead of being skipped.
      history.Clear();
      pendingPreviousRate = null;
      if (node.HasValue("pendingPreviousRate")) {
        if (!double.TryParse(node.GetValue("pendingPreviousRate"),
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out double pending)
            || double.IsNaN(pending) || pending < 0.1 || pending > 10)
          throw new InvalidOperationException(
              "Invalid pending Koffee research interval.");
        pendingPreviousRate = pending;
      }
      foreach (ConfigNode child in node.GetNodes("RESEARCH_RATE_INTERVAL")) {
        if (!double.TryParse(child.GetValue("untilUT"),
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out double until)
            || !double.TryParse(child.GetValue("effectiveMultiplier"),
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out double multiplier)
            || !ScientistLevelHistory.Time(until)
            || double.IsNaN(multiplier) || multiplier < 0.1
            || multiplier > 10
            || (history.Count > 0 && until < history[history.Count - 1].UntilUT))
          throw new InvalidOperationException(
              "Invalid Koffee research interval history.");
        history.Add(new Boundary(until, multiplier));
      }
    }
  }

  internal static class KoffeeResearchRates
  {
    /// <summary>
    /// Null when no game is loaded; the helpers below then fall back to a rate of 1 and no
    /// boundary.
    /// </summary>
    internal static KoffeeGameParameters Current => HighLogic.CurrentGame
        ?.Parameters.CustomParams<KoffeeGameParameters>();
    internal static double At(double ut) => Current?.MultiplierAt(ut) ?? 1;
    internal static double NextBoundary(double ut) =>
        Current?.NextBoundary(ut) ?? double.PositiveInfinity;
    /// <summary>
    /// Uses the rate in force now, while RatePerHourAt uses the rate recorded for the given time.
    /// </summary>
    internal static double RatePerHour(int affinity, int level) =>
        StationResearchMath.RatePerHour(affinity, level)
        * (Current?.EffectiveMultiplier ?? 1);
    internal static double RatePerMinute(int affinity, int level) =>
        RatePerHour(affinity, level) / 60;
    internal static double RatePerHourAt(int affinity, int level, double ut) =>
        StationResearchMath.RatePerHour(affinity, level) * At(ut);
  }
}
