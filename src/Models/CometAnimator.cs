/*
 * Animates a button's press scale, halo scale, color mixes, ring progress and a rotating comet arc
 * from three flags: connected, working and pressed. Callers push new flags through UpdateTarget,
 * advance time with Step each frame, and read the public properties and CurrentComet to draw.
 * IsSettled becomes true once every value rests on its target, so the frame loop can stop calling
 * Step. Flag changes also move comet state: starting work restarts the comet clock, connecting
 * records where the comet ended as the ring's handoff arc, and stopping without connecting freezes
 * a sample that fades out. With reduced motion, every change jumps to its end state through Snap.
 */
using System;

namespace Galvanor.Models
{
    /// <summary>
    /// Time-stepped animator.
    /// </summary>
    public sealed class CometAnimator
    {
        public double ButtonScale { get; private set; } = 1.0;
        public double HaloScale { get; private set; } = 0.82;
        public double EngagedMix { get; private set; }
        public double ConnectedMix { get; private set; }
        public double HandoffSweepDegrees { get; private set; }
        public double HandoffTailDegrees { get; private set; } = -90;
        public double RingProgress { get; private set; }
        public bool IsSettled { get; private set; } = true;

        private bool connected;
        private bool working;
        private bool pressed;
        private double buttonScaleVelocity;
        private double haloScaleVelocity;
        private double workingElapsed;
        private bool igniteShockwave;
        /// <summary>
        /// Last comet sample taken when work stopped without connecting. It is non-null only while
        /// its exit fade plays, and exitElapsed counts the time into that fade.
        /// </summary>
        private CometSample? exitSnapshot;
        private double exitElapsed;

        /// <summary>
        /// A live comet exists only while working and disconnected. Reduced motion gets a fixed
        /// 100-degree arc from -90 to 10 degrees instead of the moving one. Otherwise a fading exit
        /// arc is returned while a snapshot exists, and null means there is no comet to draw.
        /// </summary>
        public CometSample? CurrentComet(bool reduceMotion)
        {
            if (working && !connected)
            {
                return reduceMotion
                    ? new CometSample(TailDegrees: -90, SweepDegrees: 100, HeadDegrees: 10, Intro: 1, ShockwaveProgress: null, StopPulseScale: 1)
                    : CometKinematics.Sample(workingElapsed, igniteShockwave);
            }
            if (!reduceMotion && exitSnapshot is { } snapshot)
                return CometKinematics.Exiting(snapshot, exitElapsed);
            return null;
        }

        public void UpdateTarget(bool nowConnected, bool nowWorking, bool nowPressed, bool reduceMotion)
        {
            bool wasConnected = connected;
            bool wasWorking = working;

            connected = nowConnected;
            working = nowWorking;
            pressed = nowPressed;

            // Starting work while disconnected restarts the comet clock and drops any pending
            // exit. The shockwave ignites only if the previous state was disconnected, and a
            // negative velocity kick makes the button spring dip.
            if (!wasWorking && nowWorking && !nowConnected)
            {
                exitSnapshot = null;
                exitElapsed = 0;
                workingElapsed = 0;
                igniteShockwave = !wasConnected;
                if (!reduceMotion) buttonScaleVelocity -= 1.4;
            }

            if (!wasConnected && nowConnected)
            {
                // When a running comet connects, its last tail angle (wrapped into [-180, 180))
                // and its sweep (clamped to 0..360) are handed to the ring, so the ring can start
                // where the comet was. Otherwise the handoff starts at -90 degrees with no sweep.
                if (!reduceMotion && wasWorking && workingElapsed > 0)
                {
                    var finalSample = CometKinematics.Sample(workingElapsed, includeShockwave: false);
                    HandoffTailDegrees = CometKinematics.NormalizedDegrees(finalSample.TailDegrees);
                    HandoffSweepDegrees = Math.Clamp(finalSample.SweepDegrees, 0, 360);
                }
                else
                {
                    HandoffTailDegrees = -90;
                    HandoffSweepDegrees = 0;
                }
                exitSnapshot = null;
                exitElapsed = 0;
                workingElapsed = 0;
                igniteShockwave = false;
                // The ring fills from 0 in Step, or jumps to 1 under reduced motion, and the halo
                // gets an outward velocity kick.
                RingProgress = reduceMotion ? 1 : 0;
                if (!reduceMotion) haloScaleVelocity += 1.2;
            }
            else if (wasConnected && !nowConnected)
            {
                // On disconnect the handoff and any exit are cleared. Ring progress drains in
                // Step, unless reduced motion zeroes it here.
                HandoffSweepDegrees = 0;
                exitSnapshot = null;
                exitElapsed = 0;
                if (reduceMotion) RingProgress = 0;
            }
            else if (wasWorking && !nowWorking && !nowConnected)
            {
                // Freezes the comet at its current time so Exiting can carry it forward. With no
                // elapsed time there is no drawn arc to fade.
                if (!reduceMotion && workingElapsed > 0)
                {
                    exitSnapshot = CometKinematics.Sample(workingElapsed, igniteShockwave);
                    exitElapsed = 0;
                }
                else
                {
                    exitSnapshot = null;
                    exitElapsed = 0;
                }
                workingElapsed = 0;
                igniteShockwave = false;
            }

            // Without reduced motion, marking the animator unsettled signals the caller to resume
            // calling Step.
            if (reduceMotion)
            {
                Snap();
            }
            else
            {
                IsSettled = false;
            }
        }

