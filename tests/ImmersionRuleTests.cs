/*
 * Unit tests for the immersion layer. HeartbeatChannel is ticked frame by frame to count beats.
 * FearBeatDetector and FearJoltDetector are fed value sequences and timestamps, and HapticsEngine
 * is run through death and menu gates to check the report state it returns.
 */
using DualSenseHaptics.Core;
using DualSenseHaptics.Core.Immersion;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>The heartbeat channel, the fear detectors and the engine's gates around them.</summary>
public sealed class ImmersionRuleTests
{
    /// <summary>
    /// One frame at 60 frames per second.
    /// </summary>
    private const float Dt = 1f / 60f;

    /// <summary>
    /// Counts the ticks that report a beat while stepping `seconds` of frames with the given alive
    /// flag.
    /// </summary>
    private static int Beats(HeartbeatChannel ch, GameInputs g, HapticsSettings s, float seconds, bool alive = true)
    {
        int n = 0;
        for (float t = 0; t < seconds; t += Dt)
            if (ch.Tick(Dt, g, s, alive, out _)) n++;
        return n;
    }

    [Fact]
    public void Heartbeat_CriticalBeatsOnItsPeriodOnlyWhileAlive()
    {
        var ch = new HeartbeatChannel();
        var g = new GameInputs { CriticallyInjured = true };
        var s = new HapticsSettings();
        // A critical injury beats 3 times in 2 s. It stops completely when the player is not alive
        // or the Heartbeat category is off.
        Assert.Equal(3, Beats(ch, g, s, 2.0f));
        Assert.Equal(BeatSource.Critical, ch.Active);
        Assert.Equal(0, Beats(ch, g, s, 2f, alive: false));
        s.SetCategory(HapticCategory.Heartbeat, false);
        Assert.Equal(0, Beats(ch, g, s, 2f));
    }

    [Fact]
    public void Heartbeat_FearWinsOverCriticalAndTheHauntPacesIt()
    {
        var ch = new HeartbeatChannel();
        var g = new GameInputs { CriticallyInjured = true, HauntVolume = 1f };
        var s = new HapticsSettings();
        // Fear outranks Critical and beats on the very first tick with CriticalFearBoost as its
        // strength. It then beats twice in 1.3 s.
        Assert.True(ch.Tick(Dt, g, s, true, out var beat));
        Assert.Equal(BeatSource.Fear, beat.Source);
        Assert.Equal(HeartbeatChannel.CriticalFearBoost, beat.Strength, 3);
        Assert.Equal(2, Beats(ch, g, s, 1.3f));
        // Turning the fear heartbeat setting off drops the source back to Critical within 0.1 s.
        s.GhostGirlHeartbeat = false;
        Beats(ch, g, s, 0.1f);
        Assert.Equal(BeatSource.Critical, ch.Active);
    }

    [Fact]
    public void FearDetector_StepsDownWhilePlayingAreBeatsAndAFrozenTimerFallsBack()
    {
        var d = new FearBeatDetector();
        // A rise in the value gives no beat, while a step down while playing gives one, at the
        // strength passed in.
        Assert.False(d.Update(Dt, 1f, true, 0.7f, 0f));
        Assert.True(d.Update(Dt, 0.9f, true, 0.7f, 0f));
        Assert.Equal(0.7f, d.Strength);
        Assert.False(d.Update(Dt, 1f, true, 0.7f, 0f));
        // A step down while not playing gives no beat and leaves the detector in its vanilla
        // state.
        Assert.False(d.Update(Dt, 0.8f, false, 0.7f, 0f));
        Assert.True(d.VanillaActive);

        int beats = 0;
        // A constant value with 0.3 as the last argument yields no beats and leaves the detector
        // inactive. With 1 as the last argument it switches to its fallback and beats 4 or 5 times
        // in 2 s.
        for (int i = 0; i < 120; i++) if (d.Update(Dt, 0.8f, true, 0.7f, 0.3f)) beats++;
        Assert.Equal(0, beats);
        Assert.False(d.Active);
        for (int i = 0; i < 120; i++) if (d.Update(Dt, 0.8f, true, 0.7f, 1f)) beats++;
        Assert.True(d.FallbackActive);
        Assert.InRange(beats, 4, 5);
    }

    [Fact]
    public void FearJolt_NeedsASharpRiseAwayFromShakesAndCoolsDown()
    {
        var j = new FearJoltDetector();
        // Values rising to 0.6 gradually never fire. The jump to 0.9 fires.
        Assert.False(j.Update(0f, 0f, float.NegativeInfinity));
        Assert.False(j.Update(0.2f, 0.1f, float.NegativeInfinity));
        Assert.False(j.Update(0.6f, 0.2f, 0f));
        Assert.True(j.Update(0.9f, 1f, 0f));
        // Within the next 0.6 s nothing fires, but a rise to 0.8 at 2.1 s does.
        Assert.False(j.Update(0.0f, 1.5f, 0f) || j.Update(0.5f, 1.6f, 0f));
        Assert.True(j.Update(0.8f, 2.1f, 0f));
    }

    [Fact]
    public void Engine_DeathStopsEverythingButTheDeathPulseAndReleasesTriggers()
    {
        var e = new HapticsEngine();
        var g = new GameInputs { InGame = true, HeldItem = HeldItemKind.Melee, CriticallyInjured = true };
        // Two ticks are needed before the melee trigger effect and the critical heartbeat rumble
        // appear in the state.
        var s = e.Tick(Dt, g);
        s = e.Tick(Dt, g);
        Assert.Equal(37, s.RightTrigger[0]);
        Assert.True(s.MotorLow > 0);

        // After death, events and damage are refused, the right trigger falls back to 5, and the
        // heartbeat stops.
        e.OnLocalDeath();
        g.Dead = true;
        Assert.False(e.Fire(HapticEvent.ShovelHit));
        Assert.False(e.FireDamage(10, false));
        s = e.Tick(Dt, g);
        Assert.Equal(5, s.RightTrigger[0]);
        Assert.Equal(BeatSource.None, e.Heartbeat.Active);

        g.Dead = false;
        g.MenuOpen = true;
        e.Tick(Dt, g);
        // With a menu open, damage is still accepted but the low motor stays at 0.
        Assert.True(e.FireDamage(60, true));
        Assert.Equal(0, e.Tick(Dt, g).MotorLow);
    }
}
