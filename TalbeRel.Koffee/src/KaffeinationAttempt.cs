namespace TalbeRel.Koffee;

using System;
using System.Globalization;
using UnityEngine;

/// <summary>Transaction-like Kerbal UI lease and paid-resource ownership.</summary>
internal sealed class KaffeinationAttempt : IDisposable
{
    private readonly ProtoCrewMember kerbal;
    private readonly double? previousStartUT;
    private readonly ResourcePayment payment;
    private readonly KoffeeLonapse.CoffeeObservation notice;
    private bool settled;

    /// <summary>Whether this attempt activated a new paid lease.</summary>
    internal bool NewlyActivated => payment != null;
    internal double StartUT { get; }

    /// <summary>Persisted expiration surface returned to Kerbal compatibility.</summary>
    internal double UntilUT { get; }

    private KaffeinationAttempt(
        ProtoCrewMember kerbal, double? previousStartUT, double startUT, double untilUT,
        ResourcePayment payment, KoffeeLonapse.CoffeeObservation notice = null)
    {
        this.kerbal = kerbal;
        this.previousStartUT = previousStartUT;
        this.payment = payment;
        this.notice = notice;
        this.StartUT = startUT;
        this.UntilUT = untilUT;
    }

    /// <summary>Returns a non-mutating representation of an already-active lease.</summary>
    internal static KaffeinationAttempt AlreadyActive(ProtoCrewMember kerbal)
    {
        // Zero start and until values here carry no meaning; callers must check NewlyActivated
        // before reading them.
        return new KaffeinationAttempt(kerbal, null, 0d, 0d, null);
    }

    /// <summary>Wraps a newly activated lease and payment for commit or rollback.</summary>
    internal static KaffeinationAttempt Activated(
        ProtoCrewMember kerbal, double? previousStartUT,
        double startUT, double untilUT, ResourcePayment payment,
        KoffeeLonapse.CoffeeObservation notice = null)
    {
        return new KaffeinationAttempt(kerbal, previousStartUT, startUT, untilUT, payment, notice);
    }

    /// <summary>Commits resources, then leaves the observation committed.</summary>
    internal void Commit()
    {
        // Commit and Dispose share this flag, so whichever runs first settles the attempt and the
        // other becomes a no-op; a using block after Commit never rolls back.
        if (settled) { return; }
        payment?.Commit();
        settled = true;
        // An already-active lease has no payment, so it commits silently and never fires the
        // observation notice.
        if (payment == null) { return; }
        Debug.Log(
            "[Koffee] Consumed " +
            KoffeeSettingsLoader.Current.ActivationCost.ToString() +
            " whole cup(s) for " + kerbal.name + "; " + payment.Summary);
        Debug.Log(
            "[Koffee] " + kerbal.name + " Kaffeinated until UT " +
            UntilUT.ToString(
                "R",
                CultureInfo.InvariantCulture));
        notice?.Committed();
    }

    /// <summary>Restores the exact pre-lease record after an atomic negative result.</summary>
    public void Dispose()
    {
        if (settled) { return; }
        try
        {
            // The stored start is only rewritten when this attempt created the lease; an
            // already-active lease leaves the record untouched.
            if (payment != null)
            {
                KerbalKoffeeScenario.Store.RestoreStart(
                    kerbal.name, previousStartUT);
            }
        }
        finally
        {
            // Runs even if restoring the start throws, so the payment is always released and the
            // attempt always ends settled.
            payment?.Dispose();
            settled = true;
        }
    }
}
