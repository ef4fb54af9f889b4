using BepInEx;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DualSenseHaptics.Tests;

/// <summary>
/// The plugin started once, as the mod loader does, through the example host; Harmony patches and
/// the runner are process-wide. The config file starts at version 1 with Fear off, Insanity on.
/// </summary>
public sealed class PluginFixture
{
    public PluginFixture()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "dsh-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        ConfigFile = Path.Combine(Paths.ConfigPath, "dev.valronex.DualSenseHaptics.cfg");
        File.WriteAllText(ConfigFile, "[General]\nConfig version = 1\n\n[Rumble]\nFear = false\nInsanity = true\n");
        Host = new Host();
        Do("start");
    }

    internal Host Host { get; }

    public string ConfigFile { get; }

    public void Do(string script)
    {
        foreach (var line in script.Split('\n'))
        {
            var words = Host.Words(line);
            if (words.Length > 0) Host.Run(words);
        }
    }

    /// <summary>Out of the round, no pads, defaults back, one frame to settle.</summary>
    public void Reset()
    {
        if (StartOfRound.Instance != null) Do("leave");
        foreach (var d in InputSystem.devices.ToArray()) InputSystem.RemoveDevice(d);
        Do("focus on\nset General Backend Auto\nset Gyro Mode Off\nset Lightbar Mode Health\n"
           + "set \"Adaptive triggers\" \"Cruiser triggers\" Auto\nbind Movement ActivateItem <Gamepad>/rightTrigger\nframes 1");
    }

    public static DualSenseGamepadHID DualSense() => InputSystem.devices.OfType<DualSenseGamepadHID>().Last();

    /// <summary>The last USB report that carried the trigger blocks.</summary>
    public static byte[] LastTriggers() => DualSense().OutputReports.Last(r => (r[1] & 0x0C) != 0);
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}
