namespace DualSenseHaptics.Core.Imu;

/// <summary>
/// When gyro->mouse aiming is active. The default is HoldToEnable.
/// </summary>
public enum GyroMode
{
    /// <summary>
    /// Value 0, so this is also the default.
    /// </summary>
    HoldToEnable = 0,
    HoldToDisable,
    Toggle,
    Always,
    /// <summary>
    /// Gyro aim switched off.
    /// </summary>
    Off,
}

/// <summary>
/// Maps a hold signal onto the active flag per GyroMode. Toggle flips on each press.
/// Mode changes re-derive from the last signal and clear the toggle.
/// </summary>
public sealed class GyroModeMachine
{
    private GyroMode _mode = GyroMode.HoldToEnable;
    private bool _toggled;
    private bool _lastHeld;

    public GyroMode Mode
    {
        get => _mode;
        set
        {
            // Re-assigning the same mode keeps the toggle state.
            if (value == _mode) return;
            _mode = value;
            _toggled = false;
            // Active updates at once from the last held signal. Toggle always restarts off.
            Active = Compute(_lastHeld);
        }
    }

    public bool Active { get; private set; }

    /// <summary>Feed the current hold signal. Returns true when a press happened in Toggle mode (toggle fired).</summary>
    public bool Update(bool held)
    {
        bool fired = false;
        // Only a rising edge fires. A button held across a switch into Toggle must be released and
        // pressed again.
        if (_mode == GyroMode.Toggle && held && !_lastHeld) { _toggled = !_toggled; fired = true; }
        _lastHeld = held;
        Active = Compute(held);
        return fired;
    }

    public void Reset()
    {
        _toggled = false;
        _lastHeld = false;
        // Always and HoldToDisable come back active after Reset.
        Active = Compute(false);
    }

    private bool Compute(bool held) => _mode switch
    {
        GyroMode.Always => true,
        GyroMode.HoldToEnable => held,
        GyroMode.HoldToDisable => !held,
        GyroMode.Toggle => _toggled,
        _ => false,
    };
}
