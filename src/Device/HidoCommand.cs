/*
 * Wraps a raw HID output report in an Input System device command. Send checks its arguments,
 * copies the report bytes into the fixed payload after the 8-byte header, and returns the device's
 * ExecuteCommand result unchanged; DsDevice treats a negative result as a rejected report.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace DualSenseHaptics.Device
{
    /// <summary>
    /// Raw HID output report command ('HIDO'): an 8-byte command header followed by
    /// up to 1KB of report payload.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = Size)]
    internal unsafe struct HidoCommand : IInputDeviceCommandInfo
    {
        internal const int MaxPayload = 1024;
        /// <summary>
        /// Must stay equal to the header size plus MaxPayload, because the explicit struct layout
        /// and the payload offset depend on it.
        /// </summary>
        internal const int Size = 1032; // sizeof(InputDeviceCommand)=8 + MaxPayload

        [FieldOffset(0)]
        public InputDeviceCommand baseCommand;

        [FieldOffset(8)]
        public fixed byte payload[MaxPayload];

        internal static FourCC Type
        {
            get { return new FourCC('H', 'I', 'D', 'O'); }
        }

        public FourCC typeStatic
        {
            get { return Type; }
        }

        internal static unsafe long Send(
            UnityEngine.InputSystem.InputDevice device,
            byte[] report,
            int length)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (report == null)
            {
                throw new ArgumentNullException("report");
            }
            // Rejects empty reports, reports over the payload size, and lengths longer than the
            // array, so the copy below cannot overrun.
            if (length <= 0 || length > MaxPayload || length > report.Length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // The declared command size covers only the header and the bytes in use; for example,
            // a 64-byte report gives 72.
            HidoCommand command = new HidoCommand
            {
                baseCommand = new InputDeviceCommand(Type, 8 + length),
            };

            fixed (byte* src = report)
            {
                System.Buffer.MemoryCopy(src, command.payload, MaxPayload, length);
            }

            return device.ExecuteCommand(ref command);
        }
    }
}
