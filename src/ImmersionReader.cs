using System;
using System.Globalization;
using System.Reflection;
using DualSenseHaptics.Core;
using DualSenseHaptics.Core.Immersion;
using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;
using UnityEngine;

namespace DualSenseHaptics;

// Reads the world state the immersion layers blend on, once per frame. Every
// source is state the game already owns; nothing is patched for it.
//
// Sources:
// - heartbeat: SoundManager.Instance heartbeatTimer, the heartbeatSFX source
//   (playing and volume), and earsRingingTimer.
// - static: the walkies' own flags. The local player's own held walkie is
//   skipped.
// - the dress girl's haunt: DressGirlAI.heartbeatMusic volume while she
//   haunts the local player.
// - fear: StartOfRound.fearLevel.
// - insanity: PlayerControllerB.insanityLevel / maxInsanityLevel.
// - enclosure: PlayerControllerB.isInsideFactory + StartOfRound.inShipPhase.
internal static class ImmersionReader
{
    const string Feature = "Immersion";
    const string VoiceFeature = "Immersion.VoiceAmplitude";
    const float GirlRescanSeconds = 1f;

    static DressGirlAI _girl;
    static float _nextGirlScan;
    static FieldInfo _voiceField;
    static bool _voiceFieldLooked;
    static Type _voiceType;
    static PropertyInfo _amplitude;

    // Neutral values for when there is nothing to read.
    internal static void Clear(GameInputs g)
    {
        g.HeartbeatTimer = 0f;
        g.HeartbeatPlaying = false;
        g.HeartbeatVolume = 0f;
        g.FearLevel = 0f;
        g.Insanity01 = 0f;
        g.InsideFactory = false;
        // The neutral enclosure is ship phase, not inside the factory.
        g.ShipPhase = true;
        g.WalkieRx = false;
        g.WalkieTx = false;
        g.RxAmplitude = -1f;
        g.EarsRingingTimer = 0f;
        g.HauntVolume = 0f;
        // Clears the cached girl too, so a stale enemy from an earlier round is never read.
        _girl = null;
    }

    internal static void Read(GameInputs g, PlayerControllerB p, StartOfRound round, HapticsSettings s, float now)
    {
        var sm = SoundManager.Instance;
        if (sm != null)
        {
            g.HeartbeatTimer = sm.heartbeatTimer;
            var heartbeat = sm.heartbeatSFX;
            g.HeartbeatPlaying = heartbeat != null && heartbeat.isPlaying;
            g.HeartbeatVolume = heartbeat != null ? heartbeat.volume : 0f;
            g.EarsRingingTimer = sm.earsRingingTimer;
        }
        else
        {
            g.HeartbeatTimer = 0f;
            g.HeartbeatPlaying = false;
            g.HeartbeatVolume = 0f;
            g.EarsRingingTimer = 0f;
        }
        // round and p are dereferenced without checks; the caller must pass live instances.
        g.FearLevel = round.fearLevel;
        g.ShipPhase = round.inShipPhase;
        g.Insanity01 = ImmersionMath.Insanity01(p.insanityLevel, p.maxInsanityLevel);
        g.InsideFactory = p.isInsideFactory;
        ReadWalkie(g, p, s);
        // Haunt volume is read only when both the ghost-girl heartbeat option and the Fear
        // category are on; otherwise 0 skips the enemy scan.
        g.HauntVolume = s.GhostGirlHeartbeat && s.IsEnabled(HapticCategory.Fear) ? HauntVolume(p, now) : 0f;
    }

    // Receiving counts only while the local player holds a walkie and another
    // walkie is being spoken into; the local player's own held walkie is
    // skipped.
    static void ReadWalkie(GameInputs g, PlayerControllerB p, HapticsSettings s)
    {
        g.WalkieTx = p.speakingToWalkieTalkie && !p.isPlayerDead;
        g.WalkieRx = false;
        // -1 means amplitude unknown, so the static layer cannot mistake it for silence at 0.
        g.RxAmplitude = -1f;
        if (!p.holdingWalkieTalkie) return;
        var all = WalkieTalkie.allWalkieTalkies;
        if (all == null) return;
        var ownWalkie = p.currentlyHeldObjectServer as WalkieTalkie;
        for (int i = 0; i < all.Count; i++)
        {
            var w = all[i];
            // Skips the walkie the local player is holding so the player's own transmit does not
            // count as receiving.
            if (w == null || !w.clientIsHoldingAndSpeakingIntoThis || ReferenceEquals(w, ownWalkie)) continue;
            g.WalkieRx = true;
            if (s.StaticFollowsVoice) g.RxAmplitude = Amplitude(w.playerHeldBy);
            // Only the first speaking walkie is used for the amplitude.
            break;
        }
    }

