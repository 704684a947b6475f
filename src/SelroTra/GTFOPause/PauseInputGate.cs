/*
 * Turns a held key into one toggle signal. Tick runs once per frame: the first eligible held frame
 * starts the timer, and Tick returns true once when the hold reaches the normalized duration. It
 * then stays false until a release or a loss of eligibility resets it.
 */
using System;

namespace SelroTra.GTFOPause;

internal sealed class PauseInputGate
{
    internal const float DefaultHoldSeconds = 0.5f;
    internal const float MinimumHoldSeconds = 0.1f;
    internal const float MaximumHoldSeconds = 3.0f;

    private bool _holding;
    private bool _triggered;
    private double _holdStartedAt;

    internal bool Tick(bool eligible, bool keyHeld, double unscaledNow, float holdSeconds)
    {
        // Non-finite timestamps count as a release, so a broken clock can neither start nor
        // complete a hold.
        if (!eligible || !keyHeld || double.IsNaN(unscaledNow) || double.IsInfinity(unscaledNow))
        {
            Reset();
            return false;
        }

        if (!_holding)
        {
            _holding = true;
            _triggered = false;
            _holdStartedAt = unscaledNow;
            return false;
        }

        if (_triggered)
        {
            return false;
        }

        // If time moves backwards, the hold restarts from the new time rather than measuring a
        // negative span.
        if (unscaledNow < _holdStartedAt)
        {
            _holdStartedAt = unscaledNow;
            return false;
        }

        var effectiveHoldSeconds = NormalizeHoldSeconds(holdSeconds);
        if (unscaledNow - _holdStartedAt < effectiveHoldSeconds)
        {
            return false;
        }

        _triggered = true;
        return true;
    }

    internal void Reset()
    {
        _holding = false;
        _triggered = false;
        _holdStartedAt = 0;
    }

    internal static float NormalizeHoldSeconds(float value)
    {
        // Example: 5 becomes 3, 0.05 becomes 0.1, and NaN or infinity falls back to 0.5.
        return float.IsNaN(value) || float.IsInfinity(value)
            ? DefaultHoldSeconds
            : Math.Clamp(value, MinimumHoldSeconds, MaximumHoldSeconds);
    }
}
