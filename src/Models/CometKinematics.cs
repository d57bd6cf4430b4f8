/*
 * Pure functions compute a comet arc from time. Sample builds the live arc from elapsed seconds,
 * and Exiting derives a fading arc from a frozen sample. Helpers ease values, wrap angles and turn
 * an angle into a point on a circle. No state is kept, so the same inputs give the same
 * CometSample.
 */
using System;

namespace Galvanor.Models
{
    /// <summary>Pure comet arc state. Angles in degrees, progresses 0..1, opacity 0..1.</summary>
    public readonly record struct CometSample(
        double TailDegrees,
        double SweepDegrees,
        double HeadDegrees,
        double Intro,                // 0..1, intro/exit opacity gate
        double? ShockwaveProgress,   // 0..1 or null
        double StopPulseScale,       // ~1
        double Opacity = 1.0);

    public static class CometKinematics
    {
        public const double ShockwaveDuration = 0.52;
        public const double IntroDuration = 0.42;
        public const double ExitDuration = 0.28;
        private const double CycleRate = 3.4; // rad per second

        private const double PhaseOffset = -0.8;
        private const double BaseVelocity = 2.6;
        private const double VelocitySwing = 1.5;
        /// <summary>
        /// The arc length swings between 0.72 and 3.35 radians, about 41 and 192 degrees.
        /// </summary>
        private const double MinSweepRad = 0.72;
        private const double MaxSweepRad = 3.35;

        public static double EaseOutCubic(double value)
        {
            double clamped = Math.Clamp(value, 0, 1);
            double inverse = 1 - clamped;
            // Computes 1 - (1-x)^3 on the clamped input, which starts fast and flattens: 0.5 gives
            // 0.875.
            return 1 - inverse * inverse * inverse;
        }

        public static double EaseInOutCubic(double value)
        {
            double clamped = Math.Clamp(value, 0, 1);
            // Cubic ease that is symmetric about 0.5: 0.25 gives 0.0625 and 0.75 gives 0.9375.
            return clamped < 0.5
                ? 4 * clamped * clamped * clamped
                : 1 - Math.Pow(-2 * clamped + 2, 3) / 2;
        }

        public static CometSample Sample(double elapsed, bool includeShockwave = true)
        {
            double time = Math.Max(0, elapsed);
            // Opacity/ intro easing
            double intro = EaseOutCubic(time / IntroDuration);

            // The head angle integrates the speed BaseVelocity + VelocitySwing·cos(cyclePhase),
            // which ranges from 1.1 to 4.1 rad/s, so the head never reverses. Subtracting
            // sin(PhaseOffset) puts the head at exactly -90 degrees at time 0.
            double cyclePhase = CycleRate * time + PhaseOffset;
            double phaseDrift = -Math.PI / 2
                              + BaseVelocity * time
                              + VelocitySwing / CycleRate * (Math.Sin(cyclePhase) - Math.Sin(PhaseOffset));

            // The sweep follows the same sine, mapped to 0..1. Scaling by intro gives a
            // zero-length arc at time 0 that grows over IntroDuration.
            double velocityMix = (Math.Sin(cyclePhase) + 1) / 2;
            double sweepRad = MinSweepRad + (MaxSweepRad - MinSweepRad) * velocityMix;
            double scale = intro * sweepRad;

            double headDeg = phaseDrift * 180 / Math.PI;
            double sweepDeg = scale * 180 / Math.PI;
            double tailDeg = headDeg - sweepDeg;

            // Shockwave progress rises linearly from 0 to 1 over the first 0.52 s. It is null
            // afterwards or when disabled.
            double? shock = includeShockwave && time <= ShockwaveDuration
                ? time / ShockwaveDuration : null;

            // The stop pulse oscillates between 0.96 and 1.04.
            return new CometSample(
                TailDegrees: tailDeg,
                SweepDegrees: sweepDeg,
                HeadDegrees: headDeg,
                Intro: intro,
                ShockwaveProgress: shock,
                StopPulseScale: 1 + 0.04 * Math.Sin(time * 4.5));
        }

        /// <summary>Exit sample blends head forward and arc into nothing; null once past <see cref="ExitDuration"/>.</summary>
        public static CometSample? Exiting(CometSample snapshot, double elapsed)
        {
            double progress = elapsed / ExitDuration;
            // Elapsed times at or past ExitDuration return null, and negative ones are clamped to
            // the start.
            if (progress >= 1) return null;
            double p = Math.Max(0, progress);
            double easedForward = EaseOutCubic(p);
            double inverse = 1 - easedForward;
            double fade = 1 - p;

            // The head eases up to 65 degrees forward while the sweep shrinks to zero, so the arc
            // collapses onto the head as opacity fades linearly. Example: at p=0.5 the head moves
            // 56.875 degrees, the sweep keeps 12.5% and fade is 0.5.
            double headDeg = snapshot.HeadDegrees + 65 * easedForward;
            double sweepDeg = snapshot.SweepDegrees * inverse;
            double tailDeg = headDeg - sweepDeg;

            // The shockwave keeps advancing at 0.6 of exit progress and disappears once it would
            // reach 1.
            double? shock = snapshot.ShockwaveProgress is { } sp && sp + p * 0.6 < 1.0
                ? sp + p * 0.6 : null;

            return new CometSample(
                TailDegrees: tailDeg,
                SweepDegrees: sweepDeg,
                HeadDegrees: headDeg,
                Intro: snapshot.Intro * fade,
                ShockwaveProgress: shock,
                StopPulseScale: 1.0,
                Opacity: fade);
        }

        public static double NormalizedDegrees(double degrees)
        {
            // C# % keeps the sign of the dividend, so results are shifted into [-180, 180). For
            // example, 270 becomes -90 and -200 becomes 160.
            double wrapped = degrees % 360;
            if (wrapped < -180) wrapped += 360;
            if (wrapped >= 180) wrapped -= 360;
            return wrapped;
        }

        /// <summary>Polar → cartesian around a ring center.</summary>
        public static (double X, double Y) PointOnCircle(double centerX, double centerY, double radius, double degrees)
        {
            // 0 degrees gives (centerX+radius, centerY) and 90 degrees gives (centerX,
            // centerY+radius).
            double radians = degrees * Math.PI / 180;
            return (centerX + Math.Cos(radians) * radius,
                    centerY + Math.Sin(radians) * radius);
        }
    }
}
