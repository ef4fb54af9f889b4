// Stand-in for Unity's Input System: devices, actions and the low-level event and command types
// that the plugin calls, plus the device reports and pressed controls the example host needs.
// Not the real Input System: a control path matches by its text, and a device report is built
// here instead of read from hardware.
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct FourCC : IEquatable<FourCC>
    {
        private readonly int m_Code;

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputDeviceCommandInfo
    {
        FourCC typeStatic { get; }
    }

    /// <summary>The 8-byte header of every device command: type, then the size with the header.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public struct InputDeviceCommand
    {
        [FieldOffset(0)] public FourCC type;
        [FieldOffset(4)] public int sizeInBytes;

        public InputDeviceCommand(FourCC type, int sizeInBytes = 8)
        {
            this.type = type;
            this.sizeInBytes = sizeInBytes;
        }
    }

    public interface IEventPreProcessor
    {
        bool PreProcessEvent(InputEventPtr currentEventPtr);
    }

    public interface IEventMerger
    {
        bool MergeForward(InputEventPtr currentEventPtr, InputEventPtr nextEventPtr);
    }

    /// <summary>A state event: its format and a pointer to the state bytes.</summary>
    public unsafe struct StateEvent
    {
        public static FourCC Type => new FourCC('S', 'T', 'A', 'T');

        public FourCC eventType;
        public FourCC stateFormat;
        public uint stateSizeInBytes;
        public void* state;

        public static StateEvent* From(InputEventPtr ptr) => ptr.stateEvent;
    }

    public unsafe readonly struct InputEventPtr
    {
        private readonly StateEvent* m_Event;

        public InputEventPtr(StateEvent* eventPtr)
        {
            m_Event = eventPtr;
        }

        public bool valid => m_Event != null;

        public FourCC type => m_Event->eventType;

        internal StateEvent* stateEvent => m_Event;
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
    }

    public enum InputActionType
    {
        Value,
        Button,
    }

    public struct InputDeviceDescription
    {
        /// <summary>The HID descriptor as JSON, for HID devices.</summary>
        public string capabilities { get; set; }
    }

    public class InputDevice
    {
        public bool added { get; internal set; }

        public int deviceId { get; internal set; }

        public string displayName { get; set; }

        public string layout { get; set; }

        public InputDeviceDescription description { get; set; }

        /// <summary>Hands the command, header and payload, to the device.</summary>
        public long ExecuteCommand<TCommand>(ref TCommand command) where TCommand : struct, IInputDeviceCommandInfo
        {
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref command, 1));
            var header = MemoryMarshal.Read<InputDeviceCommand>(bytes);
            int size = Math.Clamp(header.sizeInBytes, 8, bytes.Length);
            return OnDeviceCommand(header.type, bytes.Slice(8, size - 8));
        }

        /// <summary>Stand-in member: what the device does with a command; unknown ones fail.</summary>
        protected virtual long OnDeviceCommand(FourCC type, ReadOnlySpan<byte> payload) => -1;

        /// <summary>Stand-in member: the input report this device sends in the next update, or null.</summary>
        internal virtual byte[] NextInputReport() => null;

        public virtual void MakeCurrent()
        {
        }

        public override string ToString() => displayName;
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        /// <summary>Stand-in member: each rumble call, as the host prints it.</summary>
        public readonly List<string> Rumble = new List<string>();

        public override void MakeCurrent() => current = this;

        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) =>
            Record("rumble " + lowFrequency.ToString("0.000", CultureInfo.InvariantCulture) + " "
                   + highFrequency.ToString("0.000", CultureInfo.InvariantCulture));

        public virtual void ResetHaptics() => Record("rumble reset");

        private void Record(string line)
        {
            Rumble.Add(line);
            Console.WriteLine(line);
        }
    }

    /// <summary>An action map: a name and its actions.</summary>
    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public IReadOnlyList<InputAction> actions => _actions;

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = this };
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId) =>
            _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));

        public void Enable() => _actions.ForEach(a => a.Enable());
    }

    public class InputActionAsset
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public void AddActionMap(InputActionMap map) => _maps.Add(map);

        public InputAction FindAction(string actionNameOrId) =>
            _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
    }

    public struct InputBinding
    {
        public string path { get; set; }

        public string overridePath { get; set; }

        public bool isComposite { get; set; }

        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction : IDisposable
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }

        public InputActionMap actionMap { get; internal set; }

        public IReadOnlyList<InputBinding> bindings => _bindings;

        public bool enabled { get; private set; }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.EnabledActions.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            InputSystem.EnabledActions.Remove(this);
        }

        public void Dispose() => Disable();

        public bool IsPressed() => enabled && _bindings.Any(b => InputSystem.Held.Contains(b.effectivePath ?? ""));

        public bool WasPressedThisFrame() =>
            enabled && _bindings.Any(b => InputSystem.PressedThisUpdate.Contains(b.effectivePath ?? ""));

        /// <summary>No stick moves in the stand-in, so a value action reads its default.</summary>
        public TValue ReadValue<TValue>() where TValue : struct => default;

        /// <summary>Points every non-composite binding at <paramref name="newPath"/>.</summary>
        public void ApplyBindingOverride(string newPath)
        {
            for (int i = 0; i < _bindings.Count; i++)
                if (!_bindings[i].isComposite) _bindings[i] = _bindings[i] with { overridePath = newPath };
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        private static readonly HashSet<string> _heldAtLastUpdate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _nextDeviceId = 1;

        internal static readonly List<InputAction> EnabledActions = new List<InputAction>();
        internal static readonly HashSet<string> Held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<string> PressedThisUpdate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<InputDevice> devices => _devices;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static event Action onBeforeUpdate;

        public static List<InputAction> ListEnabledActions() => new List<InputAction>(EnabledActions);

        /// <summary>Adds the device, makes it current and reports it.</summary>
        public static void AddDevice(InputDevice device)
        {
            device.added = true;
            device.deviceId = _nextDeviceId++;
            _devices.Add(device);
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!_devices.Remove(device)) return;
            device.added = false;
            if (Gamepad.current == device) Gamepad.current = null;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Stand-in member: a control is held down from now on.</summary>
        public static void Press(string controlPath) => Held.Add(controlPath);

        /// <summary>Stand-in member: the control is let go.</summary>
        public static void Release(string controlPath) => Held.Remove(controlPath);

        /// <summary>
        /// The input update: controls pressed since the last update count as pressed this frame,
        /// and each device's report goes through its pre-processor and merger as a 'HID ' state
        /// event, then to <see cref="onEvent"/>.
        /// </summary>
        public static unsafe void Update()
        {
            onBeforeUpdate?.Invoke();
            PressedThisUpdate.Clear();
            PressedThisUpdate.UnionWith(Held.Except(_heldAtLastUpdate));
            _heldAtLastUpdate.Clear();
            _heldAtLastUpdate.UnionWith(Held);

            foreach (var device in _devices.ToArray())
            {
                var report = device.NextInputReport();
                if (report == null) continue;
                fixed (byte* data = report)
                {
                    var e = new StateEvent
                    {
                        eventType = StateEvent.Type,
                        stateFormat = new FourCC('H', 'I', 'D', ' '),
                        stateSizeInBytes = (uint)report.Length,
                        state = data,
                    };
                    var ptr = new InputEventPtr(&e);
                    (device as IEventPreProcessor)?.PreProcessEvent(ptr);
                    (device as IEventMerger)?.MergeForward(ptr, ptr);
                    onEvent?.Invoke(ptr, device);
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem.XInput
{
    public class XInputController : Gamepad
    {
        public XInputController()
        {
            displayName = "Xbox Controller";
            layout = "XInputControllerWindows";
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    /// <summary>
    /// A DualSense seen through HID. Its descriptor names the transport; it takes 'HIDO' output
    /// reports and sends input reports with its motion sensor's reading.
    /// </summary>
    public class DualSenseGamepadHID : Gamepad, IEventPreProcessor, IEventMerger
    {
        private const int UsbReportSize = 64;
        private const int BtReportSize = 78;
        private const float SensorTicksPerSecond = 3_000_000f;
        private const float GyroCountsPerDegPerSecond = 16f;
        private const short OneG = 8192;

        private readonly bool _bluetooth;
        private uint _timestamp;

        /// <summary>Stand-in member: a pad on USB (false) or on Bluetooth (true).</summary>
        public DualSenseGamepadHID(bool bluetooth)
        {
            _bluetooth = bluetooth;
            displayName = "DualSense Wireless Controller";
            layout = "DualSenseGamepadHID";
            int report = bluetooth ? 0x31 : 0x02;
            int size = bluetooth ? BtReportSize : 48;
            description = new InputDeviceDescription
            {
                capabilities = "{\"vendorId\":1356,\"productId\":3302,\"usage\":5,\"usagePage\":1,"
                    + "\"inputReportSize\":" + (bluetooth ? BtReportSize : UsbReportSize)
                    + ",\"outputReportSize\":" + size + ",\"featureReportSize\":64,\"elements\":["
                    + "{\"usage\":48,\"usagePage\":1,\"reportId\":" + (bluetooth ? 0x31 : 0x01) + ",\"reportType\":1},"
                    + "{\"usage\":0,\"usagePage\":65280,\"reportId\":" + report + ",\"reportType\":2}]}",
            };
        }

        /// <summary>Stand-in member: every output report accepted, in order.</summary>
        public readonly List<byte[]> OutputReports = new List<byte[]>();

        /// <summary>Stand-in member: while true the pad refuses output reports.</summary>
        public bool RejectOutputReports { get; set; }

        /// <summary>Stand-in member: what the gyro reads, in degrees a second.</summary>
        public float YawDegreesPerSecond { get; set; }

        public float PitchDegreesPerSecond { get; set; }

        bool IEventPreProcessor.PreProcessEvent(InputEventPtr currentEventPtr) => true;

        bool IEventMerger.MergeForward(InputEventPtr currentEventPtr, InputEventPtr nextEventPtr) => false;

        protected override long OnDeviceCommand(FourCC type, ReadOnlySpan<byte> payload)
        {
            if (type != new FourCC('H', 'I', 'D', 'O') || RejectOutputReports) return -1;
            var report = payload.ToArray();
            OutputReports.Add(report);
            Console.WriteLine("hid " + report.Length + ": " + BitConverter.ToString(report).Replace('-', ' '));
            return report.Length;
        }

        /// <summary>
        /// The input report with the motion data: gyro (pitch on X, yaw on Y, the sign the
        /// plugin's shaper undoes), accelerometer showing gravity, and the sensor clock.
        /// </summary>
        internal override byte[] NextInputReport()
        {
            _timestamp += (uint)(Time.unscaledDeltaTime * SensorTicksPerSecond);
            var r = new byte[_bluetooth ? BtReportSize : UsbReportSize];
            r[0] = (byte)(_bluetooth ? 0x31 : 0x01);
            int g = _bluetooth ? 17 : 16;
            Put(r, g, (short)Math.Round(PitchDegreesPerSecond * GyroCountsPerDegPerSecond));
            Put(r, g + 2, (short)Math.Round(-YawDegreesPerSecond * GyroCountsPerDegPerSecond));
            Put(r, g + 8, OneG);
            BitConverter.TryWriteBytes(r.AsSpan(g + 12), _timestamp);
            return r;
        }

        private static void Put(byte[] r, int at, short v) => BitConverter.TryWriteBytes(r.AsSpan(at), v);
    }
}
