/*
 * Tracks one-time recovery bonuses, takes whole cups from resource accounts with rollback, and
 * works out what a crew salary charge actually cost. The ledger stages one receipt per container
 * and run pair, and `Pay` credits it only once. `ResourcePayment` draws whole units from accounts
 * in priority order and refunds them on `Dispose` unless `Commit` ran first.
 * `SalaryPaymentCapture` patches `Funding.AddFunds` so that `Charge` can record the modifier query
 * and minimum clamp inside the stock call. The salary row and receipt classes format those charges
 * for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal sealed class RecoveryBonusReceipt
    {
        internal string Key { get; }
        internal string Title { get; }
        internal float Amount { get; }
        /// <summary>
        /// Settable so that `RecoveryBonusLedger.Pay` can mark the receipt once its credit has run.
        /// </summary>
        internal bool Paid { get; set; }
        internal RecoveryBonusReceipt(string key, string title, float amount, bool paid = false)
        {
            Key = key; Title = title; Amount = amount; Paid = paid;
        }
    }
    internal sealed class RecoveryBonusLedger
    {
        /// <summary>
        /// Keys use the form "container:run" with both GUIDs in "N" format, compared ordinally, so
        /// each pair holds at most one receipt.
        /// </summary>
        internal readonly Dictionary<string, RecoveryBonusReceipt> Receipts = new Dictionary<string, RecoveryBonusReceipt>(StringComparer.Ordinal);
        internal static float Calculate(float stockEffective, double percent)
        {
            double bonus = stockEffective * (percent / 100d);
            // Worked example: 200 at 15 percent gives 30. Zero or negative input, a negative
            // percent, NaN or infinite results, and results above the float range all give 0.
            return stockEffective <= 0f || !ExperimentContainerState.Finite(bonus) || bonus < 0d || bonus > float.MaxValue ? 0f : (float)bonus;
        }
        internal RecoveryBonusReceipt Stage(Guid container, Guid run, string title, float amount)
        {
            string key = container.ToString("N") + ":" + run.ToString("N");
            // Empty GUIDs, negative amounts and non-finite amounts throw; a zero amount is
            // accepted.
            if (container == Guid.Empty || run == Guid.Empty || amount < 0f || !ExperimentContainerState.Finite(amount))
                throw new ArgumentException("Invalid recovery receipt.");
            // Staging the same pair again returns the first receipt, and the new title and amount
            // are ignored.
            if (!Receipts.TryGetValue(key, out RecoveryBonusReceipt receipt)) Receipts.Add(key, receipt = new RecoveryBonusReceipt(key, title, amount));
            return receipt;
        }
        internal bool Pay(RecoveryBonusReceipt receipt, Action<float> atomicCredit)
        {
            // A second call returns false without crediting. The credit runs before `Paid` is set,
            // so if the credit throws, the receipt stays unpaid and can be paid later.
            if (receipt.Paid) return false;
            atomicCredit(receipt.Amount);
            receipt.Paid = true;
            return true;
        }
    }
    internal sealed class ResourcePayment : IDisposable
    {
        private readonly List<IResourceAccount> accounts;
        /// <summary>
        /// Index-parallel to `accounts`: entry i is what was actually removed from account i, and
        /// it is what `Dispose` refunds.
        /// </summary>
        private readonly double[] withdrawn;
        private bool settled;
        private ResourcePayment(List<IResourceAccount> accounts)
        {
            this.accounts = accounts;
            withdrawn = new double[accounts.Count];
        }
        internal static double Available(IEnumerable<IResourceAccount> accounts) => accounts.Distinct().Sum(WholeCups);
        private static double WholeCups(IResourceAccount account) => WholeCups(account.Amount, account.CanWithdraw);
        /// <summary>
        /// NaN fails the `&gt;= 1` test, so NaN, values below 1, infinity and locked accounts all
        /// count as 0. For example, 3.7 counts as 3.
        /// </summary>
        internal static double WholeCups(double amount, bool canWithdraw) => !canWithdraw || !(amount >= 1d) || double.IsInfinity(amount) ? 0d : Math.Floor(amount);
        internal static ResourcePayment TryTake(double cost, List<IResourceAccount> sources)
        {
            // The cost must be a positive, finite whole number.
            if (double.IsNaN(cost) || double.IsInfinity(cost) || cost <= 0d || cost != Math.Floor(cost)) throw new ArgumentOutOfRangeException(nameof(cost));
            // Duplicates are removed, the highest priority goes first and ties go to the lower
            // `SourceId`, so the draw order is deterministic.
            List<IResourceAccount> ordered = sources.Distinct().OrderByDescending(a => a.Priority).ThenBy(a => a.SourceId).ToList();
            // Fails before any account is touched when the combined whole cups fall short.
            if (Available(ordered) < cost) return null;
            ResourcePayment payment = new ResourcePayment(ordered);
            try
            {
                double remaining = cost;
                for (int i = 0; i < ordered.Count && remaining > 0d; i++)
                {
                    // Example: a cost of 5 against accounts holding 3.7 then 4 takes 3 from the
                    // first and 2 from the second.
                    double requested = Math.Min(WholeCups(ordered[i]), remaining);
                    if (requested == 0d) continue;
                    double before = ordered[i].Amount;
                    try { ordered[i].Amount = before - requested; }
                    finally { payment.withdrawn[i] = Math.Max(0d, before - ordered[i].Amount); }
                    // If the account kept a different amount than requested, every earlier
                    // withdrawal is refunded and the payment fails.
                    if (payment.withdrawn[i] != requested) { payment.Dispose(); return null; }
                    remaining -= requested;
                }
                if (remaining > 0d) { payment.Dispose(); return null; }
                return payment;
            }
            catch { payment.Dispose(); throw; }
        }
        internal string Summary => withdrawn.Sum().ToString(System.Globalization.CultureInfo.InvariantCulture) + " whole cup(s) from " + withdrawn.Count(amount => amount > 0d) + " container(s): " + string.Join(", ", accounts.Select((account, i) => new { account, i }).Where(entry => withdrawn[entry.i] > 0d).Select(entry => "flightID=" + entry.account.SourceId.ToString() + " take=" + withdrawn[entry.i].ToString(System.Globalization.CultureInfo.InvariantCulture)));
        /// <summary>
        /// Callers must call this to keep the withdrawal. Without it, disposing the payment refunds
        /// everything.
        /// </summary>
        internal void Commit() => settled = true;
        public void Dispose()
        {
            if (settled) return;
            for (int i = 0; i < accounts.Count; i++)
                if (withdrawn[i] > 0d) accounts[i].Amount = Math.Min(accounts[i].Capacity, accounts[i].Amount + withdrawn[i]);
            settled = true;
        }
    }
    internal static class SalaryPaymentCapture
    {
        /// <summary>
        /// `Clamp` adds up the funds that the minimum clamp kept from being removed.
        /// </summary>
        private sealed class Payment { internal CurrencyModifierQuery Query; internal double Clamp; }
        /// <summary>
        /// Per thread: `Charge` fills `pending`, and the prefix moves it into `active` for the
        /// duration of one `AddFunds` call.
        /// </summary>
        [ThreadStatic] private static Payment pending, active;
        internal static void Install(HarmonyLib.Harmony harmony) => harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Funding), "AddFunds"), prefix: Hook("Begin"), transpiler: Hook("Observe"), finalizer: Hook("Finish"));
        private static HarmonyLib.HarmonyMethod Hook(string name) => new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(SalaryPaymentCapture), name));
        internal static double Charge(double amount, out bool captured)
        {
            // The previous `pending` is saved and restored, so a nested `Charge` does not lose the
            // outer capture.
            Payment payment = new Payment(), outer = pending; pending = payment;
            try { Funding.Instance.AddFunds(-amount, TransactionReasons.CrewRecruited); }
            finally { pending = outer; }
            captured = payment.Query != null;
            // Example: charging 100 with an effect delta of 0, where the clamp raises funds from
            // -30 to 0, records a clamp of 30 and returns 70. If nothing was captured, the full
            // amount is returned.
            return captured ? amount - payment.Query.GetEffectDelta(Currency.Funds) - payment.Clamp : amount;
        }
        private static void Begin(out object __state)
        {
            __state = active;
            // Clearing `pending` means an `AddFunds` call nested inside this one starts with a
            // null `active` and records nothing.
            active = pending;
            pending = null;
        }
        /// <summary>
        /// The finalizer runs even when `AddFunds` throws. It restores the outer capture and
        /// returns the exception unchanged, so the exception still propagates.
        /// </summary>
        private static Exception Finish(Exception __exception, object __state) { active = __state as Payment; return __exception; }
        /// <summary>
        /// Takes the place of the `CurrencyModifierQuery` constructor with the same arguments, so
        /// the stack stays valid. It records the query in the active capture.
        /// </summary>
        private static CurrencyModifierQuery Query(TransactionReasons reason, float funds, float science, float reputation)
        {
            CurrencyModifierQuery query = new CurrencyModifierQuery(reason, funds, science, reputation);
            if (active != null) active.Query = query;
            return query;
        }
        private static double Clamp(double minimum, double funds)
        {
            // Stands in for `Math.Max(double, double)`. It adds the raised amount to the capture,
            // for example 30 when the minimum is 0 and funds are -30.
            double clamped = Math.Max(minimum, funds);
            if (active != null) active.Clamp += clamped - funds;
            return clamped;
        }
        private static IEnumerable<HarmonyLib.CodeInstruction> Observe(IEnumerable<HarmonyLib.CodeInstruction> input)
        {
            List<HarmonyLib.CodeInstruction> instructions = input.ToList();
            int queries = 0, clamps = 0;
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Newobj && instruction.operand is ConstructorInfo constructor && constructor.DeclaringType == typeof(CurrencyModifierQuery))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = HarmonyLib.AccessTools.Method(typeof(SalaryPaymentCapture), nameof(Query));
                    queries++;
                }
                else if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Math) && method.Name == nameof(Math.Max) && method.ReturnType == typeof(double))
                {
                    instruction.operand = HarmonyLib.AccessTools.Method(typeof(SalaryPaymentCapture), nameof(Clamp));
                    clamps++;
                }
            }
            // Exactly one constructor and one `Max` must be rewritten. Any other count throws,
            // which stops the patch from applying.
            if (queries != 1 || clamps != 1) throw new InvalidOperationException("Unknown stock salary currency path.");
            return instructions;
        }
    }
    internal sealed class SalaryRecoveryRow
    {
        internal readonly string Id = Guid.NewGuid().ToString("N"), Name; internal readonly double Days, Rate, Salary; internal double Charged;
        /// <summary>
        /// The second line, showing the actual charge, appears only when the actual charge differs
        /// from the salary by more than 1e-6.
        /// </summary>
        internal string Text => Localizer.Format("#Koffee_Salary_RecoveryCrew", Number(Days), Number(Rate), Number(Salary)) + (Math.Abs(Charged - Salary) > 1e-6 ? "\n" + Localizer.Format("#Koffee_Salary_RecoveryActual", Number(Charged)) : "");
        internal SalaryRecoveryRow(string name, double days, double rate, double salary) { Name = name; Days = days; Rate = rate; Salary = salary; }
        internal static string Number(double value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }
    internal sealed class SalaryRecoveryReceipt
    {
        internal readonly List<SalaryRecoveryRow> Crew = new List<SalaryRecoveryRow>();
        internal double RecoveredFunds, NetFunds, TotalFunds;
        internal double Charged => Crew.Sum(c => c.Charged);
        /// <summary>
        /// The total is shown negated, as an outflow.
        /// </summary>
        internal string TotalText => Localizer.Format("#Koffee_Salary_RecoveryTotal", SalaryRecoveryRow.Number(-Charged));
    }
}
