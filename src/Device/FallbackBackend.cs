/*
 * Rumble-only backend built on Unity's Gamepad motor API. It caches the last two motor values so
 * Apply sends only when they change, and ForceResend clears that cache.
 */
using DualSenseHaptics.Core;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Device
{
    internal sealed class FallbackBackend : IHapticsBackend
    {
        private readonly Gamepad _pad;

        /// <summary>
        /// -1 marks that nothing has been sent; ForceResend sets it again so the next Apply sends.
        /// </summary>
        private int _lo = -1;
        private int _hi = -1;

        internal FallbackBackend(Gamepad pad)
        {
            _pad = pad;
        }

        public string Name
        {
            get { return "XInput-fallback"; }
        }

        public InputDevice Device
        {
            get { return _pad; }
        }

        public bool IsHid
        {
            get { return false; }
        }

        public void Apply(DsState state, float now)
        {
            if (state.MotorLow == _lo && state.MotorHigh == _hi)
            {
                return;
            }
            SendImmediate(state);
        }

        public bool SendImmediate(DsState state)
        {
            _lo = state.MotorLow;
            _hi = state.MotorHigh;

            // When both motors are zero, haptics are reset instead of setting the speeds to zero.
            if (_lo == 0 && _hi == 0)
            {
                _pad.ResetHaptics();
            }
            else
            {
                // Scales 0–255 motor values to Unity's 0–1 range; for example, 128 becomes about
                // 0.502.
                _pad.SetMotorSpeeds(_lo / 255f, _hi / 255f);
            }
            // Always reports success, so SendBlocking never retries here.
            return true;
        }

        public bool SendBlocking(DsState state)
        {
            return SendImmediate(state);
        }

        public void ForceResend()
        {
            _lo = -1;
            _hi = -1;
        }

        public void Release()
        {
            _pad.ResetHaptics();
            // Records zero for both motors, so a later Apply with both motors off sends nothing.
            _lo = 0;
            _hi = 0;
        }

        public string Describe()
        {
            return "backend=" + Name + " device='" + _pad.displayName + "' layout=" + _pad.layout + " (rumble only)";
        }
    }
}
