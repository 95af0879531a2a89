/*
 * Runs the Windows Forms message loop on a new InterpolationForm.
 */
using System;
using System.Windows.Forms;

namespace InterpolationTest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new InterpolationForm());
        }
    }
}
