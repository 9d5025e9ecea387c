/*
 * Two search timings, one instant and one delayed, chosen as named values.
 */
namespace SelbeVel;

public enum SearchMode{
    Instant,
    Delayed
}
