/*
 * Tracks a segment's progress; Pending is zero, the default state.
 */
namespace FastTranslation.Core.Documents;

public enum SegmentStatus
{
    Pending,
    Done,
    Failed,
    Skipped,
}
