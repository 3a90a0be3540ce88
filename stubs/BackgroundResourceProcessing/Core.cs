// Replacement of the background-resource mod: the recorded converters and inventories of an unloaded vessel.
using System.Collections.Generic;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Collections;

namespace BackgroundResourceProcessing.Core
{
    /// <summary>
    /// One converter of a vessel: its behaviour, the recipe the behaviour gave at the last changepoint (keyed by
    /// resource name), the rate (0 to 1) the solver chose, and the inventories it pulls from and pushes to.
    /// </summary>
    public class ResourceConverter
    {
        public ConverterBehaviour Behaviour { get; private set; }
        public int Priority;
        public readonly Dictionary<string, ResourceRatio> Inputs = new Dictionary<string, ResourceRatio>();
        public readonly Dictionary<string, ResourceRatio> Outputs = new Dictionary<string, ResourceRatio>();
        public double NextChangepoint = double.PositiveInfinity;
        public uint? FlightId;
        public uint? ModuleId;
        public double Rate;
        /// <summary>Seconds of background time during which the converter ran at a positive rate.</summary>
        public double ActiveTime;
        public BitSet Pull = new BitSet(0);
        public BitSet Push = new BitSet(0);

        internal bool LinkToAll;
        internal readonly List<uint> PullModules = new List<uint>();
        internal readonly List<uint> PushModules = new List<uint>();

        public ResourceConverter(ConverterBehaviour behaviour) { Behaviour = behaviour; }
    }

    /// <summary>
    /// One resource held by one part (or by one module of it). Amount follows the solver; Snapshot is the saved part
    /// resource it is written back to, and OriginalAmount the amount both agreed on at the last write, so a change made
    /// to the snapshot by someone else is carried over.
    /// </summary>
    public class ResourceInventory
    {
        public string ResourceName;
        public uint FlightId;
        public uint? ModuleId;
        public double Amount;
        public double OriginalAmount;
        public double MaxAmount;
        public double Available => MaxAmount - Amount;
        public ProtoPartResourceSnapshot Snapshot;

        /// <summary>For a module's inventory: the saved module and the value that holds the amount.</summary>
        internal ProtoPartModuleSnapshot ModuleSnapshot;
        internal string ModuleName, ModuleKey;
        /// <summary>Units per second over the current interval.</summary>
        internal double Rate;

        internal bool Locked => Snapshot != null && !Snapshot.flowState;
        internal double SavedAmount
        {
            get
            {
                if (Snapshot != null) return Snapshot.amount;
                var text = ModuleSnapshot?.moduleValues?.GetValue(ModuleKey);
                return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : OriginalAmount;
            }
        }
        internal void WriteBack()
        {
            if (Snapshot != null) Snapshot.amount = Amount;
            else ModuleSnapshot?.moduleValues?.SetValue(ModuleKey, Amount, true);
            OriginalAmount = Amount;
        }
    }
}
