/*
 * Holds one complete target look for the controller: motor levels, a rumble flag mode, two 11-byte
 * trigger effect blocks, and lights that are mostly guarded by Control flags.
 * DsReportBuilder.WriteCommon reads these fields to fill a report and writes a guarded light only
 * when its flag is set. The equality helpers follow the same rule and ignore a light's value when
 * its flag is off, so comparing a new state with the last one tells whether anything sent would
 * differ. The trigger arrays belong to one instance each and are only written into, never
 * replaced.
 */
using System;
using DualSenseHaptics.Core.ThirdParty;

namespace DualSenseHaptics.Core
{
    /// <summary>
    /// Everything the controller should look like right now.
    /// </summary>
    public sealed class DsState : IEquatable<DsState>
    {
        /// <summary>
        /// Length of each trigger block; DsReportBuilder copies exactly this many bytes per side.
        /// </summary>
        public const int TriggerBlockSize = 11;

        public byte MotorLow;   // 0..255
        public byte MotorHigh;  // 0..255

        /// <summary>V1 = compatible vibration bit in flag0. V2 = compatible-vibration-2 bit in flag2.</summary>
        public RumbleFlagMode RumbleMode;

        public bool ControlLightbar;
        public Rgb Lightbar;

        public bool ControlPlayerLeds;
        public byte PlayerLeds;

        public bool ControlLedBrightness;
        public byte LedBrightness;

        public bool ControlMicLed;
        public byte MicLed;

        public bool LightbarSetup;     // send the lightbar light-out setup

        /// <summary>
        /// readonly fixes the array reference, not its contents. CopyFrom fills these arrays in
        /// place, so two instances never share a block.
        /// </summary>
        public readonly byte[] RightTrigger = new byte[TriggerBlockSize];
        public readonly byte[] LeftTrigger = new byte[TriggerBlockSize];
        /// <summary>
        /// On by default, so a fresh state sends its off trigger blocks with the trigger flag bits
        /// set.
        /// </summary>
        public bool ControlTriggers = true;

        public DsState()
        {
            // Without this call both blocks would stay all zeros instead of holding whatever
            // TriggerEffectGenerator.Off writes.
            SetTriggersOff();
        }

        /// <summary>Right/left trigger motors off.</summary>
        public void SetTriggersOff()
        {
            TriggerEffectGenerator.Off(RightTrigger, 0);
            TriggerEffectGenerator.Off(LeftTrigger, 0);
        }

        /// <summary>Motors and trigger effects off.</summary>
        public void SetSafe()
        {
            // Lights and RumbleMode are left untouched; only motors and triggers are reset.
            MotorLow = 0;
            MotorHigh = 0;
            // Forced on so the off blocks are actually sent; if it were false, WriteCommon would
            // skip them and leave the trigger bits clear.
            ControlTriggers = true;
            SetTriggersOff();
        }

        /// <summary>True when both trigger motors are in the off mode.</summary>
        public bool TriggersAreOff
        {
            // Checks only the mode byte of each block, the first byte TriggerEffectGenerator.Off
            // writes.
            get { return RightTrigger[0] == (byte)TriggerEffectType.Off && LeftTrigger[0] == (byte)TriggerEffectType.Off; }
        }

        public void CopyFrom(DsState other)
        {
            if (other == null) throw new ArgumentNullException("other");
            MotorLow = other.MotorLow;
            MotorHigh = other.MotorHigh;
            RumbleMode = other.RumbleMode;
            // Copies into the existing arrays because the fields are readonly.
            Buffer.BlockCopy(other.RightTrigger, 0, RightTrigger, 0, TriggerBlockSize);
            Buffer.BlockCopy(other.LeftTrigger, 0, LeftTrigger, 0, TriggerBlockSize);
            ControlTriggers = other.ControlTriggers;
            ControlLightbar = other.ControlLightbar;
            Lightbar = other.Lightbar;
            ControlPlayerLeds = other.ControlPlayerLeds;
            PlayerLeds = other.PlayerLeds;
            ControlLedBrightness = other.ControlLedBrightness;
            LedBrightness = other.LedBrightness;
            ControlMicLed = other.ControlMicLed;
            MicLed = other.MicLed;
            LightbarSetup = other.LightbarSetup;
        }

