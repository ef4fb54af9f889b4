using System;

namespace DualSenseHaptics.Core;

/// <summary>Why a send is happening or not. Kept so the diagnostics window can show it.</summary>
public enum SendReason
{
    None = 0,
    First,
    Forced,
    Actuators,
    Lights,
    Triggers,
    Keepalive,
    /// <summary>Resending after failures, below the back-off threshold.</summary>
    Retry,
}

/// <summary>
/// When to call DsDevice.Send: first send, force (device change, profile apply),
/// retry after a failure, actuator change, light change, keepalive, and a back-off after
/// repeated failures.
///
/// Triggers are not always resent: the device keeps its trigger effects between sends, so
/// triggers follow the other changes: a first or forced send re-applies them, other sends
/// re-apply them when they differ from the last sent state, and keepalive re-applies them
/// always only when <see cref="KeepaliveIncludesTriggers"/> is set.
/// </summary>
public sealed class SendScheduler
{
    // Not derived from Time.deltaTime so the gate is unit-testable without Unity time.
    private readonly DsState _lastSent = new();
    private bool _hasSent;
    private bool _force = true;
    /// <summary>
    /// Negative infinity makes the first interval comparisons pass.
    /// </summary>
    private float _lastSendTime = float.NegativeInfinity;
    private float _lastAttemptTime = float.NegativeInfinity;

    /// <summary>
    /// The default of 0 disables keepalive entirely.
    /// </summary>
    public float KeepaliveInterval { get; set; }
    public float MinLightInterval { get; set; } = 1f / 30f;
    public int FailuresBeforeBackoff { get; set; } = 30;
    public float BackoffInterval { get; set; } = 1.0f;

    /// <summary>
    /// Re-apply triggers on every keepalive resend. The device keeps trigger effects between
    /// sends on its own, so the default is off: a trigger-only change still waits for a later
    /// send.
    /// </summary>
    public bool KeepaliveIncludesTriggers { get; set; }

    /// <summary>Failures since the last success. At <see cref="FailuresBeforeBackoff"/> attempts are spaced by <see cref="BackoffInterval"/>.</summary>
    public int ConsecutiveFailures { get; private set; }
    public int TotalSent { get; private set; }
    public int TotalFailed { get; private set; }

    /// <summary>The last state accepted by the device, or null before the first successful send.</summary>
    public DsState LastSent => _hasSent ? _lastSent : null;

    public void ForceResend() => _force = true;

    public void Reset()
    {
        _hasSent = false;
        _force = true;
        _lastSendTime = float.NegativeInfinity;
        _lastAttemptTime = float.NegativeInfinity;
        // Reset leaves TotalSent and TotalFailed untouched.
        ConsecutiveFailures = 0;
    }

    public bool ShouldSend(DsState current, float now) => Evaluate(current, now) != SendReason.None;

    public SendReason Evaluate(DsState current, float now)
    {
        if (current == null) throw new ArgumentNullException(nameof(current));

        // Back-off is checked before everything else, so even First and Forced wait. After 30
        // failures, attempts are at least 1 s apart, measured from the last attempt.
        if (ConsecutiveFailures >= FailuresBeforeBackoff && now - _lastAttemptTime < BackoffInterval)
            return SendReason.None;

        // First wins over Forced. _force also starts true, so both hold before the first success.
        if (!_hasSent) return SendReason.First;
        if (_force) return SendReason.Forced;

        // After a failure, retry right away.
        if (ConsecutiveFailures > 0) return SendReason.Retry;

        // Actuator changes are not rate-limited. A light change inside MinLightInterval is not
        // queued; it is seen again on a later call.
        if (!current.ActuatorsEqual(_lastSent)) return SendReason.Actuators;
        if (!current.LightsEqual(_lastSent) && now - _lastSendTime >= MinLightInterval)
            return SendReason.Lights;
        // Keepalive is measured from the last successful send, not the last attempt.
        if (KeepaliveInterval > 0f && now - _lastSendTime >= KeepaliveInterval)
            return SendReason.Keepalive;
        return SendReason.None;
    }

    /// <summary>Whether the trigger block should be included in a send with this reason.</summary>
    public bool TriggersDue(DsState current, SendReason reason)
    {
        if (current == null) throw new ArgumentNullException(nameof(current));
        // With ControlTriggers off, triggers are never included, not even on First or Forced.
        if (!current.ControlTriggers) return false;
        switch (reason)
        {
            case SendReason.None: return false;
            case SendReason.First:
            case SendReason.Forced:
                return true;
            case SendReason.Keepalive:
                return KeepaliveIncludesTriggers || !_hasSent || !current.TriggersEqual(_lastSent);
            default:
                // Actuators/Lights/Retry: re-apply triggers whenever the state differs, including
                // a trigger-only change. A transition to a zero (off) block is still "differs".
                return !_hasSent || !current.TriggersEqual(_lastSent);
        }
    }

    public void OnSent(DsState sent, float now, bool ok)
    {
        if (sent == null) throw new ArgumentNullException(nameof(sent));
        // The attempt time advances on failure too; back-off spacing depends on that.
        _lastAttemptTime = now;
        if (!ok)
        {
            // A failure leaves _force and _lastSent as they were, so the next Evaluate yields
            // First, Forced or Retry.
            ConsecutiveFailures++;
            TotalFailed++;
            return;
        }
        // _lastSent is this scheduler's own instance. Later edits to the caller's state object
        // therefore still compare as changes.
        _lastSent.CopyFrom(sent);
        _lastSent.LightbarSetup = false;
        _hasSent = true;
        _force = false;
        _lastSendTime = now;
        ConsecutiveFailures = 0;
        TotalSent++;
    }
}
