/*
 * Drives a DualSense through raw HID output reports. Apply asks a SendScheduler whether a report
 * is due, which acts as a keepalive: a fixed interval on USB, and a configured interval on
 * Bluetooth that also resends triggers. When a report is due, Send copies the state into a
 * reusable scratch object, builds the report bytes into a shared buffer and passes them to
 * HidoCommand.Send. On Bluetooth it also advances a 4-bit sequence number and adds a one-time
 * lightbar setup. SendImmediate and SendBlocking skip the scheduler, and Release sends a safe
 * state built from the last report sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Lc.Common;
using DualSenseHaptics.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

namespace DualSenseHaptics.Device
{
    internal sealed class DsDevice : IHapticsBackend
    {
        internal const float UsbRefreshSeconds = 2f;
        /// <summary>
        /// SendBlocking makes up to 10 attempts with a 3 ms sleep before each retry, so a pad that
        /// keeps failing blocks the calling thread for about 27 ms of sleep plus the send time.
        /// </summary>
        internal const int BlockingAttempts = 10;
        internal const int BlockingRetryMilliseconds = 3;

        private readonly InputDevice _device;
        private readonly TransportDecision _decision;
        private readonly HidCapabilities _caps;
        private readonly Func<float> _keepalive;
        private readonly Func<BtLayout> _layout;

        /// <summary>
        /// Bluetooth sequence counter, kept to 4 bits and changed only for Bluetooth reports.
        /// </summary>
        private byte _seq;

        /// <summary>
        /// True only for Bluetooth devices until a report carrying LightbarSetup is accepted.
        /// </summary>
        private bool _needsLightbarSetup;

        /// <summary>
        /// Limits the rejection warning to once per run of failures; a successful send clears it.
        /// </summary>
        private bool _loggedFailure;

        /// <summary>
        /// Reused for every report, so Send is not reentrant. Its size is HidoCommand's payload
        /// limit.
        /// </summary>
        private readonly byte[] _buffer = new byte[HidoCommand.MaxPayload];
        /// <summary>
        /// Send changes trigger and lightbar flags on this copy, so the caller's DsState stays
        /// unchanged.
        /// </summary>
        private readonly DsState _scratch = new DsState();
        private readonly SendScheduler _scheduler = new SendScheduler();

        internal DsDevice(
            InputDevice device,
            HidCapabilities caps,
            TransportDecision decision,
            Func<float> keepaliveSeconds,
            Func<BtLayout> layout)
        {
            _device = device ?? throw new ArgumentNullException("device");
            _caps = caps;
            _decision = decision;
            _keepalive = keepaliveSeconds;
            _layout = layout;
            _needsLightbarSetup = decision.Transport == DsTransport.Bluetooth;
        }

        public string Name
        {
            get { return _decision.Transport == DsTransport.Bluetooth ? "HID-BT" : "HID-USB"; }
        }

        public InputDevice Device
        {
            get { return _device; }
        }

        public bool IsHid
        {
            get { return true; }
        }

        internal DsTransport Transport
        {
            get { return _decision.Transport; }
        }

        internal int OutSize
        {
            get { return _decision.OutSize; }
        }

        internal SendScheduler Scheduler
        {
            get { return _scheduler; }
        }

        /// <summary>
        /// Scheduler settings are refreshed on every call, so config edits apply at once. A
        /// negative keepalive is clamped to zero. Only reports the scheduler marks as due are sent,
        /// and the result goes back through OnSent.
        /// </summary>
        public void Apply(DsState state, float now)
        {
            bool bt = _decision.Transport == DsTransport.Bluetooth;
            _scheduler.KeepaliveInterval = bt ? Math.Max(0f, _keepalive()) : UsbRefreshSeconds;
            _scheduler.KeepaliveIncludesTriggers = bt;

            SendReason reason = _scheduler.Evaluate(state, now);
            if (reason == SendReason.None)
            {
                return;
            }

            bool ok = Send(state, _scheduler.TriggersDue(state, reason));
            _scheduler.OnSent(state, now, ok);

            // Warns once the third rejection in a row happens, and not again until a send
            // succeeds.
            if (!ok && !_loggedFailure && _scheduler.ConsecutiveFailures >= 3)
            {
                _loggedFailure = true;
                Log.Warn("[DualSenseHaptics] " + Name + ": output report rejected " + _scheduler.ConsecutiveFailures + " times in a row (ExecuteCommand < 0); retrying" + (_decision.Transport == DsTransport.Bluetooth ? ". Bluetooth is UNVERIFIED: try [Bluetooth] Report layout = Compact, or Enabled = false." : "."));
            }
            if (ok)
            {
                _loggedFailure = false;
            }
        }

        /// <summary>
        /// Skips Evaluate and always lets triggers through, but still records the send with OnSent
        /// so the scheduler's next decision takes it into account.
        /// </summary>
        public bool SendImmediate(DsState state)
        {
            bool ok = Send(state, includeTriggers: true);
            _scheduler.OnSent(state, Time.unscaledTime, ok);
            return ok;
        }

        public bool SendBlocking(DsState state)
        {
            for (int i = 0; i < BlockingAttempts; i++)
            {
                if (i > 0)
                {
                    Thread.Sleep(BlockingRetryMilliseconds);
                }
                if (SendImmediate(state))
                {
                    return true;
                }
            }
            return false;
        }

        public void ForceResend()
        {
            _scheduler.ForceResend();
        }

        /// <summary>
        /// Starts from the last sent state, or from a fresh default if nothing was sent yet (then
        /// it copies onto itself), then applies SetSafe and sends it with retries.
        /// </summary>
        public void Release()
        {
            DsState safe = new DsState();
            safe.CopyFrom(_scheduler.LastSent ?? safe);
            safe.SetSafe();
            if (!SendBlocking(safe))
            {
                Log.Warn("[DualSenseHaptics] " + Name + ": could not release the pad (" + BlockingAttempts + " reports rejected); triggers may stay stiff until the next report or a replug.");
            }
        }

        /// <summary>
        /// Triggers go out only when the state controls them and the caller allows it; lightbar
        /// setup is added only while it is still pending and the state controls the lightbar.
        /// </summary>
        private bool Send(DsState state, bool includeTriggers)
        {
            _scratch.CopyFrom(state);
            _scratch.ControlTriggers = state.ControlTriggers && includeTriggers;

            if (_needsLightbarSetup && state.ControlLightbar)
            {
                _scratch.LightbarSetup = true;
            }

            int length;
            try
            {
                // Build errors are logged once under a fixed key and count as a failed send.
                length = DsReportBuilder.Build(_decision.Transport, _scratch, _seq, _buffer, _decision.OutSize, _layout());
            }
            catch (ArgumentException e)
            {
                Log.ErrorOnce("ds.build", "[DualSenseHaptics] cannot build a report for " + Describe() + ": " + e.Message);
                return false;
            }

            // The sequence advances once a report is built, whether or not ExecuteCommand accepts
            // it; for example, 15 wraps to 0.
            if (_decision.Transport == DsTransport.Bluetooth)
            {
                _seq = (byte)((_seq + 1) & 0x0F);
            }

            long rc;
            try
            {
                rc = HidoCommand.Send(_device, _buffer, length);
            }
            catch (Exception e)
            {
                Log.ErrorOnce("ds.exec", "[DualSenseHaptics] ExecuteCommand threw on " + Describe() + ": " + e);
                return false;
            }

            // A negative result from ExecuteCommand means the report was rejected, which counts
            // toward the scheduler's consecutive failures.
            if (rc < 0)
            {
                return false;
            }

            // Cleared only after an accepted report, so a rejected setup report is tried again.
            if (_scratch.LightbarSetup)
            {
                _needsLightbarSetup = false;
            }
            return true;
        }

        public string Describe()
        {
            string outIds = _caps.OutputReportIds.Count == 0
                ? "none"
                : string.Join(",", ToHex(_caps.OutputReportIds));
            return "backend=" + Name +
                   " vid=" + _caps.VendorId.ToString("X4", CultureInfo.InvariantCulture) +
                   " pid=" + _caps.ProductId.ToString("X4", CultureInfo.InvariantCulture) +
                   " outSize=" + _decision.OutSize +
                   " declaredOutputReportSize=" + _caps.OutputReportSize +
                   " outputReportIds=[" + outIds + "]" +
                   (_decision.Transport == DsTransport.Bluetooth ? " btLayout=" + _layout().ToString() : "") +
                   " device='" + _device.displayName + "' (" + _decision.Reason + (_decision.Guessed ? ", GUESSED" : "") + ")";
        }

        /// <summary>
        /// Formats each id as two or more uppercase hex digits; for example, 49 becomes "0x31".
        /// </summary>
        private static string[] ToHex(IReadOnlyList<int> ids)
        {
            string[] s = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                s[i] = "0x" + ids[i].ToString("X2", CultureInfo.InvariantCulture);
            }
            return s;
        }
    }
}
