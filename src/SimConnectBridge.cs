using System.Runtime.InteropServices;

namespace CaltaNo.Universal.Bindings
{
    /// <summary>
    /// Talks to the simulator through its native client library SimConnect.dll. The simulator posts
    /// the user message to the window when data is waiting; the owner must then call
    /// ReceiveMessage. When the library or the simulator is missing, the bridge stays disconnected.
    /// </summary>
    internal sealed class SimConnectBridge
    {
        private const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        private const uint SIMCONNECT_OBJECT_ID_USER = 0;
        private const uint SIMCONNECT_RECV_ID_QUIT = 3;
        private const uint SIMCONNECT_RECV_ID_SIMOBJECT_DATA = 8;
        private const uint SIMCONNECT_DATATYPE_FLOAT64 = 4;
        private const uint SIMCONNECT_DATATYPE_STRING256 = 9;
        private const uint SIMCONNECT_PERIOD_SECOND = 4;
        private const uint SIMCONNECT_DATA_REQUEST_FLAG_CHANGED = 0x1;

        private const uint TitleDefinitionId = 1;
        private const uint TitleRequestId = 1;

        /// <summary>
        /// SIMCONNECT_RECV_SIMOBJECT_DATA holds the 12-byte SIMCONNECT_RECV header and seven DWORDs
        /// before dwData.
        /// </summary>
        private const int SimObjectDataOffset = 40;

        private readonly IntPtr windowHandle;
        private readonly uint userMessage;

        /// <summary>
        /// One data definition per variable, made on its first write. Definitions belong to one
        /// connection, so the map is cleared when the connection closes.
        /// </summary>
        private readonly Dictionary<string, uint> definitionIds = new Dictionary<string, uint>();
        private uint nextDefinitionId = 100;
        private IntPtr hSimConnect;

        public SimConnectBridge(IntPtr windowHandle, uint userMessage)
        {
            this.windowHandle = windowHandle;
            this.userMessage = userMessage;
        }

        public bool IsConnected => hSimConnect != IntPtr.Zero;

        /// <summary>
        /// TITLE of the user aircraft as last reported; empty until the first reply.
        /// </summary>
        public string AircraftTitle { get; private set; } = string.Empty;

        /// <summary>
        /// Calling Connect while connected does nothing. A failed open leaves the bridge
        /// disconnected; a missing SimConnect.dll surfaces as DllNotFoundException.
        /// </summary>
        public void Connect(string appName)
        {
            if (IsConnected) return;

            if (SimConnect_Open(out IntPtr handle, appName, windowHandle, userMessage, IntPtr.Zero, 0) < 0 || handle == IntPtr.Zero)
                return;

            hSimConnect = handle;

            // The title is sent once a second, and only when it changed.
            SimConnect_AddToDataDefinition(hSimConnect, TitleDefinitionId, "TITLE", null, SIMCONNECT_DATATYPE_STRING256, 0f, SIMCONNECT_UNUSED);
            SimConnect_RequestDataOnSimObject(hSimConnect, TitleRequestId, TitleDefinitionId, SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD_SECOND, SIMCONNECT_DATA_REQUEST_FLAG_CHANGED, 0, 0, 0);
        }

        /// <summary>
        /// Drains every waiting message. A QUIT closes the connection, so the retry timer can
        /// connect again later.
        /// </summary>
        public void ReceiveMessage()
        {
            while (IsConnected &&
                   SimConnect_GetNextDispatch(hSimConnect, out IntPtr data, out uint size) >= 0 &&
                   data != IntPtr.Zero)
            {
                uint id = (uint)Marshal.ReadInt32(data, 8);

                if (id == SIMCONNECT_RECV_ID_QUIT)
                {
                    Close();
                    return;
                }

                if (id == SIMCONNECT_RECV_ID_SIMOBJECT_DATA &&
                    (uint)Marshal.ReadInt32(data, 12) == TitleRequestId &&
                    size > SimObjectDataOffset)
                {
                    AircraftTitle = Marshal.PtrToStringAnsi(data + SimObjectDataOffset) ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Writes value to the local variable L:name of the user aircraft.
        /// </summary>
        public void SetInputEventNumber(string name, int value)
        {
            SetNumber("L:" + name, value);
        }

        /// <summary>
        /// Same effect as the calculator code "1 (>B:event)".
        /// </summary>
        public void TriggerBEvent(string eventName)
        {
            SetNumber("B:" + eventName, 1);
        }

        private void SetNumber(string variable, double value)
        {
            if (!IsConnected) return;

            if (!definitionIds.TryGetValue(variable, out uint definitionId))
            {
                definitionId = nextDefinitionId++;
                SimConnect_AddToDataDefinition(hSimConnect, definitionId, variable, "Number", SIMCONNECT_DATATYPE_FLOAT64, 0f, SIMCONNECT_UNUSED);
                definitionIds[variable] = definitionId;
            }

            SimConnect_SetDataOnSimObject(hSimConnect, definitionId, SIMCONNECT_OBJECT_ID_USER, 0, 0, sizeof(double), ref value);
        }

        private void Close()
        {
            SimConnect_Close(hSimConnect);
            hSimConnect = IntPtr.Zero;
            definitionIds.Clear();
            AircraftTitle = string.Empty;
        }

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_Open(out IntPtr phSimConnect, string szName, IntPtr hWnd, uint userEventWin32, IntPtr hEventHandle, uint configIndex);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_Close(IntPtr hSimConnect);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_AddToDataDefinition(IntPtr hSimConnect, uint defineId, string datumName, string? unitsName, uint datumType, float epsilon, uint datumId);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_RequestDataOnSimObject(IntPtr hSimConnect, uint requestId, uint defineId, uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_SetDataOnSimObject(IntPtr hSimConnect, uint defineId, uint objectId, uint flags, uint arrayCount, uint unitSize, ref double data);

        [DllImport("SimConnect.dll")]
        private static extern int SimConnect_GetNextDispatch(IntPtr hSimConnect, out IntPtr ppData, out uint pcbData);
    }
}
