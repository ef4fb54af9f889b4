/*
 * Contract shared by DsDevice and FallbackBackend and returned by DeviceSelector.Select. Apply
 * sends when due, SendImmediate sends now, SendBlocking retries, and Release sends a final state.
 */
using DualSenseHaptics.Core;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Device
{
    internal interface IHapticsBackend
    {
        string Name { get; }

        InputDevice Device { get; }

        bool IsHid { get; }

        void Apply(DsState state, float now);

        bool SendImmediate(DsState state);

        bool SendBlocking(DsState state);

        void ForceResend();

        void Release();

        string Describe();
    }
}
