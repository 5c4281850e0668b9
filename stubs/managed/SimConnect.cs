// Stand-in for the simulator's managed SimConnect wrapper, with only what the program's managed
// bridge calls. It is a client of the native stand-in SimConnect library (simconnect.c), so both
// share the one stand-in simulator.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public sealed class SimConnect : IDisposable
    {
        private const uint RecvIdQuit = 3;

        private IntPtr handle;

        /// <summary>
        /// Throws when the simulator is not running.
        /// </summary>
        public SimConnect(string name, IntPtr window, int userMessage, WaitHandle? eventHandle, uint configIndex)
        {
            if (SimConnect_Open(out handle, name, window, (uint)userMessage, IntPtr.Zero, configIndex) < 0)
                throw new COMException("The simulator is not running.", unchecked((int)0x80004005));
        }

        /// <summary>
        /// Drains the waiting messages. Once the simulator has quit the connection is closed and
        /// this throws, as a broken connection does.
        /// </summary>
        public void ReceiveMessage()
        {
            while (handle != IntPtr.Zero && SimConnect_GetNextDispatch(handle, out IntPtr data, out _) >= 0)
            {
                if ((uint)Marshal.ReadInt32(data, 8) == RecvIdQuit)
                    Dispose();
            }

            if (handle == IntPtr.Zero)
                throw new COMException("The connection to the simulator is closed.", unchecked((int)0xC00000B0));
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            SimConnect_Close(handle);
            handle = IntPtr.Zero;
        }

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_Open(out IntPtr phSimConnect, string szName, IntPtr hWnd, uint userEventWin32, IntPtr hEventHandle, uint configIndex);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_Close(IntPtr hSimConnect);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_GetNextDispatch(IntPtr hSimConnect, out IntPtr ppData, out uint pcbData);
    }
}
