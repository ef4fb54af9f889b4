/*
 * Unit and fixture tests for the guard helpers every patch uses, and for what GameStateReader
 * copies from the game each frame. PatchSafety counts failures per key, ReflectionGuard wraps
 * calls with a fallback, and Log's once-keys suppress repeat messages. The reader tests place
 * items in the player's hands and set Snapshots fields directly to check the held-item kinds,
 * snapshot source matching and freshness.
 */
using BepInEx.Logging;
using DualSenseHaptics.Core;
using DualSenseHaptics.Patches;
using Lc.Common;
using UnityEngine;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>The guards every patch rests on, and what the reader makes of the game each frame.</summary>
[Collection("plugin")]
public sealed class SafetyRuleTests
{
    private readonly PluginFixture _f;

    public SafetyRuleTests(PluginFixture f)
    {
        _f = f;
        f.Reset();
    }

    /// <summary>
    /// Counts log history lines containing the text. Each test uses message text unique to it, so
    /// the count reflects only its own lines.
    /// </summary>
    private static int Lines(string text) => ManualLogSource.History.Count(l => l.Contains(text));

    [Fact]
    public void PatchSafety_DisablesAKeyAtTheTwentyFifthFailureAndLogsOnlyTheFirst()
    {
        var e = new InvalidOperationException("boom-patch");
        // One failure short of MaxFailures leaves the key enabled, and the next failure disables
        // it.
        for (int i = 1; i < PatchSafety.MaxFailures; i++) PatchSafety.Fail("Test.Patch", e);
        Assert.True(PatchSafety.Enabled("Test.Patch"));
        PatchSafety.Fail("Test.Patch", e);
        Assert.False(PatchSafety.Enabled("Test.Patch"));
        // Keys are case-sensitive, so the lowercase key is still enabled.
        Assert.True(PatchSafety.Enabled("test.patch"));
        // Only the first failure is logged.
        Assert.Equal(1, Lines("boom-patch"));
    }

    [Fact]
    public void ReflectionGuard_RunFallsBackAndSwitchesTheKeyOffOnce()
    {
        int calls = 0;
        // Run returns the callback's result while the key is enabled.
        Assert.Equal(1, ReflectionGuard.Run("Test.Guard", () => ++calls, 0));
        // A throwing callback returns the fallback and disables the key.
        Assert.Equal(-1, ReflectionGuard.Run<int>("Test.Guard", () => throw new InvalidOperationException("x"), -1));
        Assert.False(ReflectionGuard.IsEnabled("Test.Guard"));
        // After that, the callback is never called again. A second Disable on the same key writes
        // no second log line.
        Assert.Equal(-1, ReflectionGuard.Run("Test.Guard", () => ++calls, -1));
        ReflectionGuard.Disable("Test.Guard", "again");
        Assert.Equal(1, calls);
        Assert.Equal(1, Lines("Test.Guard disabled"));
    }

    [Fact]
    public void Log_OnceKeysWriteOnce()
    {
        // A repeated key writes its message only once. MarkOnce returns true only the first time a
        // key is seen.
        Log.WarnOnce("test.once", "warn-once-line");
        Log.WarnOnce("test.once", "warn-once-line");
        Log.ErrorOnce("test.once.e", "error-once-line");
        Log.ErrorOnce("test.once.e", "error-once-line");
        Assert.Equal(1, Lines("warn-once-line"));
        Assert.Equal(1, Lines("error-once-line"));
        Assert.True(Log.MarkOnce("test.mark"));
        Assert.False(Log.MarkOnce("test.mark"));
    }

    [Fact]
    public void GameStateReader_HeldItemKindsAndSnapshotFreshness()
    {
        var g = new GameInputs();
        var s = new HapticsSettings();
        // Before joining a game, the reader reports InGame as false.
        GameStateReader.Read(g, true, s);
        Assert.False(g.InGame);

        _f.Do("join");
        var kinds = new Dictionary<string, HeldItemKind>
        {
            ["knife"] = HeldItemKind.Melee, ["shovel"] = HeldItemKind.Melee, ["walkie"] = HeldItemKind.Other,
            ["jetpack"] = HeldItemKind.Jetpack, ["none"] = HeldItemKind.None,
        };
        foreach (var k in kinds)
        {
            _f.Do("hold " + k.Key);
            GameStateReader.Read(g, true, s);
            Assert.Equal(k.Value, g.HeldItem);
        }

        _f.Do("hold jetpack");
        var pack = (JetpackItem)StartOfRound.Instance.localPlayerController.currentlyHeldObjectServer;
        // A jetpack snapshot from a different pack is ignored. The cruiser snapshot, which names
        // no source here, is taken.
        Snapshots.Jetpack = new JetpackInputs { Held = true, Power01 = 0.5f };
        Snapshots.JetpackTime = Time.unscaledTime;
        Snapshots.JetpackSource = new GameObject("other pack").AddComponent<JetpackItem>();
        Snapshots.Cruiser = new CruiserInputs { InControl = true };
        Snapshots.CruiserTime = Time.unscaledTime;
        GameStateReader.Read(g, true, s);
        Assert.False(g.Jetpack.Held);
        Assert.True(g.Cruiser.InControl);

        // Once the snapshot's source is the held pack, its state is copied.
        Snapshots.JetpackSource = pack;
        GameStateReader.Read(g, true, s);
        Assert.True(g.Jetpack.Held);

        // Advancing past FreshSeconds makes both snapshots stale, so both read as not held and not
        // in control.
        Time.Advance(GameStateReader.FreshSeconds + 0.01f);
        GameStateReader.Read(g, true, s);
        Assert.False(g.Jetpack.Held);
        Assert.False(g.Cruiser.InControl);
    }
}
