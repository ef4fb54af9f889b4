namespace DualSenseHaptics.Core;

/// <summary>What <see cref="PadChooser.Choose{T}"/> decided.</summary>
public enum PadChoiceKind
{
    /// <summary>No usable pad at all — the caller must unbind whatever it held.</summary>
    None,

    /// <summary>Nothing to change: the candidate is the one already driven.</summary>
    Keep,

    /// <summary>Switch to the candidate among the HID legs.</summary>
    Hid,

    /// <summary>Switch to the candidate among the managed fallbacks.</summary>
    Fallback,
}

/// <summary>The chooser's verdict: what to do, and with which device.</summary>
public readonly struct PadChoice<T> where T : class
{
    public PadChoice(PadChoiceKind kind, T? device)
    {
        Kind = kind;
        Device = device;
    }

    public PadChoiceKind Kind { get; }

    /// <summary>The device to switch onto; <c>null</c> for <see cref="PadChoiceKind.None"/> and
    /// <see cref="PadChoiceKind.Keep"/>.</summary>
    public T? Device { get; }

    public override string ToString() => Kind + (Device is null ? "" : $"({Device})");
}

/// <summary>
/// Decides which pad to drive: a usable DualSense over the HID leg first, otherwise a managed
/// fallback.
/// </summary>
public static class PadChooser
{
    /// <summary>How long a newcomer must stay put before it may win over the current pick.</summary>
    public const float SwitchDebounceSeconds = 2f;

    /// <summary>
    /// Picks which pad to drive.
    /// </summary>
    /// <param name="auto"><c>false</c> skips the HID leg and only chooses a fallback.</param>
    /// <param name="pad"><c>Gamepad.current</c> after the point binding has had its say.</param>
    /// <param name="padSettled">The point binding has fired at least once.</param>
    /// <param name="drivenHid">The currently driven HID leg, if any.</param>
    /// <param name="drivenFallback">The currently driven managed fallback, if any.</param>
    /// <param name="firstDualSense">First DualSense-shaped pad in the device list.</param>
    /// <param name="facts">Device facts.</param>
    public static PadChoice<T> Choose<T>(
        bool auto,
        T? pad,
        bool padSettled,
        T? drivenHid,
        T? drivenFallback,
        T? firstDualSense,
        IPadFacts<T> facts)
        where T : class
    {
        if (facts is null)
        {
            throw new ArgumentNullException(nameof(facts));
        }

        var driving = drivenHid is not null && facts.Present(drivenHid);
        var drivingFallback = drivenFallback is not null && facts.Present(drivenFallback);

        if (auto)
        {
            T? current = pad is not null && facts.IsDualSense(pad) ? pad : null;
            var noPadOrXInput = pad is null || facts.IsXInput(pad);

            // Stay on the driven HID leg while the binding is unsettled, or while no DualSense is
            // current and the pad is missing or XInput.
            if (driving && !ReferenceEquals(current, drivenHid) && (!padSettled || (current is null && noPadOrXInput)))
            {
                // Stay on the driven HID leg until the point binding has settled on a DualSense.
                current = drivenHid;
            }
            else if (current is not null && !padSettled && drivingFallback && !ReferenceEquals(drivenFallback, current))
            {
                // The binding has not settled yet and a fallback is still driving — keep it.
                return new PadChoice<T>(PadChoiceKind.Keep, default);
            }

            // Only when no pad or an XInput pad is current; a non-DualSense, non-XInput pad is
            // left alone.
            if (current is null && noPadOrXInput)
            {
                current = firstDualSense;
            }

            if (current is not null && facts.HidUsable(current))
            {
                // Keep carries no device; callers use the one they already hold.
                return ReferenceEquals(current, drivenHid)
                    ? new PadChoice<T>(PadChoiceKind.Keep, default)
                    : new PadChoice<T>(PadChoiceKind.Hid, current);
            }
        }

        // No usable HID leg: drive the current pad, or the first DualSense-shaped one, managed.
        T? want = pad ?? firstDualSense;
        if (want is null)
        {
            return new PadChoice<T>(PadChoiceKind.None, default);
        }

        if (drivenFallback is not null)
        {
            if (ReferenceEquals(drivenFallback, want))
            {
                return new PadChoice<T>(PadChoiceKind.Keep, default);
            }

            // Until the point binding has settled, a fallback that is still present keeps driving.
            if (drivingFallback && !padSettled)
            {
                return new PadChoice<T>(PadChoiceKind.Keep, default);
            }
        }

        return new PadChoice<T>(PadChoiceKind.Fallback, want);
    }
}
