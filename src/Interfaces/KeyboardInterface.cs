using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

namespace Jalvovik.WMS.Interfaces
{
    /// <summary>
    /// Turns a WPF key into the character it types on the current keyboard layout, with the
    /// current shift and lock states.
    /// </summary>
    public static class KeyboardInterface
    {
        [DllImport("user32.dll")]
        private static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("user32.dll")]
        private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
            [Out, MarshalAs(UnmanagedType.LPWStr, SizeParamIndex = 4)] StringBuilder pwszBuff, int cchBuff, uint wFlags);

        /// <summary>
        /// A key that types nothing (or a dead key) gives a space, which the reader's Trim drops.
        /// </summary>
        public static char GetCharFromKey(Key key)
        {
            var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
            var keyboardState = new byte[256];
            GetKeyboardState(keyboardState);

            // 0 = MAPVK_VK_TO_VSC: virtual key to scan code.
            var scanCode = MapVirtualKey(virtualKey, 0);
            var buffer = new StringBuilder(2);
            var result = ToUnicode(virtualKey, scanCode, keyboardState, buffer, buffer.Capacity, 0);

            return result > 0 ? buffer[0] : ' ';
        }
    }
}
