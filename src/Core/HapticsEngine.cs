using DualSenseHaptics.Core.Immersion;

namespace DualSenseHaptics.Core;

/// <summary>
/// The plugin's brain, with no Unity and no HID I/O: feed it <see cref="GameInputs"/> every
/// redraw, hand it <see cref="HapticEvent"/>s when things happen, and apply the <see cref="DsState"/>
/// it returns. Runs on the real presentation clock (the frame delta), so pausing the game does not
/// drain the motors.
/// </summary>
public sealed class HapticsEngine
{
    // --- Immersion patterns -------------------------------------------------------------------

    /// <summary>The base heartbeat period, seconds.</summary>
    public const float HeartbeatPeriod = 0.95f;

    /// <summary>How long a constant screen shake may hold without a refresh, seconds. See <see cref="FireShake"/>.</summary>
    public const float ShakeConstantTimeout = 8f;

    /// <summary>The fear beat's echo is this fraction of it.</summary>
    public const float FearDubScale = 0.6f;

    /// <summary>The fear beat's echo arrives this long after it.</summary>
    public const float FearDubDelay = 0.16f;

    /// <summary>The middle player LED mask.</summary>
    public const byte MiddlePlayerLed = 0b00100;

    private HapticsSettings _settings;
    private float _time;
    private bool _dead;
    private bool _wasInGame;

    // --- Immersion state -----------------------------------------------------------------------
    private readonly HeartbeatChannel _heartbeat = new();
    private readonly FearJoltDetector _jolt = new();
    private readonly StaticNoise _static;
    private readonly EdgeDetector _walkieRx = new();
    private readonly EdgeDetector _walkieTx = new();
    private readonly EarsRinging _ears = new();

    /// <summary>
    /// Until when the held constant shake may run. <c>-1</c> when there is no shake.
    /// </summary>
    private float _shakeConstantUntil = -1f;

    /// <summary>
    /// The last forwarded screen shake, handed to the fear-jolt detector.
    /// </summary>
    private float _lastShakeTime = float.NegativeInfinity;

    /// <summary>The beat that fired most recently, for the tests.</summary>
    public Beat LastBeat { get; private set; }

    /// <summary>How many beats fired; a test's way to count them.</summary>
    public int BeatCount { get; private set; }

    /// <summary>The heartbeat channel's state, read-only, for the tests and the diagnostics.</summary>
    public HeartbeatChannel Heartbeat => _heartbeat;

    /// <summary>The pattern mixer. The mod feeds it queued events and continous levels.</summary>
    public RumbleMixer Mixer { get; } = new();

    /// <summary>Set once the engine has taken over the player LEDs; it keeps them from then on.</summary>
    private bool _ownsPlayerLeds;

    public LightbarAnimator Lightbar { get; } = new();

    /// <summary>The device image.</summary>
    private readonly DsState _state = new();

    private readonly CruiserTriggerProfile _cruiser = new();

    public HapticsEngine(HapticsSettings? settings = null, HapticEventMap? map = null, int noiseSeed = 0x5EED)
    {
        _settings = settings ?? new HapticsSettings();
        Map = map ?? HapticEventMap.CreateDefault();
        _static = new StaticNoise(noiseSeed);
        CruiserDecision = new CruiserTriggerDecision(false, TriggerSide.Right, TriggerSide.Left, "not evaluated yet");
    }

