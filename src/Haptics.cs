using DualSenseHaptics.Core;
using Lc.Common;

namespace DualSenseHaptics;

// Static firing helpers for the game patches. Nothing here throws into the
// caller when the runner is missing, and no frame work happens here.
static class Haptics
{
    internal static HapticsEngine Engine
    {
        get
        {
            var r = HapticsRunner.Instance;
            return r != null ? r.Engine : null;
        }
    }

    /// <summary>
    /// Each helper is a no-op while the runner or its engine is missing, so patches may call them
    /// before creation or after teardown.
    /// </summary>
    internal static void Fire(HapticEvent e, float scale = 1f) => Engine?.Fire(e, scale);
    internal static void Damage(int damage, bool fall) => Engine?.FireDamage(damage, fall);
    internal static void Shake(ShakeKind kind) => Engine?.FireShake(kind);
    internal static void StopShake() => Engine?.StopShake();
    internal static void LocalDeath() => Engine?.OnLocalDeath();

    /// <summary>
    /// Goes through the runner rather than the engine so the reset state is also sent to the pad
    /// and the snapshots are cleared.
    /// </summary>
    internal static void HardReset(string why)
    {
        var r = HapticsRunner.Instance;
        if (r != null) r.HardReset(why);
    }

    internal static void TookWheel()
    {
        var r = HapticsRunner.Instance;
        if (r != null) r.OnTookWheel();
    }

    internal static void LeftWheel()
    {
        var r = HapticsRunner.Instance;
        if (r != null) r.OnLeftWheel();
    }
}
