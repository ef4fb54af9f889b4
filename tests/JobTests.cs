/*
 * Integration tests that start the plugin through PluginFixture and drive it with
 * newline-separated command scripts passed to Do. They then inspect the output reports, rumble
 * calls, log history, config file and player look the fixture records. Every test calls Reset in
 * its constructor, and the shared "plugin" collection stops xUnit from running these tests in
 * parallel with SafetyRuleTests.
 */
using BepInEx.Logging;
using DualSenseHaptics.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XInput;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>One test a job, each through the started plugin, the stand-in game and devices.</summary>
[Collection("plugin")]
public sealed class JobTests
{
    private readonly PluginFixture _f;

    public JobTests(PluginFixture f)
    {
        _f = f;
        f.Reset();
    }

    private static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;

    /// <summary>
    /// Newest output report from the HID pad. Enumerable.Last throws if none has been sent yet.
    /// </summary>
    private static byte[] Last => PluginFixture.DualSense().OutputReports.Last();

    [Fact]
    public void Start_MigratesTheConfigAndAppliesBothHarmonyIds()
    {
        // Loading the config must rewrite it at version 2, keeping the migrated values.
        var cfg = File.ReadAllText(_f.ConfigFile);
        Assert.Contains("Config version = 2", cfg);
        Assert.Contains("Fear = True", cfg);
        Assert.Contains("Insanity = False", cfg);
        Assert.Contains("Rumble intensity = 0.8", cfg);
        // The damage postfix and the look transpiler are owned by different Harmony ids, so each
        // set can be unpatched on its own.
        var damage = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"));
        Assert.Contains(damage.Postfixes, p => p.owner == "dev.valronex.DualSenseHaptics");
        var look = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "PlayerLookInput"));
        Assert.Contains(look.Transpilers, p => p.owner == Plugin.GyroHarmonyId);
        Assert.Contains(ManualLogSource.History, l => l.Contains("DualSenseHaptics 0.2.3 loaded"));
    }

    [Fact]
    public void Backend_FollowsTransportAndMode()
    {
        _f.Do("join\npad usb\nframes 1");
        // A USB pad gets 48-byte reports that start with 0x02.
        Assert.Equal(new[] { 48, 0x02 }, new[] { Last.Length, Last[0] });

        _f.Do("unplug\npad bt\nframes 1");
        // A Bluetooth pad gets 78-byte reports that start with 0x31 and carry a valid checksum.
        Assert.Equal(new[] { 78, 0x31 }, new[] { Last.Length, Last[0] });
        Assert.True(DsReportBuilder.BtCrcValid(Last));

        // An XInput pad is rumbled through the Input System instead of receiving HID reports.
        _f.Do("unplug\npad xbox\nframes 1\nhurt 20\nframes 1");
        var xbox = (XInputController)Gamepad.current;
        Assert.StartsWith("rumble 0.", xbox.Rumble.Last());

        // FallbackOnly keeps a HID-capable pad off HID entirely and rumbles it like any gamepad.
        _f.Do("unplug\nset General Backend FallbackOnly\npad usb\nframes 1\nhurt 20\nframes 1");
        Assert.Empty(PluginFixture.DualSense().OutputReports);
        Assert.StartsWith("rumble 0.", PluginFixture.DualSense().Rumble.Last());

        // With the backend Off, damage adds no rumble calls.
        _f.Do("set General Backend Off\nframes 1");
        int seen = PluginFixture.DualSense().Rumble.Count;
        _f.Do("hurt 20\nframes 2");
        Assert.Equal(seen, PluginFixture.DualSense().Rumble.Count);
    }

    [Fact]
    public void Backend_RejectedReportsWarnThenHealOnTheNextSend()
    {
        // Four frames of rejected reports must produce the warning about three rejections in a
        // row.
        _f.Do("join\npad usb\nframes 1\nreject on\nhurt 10\nframes 4");
        int sent = PluginFixture.DualSense().OutputReports.Count;
        Assert.Contains(ManualLogSource.History, l => l.Contains("output report rejected 3 times in a row"));
        _f.Do("reject off\nframes 1");
        // Once rejection stops, a single frame sends exactly one new report.
        Assert.Equal(sent + 1, PluginFixture.DualSense().OutputReports.Count);
    }

    [Fact]
    public void GameEvent_DamageToTheLocalPlayerOnlyMovesTheMotors()
    {
        _f.Do("join\npad usb\nframes 2");
        var other = new GameObject("other").AddComponent<PlayerControllerB>();
        // Damage to another player leaves both motor bytes at 0. Only damage to the local player
        // raises bytes 3 and 4.
        other.DamagePlayer(30);
        _f.Do("frames 1");
        Assert.Equal(new byte[] { 0, 0 }, Last[3..5]);
        _f.Do("hurt 30\nframes 1");
        Assert.True(Last[3] > 0 && Last[4] > 0);
        UnityEngine.Object.Destroy(other.gameObject);
    }

    [Fact]
    public void Immersion_WalkieReceptionRumblesTheHighMotor()
    {
        _f.Do("join\npad usb\nhold walkie\nframes 2");
        // Holding the walkie alone leaves byte 3 at 0, and reception raises it.
        Assert.Equal(0, Last[3]);
        _f.Do("walkie rx on\nframes 2");
        Assert.True(Last[3] > 0);
    }

    [Fact]
    public void Triggers_FollowTheItemSideAndAreReleased()
    {
        _f.Do("join\npad usb\nhold shovel\nframes 2");
        // With a shovel and the default binding, the effect goes on the side read at index 11, and
        // the other side rests at 5.
        Assert.Equal(new byte[] { 37, 5 }, new[] { PluginFixture.LastTriggers()[11], PluginFixture.LastTriggers()[22] });
        // Losing focus releases both triggers at once, without waiting for a frame.
        _f.Do("focus off");
        Assert.Equal(new byte[] { 5, 5 }, new[] { Last[11], Last[22] });

        // Rebinding ActivateItem to the left trigger moves the knife effect to the side read at
        // index 22.
        _f.Do("focus on\nleave\nframes 1\nbind Movement ActivateItem <Gamepad>/leftTrigger\njoin\nhold knife\nframes 2");
        Assert.Equal(new byte[] { 5, 37 }, new[] { PluginFixture.LastTriggers()[11], PluginFixture.LastTriggers()[22] });
        // Death releases both triggers.
        _f.Do("kill\nframes 1");
        Assert.Equal(new byte[] { 5, 5 }, new[] { PluginFixture.LastTriggers()[11], PluginFixture.LastTriggers()[22] });

        _f.Do("leave\nframes 1\njoin\nhold none\nset \"Adaptive triggers\" \"Cruiser triggers\" On\n"
              + "car take\ncar ignition on\ncar gear D\nframes 2");
        // Gas on the right trigger idles with a buzz; the brake on the left is a resting wall.
        Assert.Equal(new byte[] { 38, 33 }, new[] { PluginFixture.LastTriggers()[11], PluginFixture.LastTriggers()[22] });
    }

    [Fact]
    public void Lightbar_FollowsHealthAndTheMicLedFollowsTransmit()
    {
        _f.Do("join\npad usb\nhold walkie\nframes 2");
        // Bytes 45 to 47 hold the lightbar colour and byte 9 holds the mic LED.
        Assert.Equal(new byte[] { 0x00, 0xC8, 0x28 }, Last[45..48]);
        Assert.Equal(0, Last[9]);
        // Losing health changes the colour, and transmitting on the walkie lights the mic LED.
        _f.Do("hurt 50\nwalkie tx on\nframes 2");
        Assert.Equal(new byte[] { 0xFF, 0xAA, 0x00 }, Last[45..48]);
        Assert.Equal(1, Last[9]);
    }

    [Fact]
    public void Gyro_TurningPadTurnsTheCameraOnlyWhileOn()
    {
        // In the default mode, gyro motion does not move the camera. In Always mode, a rotation
        // about gyro X turns the camera yaw only.
        _f.Do("join\npad usb\ngyro 30 0\nframes 90");
        Assert.Equal(default, Player.LastLook);
        _f.Do("set Gyro Mode Always\nframes 90");
        Assert.True(Player.LastLook.x > 0f);
        Assert.Equal(0f, Player.LastLook.y);

        // Switching to Toggle stops the look until a touchpad press and release turn it on.
        _f.Do("set Gyro Mode Toggle\nframes 1");
        Player.LastLook = default;
        _f.Do("frames 5");
        Assert.Equal(default, Player.LastLook);
        _f.Do("press <DualSenseGamepadHID>/touchpadButton\nframes 1\nrelease <DualSenseGamepadHID>/touchpadButton\nframes 5");
        Assert.True(Player.LastLook.x > 0f);
    }

    [Fact]
    public void Gyro_ButtonsComeFromInputUtilsWhenItIsLoaded()
    {
        var cfg = new Gyro.GyroConfig(new BepInEx.Configuration.ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "buttons.cfg"), false));
        // Without the InputUtils plugin registered, the factory builds the plugin's own button
        // reader.
        Assert.IsType<Gyro.OwnGyroButtons>(Gyro.GyroButtonsFactory.Create(cfg));
        // Registering the InputUtils guid switches the factory to the InputUtils-backed reader.
        // The finally block releases the button and removes the entry so later tests see the
        // default again.
        BepInEx.Bootstrap.Chainloader.PluginInfos[Gyro.GyroButtonsFactory.InputUtilsGuid] = new BepInEx.PluginInfo();
        try
        {
            var buttons = Gyro.GyroButtonsFactory.Create(cfg);
            Assert.IsType<Gyro.InputUtilsGyroButtons>(buttons);
            InputSystem.Press(Gyro.GyroConfig.DefaultButtonPath);
            Assert.True(buttons.GyroHeld);
        }
        finally
        {
            InputSystem.Release(Gyro.GyroConfig.DefaultButtonPath);
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Gyro.GyroButtonsFactory.InputUtilsGuid);
        }
    }

    [Fact]
    public void SteamInputHint_ShownOnceAndStored()
    {
        // With both pads connected, the hint appears within 500 frames and is stored as shown in
        // the config file.
        _f.Do("pad usb\npad xbox\njoin\nframes 500");
        Assert.Equal("DualSenseHaptics", HUDManager.Instance.tipsPanelHeader.text);
        Assert.Contains("Show Steam Input hint = False", File.ReadAllText(_f.ConfigFile));
        // After rejoining, the hint stays hidden and the log records it exactly once.
        _f.Do("leave\njoin\nframes 500");
        Assert.Null(HUDManager.Instance.tipsPanelHeader.text);
        Assert.Single(ManualLogSource.History, l => l.Contains("Steam Input hint shown"));
    }

    [Fact]
    public void Settings_ChangedWhileRunningReachTheNextReport()
    {
        // A colour set while running reaches the next reports once Static mode is on.
        _f.Do("join\npad usb\nframes 2\nset Lightbar \"Static colour\" 10,20,30\nset Lightbar Mode Static\nframes 2");
        Assert.Equal(new byte[] { 10, 20, 30 }, Last[45..48]);
        _f.Do("set Lightbar \"Static colour\" 0,80,255");
    }
}
