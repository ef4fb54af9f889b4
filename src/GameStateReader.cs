using DualSenseHaptics.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace DualSenseHaptics;

// Fills GameInputs from the game's own objects once per frame, and tells the patches which
// player is the local one.
internal static class GameStateReader
{
    // The Update postfixes write every frame, so an older snapshot means its writer stopped.
    internal const float FreshSeconds = 0.25f;

    // The local player as the game points to it; null outside a round.
    internal static PlayerControllerB LocalPlayer
    {
        get
        {
            var round = StartOfRound.Instance;
            return round != null ? round.localPlayerController : null;
        }
    }

    internal static bool IsLocal(PlayerControllerB p) => p != null && ReferenceEquals(p, LocalPlayer);

    internal static void Read(GameInputs g, bool focused, HapticsSettings s)
    {
        float now = Time.unscaledTime;
        g.Focused = focused;
        var round = StartOfRound.Instance;
        var p = round != null ? round.localPlayerController : null;
        g.InGame = p != null;
        if (p == null)
        {
            g.Dead = false;
            g.Health = 100;
            g.CriticallyInjured = false;
            g.MenuOpen = false;
            g.HeldItem = HeldItemKind.None;
            g.Jetpack = default;
            g.Cruiser = default;
            ImmersionReader.Clear(g);
            return;
        }

        g.Dead = p.isPlayerDead;
        g.Health = p.health;
        g.CriticallyInjured = p.criticallyInjured;
        g.MenuOpen = p.quickMenuManager != null && p.quickMenuManager.isMenuOpen;

        var held = p.currentlyHeldObjectServer;
        g.HeldItem = held switch
        {
            JetpackItem => HeldItemKind.Jetpack,
            Shovel or KnifeItem => HeldItemKind.Melee,
            null => HeldItemKind.None,
            _ => HeldItemKind.Other,
        };
        g.Jetpack = held is JetpackItem pack && ReferenceEquals(Snapshots.JetpackSource, pack)
                    && now - Snapshots.JetpackTime <= FreshSeconds
            ? Snapshots.Jetpack
            : default;
        g.Cruiser = now - Snapshots.CruiserTime <= FreshSeconds ? Snapshots.Cruiser : default;
        ImmersionReader.Read(g, p, round, s, now);
    }
}