        /// <summary>
        /// Forces every value to the rest state of the current flags and clears velocities and any
        /// exit. ButtonScale becomes 1.0 even while pressed or working.
        /// </summary>
        public void Snap()
        {
            ButtonScale = 1.0;
            buttonScaleVelocity = 0;
            EngagedMix = (working && !connected) ? 1.0 : 0.0;
            ConnectedMix = connected ? 1.0 : 0.0;
            HaloScale = connected ? 1.0 : 0.82;
            haloScaleVelocity = 0;
            RingProgress = connected ? 1.0 : 0.0;
            exitSnapshot = null;
            exitElapsed = 0;
            IsSettled = true;
        }

        public void Step(double dtSeconds, bool reduceMotion)
        {
            if (reduceMotion)
            {
                Snap();
                return;
            }

            // clamp dt spikes (e.g. window drag) to keep springs stable
            double dt = Math.Clamp(dtSeconds, 0, 0.05);

            // The comet clock runs only while the comet is live. The exit fade ends after
            // ExitDuration (0.28 s).
            if (working && !connected) workingElapsed += dt;
            if (exitSnapshot is not null)
            {
                exitElapsed += dt;
                if (exitElapsed >= CometKinematics.ExitDuration)
                {
                    exitSnapshot = null;
                    exitElapsed = 0;
                }
            }

            // Button target: 0.935 while pressed, 0.968 while working and disconnected, otherwise
            // 1.0.
            double restScale = (working && !connected) ? 0.968 : 1.0;
            double targetScale = pressed ? 0.935 : restScale;
            // Spring with stiffness 260 and damping 20, where the new velocity moves the position.
            // Example: from 1.0 toward 0.935 at dt 0.016, velocity becomes -0.2704 and scale
            // becomes 0.99567.
            buttonScaleVelocity += ((targetScale - ButtonScale) * 260 - buttonScaleVelocity * 20) * dt;
            ButtonScale += buttonScaleVelocity * dt;

            double targetEngaged = (working && !connected) ? 1.0 : 0.0;
            // Exponential approach. Since dt is at most 0.05, each step closes at most half the
            // gap here, or 40% for ConnectedMix.
            EngagedMix += (targetEngaged - EngagedMix) * Math.Min(1, dt * 10);

            double targetConnected = connected ? 1.0 : 0.0;
            ConnectedMix += (targetConnected - ConnectedMix) * Math.Min(1, dt * 8);

            double targetHaloScale = connected ? 1.0 : 0.82;
            // Halo spring with stiffness 160 and damping 16, resting at 0.82 while disconnected.
            haloScaleVelocity += ((targetHaloScale - HaloScale) * 160 - haloScaleVelocity * 16) * dt;
            HaloScale += haloScaleVelocity * dt;

            double targetRing = connected ? 1.0 : 0.0;
            // Linear ramp that fills in 0.52 s and drains in 0.38 s.
            RingProgress = connected
                ? Math.Min(1, RingProgress + dt / 0.52)
                : Math.Max(0, RingProgress - dt / 0.38);

            // Do not settle while the comet is live or still exiting.
            if (working && !connected || exitSnapshot is not null)
            {
                IsSettled = false;
                return;
            }

            // Snap & settle
            if (Math.Abs(ButtonScale - targetScale) < 0.001 && Math.Abs(buttonScaleVelocity) < 0.005
                && Math.Abs(EngagedMix - targetEngaged) < 0.002
                && Math.Abs(ConnectedMix - targetConnected) < 0.002
                && Math.Abs(HaloScale - targetHaloScale) < 0.002
                && Math.Abs(RingProgress - targetRing) < 0.002)
            {
                // Values within tolerance are written exactly and velocities are zeroed, so the
                // next Step starts from rest.
                ButtonScale = targetScale;
                buttonScaleVelocity = 0;
                EngagedMix = targetEngaged;
                ConnectedMix = targetConnected;
                HaloScale = targetHaloScale;
                haloScaleVelocity = 0;
                RingProgress = targetRing;
                IsSettled = true;
            }
            else
            {
                IsSettled = false;
            }
        }
    }
}