    public HapticsSettings Settings
    {
        get => _settings;
        set => _settings = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>The event→envelope table in use; swap it out to bind a custom one.</summary>
    public HapticEventMap Map { get; }

    /// <summary>
    /// Whether the cruiser drives the triggers, and which trigger its gas and brake pedal use.
    /// </summary>
    public CruiserTriggerDecision CruiserDecision { get; set; }

    /// <summary>The heartbeat clock, seconds since construction. Advances on Tick even while paused.</summary>
    public float Time => _time;

    /// <summary>Whether the local player is dead.</summary>
    public bool Dead => _dead;

    /// <summary>Last computed device state, for the overlay.</summary>
    public DsState State => _state;

    /// <summary>
    /// Fire a one-shot haptic event. Returns <c>false</c> when it was suppressed: disabled,
    /// category off, or a non-death event arriving after death.
    /// </summary>
    public bool Fire(HapticEvent e, float scale = 1f)
    {
        if (!Accepts(e))
        {
            return false;
        }

        var env = Map.Get(e);
        if (scale != 1f)
        {
            env = env.Scaled(scale);
        }

        Mixer.Play(env);
        return true;
    }

    /// <summary>
    /// Fire a damage hit, picking the intensity band from the damage.
    /// </summary>
    public bool FireDamage(int damage, bool fallDamage)
    {
        var e = fallDamage ? HapticEvent.FallDamage : HapticEvent.Damage;
        if (damage <= 0 || !Accepts(e))
        {
            return false;
        }

        Mixer.Play(Map.ForDamage(damage, fallDamage));
        return true;
    }

    /// <summary>Start a screen shake pattern; <see cref="StopShake"/> stops it.</summary>
    /// <remarks>
    /// The constant tier is time-boxed in <see cref="Tick"/> to <see cref="ShakeConstantTimeout"/>,
    /// refreshed on every call, so a dropped <see cref="StopShake"/> can never keep the motors running.
    /// </remarks>
    public bool FireShake(ShakeKind kind)
    {
        if (kind is ShakeKind.Constant)
        {
            if (!Accepts(HapticEvent.ShakeSmall))
            {
                return false;
            }

            _shakeConstantUntil = _time + ShakeConstantTimeout;
            return true;
        }

        _shakeConstantUntil = -1f;   // an explosion/electrocution supersedes the rumble tier
        _lastShakeTime = _time;
        return HapticEventMap.TryMapShake(kind, out var e) && Fire(e);
    }

    /// <summary>Stops the constant screen shake, if it is running.</summary>
    public void StopShake() => _shakeConstantUntil = -1f;

    /// <summary>
    /// Local player died: stop everything, start the death fade and fire the death event.
    /// </summary>
    public void OnLocalDeath()
    {
        Mixer.Reset();               // also opens the channel for the death event fired below
        _cruiser.Reset();
        _shakeConstantUntil = -1f;
        ResetImmersion();
        _dead = true;
        Lightbar.OnDeath(_time);
        Fire(HapticEvent.Death);
    }

    /// <summary>
    /// Global reset: everything off, safe device state, mic LED and player LEDs off.
    /// Called on life-cycle boundaries and at mod quit.
    /// </summary>
    public DsState HardReset()
    {
        Mixer.Reset();
        _cruiser.Reset();
        Lightbar.Reset();
        _shakeConstantUntil = -1f;
        ResetImmersion();

        _state.SetSafe();
        _state.ControlMicLed = true;
        _state.MicLed = 0;
        _state.PlayerLeds = 0;
        _state.RumbleMode = _settings.RumbleMode;
        _state.LightbarSetup = false;
        return _state;
    }

    /// <summary>
    /// Advance one frame and return the device image to apply (valid until the next Tick).
    /// </summary>
    public DsState Tick(float dt, GameInputs g)
    {
        if (g is null)
        {
            throw new ArgumentNullException(nameof(g));
        }

        // The negated comparison also catches NaN, so a NaN or negative delta never moves the
        // clock backwards or poisons it.
        if (!(dt > 0f))
        {
            dt = 0f;
        }

        _time += dt;
        var s = _settings;

        // --- lifecycle edges -------------------------------------------------------------------
        if (g.Dead && !_dead)
        {
            Mixer.Reset();
            ResetImmersion();
            Lightbar.OnDeath(_time);
        }

        _dead = g.Dead;

        // Leaving a game drops queued one-shots so nothing plays on return; entering a game needs
        // no reset.
        if (_wasInGame && !g.InGame)
        {
            Mixer.Reset();
        }

        _wasInGame = g.InGame;

        // alive gates what may start, silent only pauses the mixer, so a menu or lost focus
        // freezes patterns instead of clearing them.
        var alive = s.Enabled && g.InGame && !g.Dead;
        var silent = !(s.Enabled && g.InGame) || g.MenuOpen || !g.Focused;

        // --- rumble ----------------------------------------------------------------------------
        Mixer.Intensity = s.Intensity;
        Mixer.Paused = silent;

        // Continuous levels and new beats must be set before Mixer.Tick, or they would reach the
        // motors a frame late.
        UpdateContinuous(g, s, alive);
        UpdateHeartbeat(dt, g, s, alive);
        UpdateImmersion(g, s, alive);
        var (low, high) = Mixer.Tick(dt);
        _state.MotorLow = low;
        _state.MotorHigh = high;
        _state.RumbleMode = s.RumbleMode;

        // --- triggers --------------------------------------------------------------------------
        // The cruiser overrides the held item's profile whenever it is the one being driven.
        UpdateTriggers(g, s, alive && !silent);

        // --- lightbar --------------------------------------------------------------------------
        _state.ControlLightbar = Lightbar.Compute(g, s, _time, out var color);
        _state.Lightbar = color;
        _state.LightbarSetup = false;

        _state.ControlMicLed = true;
        // The mic LED follows transmit only while alive, so death or leaving the game turns it
        // off.
        _state.MicLed = alive && s.MicLedOnTransmit && g.WalkieTx ? (byte)1 : (byte)0;

        // --- player LED (the 5-bit bar on the touchpad) -----------------------------------------
        // Taken over the first time the game asks for it while the setting is on, and kept from
        // then on; lit only while the setting is on and the game asks for it.
        if (g.GyroLed != GyroLedRequest.NotControlled && s.GyroLedIndicator)
        {
            // Once owned, the player LEDs stay controlled even if the setting is later turned off,
            // so they are driven to 0 rather than left lit.
            _ownsPlayerLeds = true;
        }
        _state.ControlPlayerLeds = _ownsPlayerLeds;
        _state.PlayerLeds = (byte)(_ownsPlayerLeds && s.GyroLedIndicator && g.GyroLed == GyroLedRequest.On
            ? MiddlePlayerLed
            : 0);

        return _state;
    }

    private bool Accepts(HapticEvent e)
    {
        // Checked first, so a disabled plugin or category drops even the death event.
        if (!_settings.Enabled || !_settings.IsEnabled(HapticEventMap.CategoryOf(e)))
        {
            return false;
        }

        // Once dead, the heart stops: only the death event plays afterwards.
        return !_dead || e is HapticEvent.Death;
    }

    private void UpdateContinuous(GameInputs g, HapticsSettings s, bool alive)
    {
        // The constant tier runs only until _shakeConstantUntil; with -1 the comparison is always
        // false, since _time never goes below 0.
        if (alive && _time < _shakeConstantUntil && s.IsEnabled(HapticCategory.CameraShake))
        {
            Mixer.SetContinuous(RumbleChannel.ShakeConstant, 0.3f, 0.18f);
        }
        else
        {
            Mixer.ClearContinuous(RumbleChannel.ShakeConstant);
        }

        // Jetpack: a continuous thrust rumble scaled by the jetpack's power while it is held and firing.
        var jet = g.Jetpack;
        if (alive && jet.Held && jet.Active && !jet.Broken && s.IsEnabled(HapticCategory.Jetpack))
        {
            var p = Rgb.Clamp01(jet.Power01);
            // Power 0 gives low 0.12, high 0.08; power 1 gives 0.52 and 0.33.
            Mixer.SetContinuous(RumbleChannel.Jetpack, 0.12f + 0.4f * p, 0.08f + 0.25f * p);
        }
        else
        {
            Mixer.ClearContinuous(RumbleChannel.Jetpack);
        }

        // Cruiser: a low throb proportional to RPM, silent while the engine is off.
        var cruiser = g.Cruiser;
        if (alive && cruiser.InControl && cruiser.Ignition && !cruiser.Destroyed && s.IsEnabled(HapticCategory.Cruiser))
        {
            var rpm = Rgb.Clamp01(cruiser.Rpm01);
            // Full RPM gives low 0.14, high 0.08, kept small so it sits under the other patterns.
            Mixer.SetContinuous(RumbleChannel.Engine, 0.04f + 0.10f * rpm, 0.02f + 0.06f * rpm);
        }
        else
        {
            Mixer.ClearContinuous(RumbleChannel.Engine);
        }
    }

    /// <summary>
    /// Compute this frame's <see cref="DsState.RightTrigger"/> and <see cref="DsState.LeftTrigger"/>.
    /// </summary>
    /// <remarks>
    /// After death or while silent both triggers are released (<see cref="DsState.SetTriggersOff"/>)
    /// rather than left pulling.
    /// </remarks>
    private void UpdateTriggers(GameInputs g, HapticsSettings s, bool allowed)
    {
        _state.ControlTriggers = true;

        if (!allowed || !s.TriggersEnabled)
        {
            // Resetting here means the cruiser profile starts fresh when triggers are allowed
            // again.
            _cruiser.Reset();
            _state.SetTriggersOff();
            return;
        }

        var strength = s.TriggerStrength;

        // Vehicle first, regardless of the item in hand.
        if (CruiserDecision.Enabled && CruiserTriggerProfile.Active(g.Cruiser))
        {
            _cruiser.Compute(g.Cruiser, strength, Block(CruiserDecision.GasSide), Block(CruiserDecision.BrakeSide));
            return;
        }

        _cruiser.Reset();

        // The trigger not assigned to the held item is released.
        var itemSide = s.UseItemSide;
        // Any side value other than Right counts as Left for the item trigger.
        var other = itemSide == TriggerSide.Right ? TriggerSide.Left : TriggerSide.Right;
        TriggerProfiles.Off(Block(other));

        switch (g.HeldItem)
        {
            case HeldItemKind.Jetpack when s.JetpackTrigger:
                TriggerProfiles.Jetpack(Block(itemSide), g.Jetpack, strength);
                break;
            case HeldItemKind.Melee when s.MeleeTrigger:
                TriggerProfiles.Melee(Block(itemSide), strength);
                break;
            default:
                TriggerProfiles.Off(Block(itemSide));
                break;
        }
    }

    /// <summary>
    /// Returns the state's own buffer, so the profiles write straight into the device image.
    /// </summary>
    private byte[] Block(TriggerSide side) => side == TriggerSide.Left ? _state.LeftTrigger : _state.RightTrigger;

    private void UpdateHeartbeat(float dt, GameInputs g, HapticsSettings s, bool alive)
    {
        // The channel is ticked even when not alive so its own state can wind down.
        if (!_heartbeat.Tick(dt, g, s, alive, out var beat))
        {
            return;
        }

        // The fear beat's echo is the same envelope, quieter and delayed.
        LastBeat = beat;
        BeatCount++;
        switch (beat.Source)
        {
            case BeatSource.Fear:
            {
                var lub = Map.Get(HapticEvent.FearBeat).Scaled(beat.Strength);
                Mixer.Play(lub);
                // Strength 1 gives an echo at 0.6 of the beat, 0.16 s after it.
                Mixer.Play(lub.Scaled(FearDubScale).WithDelay(FearDubDelay));
                break;
            }
            case BeatSource.Critical:
                // The critical beat plays at full map strength; both halves take their timing from
                // the map.
                Mixer.Play(Map.Get(HapticEvent.HeartbeatLub));
                Mixer.Play(Map.Get(HapticEvent.HeartbeatDub));
                break;
            case BeatSource.Insanity:
                Mixer.Play(Map.Get(HapticEvent.InsanityBeat).Scaled(beat.Strength));
                break;
        }
    }

    private void UpdateImmersion(GameInputs g, HapticsSettings s, bool alive)
    {
        // --- Fear spike ----------------------------------------------------------------------------
        // The detector keeps watching even when the pulse is off; <c>s.FearJolt</c> suppresses
        // the pulse only.
        var jolt = _jolt.Update(g.FearLevel, _time, _lastShakeTime);
        if (alive && jolt && s.FearJolt)
        {
            Fire(HapticEvent.FearJolt);
        }

        if (!alive)
        {
            // Dead or out of the game: nothing radio-related runs, and no edge survives to
            // fire a stale transition on the way back in.
            _walkieRx.Reset(false);
            _walkieTx.Reset(false);
            _ears.Reset();
            Mixer.ClearContinuous(RumbleChannel.WalkieStatic);
            Mixer.ClearContinuous(RumbleChannel.EarsRinging);
            return;
        }

        // --- Walkie edges ---------------------------------------------------------------------------
        switch (_walkieRx.Update(g.WalkieRx))
        {
            case Edge.Rising:
                // Restarting the noise on the rising edge makes each reception's static begin at
                // the same phase.
                _static.Restart();        // the channel opens before the first syllable
                Fire(HapticEvent.WalkieKeyUp);
                break;
            case Edge.Falling:
                Fire(HapticEvent.WalkieSquelch);
                break;
        }

        if (_walkieTx.Update(g.WalkieTx) == Edge.Rising)
        {
            Fire(HapticEvent.WalkiePtt);
        }

        // --- Walkie static (continuous, active receive) ------------------------------------------
        // <c>RxAmplitude</c> is the received voice level; -1 means no level is known.
        if (g.WalkieRx && s.WalkieStatic && s.IsEnabled(HapticCategory.Walkie))
        {
            // Next is doubled, then scaled by the strength; at the default 0.5 that nets the raw
            // noise level.
            var intensity = _static.Next(_time) * 2f * Rgb.Clamp01(s.WalkieStaticStrength);
            if (s.StaticFollowsVoice)
            {
                // 0.3 floor while receiving.
                intensity *= 0.3f + 0.7f * ImmersionMath.Voice01(g.RxAmplitude);
            }

            Mixer.SetContinuous(RumbleChannel.WalkieStatic, 0f, intensity);
        }
        else
        {
            Mixer.ClearContinuous(RumbleChannel.WalkieStatic);
        }

        // --- Ears ----------------------------------------------------------------------------------
        var w = _ears.Update(g.EarsRingingTimer);
        if (w > 0f && s.IsEnabled(HapticCategory.Ears))
        {
            Mixer.SetContinuous(RumbleChannel.EarsRinging, 0f, w);
        }
        else
        {
            Mixer.ClearContinuous(RumbleChannel.EarsRinging);
        }
    }

    private void ResetImmersion()
    {
        // The lightbar is not reset here, so the death fade survives this reset.
        _heartbeat.Reset();
        _jolt.Reset();
        _walkieRx.Reset(false);
        _walkieTx.Reset(false);
        _ears.Reset();
    }
}
