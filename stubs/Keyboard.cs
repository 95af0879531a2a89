// Stand-in for WPF's System.Windows.Input.Keyboard and Key, which do not run under Mono.
// It holds only the keys ServerSim polls and answers from the key messages this program's
// Windows Forms message loop receives.
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Input
{
    public enum Key
    {
        Prior = (int)Keys.Prior,
        Next = (int)Keys.Next,
        Left = (int)Keys.Left,
        Up = (int)Keys.Up,
        Right = (int)Keys.Right,
        Down = (int)Keys.Down
    }

    public static class Keyboard
    {
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;
        static HashSet<Key> keysDown = new HashSet<Key>();

        static Keyboard()
        {
            Application.AddMessageFilter(new KeyFilter());
        }

        public static bool IsKeyDown(Key key)
        {
            return keysDown.Contains(key);
        }

        class KeyFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN)
                {
                    keysDown.Add((Key)(int)m.WParam);
                }
                else if (m.Msg == WM_KEYUP)
                {
                    keysDown.Remove((Key)(int)m.WParam);
                }
                return false;
            }
        }
    }
}
