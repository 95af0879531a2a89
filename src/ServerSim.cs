/*
 * Runs the authoritative simulation of the moving object from real frame time. Arrow keys change
 * its velocity and a fixed 0.01 s step moves it. Every snapRate seconds of simulated time it
 * queues a snapshot with a randomized delivery delay that counts down each step. Page Up and Page
 * Down change the base delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace InterpolationTest
{
    public class ServerSim
    {
        public Vector2D serverPos2 = new Vector2D(0.5, 0.0);
        public Vector2D serverVel2 = Settings.defaultVelocity;
        Random rnd = new Random();
        double snapAcc = 0.0;
        uint snapTickID = 0;
        public double currentLag = Settings.lag;
        double physicsAcc = 0.0;
        public List<Snapshot> snapshots = new List<Snapshot>();

        public void update(double elapsed)
        {
            // A held arrow changes velocity by one unit per second held.
            if (Keyboard.IsKeyDown(Key.Up))
            {
                serverVel2.Y += elapsed;
            }
            if (Keyboard.IsKeyDown(Key.Down))
            {
                serverVel2.Y -= elapsed;
            }
            if (Keyboard.IsKeyDown(Key.Left))
            {
                serverVel2.X -= elapsed;
            }
            if (Keyboard.IsKeyDown(Key.Right))
            {
                serverVel2.X += elapsed;
            }

            physicsAcc += elapsed;
            while (physicsAcc >= Settings.physicsStepServer)
            {
                physicsAcc -= Settings.physicsStepServer;
                serverPos2 += serverVel2 * Settings.physicsStepServer;
                snapAcc += Settings.physicsStepServer;

                // Store snapshot
                if (snapAcc >= Settings.snapRate)
                {
                    snapAcc -= Settings.snapRate;
                    Snapshot a = new Snapshot();
                    // Timestamps come from the tick counter, so they are exact multiples of
                    // snapRate: 0, 0.2, 0.4 and so on.
                    a.m_time = snapTickID * Settings.snapRate;
                    a.m_pos = serverPos2;
                    a.m_vel = serverVel2;
                    // The delay is 95% to about 105% of currentLag; at 0.1 s that is 0.095 to
                    // 0.105 s.
                    a.m_latencyTimer = currentLag * (0.95 + (0.1026 * rnd.NextDouble()));
                    snapshots.Add(a);
                    snapTickID += 1;
                }

                // Decrement latency
                for (int i = 0; i < snapshots.Count; i++)
                {
                    // Counts down every queued snapshot, including one created in this step, and
                    // floors at zero so the form's delivery test sees exactly 0.
                    snapshots[i].m_latencyTimer = Math.Max(snapshots[i].m_latencyTimer - Settings.physicsStepServer, 0.0);
                }
            }

            // Adjust latency keys
            if (Keyboard.IsKeyDown(Key.Prior))
            {
                currentLag = Math.Min(currentLag + elapsed, 1.0); // cap latency at 1second
            }
            if (Keyboard.IsKeyDown(Key.Next))
            {
                currentLag = Math.Max(currentLag - elapsed, 0.0); // cap latency at min
            }
        }
    }
}
