/*
 * Picks the haptics backend for the current pad. Select first checks the config, then hands the
 * decision to PadChooser.Choose, giving it the active pad, the device held by the current backend,
 * the first attached DualSense and a Facts object for device checks. The chosen kind becomes a new
 * DsDevice, a new FallbackBackend, the unchanged current backend, or null. Inventory reports a
 * summary of the attached devices for diagnostics.
 */
using System;
using Lc.Common;
using DualSenseHaptics.Core;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.XInput;

namespace DualSenseHaptics.Device
{
    internal static class DeviceSelector
    {
        internal const float SwitchDebounceSeconds = 2f;

        /// <summary>
        /// Returns null when the plugin is disabled or the backend is Off. Keep returns the same
        /// instance, so its send state carries over, while Hid and Fallback always build a fresh
        /// backend.
        /// </summary>
        internal static IHapticsBackend Select(
            PluginConfig cfg,
            IHapticsBackend current,
            Gamepad pad,
            bool padSettled)
        {
            if (!cfg.Enabled.Value || cfg.Backend.Value == BackendMode.Off)
            {
                return null;
            }

            // The current backend's device goes into one of two slots by its concrete type, so the
            // chooser can tell whether a raw HID backend or a rumble fallback is already driving
            // the pad.
            PadChoice<Gamepad> choice = PadChooser.Choose(
                cfg.Backend.Value == BackendMode.Auto,
                pad,
                padSettled,
                (current as DsDevice)?.Device as Gamepad,
                (current as FallbackBackend)?.Device as Gamepad,
                FirstDualSense(),
                new Facts(cfg));

            switch (choice.Kind)
            {
                case PadChoiceKind.Keep:
                    return current;

                case PadChoiceKind.Hid:
                    // A Hid choice that is not a DualSenseGamepadHID breaks out of the switch and
                    // ends in null rather than a fallback.
                    if (choice.Device is DualSenseGamepadHID hid)
                    {
                        HidCapabilities caps = HidCapabilities.Parse(hid.description.capabilities);
                        TransportDecision decision = TransportDetector.Decide(caps);
                        // Capabilities are parsed again here, not reused from Facts.HidUsable. The
                        // lambdas read the config on each call, so keepalive and layout changes
                        // take effect without rebuilding the backend.
                        return new DsDevice(hid, caps, decision, () => cfg.BluetoothKeepalive.Value, () => cfg.BluetoothLayout.Value);
                    }
                    break;

                case PadChoiceKind.Fallback:
                    if (choice.Device != null)
                    {
                        return new FallbackBackend(choice.Device);
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// A device object stays around after it is unplugged, with added set to false, so a null
        /// check alone would not show presence.
        /// </summary>
        private static bool Present(InputDevice d)
        {
            return d != null && d.added;
        }

        /// <summary>
        /// Returns the first added DualSense in InputSystem.devices order, or null when none is
        /// attached.
        /// </summary>
        internal static DualSenseGamepadHID FirstDualSense()
        {
            foreach (InputDevice d in InputSystem.devices)
            {
                if (d is DualSenseGamepadHID hid && hid.added)
                {
                    return hid;
                }
            }
            return null;
        }

        /// <summary>
        /// Devices that are not added are skipped. One device can set several flags; for example, a
        /// DualSenseGamepadHID is also a Gamepad, so it sets both HasDualSenseHid and
        /// HasAnyGamepad.
        /// </summary>
        internal static PadInventory Inventory()
        {
            PadInventory inv = default(PadInventory);
            foreach (InputDevice d in InputSystem.devices)
            {
                if (!d.added)
                {
                    continue;
                }
                if (d is DualSenseGamepadHID)
                {
                    inv.HasDualSenseHid = true;
                }
                if (d is XInputController)
                {
                    inv.HasXInput = true;
                }
                if (d is Gamepad)
                {
                    inv.HasAnyGamepad = true;
                }
            }
            // Reading the environment can throw a SecurityException; the error is swallowed and
            // SteamVirtualGamepadEnv stays false.
            try
            {
                inv.SteamVirtualGamepadEnv = !string.IsNullOrEmpty(
                    Environment.GetEnvironmentVariable("SteamVirtualGamepadInfo"));
            }
            catch (Exception)
            {
            }
            return inv;
        }

        private sealed class Facts : IPadFacts<Gamepad>
        {
            private readonly PluginConfig _cfg;

            internal Facts(PluginConfig cfg)
            {
                _cfg = cfg;
            }

            public bool IsDualSense(Gamepad device)
            {
                return device is DualSenseGamepadHID;
            }

            public bool IsXInput(Gamepad device)
            {
                return device is XInputController;
            }

            public bool Present(Gamepad device)
            {
                return DeviceSelector.Present(device);
            }

            /// <summary>
            /// Returns false for a non-DualSense pad, an Unknown transport, or Bluetooth while
            /// Bluetooth is disabled in the config. The warning keys include the deviceId, so each
            /// device logs each reason once.
            /// </summary>
            public bool HidUsable(Gamepad device)
            {
                DualSenseGamepadHID hid = device as DualSenseGamepadHID;
                if (hid == null)
                {
                    return false;
                }

                HidCapabilities caps = HidCapabilities.Parse(hid.description.capabilities);
                TransportDecision decision = TransportDetector.Decide(caps);

                if (decision.Transport == DsTransport.Unknown)
                {
                    Log.WarnOnce("sel.unknown." + hid.deviceId.ToString(), "[DualSenseHaptics] DualSense '" + hid.displayName + "' not usable over raw HID: " + decision.Reason + ". Falling back to rumble only (Unity's rumble on a DualSense also turns its lightbar off).");
                    return false;
                }

                if (decision.Transport == DsTransport.Bluetooth && !_cfg.BluetoothEnabled.Value)
                {
                    Log.WarnOnce("sel.btoff." + hid.deviceId.ToString(), "[DualSenseHaptics] DualSense on Bluetooth but [Bluetooth] Enabled = false. Unity's own rumble does not work over Bluetooth either (Input System 1.14), so expect no feedback.");
                    return false;
                }

                return true;
            }
        }
    }
}