    static float HauntVolume(PlayerControllerB local, float now)
    {
        // The enemy list is scanned at most once per second; between scans the cached girl is
        // checked again every frame.
        if (now >= _nextGirlScan)
        {
            _nextGirlScan = now + GirlRescanSeconds;
            _girl = FindGirl(local);
        }
        var girl = _girl;
        // The haunt target is checked again each frame, since she may switch targets or die
        // between scans.
        if (girl == null || girl.isEnemyDead || !ReferenceEquals(girl.hauntingPlayer, local)) return 0f;
        var src = girl.heartbeatMusic;
        return src != null ? Rgb.Clamp01(src.volume) : 0f;
    }

    // Scan the spawned enemies for a girl haunting the local player; runs once
    // per rescan interval.
    static DressGirlAI FindGirl(PlayerControllerB local)
    {
        var rm = RoundManager.Instance;
        var list = rm != null ? rm.SpawnedEnemies : null;
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
            if (list[i] is DressGirlAI girl && girl != null && ReferenceEquals(girl.hauntingPlayer, local)) return girl;
        return null;
    }

    // Walkie voice amplitude for the static layer when the speaker's voice
    // state is readable, otherwise -1 ("unknown").
    // The voice state is read by reflection; a failure disables the lookup.
    static float Amplitude(PlayerControllerB speaker)
    {
        if (speaker == null || !ReflectionGuard.IsEnabled(VoiceFeature)) return -1f;
        try
        {
            // The field lookup runs only once; if it is missing, the feature is disabled rather
            // than looked up again every frame.
            if (!_voiceFieldLooked)
            {
                _voiceFieldLooked = true;
                _voiceField = AccessTools.Field(typeof(PlayerControllerB), "voicePlayerState");
                if (_voiceField == null) ReflectionGuard.Disable(VoiceFeature, "PlayerControllerB.voicePlayerState not found");
            }
            var state = _voiceField?.GetValue(speaker);
            if (state == null) return -1f;
            var type = state.GetType();
            // The property is looked up again whenever the runtime type of the voice state
            // changes, and cached otherwise.
            if (!ReferenceEquals(type, _voiceType))
            {
                _voiceType = type;
                _amplitude = type.GetProperty("Amplitude", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // Any non-float or missing value reads as -1.
            return _amplitude?.GetValue(state) is float a ? a : -1f;
        }
        catch (Exception e)
        {
            ReflectionGuard.Disable(VoiceFeature, "reading the voice amplitude failed: " + e.Message);
            return -1f;
        }
    }

    internal static string Describe(GameInputs g, HapticsEngine e) =>
        "fear=" + g.FearLevel.ToString("F2", CultureInfo.InvariantCulture) +
        " hbTimer=" + g.HeartbeatTimer.ToString("F2", CultureInfo.InvariantCulture) +
        " hbPlaying=" + g.HeartbeatPlaying +
        " hbVol=" + g.HeartbeatVolume.ToString("F2", CultureInfo.InvariantCulture) +
        " insanity=" + g.Insanity01.ToString("F2", CultureInfo.InvariantCulture) +
        " inside=" + g.InsideFactory +
        " walkieRx=" + g.WalkieRx + " walkieTx=" + g.WalkieTx +
        " ears=" + g.EarsRingingTimer.ToString("F2", CultureInfo.InvariantCulture) +
        " haunt=" + g.HauntVolume.ToString("F2", CultureInfo.InvariantCulture) +
        " beat=" + e.Heartbeat.Active + (e.Heartbeat.Detector.FallbackActive ? "(fallback)" : "") +
        " beats=" + e.BeatCount;
}