        public DsState Clone()
        {
            // The constructor first writes off trigger blocks, and CopyFrom then overwrites them,
            // so the clone matches this state field for field.
            DsState c = new DsState();
            c.CopyFrom(this);
            return c;
        }

        /// <summary>
        /// other must be non-null; of the callers here, only Equals checks for null first.
        /// </summary>
        public bool ActuatorsEqual(DsState other)
        {
            return MotorLow == other.MotorLow
                && MotorHigh == other.MotorHigh
                && RumbleMode == other.RumbleMode
                && TriggersEqual(other);
        }

        public bool TriggersEqual(DsState other)
        {
            // The blocks are compared in full whatever ControlTriggers is.
            return ControlTriggers == other.ControlTriggers
                && BlockEqual(RightTrigger, other.RightTrigger)
                && BlockEqual(LeftTrigger, other.LeftTrigger);
        }

        public bool LightsEqual(DsState other)
        {
            // Each value is compared only when its Control flag is on. Two states with
            // ControlLightbar false but different colours are equal, matching WriteCommon, which
            // sends neither colour; LightbarSetup carries no value and is compared directly.
            return ControlLightbar == other.ControlLightbar
                && (!ControlLightbar || Lightbar == other.Lightbar)
                && ControlPlayerLeds == other.ControlPlayerLeds
                && (!ControlPlayerLeds || PlayerLeds == other.PlayerLeds)
                && ControlLedBrightness == other.ControlLedBrightness
                && (!ControlLedBrightness || LedBrightness == other.LedBrightness)
                && ControlMicLed == other.ControlMicLed
                && (!ControlMicLed || MicLed == other.MicLed)
                && LightbarSetup == other.LightbarSetup;
        }

        public bool Equals(DsState other)
        {
            return other != null && ActuatorsEqual(other) && LightsEqual(other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DsState);
        }

        public override int GetHashCode()
        {
            // Mixes in only part of what Equals compares, so equal states still hash alike.
            // Uncontrolled lights contribute -1 instead of their ignored value, and only the first
            // byte of each trigger block is used.
            int h = MotorLow;
            h = h * 31 + MotorHigh;
            h = h * 31 + RightTrigger[0];
            h = h * 31 + LeftTrigger[0];
            h = h * 31 + (ControlLightbar ? Lightbar.GetHashCode() : -1);
            h = h * 31 + (ControlPlayerLeds ? PlayerLeds : -1);
            h = h * 31 + (ControlMicLed ? MicLed : -1);
            return h;
        }

        public override string ToString()
        {
            // With only player LEDs controlled and set to 31, the output reads lo=.. hi=.. R2=<22
            // hex digits> L2=<22 hex digits> led=- pl=1F mic=-.
            return "lo=" + MotorLow + " hi=" + MotorHigh
                + " R2=" + Hex(RightTrigger)
                + " L2=" + Hex(LeftTrigger)
                + " led=" + (ControlLightbar ? Lightbar.ToHex() : "-")
                + " pl=" + (ControlPlayerLeds ? PlayerLeds.ToString("X2") : "-")
                + " mic=" + (ControlMicLed ? MicLed.ToString() : "-")
                ;
        }

        private static bool BlockEqual(byte[] a, byte[] b)
        {
            // Assumes both arrays hold at least 11 bytes, which the instance arrays always do.
            for (int i = 0; i < TriggerBlockSize; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static string Hex(byte[] block)
        {
            // BitConverter joins bytes with dashes; removing them leaves two uppercase hex digits
            // per byte, 22 for one block.
            return BitConverter.ToString(block).Replace("-", "");
        }
    }
}
