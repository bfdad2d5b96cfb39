using System;
using System.Runtime.InteropServices;

namespace SakatsukuLauncher
{
    // XInput 패드 연결 상태 (xinput1_4.dll)
    public static class XInput
    {
        [StructLayout(LayoutKind.Sequential)]
        struct State
        {
            public uint PacketNumber;
            public ushort Buttons;
            public byte LeftTrigger, RightTrigger;
            public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }

        [DllImport("xinput1_4.dll")]
        static extern uint XInputGetState(uint index, out State state);

        /// <summary>
        /// True when XInputGetState answers ERROR_SUCCESS for the pad; false when it does not, or
        /// when the DLL or the call is missing.
        /// </summary>
        public static bool Connected(uint index)
        {
            try
            {
                State state;
                return XInputGetState(index, out state) == 0;
            }
            catch (Exception) { return false; }
        }
    }
}
