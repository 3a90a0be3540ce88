// Replacement of the background-resource mod: its collections.
namespace BackgroundResourceProcessing.Collections
{
    /// <summary>One bit per index; an index outside the set reads false.</summary>
    public class BitSet
    {
        readonly bool[] bits;
        public BitSet(int count) { bits = new bool[count]; }
        public bool this[int index]
        {
            get => index >= 0 && index < bits.Length && bits[index];
            internal set => bits[index] = value;
        }
    }
}
