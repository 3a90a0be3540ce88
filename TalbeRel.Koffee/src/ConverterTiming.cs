/*
 * Reads BaseConverter's non-public lastUpdateTime field through reflection as the converter's last
 * update time.
 */
using System.Reflection;
using HarmonyLib;

namespace TalbeRel.Koffee
{
    internal static class ConverterTiming
    {
        static readonly FieldInfo LastUpdateTime = AccessTools.Field(typeof(BaseConverter), "lastUpdateTime");

        internal static double UpdateEndUT(BaseConverter converter)
        {
            return (double)LastUpdateTime.GetValue(converter);
        }
    }
}
