/*
 * Takes controller input reports through parsing, integration and bias calibration, and holds back
 * integrated motion until the axis layout is confirmed. OnReport and OnReportBySize parse a report
 * and pass the result to Handle, which counts it and forwards good samples to AddSample. AddSample
 * feeds the integrator first and passes only the samples it accepts on to the calibrator. Every
 * calibration event triggers a gravity-based layout check that can lock the pipeline into
 * LayoutMismatch, and Snapped or Blended events copy the new biases into the integrator.
 */
using System;
using System.Globalization;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>The whole IMU side: last report -> samples -> calibration -> integrator.</summary>
    public sealed class GyroPipeline
    {
        public GyroIntegrator Integrator { get; } = new GyroIntegrator();
        public BiasCalibrator Calibrator { get; } = new BiasCalibrator();

        public ImuStatus Status { get; private set; } = ImuStatus.NoData;
        public ImuTransport Transport { get; private set; } = ImuTransport.None;
        /// <summary>Decided from live data; the wire format says nothing.</summary>
        public LayoutVerdict Layout { get; private set; } = LayoutVerdict.Unknown;

        public long Reports { get; private set; }
        public long MinimalReports { get; private set; }
        public long UnknownReports { get; private set; }

        public bool Usable
        {
            get { return Status == ImuStatus.Ok; }
        }

        /// <summary>True sensor rate (reports / sensor time), not wall clock.</summary>
        public double RateHz
        {
            // Needs more than 0.05 s of sensor time so that a few early samples cannot produce a
            // wild rate. For example, 500 accepted samples over 2.0 s gives 250 Hz.
            get { return Integrator.SensorSeconds > 0.05 ? Integrator.Accepted / Integrator.SensorSeconds : 0; }
        }

        /// <summary>The last calibration event not yet taken.</summary>
        public CalibrationEvent LastCalibration { get; private set; } = CalibrationEvent.None;

        public void Reset()
        {
            Integrator.Reset();
            // Biases are zeroed here alongside Integrator.Reset, so no earlier calibration is
            // applied after a restart.
            Integrator.BiasX = Integrator.BiasY = Integrator.BiasZ = 0;
            Calibrator.Reset();
            Status = ImuStatus.NoData;
            Layout = LayoutVerdict.Unknown;
            Transport = ImuTransport.None;
            Reports = MinimalReports = UnknownReports = 0;
            LastCalibration = CalibrationEvent.None;
        }

        /// <summary>Parses a raw input report into this pipe.</summary>
        public ImuParse OnReport(ReadOnlySpan<byte> report)
        {
            ImuSample s;
            var r = ImuReport.TryParse(report, out s);
            return Handle(r, in s);
        }

        /// <summary>Parses a raw input report by its size rather than its report id.</summary>
        public ImuParse OnReportBySize(ReadOnlySpan<byte> report, ImuTransport transport)
        {
            ImuSample s;
            var r = ImuReport.TryParseBySize(report, transport, out s);
            return Handle(r, in s);
        }

        /// <summary>The last calibration event, once. Resets on read.</summary>
        public CalibrationEvent TakeCalibrationEvent()
        {
            var e = LastCalibration;
            LastCalibration = CalibrationEvent.None;
            return e;
        }

        ImuParse Handle(ImuParse result, in ImuSample s)
        {
            Reports++;
            switch (result)
            {
                case ImuParse.Ok: AddSample(in s); break;
                case ImuParse.Minimal:
                    MinimalReports++;
                    // A minimal report means the controller is sending reports without motion
                    // data. It only upgrades NoData and never overrides a later state.
                    if (Status == ImuStatus.NoData) Status = ImuStatus.NoMotion;
                    break;
                default: UnknownReports++; break;
            }
            return result;
        }

        /// <summary>Feed one parsed sample by hand.</summary>
        public void AddSample(in ImuSample s)
        {
            // LayoutMismatch is terminal. Every later sample is ignored until Reset.
            if (Status == ImuStatus.LayoutMismatch) return;
            Transport = s.Transport;
            if (Status == ImuStatus.NoData || Status == ImuStatus.NoMotion) Status = ImuStatus.Checking;

            // Samples the integrator rejects stop here, so the calibrator only sees accepted
            // samples, timed by Integrator.LastDt.
            if (!Integrator.Add(in s)) return;

            var ev = Calibrator.Add(in s, Integrator.LastDt);
            if (ev != CalibrationEvent.None)
            {
                // Each calibration event re-runs the gravity check on the calibrator's last
                // window. An Unknown verdict leaves Layout and Status unchanged.
                var verdict = LayoutSelfCheck.Check(Calibrator.LastWindow);
                if (verdict == LayoutVerdict.Mismatch)
                {
                    Layout = LayoutVerdict.Mismatch;
                    Status = ImuStatus.LayoutMismatch;
                    Integrator.Discard();
                    return;
                }
                if (verdict == LayoutVerdict.Ok)
                {
                    Layout = LayoutVerdict.Ok;
                    // Only Checking advances to Ok, and Layout may already be Ok from an earlier
                    // event.
                    if (Status == ImuStatus.Checking) Status = ImuStatus.Ok;
                }
                // Other event kinds still run the layout check and are recorded in
                // LastCalibration, but they do not change the integrator's bias.
                if (ev == CalibrationEvent.Snapped || ev == CalibrationEvent.Blended)
                {
                    Integrator.BiasX = Calibrator.BiasX;
                    Integrator.BiasY = Calibrator.BiasY;
                    Integrator.BiasZ = Calibrator.BiasZ;
                }
                LastCalibration = ev;
            }

            // Integrator.Discard runs after every accepted sample until a layout check has set
            // Status to Ok.
            if (Status != ImuStatus.Ok) Integrator.Discard();
        }

        public override string ToString()
        {
            return "imu=" + Status + " transport=" + Transport + " rate=" + RateHz.ToString("0", CultureInfo.InvariantCulture) + "Hz" +
                   " bias=(" + F(Calibrator.BiasX) + "," + F(Calibrator.BiasY) + "," + F(Calibrator.BiasZ) + ")" +
                   (Calibrator.HasBias ? "" : " uncalibrated");
        }

        static string F(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
