/*
 * Tests InterpolationForm in two ways. Some tests show it in a real window, focus it and drive it
 * with xdotool keys and mouse. Others call its private tick and paint methods through reflection
 * on a form never shown. Private fields are read by name, so the tests depend on those names. A
 * shown form only changes while PumpUntil pumps messages on the test thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Xunit;
using InterpolationTest;

namespace InterpolationTest.Tests
{
    /// <summary>
    /// Runs the form in a real window (under xvfb-run -a) and sends keys and the mouse with xdotool.
    /// </summary>
    public class FormTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Reads a private instance field by name; a name that matches no field makes GetField
        /// return null, so this call throws.
        /// </summary>
        static T Field<T>(InterpolationForm form, string name)
        {
            return (T)typeof(InterpolationForm).GetField(name, Private).GetValue(form);
        }

        /// <summary>
        /// Invokes a private or protected instance method by name and returns its boxed result; a
        /// name with overloads makes GetMethod throw.
        /// </summary>
        static object Call(InterpolationForm form, string name, params object[] args)
        {
            return typeof(InterpolationForm).GetMethod(name, Private).Invoke(form, args);
        }

        /// <summary>
        /// Checks the condition before each pump, so a condition already true returns at once;
        /// otherwise it runs up to 2000 rounds of DoEvents plus 5 ms, about 10 s, before the final
        /// assert fails the test.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            for (int i = 0; i < 2000 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        static void Xdo(string args)
        {
            Process.Start("xdotool", args).WaitForExit();
        }

        /// <summary>
        /// Waits until the new form has set its title, then has xdotool find the window by that
        /// title and focus it, waiting with --sync so later key presses go to this form; the caller
        /// disposes it.
        /// </summary>
        static InterpolationForm ShowForm()
        {
            InterpolationForm form = new InterpolationForm();
            form.Show();
            PumpUntil(() => form.Text.StartsWith("Interpolation latency"));
            Xdo("search --name \"^Interpolation latency\" windowfocus --sync");
            return form;
        }

        [Fact]
        public void StartRunsBothSimulationsAndShowsTheTitle()
        {
            using (InterpolationForm form = ShowForm())
            {
                ServerSim server = Field<ServerSim>(form, "serverSim");
                ClientSim client = Field<ClientSim>(form, "clientSim");
                // No test code updates the simulations here, so both only advance through the
                // shown form's own updates.
                PumpUntil(() => server.serverPos2.Y > 0.0 && client.localPos1.Y > 0.0);
                Assert.Equal("Interpolation latency = 100 ms | Time smoothing: yes", form.Text);
            }
        }

        [Fact]
        public void ArrowAndPageKeysSteerTheServerWhileHeld()
        {
            using (InterpolationForm form = ShowForm())
            {
                // A separate ServerSim, not attached to the form, reads the same program-wide key
                // state that the form's message loop fills in.
                ServerSim sim = new ServerSim();
                try
                {
                    Xdo("keydown Up keydown Right keydown Prior");
                    PumpUntil(() => Keyboard.IsKeyDown(Key.Up) && Keyboard.IsKeyDown(Key.Right) && Keyboard.IsKeyDown(Key.Prior));
                    sim.update(0.5);
                    Assert.Equal(0.5, sim.serverVel2.X, 9);
                    Assert.Equal(1.0, sim.serverVel2.Y, 9);
                    // Lag rises while Prior is held and falls while Next is held, 0.25 per 0.25 s
                    // in the second phase, and stays within 0 to 1: the next update's 0.6 + 0.5
                    // ends at 1.0, and 0.75 − 1.0 ends at 0.
                    Assert.Equal(0.6, sim.currentLag, 9);
                    sim.update(0.5);
                    Assert.Equal(1.0, sim.currentLag);
                    // The form itself is expected to report 1000 ms from the same held keys.
                    PumpUntil(() => form.Text.StartsWith("Interpolation latency = 1000 ms"));

                    Xdo("keyup Up keyup Right keyup Prior keydown Down keydown Left keydown Next");
                    PumpUntil(() => !Keyboard.IsKeyDown(Key.Up) && Keyboard.IsKeyDown(Key.Down) && Keyboard.IsKeyDown(Key.Left) && Keyboard.IsKeyDown(Key.Next));
                    sim.update(0.25);
                    Assert.Equal(0.75, sim.serverVel2.X, 9);
                    Assert.Equal(1.25, sim.serverVel2.Y, 9);
                    Assert.Equal(0.75, sim.currentLag, 9);
                    sim.update(1.0);
                    Assert.Equal(0.0, sim.currentLag);
                    PumpUntil(() => form.Text.StartsWith("Interpolation latency = 0 ms"));
                }
                finally
                {
                    // Other tests must not find a key still held.
                    Xdo("keyup Up keyup Right keyup Prior keyup Down keyup Left keyup Next");
                    // Up, Right and Prior were already released before the second phase, so only
                    // the keys held last are waited on here.
                    PumpUntil(() => !Keyboard.IsKeyDown(Key.Down) && !Keyboard.IsKeyDown(Key.Left) && !Keyboard.IsKeyDown(Key.Next));
                }
            }
        }

        [Fact]
        public void ArrivedSnapshotsReachTheClientInSendOrder()
        {
            // No messages are pumped in this test, so the form changes only through the
            // update_Tick calls below.
            using (InterpolationForm form = new InterpolationForm())
            {
                ServerSim server = Field<ServerSim>(form, "serverSim");
                ClientSim client = Field<ClientSim>(form, "clientSim");
                Stopwatch sw = Field<Stopwatch>(form, "sw");
                foreach (double[] s in new[] { new[] { 0.0, 0.0 }, new[] { 0.2, 0.05 }, new[] { 0.4, 0.0 } })
                {
                    // The middle snapshot still has 0.05 s of latency left, while the first and
                    // last have arrived.
                    server.snapshots.Add(new Snapshot { m_time = s[0], m_pos = new Vector2D(0.0, s[0]), m_latencyTimer = s[1] });
                }

                // A stopped stopwatch makes the tick's elapsed time zero, so nothing else moves.
                sw.Reset();
                Call(form, "update_Tick", null, EventArgs.Empty);
                // Only the front snapshot moves, because the last one waits behind the unarrived
                // middle one, so snapshots reach the client in the order they were sent.
                Assert.Equal(new[] { 0.0 }, client.snapshots.Select(s => s.m_time));
                Assert.Equal(new[] { 0.2, 0.4 }, server.snapshots.Select(s => s.m_time));

                // Index 0 is now the snapshot sent at 0.2; setting its field through the list
                // indexer compiles only because Snapshot is a reference type.
                server.snapshots[0].m_latencyTimer = 0.0;
                sw.Reset();
                Call(form, "update_Tick", null, EventArgs.Empty);
                Assert.Equal(new[] { 0.0, 0.2, 0.4 }, client.snapshots.Select(s => s.m_time));
                Assert.Equal(0.4, client.snapshots[2].m_pos.Y);
                Assert.Empty(server.snapshots);
            }
        }

        [Fact]
        public void CharacterKeysToggleSmoothingAndSetVelocities()
        {
            using (InterpolationForm form = ShowForm())
            {
                ServerSim server = Field<ServerSim>(form, "serverSim");
                ClientSim client = Field<ClientSim>(form, "clientSim");
                Xdo("key t");
                PumpUntil(() => form.Text.EndsWith("Time smoothing: no"));
                Assert.False(client.smoothTimerState);
                Xdo("key t");
                PumpUntil(() => form.Text.EndsWith("Time smoothing: yes"));

                // Keys 1 to 4 set the same vertical velocity on client and server: 1 gives 0, 2
                // gives 0.1, 3 gives 0.5 and 4 gives 5.0.
                foreach (KeyValuePair<string, double> k in new Dictionary<string, double> { { "4", 5.0 }, { "1", 0.0 }, { "2", 0.1 }, { "3", 0.5 } })
                {
                    Xdo("key " + k.Key);
                    PumpUntil(() => client.localVel1.Y == k.Value);
                    Assert.Equal(new Vector2D(0.0, k.Value), client.localVel1);
                    Assert.Equal(new Vector2D(0.0, k.Value), server.serverVel2);
                }

                // This differs from the (0, 0.5) that a sets, so the wait below passes only after
                // the key has been handled.
                server.serverVel2 = new Vector2D(1.0, 2.0);
                StringWriter output = new StringWriter();
                TextWriter console = Console.Out;
                // Captures the message that a prints; the finally block restores the console even
                // if the wait fails.
                Console.SetOut(output);
                try
                {
                    Xdo("key a");
                    PumpUntil(() => server.serverVel2.Y == 0.5);
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Equal(new Vector2D(0.0, 0.5), server.serverVel2);
                Assert.Contains("Resetting server velocity", output.ToString());
            }
        }

        [Fact]
        public void CameraFollowsTheClientPansOnDragAndZoomsOnWheel()
        {
            using (InterpolationForm form = ShowForm())
            {
                ClientSim client = Field<ClientSim>(form, "clientSim");
                PumpUntil(() => client.renderPos1.Y > 0.0);
                Assert.Equal(client.renderPos1, Field<Vector2D>(form, "cameraPos"));

                Point p = form.PointToScreen(new Point(100, 100));
                Xdo(string.Format("mousemove {0} {1} mousedown 1 mousemove {2} {3} mouseup 1", p.X, p.Y, p.X + 50, p.Y + 20));
                PumpUntil(() => !Field<bool>(form, "mouseMove") && Field<Vector2D>(form, "cameraOffset").Y > 0.19);
                Vector2D offset = Field<Vector2D>(form, "cameraOffset");
                // At a scale of 100 px per unit, the 50 px and 20 px drag gives 0.5 and 0.2; X is
                // negated, so dragging right moves the camera left.
                Assert.Equal(-0.5, offset.X, 9);
                Assert.Equal(0.2, offset.Y, 9);
                // cameraPos becomes renderPos1 plus the offset; the exact X check expects
                // renderPos1.X to stay 0.
                PumpUntil(() => Field<Vector2D>(form, "cameraPos").X == offset.X);
                Assert.Equal(client.renderPos1.Y + offset.Y, Field<Vector2D>(form, "cameraPos").Y, 9);

                Xdo("click 4");
                PumpUntil(() => Field<double>(form, "cameraScale") != 100.0);
                // One notch up multiplies the scale by 1 plus a tenth per scroll line: with 3
                // lines, 100 × 1.3 = 130.
                Assert.Equal(100.0 * (1.0 + SystemInformation.MouseWheelScrollLines * 0.1), Field<double>(form, "cameraScale"), 9);
                // Scrolling down undoes the notch up, and never takes the zoom to zero or below.
                Xdo("click 5");
                PumpUntil(() => Field<double>(form, "cameraScale") < 101.0);
                Assert.Equal(100.0, Field<double>(form, "cameraScale"), 9);
            }
        }

        [Fact]
        public void EverySnapshotIsDrawn()
        {
            // OnPaint is called directly, drawing onto an off-screen bitmap the size of the form.
            using (InterpolationForm form = new InterpolationForm())
            using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Vector2D inFlight = new Vector2D(0.25, 0.3);
                Vector2D received = new Vector2D(-0.25, 0.3);
                Field<ServerSim>(form, "serverSim").snapshots.Add(new Snapshot { m_pos = inFlight });
                Field<ClientSim>(form, "clientSim").snapshots.Add(new Snapshot { m_pos = received });
                Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));

                Vector2D black = (Vector2D)Call(form, "worldToScreen", inFlight);
                Vector2D gray = (Vector2D)Call(form, "worldToScreen", received);
                // The pixel 3 px left of the in-flight snapshot's screen point must be black, and
                // the one 2 px left of the received snapshot gray; the int casts truncate the
                // coordinates.
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel((int)black.X - 3, (int)black.Y).ToArgb());
                Assert.Equal(Color.Gray.ToArgb(), bitmap.GetPixel((int)gray.X - 2, (int)gray.Y).ToArgb());
            }
        }
    }
}
