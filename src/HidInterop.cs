/*
 * Declares the Windows raw input and HID parser calls and structures that the button and axis
 * mappers use. GetPreparsedData copies a device's preparsed HID data into a buffer from
 * Marshal.AllocHGlobal. The caller owns that buffer and must release it with Marshal.FreeHGlobal.
 * The pointer is passed to the HidP functions together with raw report bytes. The structs mirror
 * the native HIDP_CAPS, HIDP_BUTTON_CAPS and HIDP_VALUE_CAPS layouts so that arrays of them can be
 * marshalled out of the parser; only a few of their fields are read.
 */
using System;
using System.Runtime.InteropServices;

namespace CaltaNo.Universal.Bindings
{
    internal static class HidInterop
    {
        /// <summary>
        /// Command for GetRawInputDeviceInfo that selects the device's preparsed data.
        /// </summary>
        private const uint RIDI_PREPARSEDDATA = 0x20000005;

        /// <summary>
        /// With a null pData it only reports the needed byte count through pcbSize, which
        /// GetPreparsedData uses to size its buffer before a second call.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceInfo(
            nint hDevice,
            uint uiCommand,
            nint pData,
            ref uint pcbSize);

        /// <summary>
        /// The HidP functions return an NTSTATUS-style code that callers compare with
        /// HIDP_STATUS_SUCCESS.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern int HidP_GetCaps(
            nint preparsedData,
            out HIDP_CAPS caps);

        /// <summary>
        /// buttonCapsLength carries the array capacity in and the number of caps written out.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern int HidP_GetButtonCaps(
            ushort reportType,
            [Out] HIDP_BUTTON_CAPS[] buttonCaps,
            ref ushort buttonCapsLength,
            nint preparsedData);

        [DllImport("hid.dll")]
        public static extern int HidP_GetValueCaps(
            ushort reportType,
            [Out] HIDP_VALUE_CAPS[] valueCaps,
            ref ushort valueCapsLength,
            nint preparsedData);

        /// <summary>
        /// Extracts one value usage from a raw report. The call fails when the report does not
        /// carry that usage, for example a report with another report ID.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern int HidP_GetUsageValue(
            ushort reportType,
            ushort usagePage,
            ushort linkCollection,
            ushort usage,
            out uint usageValue,
            nint preparsedData,
            byte[] report,
            int reportLength);

        /// <summary>
        /// Lists the usages of one usage page that are on in a report; usageLength is the list
        /// capacity in and the count written out.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern int HidP_GetUsages(
            ushort reportType,
            ushort usagePage,
            ushort linkCollection,
            [Out] ushort[] usageList,
            ref uint usageLength,
            nint preparsedData,
            byte[] report,
            int reportLength);

        public const int HIDP_STATUS_SUCCESS = 0x00110000;
        /// <summary>
        /// Report type for input reports, passed first to every HidP call here.
        /// </summary>
        public const ushort HidP_Input = 0;

        public static nint GetPreparsedData(nint device)
        {
            uint size = 0;
            // The first call only sizes the buffer. Its return value is ignored, and a size of 0
            // means there is no preparsed data to fetch.
            _ = GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);
            if (size == 0)
                return IntPtr.Zero;

            // On success, ownership of this buffer passes to the caller; DeviceMap and
            // DeviceAxisMap free it in Dispose.
            nint ptr = Marshal.AllocHGlobal((int)size);
            uint got = GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, ptr, ref size);
            // A zero or all-ones (error) result means nothing was copied, so the buffer is released
            // here instead of being handed out.
            if (got == 0 || got == uint.MaxValue)
            {
                Marshal.FreeHGlobal(ptr);
                return IntPtr.Zero;
            }

            return ptr;
        }

        /// <summary>
        /// Field order and the 17 reserved ushorts follow the native HIDP_CAPS layout, so the
        /// Number counts land at their native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;

            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;

            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;

            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        /// <summary>
        /// Sequential copy of the native HIDP_BUTTON_CAPS. The flags are marshalled as U1 to match
        /// the one-byte native BOOLEAN instead of the 4-byte default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_BUTTON_CAPS
        {
            public ushort UsagePage;
            public byte ReportID;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAlias;

            public ushort BitField;
            public ushort LinkCollection;
            public ushort LinkUsage;
            public ushort LinkUsagePage;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsStringRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsDesignatorRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAbsolute;

            public ushort ReportCount;
            public ushort Reserved2;

            /// <summary>
            /// Reserved words that keep Union at its native offset after the header fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public uint[] Reserved;

            public HIDP_BUTTON_CAPS_UNION Union;

            /// <summary>
            /// Range and NotRange read the same union bytes; IsRange tells which view holds the
            /// cap's usages.
            /// </summary>
            public HIDP_RANGE Range => Union.Range;
            public HIDP_NOTRANGE NotRange => Union.NotRange;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_VALUE_CAPS
        {
            public ushort UsagePage;
            public byte ReportID;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAlias;

            public ushort BitField;
            public ushort LinkCollection;
            public ushort LinkUsage;
            public ushort LinkUsagePage;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsStringRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsDesignatorRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAbsolute;

            [MarshalAs(UnmanagedType.U1)]
            public bool HasNull;

            public byte Reserved;
            public ushort BitSize;
            public ushort ReportCount;

            /// <summary>
            /// Reserved blocks and the one-byte Reserved above keep BitSize, ReportCount and Union
            /// at their native offsets; Reserved3 covers the six 32-bit unit and logical/physical
            /// range fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public ushort[] Reserved2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] Reserved3;

            public HIDP_VALUE_CAPS_UNION Union;

            public HIDP_RANGE Range => Union.Range;
            public HIDP_NOTRANGE NotRange => Union.NotRange;
        }

        /// <summary>
        /// Explicit layout with both views at offset 0 reproduces the native union. Both views are
        /// eight ushorts, so the union is 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct HIDP_BUTTON_CAPS_UNION
        {
            [FieldOffset(0)] public HIDP_RANGE Range;
            [FieldOffset(0)] public HIDP_NOTRANGE NotRange;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct HIDP_VALUE_CAPS_UNION
        {
            [FieldOffset(0)] public HIDP_RANGE Range;
            [FieldOffset(0)] public HIDP_NOTRANGE NotRange;
        }

        /// <summary>
        /// The view for caps where IsRange is true: UsageMin through UsageMax is the inclusive span
        /// of usages the cap covers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_RANGE
        {
            public ushort UsageMin;
            public ushort UsageMax;
            public ushort StringMin;
            public ushort StringMax;
            public ushort DesignatorMin;
            public ushort DesignatorMax;
            public ushort DataIndexMin;
            public ushort DataIndexMax;
        }

        /// <summary>
        /// The view for caps where IsRange is false. Only Usage is read; the reserved fields give
        /// it the same size as HIDP_RANGE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_NOTRANGE
        {
            public ushort Usage;
            public ushort Reserved1;
            public ushort StringIndex;
            public ushort Reserved2;
            public ushort DesignatorIndex;
            public ushort Reserved3;
            public ushort DataIndex;
            public ushort Reserved4;
        }
    }
}
