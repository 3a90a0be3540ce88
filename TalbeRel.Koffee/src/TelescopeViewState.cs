/*
 * Public enum of telescope view states, from missing target or optics through ready, outside field
 * and occluded.
 */
namespace TalbeRel.Koffee
{
    public enum TelescopeViewState
    {
        NoTarget,
        UnsupportedTarget,
        MissingOptics,
        Ready,
        OutsideField,
        Occluded,
        Unavailable
    }
}
