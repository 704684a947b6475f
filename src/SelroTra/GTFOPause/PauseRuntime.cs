/*
 * Drives pausing from Unity each frame. Update feeds the hold-key gate and calls Toggle when the
 * gate fires, then calls EnforcePause on every paused frame. LateUpdate flushes the pending
 * migration snapshot while paused. Disabling the plugin or an exception in Update resets the gate
 * and calls ForceResume if paused, and destroying the component does both unconditionally.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace SelroTra.GTFOPause;

internal sealed class PauseRuntime(IntPtr pointer) : MonoBehaviour(pointer)
{
    private readonly PauseInputGate _inputGate = new();

    public void Update()
    {
        try
        {
            // Enabled is null until Plugin.Load binds it, and that case is treated as disabled.
            if (Plugin.Enabled is null || !Plugin.Enabled.Value)
            {
                _inputGate.Reset();

                if (PauseCoordinator.IsPaused)
                {
                    PauseCoordinator.ForceResume("plugin disabled", true);
                }

                return;
            }

            var eligible = PauseCoordinator.IsHostInLevel;
            var key = Plugin.PauseKey.Value;
            // With KeyCode.None the gate always sees a released key, so the hotkey can never fire.
            var keyHeld = key != KeyCode.None && Input.GetKey(key);

            if (_inputGate.Tick(
                    eligible,
                    keyHeld,
                    Time.unscaledTime,
                    Plugin.HoldSeconds.Value))
            {
                PauseCoordinator.Toggle();
            }

            // Enforcement runs after the toggle, so a pause that begins this frame is enforced in
            // the same frame.
            if (PauseCoordinator.IsPaused)
            {
                PauseCoordinator.EnforcePause(Time.unscaledTime);
            }
        }
        catch (Exception exception)
        {
            Plugin.PluginLog?.LogError($"Pause runtime update failed: {exception}");
            _inputGate.Reset();

            if (PauseCoordinator.IsPaused)
            {
                PauseCoordinator.ForceResume("runtime update exception", true);
            }
        }
    }

    public void LateUpdate()
    {
        try
        {
            if (PauseCoordinator.IsPaused)
            {
                PauseCoordinator.FlushPendingMigrationSnapshot();
            }
        }
        catch (Exception exception)
        {
            // Only the message is logged, and the pause is left in place, unlike the Update
            // handler.
            Plugin.PluginLog?.LogWarning(
                $"Deferred pause snapshot refresh failed: {exception.Message}");
        }
    }

    public void OnDestroy()
    {
        _inputGate.Reset();
        PauseCoordinator.ForceResume("runtime component destroyed", true);
    }
}
