/*
 * A Windows Forms host that drives both simulations from a timer and draws their state on a grid
 * the user can pan and zoom. Each tick repaints, measures the real elapsed time, advances the
 * server and then the client, and hands over server snapshots whose simulated delay has run out.
 * Keys toggle time smoothing and set velocities on both sides. Mouse drag and the wheel move and
 * scale the camera that worldToScreen applies to every drawn point.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;


namespace InterpolationTest
{
    public class InterpolationForm : Form
    {
        private Timer timer1;
        /// <summary>
        /// Measures real time between ticks and is restarted each tick, so elapsed covers one
        /// frame.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        Random rnd = new Random();

        /// <summary>
        /// Camera centre in world units, recomputed each tick from the client render position plus
        /// the user's pan offset.
        /// </summary>
        Vector2D cameraPos = new Vector2D(0.0, 0.0);
        /// <summary>
        /// Pixels per world unit.
        /// </summary>
        double cameraScale = 100.0;
        bool mouseMove = false;
        Vector2D cameraOffset = new Vector2D(0.0, 0.0);
        Vector2D clickPos = new Vector2D(0.0, 0.0);
        ServerSim serverSim = new ServerSim();
        ClientSim clientSim = new ClientSim();

        public InterpolationForm()
        {
            InitializeComponent();
            DoubleBuffered = true;
            // Creating the timer in this container lets Dispose release it together with the form.
            components = new System.ComponentModel.Container();
            timer1 = new System.Windows.Forms.Timer(this.components);
            timer1.Enabled = true;
            // A 1 ms interval asks for ticks as often as the message loop delivers them; the real
            // spacing is measured by sw, not assumed.
            timer1.Interval = 1;
            timer1.Tick += new System.EventHandler(update_Tick);
            sw.Start();
        }
        
        void update_Tick(object sender, EventArgs e)
        {
            // Paints the state left by the previous tick before the simulations advance.
            Refresh();
            double elapsed = sw.Elapsed.TotalMilliseconds / 1000.0;
            sw.Restart();

            serverSim.update(elapsed);
            clientSim.update(elapsed);
            // Delivers only from the head and stops at the first snapshot still delayed. Later
            // snapshots therefore wait even when their own timer has reached zero, and the client
            // receives them in server order.
            while (serverSim.snapshots.Count > 0)
            {
                Snapshot a = serverSim.snapshots[0];
                if (a.m_latencyTimer > 0.0)
                {
                    break; // not received by client yet
                }
                serverSim.snapshots.RemoveAt(0);
                clientSim.addSnapshot(a.m_time, a.m_pos, a.m_vel);
            }
            // Keeps the view centred on the client's rendered object, shifted by any drag.
            cameraPos = clientSim.renderPos1 + cameraOffset;
            // Lag is shown in whole milliseconds, truncated, so 0.1234 s shows as 123.
            this.Text = "Interpolation latency = " + (int)(serverSim.currentLag * 1000.0) + " ms | Time smoothing: " + (clientSim.smoothTimerState ? "yes" : "no");
        }
        
        /// <summary>
        /// Maps world coordinates to pixels, centred on cameraPos, with Y flipped so world up is
        /// screen up. With a 512-wide form at scale 100, a point 1 unit right of the camera gives a
        /// width of 496, a half of 248, and sx = 100 + 248 = 348.
        /// </summary>
        Vector2D worldToScreen(Vector2D pos)
        {
            double width = Width - 16;
            double height = Height - 16;
            double halfWidth = width * 0.5;
            double halfHeight = height * 0.5;

            double sx = (pos.X - cameraPos.X) * cameraScale + halfWidth;
            double sy = -(pos.Y - cameraPos.Y) * cameraScale + halfHeight;

            return new Vector2D(sx, sy);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            double halfGrid = 100.0;
            // Draws 201 lines in each direction, at whole units from -100 to 100 inclusive.
            for (double x = -halfGrid; x <= halfGrid + 0.001; x++)
            {
                Vector2D a = worldToScreen(new Vector2D(x, -halfGrid));
                Vector2D b = worldToScreen(new Vector2D(x, halfGrid));
                g.DrawLine(Pens.Blue, (float)a.X, (float)a.Y, (float)b.X, (float)b.Y);

                a = worldToScreen(new Vector2D(-halfGrid, x));
                b = worldToScreen(new Vector2D(halfGrid, x));
                g.DrawLine(Pens.Blue, (float)a.X, (float)a.Y, (float)b.X, (float)b.Y);
            }

            // A 16 px circle marks the world origin.
            Vector2D sc = worldToScreen(new Vector2D(0.0, 0.0));
            Rectangle srect = new Rectangle((int)sc.X - 8, (int)sc.Y - 8, 16, 16);
            g.DrawEllipse(Pens.Blue, srect);

            // Gray squares show snapshots the client has received and still holds; the black
            // squares below show snapshots still in transit on the server.
            for (int i = 0; i < clientSim.snapshots.Count; i++)
            {
                Snapshot x = clientSim.snapshots[i];
                sc = worldToScreen(x.m_pos);
                srect = new Rectangle((int)sc.X - 2, (int)sc.Y - 2, 4, 4);
                g.DrawRectangle(Pens.Gray, srect);
            }

            for (int i = 0; i < serverSim.snapshots.Count; i++)
            {
                Snapshot x = serverSim.snapshots[i];
                sc = worldToScreen(x.m_pos);
                srect = new Rectangle((int)sc.X - 3, (int)sc.Y - 3, 6, 6);
                g.DrawRectangle(Pens.Black, srect);
            }

            // Red is the locally simulated position and pink is the client render position, which
            // update sets equal to it, so the two normally overlap.
            sc = worldToScreen(clientSim.localPos1);
            srect = new Rectangle((int)sc.X - 4, (int)sc.Y - 4, 8, 8);
            g.DrawEllipse(Pens.Red, srect);

            sc = worldToScreen(clientSim.renderPos1);
            srect = new Rectangle((int)sc.X - 4, (int)sc.Y - 4, 8, 8);
            g.DrawEllipse(Pens.Pink, srect);

            // Purple is the server's own position.
            sc = worldToScreen(serverSim.serverPos2);
            srect = new Rectangle((int)sc.X - 4, (int)sc.Y - 4, 8, 8);
            g.DrawEllipse(Pens.Purple, srect);

            sc = worldToScreen(clientSim.localPos2);
            srect = new Rectangle((int)sc.X - 4, (int)sc.Y - 4, 8, 8);
            // Green and cyan are filled while the client is extrapolating and outlined while it
            // interpolates.
            if (clientSim.isExtrapolating)
                g.FillEllipse(Brushes.Green, srect);
            else
                g.DrawEllipse(Pens.Green, srect);

            sc = worldToScreen(clientSim.renderPos2);
            srect = new Rectangle((int)sc.X - 4, (int)sc.Y - 4, 8, 8);
            if (clientSim.isExtrapolating) 
                g.FillEllipse(Brushes.Cyan, srect);
            else
                g.DrawEllipse(Pens.Cyan, srect);
        }
        
        private void InterpolationForm_MouseWheel(Object sender, MouseEventArgs e)
        {
            // 120 units of Delta make one notch; each scrolled line up adds 10% to the zoom, so
            // one notch at 3 lines gives about 1.3x, and scrolling down divides by the same factor.
            double notches = e.Delta * SystemInformation.MouseWheelScrollLines / 120.0;
            cameraScale *= notches >= 0.0 ? 1.0 + notches * 0.1 : 1.0 / (1.0 - notches * 0.1);
        }

        private void InterpolationForm_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // T switches renderTime smoothing in ClientSim.update on or off.
            if (e.KeyChar == 'T' || e.KeyChar == 't')
            {
                clientSim.smoothTimerState = !clientSim.smoothTimerState;
            }
            else if (e.KeyChar == 'A' || e.KeyChar == 'a')
            {
                Console.WriteLine("Resetting server velocity");
                // A makes the server take on the client's current local velocity, so the two move
                // in step again.
                serverSim.serverVel2 = clientSim.localVel1;
            }
            else if (e.KeyChar == '1')
            {
                // Keys 1 to 4 set the same preset velocity along +Y on both sides.
                clientSim.localVel1 = new Vector2D(0.0, 0.0);
                serverSim.serverVel2 = new Vector2D(0.0, 0.0);
            }
            else if (e.KeyChar == '2')
            {
                clientSim.localVel1 = new Vector2D(0.0, 0.1);
                serverSim.serverVel2 = new Vector2D(0.0, 0.1);
            }
            else if (e.KeyChar == '3')
            {
                clientSim.localVel1 = new Vector2D(0.0, 0.5);
                serverSim.serverVel2 = new Vector2D(0.0, 0.5);
            }
            else if (e.KeyChar == '4')
            {
                clientSim.localVel1 = new Vector2D(0.0, 5.0);
                serverSim.serverVel2 = new Vector2D(0.0, 5.0);
            }
        }

        private void InterpolationForm_MouseDown(Object sender, MouseEventArgs e)
        {
            mouseMove = true;
            // Remembers the drag start in pixels.
            clickPos = new Vector2D(e.X, e.Y);
        }

        private void InterpolationForm_MouseUp(Object sender, MouseEventArgs e)
        {
            mouseMove = false;
        }

        private void InterpolationForm_MouseMove(Object sender, MouseEventArgs e)
        {
            if (mouseMove)
            {
                // Converts the pixel movement since the last event into world units; Y is added
                // because the screen axis is flipped, and clickPos moves so each event applies
                // only its own increment. At scale 100, a 50 px drag to the right lowers
                // cameraOffset.X by 0.5.
                cameraOffset.X -= (e.X - clickPos.X) / cameraScale;
                cameraOffset.Y += (e.Y - clickPos.Y) / cameraScale;
                clickPos = new Vector2D(e.X, e.Y);
            }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fixes the window at 512 by 512 by making the minimum and maximum sizes equal, and wires
        /// the input handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // InterpolationForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(496, 473);
            MaximizeBox = false;
            MaximumSize = new System.Drawing.Size(512, 512);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(512, 512);
            Name = "InterpolationForm";
            Text = "Interpolation Test App";
            KeyPress += new KeyPressEventHandler(InterpolationForm_KeyPress);
            MouseDown += new MouseEventHandler(InterpolationForm_MouseDown);
            MouseMove += new MouseEventHandler(InterpolationForm_MouseMove);
            MouseUp += new MouseEventHandler(InterpolationForm_MouseUp);
            MouseWheel += new MouseEventHandler(InterpolationForm_MouseWheel);
            ResumeLayout(false);
        }
    }
}
