/*
 * Requested recalls go through two gates, and both need the host in level: a fresh capture needs a
 * pause-edge snapshot, and the recall needs that fresh capture.
 */
namespace SelroTra.GTFOPause;

internal static class PauseResumeMigrationPolicy
{
    internal static bool ShouldCaptureFreshSnapshot(
        bool recallRequested,
        bool pauseEdgeSnapshotAvailable,
        bool isHostInLevel)
    {
        return recallRequested && pauseEdgeSnapshotAvailable && isHostInLevel;
    }

    internal static bool ShouldRecall(
        bool recallRequested,
        bool freshSnapshotCaptured,
        bool isHostInLevel)
    {
        return recallRequested && freshSnapshotCaptured && isHostInLevel;
    }
}
