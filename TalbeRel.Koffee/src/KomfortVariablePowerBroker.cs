/*
 * Wraps another resource broker so that ElectricCharge is traded for operating time through a cost
 * curve, while other resources and all storage calls go straight to the inner broker. Availability
 * is reported as the nominal amount that the available charge can buy. A request turns the nominal
 * amount into a duration capped at maximum and asks the inner broker for that duration's cost. It
 * then converts the delivered charge back into served nominal units. Accepted keeps the smallest
 * served duration across requests.
 */
using System;

namespace TalbeRel.Koffee {
	/// <summary>
	/// Adapts one mixed native resource recipe to Komfort's duration request.
	/// Electricity is charged through the cost curve; other resources pass through unchanged.
	/// </summary>
	sealed class KomfortVariablePowerBroker : IResourceBroker {
		/// <summary>
		/// rate links nominal units to duration (nominal = rate × seconds), and maximum caps the
		/// duration; ec caches the ElectricCharge id for the id-based overloads.
		/// </summary>
		readonly IResourceBroker inner; readonly double rate, maximum; readonly Func<double, double> cost; readonly int ec;
		/// <summary>
		/// Shortest served duration over all positive electric requests; stays infinite if none
		/// have arrived.
		/// </summary>
		internal double Accepted { get; private set; } = double.PositiveInfinity;
		internal KomfortVariablePowerBroker(IResourceBroker inner, double rate, double maximum, Func<double, double> cost) {
			this.inner = inner; this.rate = rate; this.maximum = maximum; this.cost = cost;
			ec = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").id;
		}
		/// <summary>
		/// Passes the charge, clamped at zero, the duration bound and the cost curve to
		/// KomfortRate.Limit, then scales the result by rate into nominal units.
		/// </summary>
		double Virtual(double amount, double limit) => rate * KomfortRate.Limit(0, limit, Math.Max(0, amount), (_, b) => cost(b), true);
		double Request(double nominal, Func<double, double> request) {
			// Zero or negative requests pass through without conversion.
			if (nominal <= 0) return request(nominal);
			// For example, a nominal 10 with rate 2 is 5 s, capped at maximum, and the inner
			// broker is asked for cost(5) charge.
			double duration = Math.Min(maximum, nominal / rate), electric = request(cost(duration));
			// A negative return from the inner broker counts as nothing delivered.
			if (electric < 0) electric = 0;
			double served = Virtual(electric, duration); Accepted = Math.Min(Accepted, served / rate); return served;
		}
		public double AmountAvailable(Part part, string name, double dt, ResourceFlowMode mode) {
			double amount = inner.AmountAvailable(part, name, dt, mode);
			// Only ElectricCharge is converted; the name check here matches the id check in the
			// other overload.
			return name == "ElectricCharge" ? Virtual(amount, maximum) : amount;
		}
		public double AmountAvailable(Part part, int id, double dt, ResourceFlowMode mode) {
			double amount = inner.AmountAvailable(part, id, dt, mode);
			return id == ec ? Virtual(amount, maximum) : amount;
		}
		public double RequestResource(Part part, string name, double amount, double dt, ResourceFlowMode mode) =>
			name == "ElectricCharge" ? Request(amount, q => inner.RequestResource(part, name, q, dt, mode)) :
			inner.RequestResource(part, name, amount, dt, mode);
		public double RequestResource(Part part, int id, double amount, double dt, ResourceFlowMode mode) =>
			id == ec ? Request(amount, q => inner.RequestResource(part, id, q, dt, mode)) :
			inner.RequestResource(part, id, amount, dt, mode);
		public double StorageAvailable(Part part, string name, double dt, ResourceFlowMode mode, double fill) => inner.StorageAvailable(part, name, dt, mode, fill);
		public double StorageAvailable(Part part, int id, double dt, ResourceFlowMode mode, double fill) => inner.StorageAvailable(part, id, dt, mode, fill);
		public double StoreResource(Part part, string name, double amount, double dt, ResourceFlowMode mode) => inner.StoreResource(part, name, amount, dt, mode);
		public double StoreResource(Part part, int id, double amount, double dt, ResourceFlowMode mode) => inner.StoreResource(part, id, amount, dt, mode);
	}
}
