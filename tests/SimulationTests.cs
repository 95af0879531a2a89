using System;
using Xunit;
using InterpolationTest;

// The keyboard state is shared by the whole program, so the form tests that hold keys must not
// run beside the simulation tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InterpolationTest.Tests
{
    public class SimulationTests
    {
        [Fact]
        public void ServerMovesInStepsAndStoresLaggedSnapshots()
        {
            ServerSim server = new ServerSim();
            server.currentLag = 1.0;
            for (int i = 0; i < 50; i++)
            {
                server.update(0.01);
            }

            Assert.Equal(0.5, server.serverPos2.X, 9);
            Assert.Equal(0.5 * 0.5, server.serverPos2.Y, 9);
            Assert.Equal(2, server.snapshots.Count);
            Assert.Equal(0.0, server.snapshots[0].m_time, 9);
            Assert.Equal(0.2, server.snapshots[1].m_time, 9);
            Assert.Equal(0.2 * 0.5, server.snapshots[0].m_pos.Y, 9);
            // Sent 30 and 10 steps ago with a lag of 0.95 to about 1.05 s.
            Assert.InRange(server.snapshots[0].m_latencyTimer, 0.95 - 0.31, 1.0526 - 0.31);
            Assert.InRange(server.snapshots[1].m_latencyTimer, 0.95 - 0.11, 1.0526 - 0.11);

            server.update(2.0);
            Assert.Equal(0.0, server.snapshots[0].m_latencyTimer);
        }

        [Fact]
        public void ClientInterpolatesExtrapolatesAndDropsOldSnapshots()
        {
            ClientSim client = new ClientSim();
            client.smoothTimerState = false;
            client.addSnapshot(1.0, new Vector2D(0.0, 1.0), new Vector2D(0.0, 1.0));
            Assert.Equal(1.0 - 0.8, client.renderTime, 9);
            client.addSnapshot(1.2, new Vector2D(0.0, 2.0), new Vector2D(0.0, 1.0));

            // renderTime 1.1 lies between the two: move toward the later one.
            client.update(0.9);
            Assert.False(client.isExtrapolating);
            Assert.Equal(2.0 * (1.0 - Math.Pow(0.1, 0.9)), client.renderPos2.Y, 9);

            // renderTime 1.4 lies past the newest: pos + vel * (renderTime - its time).
            client.update(0.3);
            Assert.True(client.isExtrapolating);
            Assert.Equal(2.0 + 0.2, client.renderPos2.Y, 9);

            // renderTime 11.1: the snapshot at 1.0 is more than 10 s behind.
            client.update(9.7);
            Assert.Single(client.snapshots);
            Assert.Equal(1.2, client.snapshots[0].m_time);
            Assert.Equal(2.0 + 9.9, client.renderPos2.Y, 9);
        }

        [Fact]
        public void LatencyRingBufferSetsTargetTimeOnlyWhenRenderTimeDrifts()
        {
            ClientSim client = new ClientSim();
            client.clientTime = 5.0;
            client.renderTime = 1.0;
            // The average divides by the whole buffer, so one sample of 1 s counts as 0.05 s.
            client.setTargetTime(4.0);
            Assert.Equal(5.0 - 0.05 - 0.8, client.targetTime, 9);

            client.renderTime = client.targetTime;
            for (int i = 1; i < Settings.sampleAmmount; i++)
            {
                client.setTargetTime(4.0);
            }
            Assert.Equal(0, client.measuredLatencyIndex);
            Assert.Equal(5.0 - 0.05 - 0.8, client.targetTime, 9);

            client.renderTime = 0.0;
            client.setTargetTime(3.0);
            Assert.Equal(2.0, client.measuredLatency[0]);
            Assert.Equal(5.0 - (2.0 + 19 * 1.0) / 20 - 0.8, client.targetTime, 9);
        }

        [Fact]
        public void RenderTimeEasesTowardTargetOnlyWhileSmoothing()
        {
            ClientSim client = new ClientSim();
            client.targetTime = 0.1;
            client.update(0.5);
            Assert.Equal(0.5 + 0.1 * (1.0 - Math.Pow(0.3, 0.5)), client.renderTime, 9);

            client.smoothTimerState = false;
            double before = client.renderTime;
            client.update(0.5);
            Assert.Equal(before + 0.5, client.renderTime, 9);
        }
    }
}
