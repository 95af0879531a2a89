/*
 * Reconstructs a remote object's motion on the client from time-stamped snapshots, while also
 * moving a locally simulated copy. addSnapshot stores each delivered snapshot in arrival order and
 * feeds setTargetTime, which records latency and chooses the playback time to aim for. update
 * advances every clock and steps local physics. It then eases renderTime toward targetTime, drops
 * old snapshots, and either interpolates toward the enclosing snapshot pair or extrapolates from
 * the newest snapshot into renderPos2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace InterpolationTest
{
    public class ClientSim
    {
        /// <summary>
        /// Read by the drawing code; true when renderTime fell outside every snapshot pair on the
        /// last update.
        /// </summary>
        public bool isExtrapolating = false;
        /// <summary>
        /// Playback clock on the server's snapshot timeline; starts timeOffset behind the first
        /// snapshot and is eased toward targetTime.
        /// </summary>
        public double renderTime = 0.0;
        /// <summary>
        /// Client run time summed from each update's elapsed; latency samples are measured against
        /// it.
        /// </summary>
        public double clientTime = 0.0;
        public bool firstSnapshot = true;
        public bool smoothTimerState = true;
        /// <summary>
        /// Leftover time below one client physics step, carried into the next update.
        /// </summary>
        private double physicsAcc = 0.0;
        private double renderAcc = 0.0;
        public Vector2D localPos1 = new Vector2D(0.0, 0.0);
        public Vector2D localVel1 = Settings.defaultVelocity;
        public Vector2D renderPos1 = new Vector2D(0.0, 0.0);
        public Vector2D renderVel1 = Settings.defaultVelocity;
        public Vector2D localPos2 = new Vector2D(0.0, 0.0);
        public Vector2D localVel2 = Settings.defaultVelocity;
        public Vector2D renderPos2 = new Vector2D(0.0, 0.0);
        public Vector2D renderVel2 = Settings.defaultVelocity;
        /// <summary>
        /// Stays in ascending m_time order because entries are only appended in delivery order and
        /// removed from the front; findSnapshot and the pruning loop rely on this.
        /// </summary>
        public List<Snapshot> snapshots = new List<Snapshot>();
        public int measuredLatencyIndex;
        /// <summary>
        /// Ring buffer of the last sampleAmmount values of clientTime minus snapshot time, written
        /// at measuredLatencyIndex.
        /// </summary>
        public double[] measuredLatency = new double[Settings.sampleAmmount];
        public double targetTime;
        public DateTime targetSetTime;
        /// <summary>
        /// Runs while extrapolating and is reset when interpolation resumes, so it measures the
        /// current unbroken stretch of extrapolation; Start on a running stopwatch keeps it
        /// running.
        /// </summary>
        private Stopwatch swex = new Stopwatch();
        private Stopwatch swup = new Stopwatch();

        /// <summary>
        /// Returns the first index i whose pair i, i+1 encloses t, both ends inclusive, or -1 when
        /// there are fewer than two snapshots or t lies outside them all; with times 0.2, 0.4 and
        /// 0.6, t = 0.45 gives 1.
        /// </summary>
        private int findSnapshot(double t)
        {
            for (int i = 0; i < snapshots.Count - 1; i++)
            {
                Snapshot a = snapshots[i];
                Snapshot b = snapshots[i + 1];

                if (t >= a.m_time && t <= b.m_time)
                {
                    return i;
                }
            }

            return -1;
        }

        public void addSnapshot(double snapTime, Vector2D pos, Vector2D vel)
        {
            // The first snapshot starts playback timeOffset behind it: a snapshot at 1.0 puts
            // renderTime at 0.2 with the default 0.8 offset.
            if (firstSnapshot)
            {
                firstSnapshot = false;
                renderTime = snapTime - Settings.timeOffset;
                targetTime = renderTime;
                localPos2 = pos;
                localVel2 = vel;
            }
            Snapshot ss = new Snapshot();
            ss.m_time = snapTime;
            ss.m_pos = pos;
            ss.m_vel = vel;
            snapshots.Add(ss);
            setTargetTime(snapTime);
        }

        public void setTargetTime(double snapTime) {
            // Each sample mixes delivery delay with any difference between the client and server
            // clock origins.
            measuredLatency[measuredLatencyIndex] = clientTime - snapTime;
            

            // Wraps after the last slot, so with 20 samples index 19 goes back to 0 and the oldest
            // sample is overwritten next.
            if (measuredLatencyIndex == Settings.sampleAmmount - 1)
            {
                measuredLatencyIndex = 0;
            }
            else
            {
                measuredLatencyIndex += 1;
            }

            double maxLatency = 0.0;
            double avgLatency = 0.0;
            
            for (int i = 0; i < Settings.sampleAmmount; i++)
            {
                maxLatency = Math.Max(maxLatency, Math.Abs(measuredLatency[i]));
                avgLatency += measuredLatency[i];
            }

            double avg = avgLatency / Settings.sampleAmmount;
            double deltaRenderTargetTime = Math.Abs(renderTime - targetTime);
            // Retargets only after extrapolating for at least extrapolationTime seconds, or when
            // render time has drifted more than reactDifference from the target.
            if (swex.Elapsed.TotalMilliseconds / 1000.0 >= Settings.extrapolationTime || deltaRenderTargetTime > Settings.reactDifference)
            {
                // Aims playback at the client clock minus average latency minus the fixed offset:
                // clientTime 5.0 and an average of 0.1 give 5.0 - 0.1 - 0.8 = 4.1.
                targetTime = (clientTime - avg) - Settings.timeOffset;
                Debug.WriteLine("setTargetTime: SET");
            }
        }

        /// <summary>
        /// Moves from a toward b by the fraction 1 - f^dt, so f = 0 jumps to b and f = 1 or dt = 0
        /// stays at a; f = 0.3 with dt = 0.016 moves about 1.9% of the way.
        /// </summary>
        public double lerpDT(double a, double b, double f, double dt)
        {
            double rf = 1.0 - Math.Pow(f, dt);
            return a * (1.0 - rf) + b * rf;
        }

        public void update(double elapsed)
        {
            clientTime += elapsed;
            renderTime += elapsed;
            targetTime += elapsed;
            physicsAcc += elapsed;

            // Fixed-step local integration: elapsed 0.025 with 0.01 steps runs two steps and
            // carries 0.005.
            while (physicsAcc >= Settings.physicsStepClient)
            {
                physicsAcc -= Settings.physicsStepClient;
                localPos1 += localVel1 * Settings.physicsStepClient;
            }

            if (smoothTimerState == true)
            {
                // The factor grows with the gap. A zero gap snaps renderTime onto targetTime, a
                // 0.1 s gap gives 0.3, and a gap of a third of a second or more gives 1, which
                // leaves renderTime unmoved this frame.
                double delta = Math.Abs(renderTime - targetTime) * 3.0;
                delta = Math.Max(delta, 0.0);
                delta = Math.Min(delta, 1.0);

                renderTime = lerpDT(renderTime, targetTime, delta, elapsed);
            }



            // Stops at the first snapshot within snapStoreTime of renderTime, which is enough only
            // because the list is time-ordered.
            while (snapshots.Count > 0)
            {
                Snapshot a = snapshots[0];
                if (a.m_time < renderTime - Settings.snapStoreTime)
                {
                    snapshots.RemoveAt(0); // remove old snapshot
                }
                else break;           // oldest snapshot is new enough, let's keep it
            }
            
            int snapID = findSnapshot(renderTime);
            // search for the closest 2 snapshots
            if (snapID == -1)
            {
                isExtrapolating = true;
                swex.Start();
                //location extrapolation
                renderPos1 = localPos1;
                // With no snapshots, renderPos2 keeps its previous value.
                if (snapshots.Count > 0) 
                {
                    Snapshot a = snapshots[snapshots.Count - 1];
                    // Before the first snapshot this is negative, so the projection runs backward
                    // from the newest one.
                    double secondsElapsed = renderTime - a.m_time;
                    renderPos2 = a.m_pos + a.m_vel * secondsElapsed;
                }
            }
            else
            {
                isExtrapolating = false;
                swex.Reset();
                //location interpolation
                renderPos1 = localPos1;
                Snapshot a = snapshots[snapID];
                Snapshot b = snapshots[snapID + 1];
                double delta = Math.Abs(renderTime - b.m_time);
                // Find actual lerp progress
                Debug.WriteLine("delta: " + delta);
                // Lerp
                // Clamped because delta is not limited to [0,1], so Math.Pow alone could give rf
                // outside that range.
                double rf = 1.0 - Math.Pow(delta, elapsed);
                rf = Math.Max(rf, 0.0);
                rf = Math.Min(rf, 1.0);
                // renderPos2 closes the fraction rf of its remaining distance to b each frame,
                // starting from last frame's value; delta 0.1 with elapsed 0.016 gives rf of about
                // 0.036.
                renderPos2 = renderPos2 * (1.0 - rf) + b.m_pos * rf;

                // velocity interpolation
                renderVel2 = renderVel2 * (1.0 - rf) + b.m_vel * rf;
            }
        } // end of update
    }
}
