using System;
using DualSenseHaptics.Core.Imu;
using GameNetcodeStuff;
using Lc.Common;
using UnityEngine;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// Injected into PlayerControllerB.PlayerLookInput: <c>v = GyroLook.Add(v, this)</c>.
/// Adds the shaped gyro delta to the look vector while the gyro is live.
/// </summary>
public static class GyroLook
{
    private const string Key = "Gyro.Look";
    private const int MaxFailures = 25;

    private static int _failures;

    /// <summary>
    /// The transpiled hook's single call in PlayerLookInput. Must never throw; any
    /// exception returns v unchanged.
    /// </summary>
    public static Vector2 Add(Vector2 v, PlayerControllerB p)
    {
        // Checked before the try block so the hook costs one static read when the gyro is not
        // live.
        if (!GyroState.Live)
        {
            return v;
        }

        try
        {
            // Counted before the null and menu gates, so lookCalls/s counts hook calls, not
            // applied deltas.
            GyroState.LookCalls++;
            if (p == null)
            {
                return v;
            }
            // While inspecting an item, in the terminal or typing, a live gyro delta
            // would be applied on the first normal frame after: drop it instead.
            if (p.IsInspectingItem || p.inTerminalMenu || p.isTypingChat)
            {
                GyroState.Pipeline.Integrator.Discard();
                return v;
            }

            // Take consumes the accumulated delta, so each sample turns the camera once even if
            // the hook runs many times.
            var d = GyroState.Pipeline.Integrator.Take();
            var lv = GyroShaper.Shape(in d, GyroState.Shaper);

            // The game's look sensitivity and Y inversion apply to the gyro contribution.
            var settings = IngamePlayerSettings.Instance;
            // 10 is used when the game's settings are not loaded yet.
            var sens = 10;
            if (settings != null && settings.settings != null)
            {
                sens = settings.settings.lookSensitivity;
                if (settings.settings.invertYAxis)
                {
                    lv = new LookVec(lv.X, -lv.Y);
                }
            }

            var result = LookCombine.GyroAdd(new LookVec(v.x, v.y), lv, sens);
            return new Vector2(result.X, result.Y);
        }
        catch (Exception e)
        {
            _failures++;
            if (_failures == 1)
            {
                Log.Error("[DualSenseHaptics] [" + Key + "] threw (look input unchanged): " + e);
            }
            // After 25 failures the kill switch and Live both go off; GyroController later reads
            // the switch off and logs the missing hook.
            if (_failures >= MaxFailures)
            {
                GyroState.Live = false;
                ReflectionGuard.Disable(Key, _failures + " exceptions (first one logged above)");
            }
            return v;
        }
    }

    /// <summary>The kill switch (ReflectionGuard).</summary>
    internal static bool Enabled
    {
        get { return ReflectionGuard.IsEnabled(Key); }
    }
}
}
