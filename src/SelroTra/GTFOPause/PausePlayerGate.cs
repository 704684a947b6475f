/*
 * Captures only set-up players who are not dropping in, and only on the pause edge or while
 * grounded.
 */
namespace SelroTra.GTFOPause;

internal static class PausePlayerGate
{
    internal static bool ShouldCapture(
        bool pauseEdge,
        bool isDropIn,
        bool controllerIsSetup,
        bool isGrounded)
    {
        return controllerIsSetup && !isDropIn && (pauseEdge || isGrounded);
    }
}
