/*
 * Finds which Generic Desktop axis changed most between two input reports of a device, and names
 * it. For each device handle it lazily builds a DeviceAxisMap from the device's preparsed HID
 * data, listing the axis usages from X through Wheel that its input value caps declare.
 * TryGetMovedAxis reads each listed axis from both reports through HidP_GetUsageValue and keeps
 * the largest absolute change. The maps own unmanaged preparsed-data buffers. Clear frees them and
 * empties the cache, so the next call rebuilds each map.
 */
using System.Runtime.InteropServices;

namespace CaltaNo.Universal.Bindings
{
    internal sealed class HidAxisMapper
    {
        /// <summary>
        /// One map per raw input device handle. Entries stay until Clear, including maps built
        /// without preparsed data.
        /// </summary>
        private readonly Dictionary<nint, DeviceAxisMap> _maps = new();

        public void Clear()
        {
            foreach (var kv in _maps)
                kv.Value.Dispose();

            _maps.Clear();
        }

        public bool TryGetMovedAxis(nint device, byte[] prevReport, byte[] nowReport, out string axisName)
        {
            axisName = string.Empty;
            // A map whose creation found no preparsed data or no axes stays cached, so every later
            // call for that device returns false at the check below.
            Ensure(device);
            var map = _maps[device];

            if (map.Axes.Count == 0 || map.PreparsedData == IntPtr.Zero)
                return false;

            // Starting at zero with a strict greater-than comparison means a tie keeps the axis
            // listed first.
            uint bestDelta = 0;
            ushort bestUsage = 0;

            foreach (var axis in map.Axes)
            {
                uint prevVal;
                int prevStatus = HidInterop.HidP_GetUsageValue(
                    HidInterop.HidP_Input,
                    axis.UsagePage,
                    axis.LinkCollection,
                    axis.Usage,
                    out prevVal,
                    map.PreparsedData,
                    prevReport,
                    prevReport.Length);

                uint nowVal;
                int nowStatus = HidInterop.HidP_GetUsageValue(
                    HidInterop.HidP_Input,
                    axis.UsagePage,
                    axis.LinkCollection,
                    axis.Usage,
                    out nowVal,
                    map.PreparsedData,
                    nowReport,
                    nowReport.Length);

                // An axis that cannot be read from either report is skipped rather than ending the
                // whole search.
                if (prevStatus != HidInterop.HIDP_STATUS_SUCCESS || nowStatus != HidInterop.HIDP_STATUS_SUCCESS)
                    continue;

                // The smaller value is subtracted from the larger to get an unsigned absolute
                // difference without wrap-around: 300 to 120 gives 180.
                uint delta = prevVal > nowVal ? prevVal - nowVal : nowVal - prevVal;
                if (delta > bestDelta)
                {
                    bestDelta = delta;
                    bestUsage = axis.Usage;
                }
            }

            // Raw axis reports can still carry tiny quantization/noise changes
            // even when the control is not being intentionally moved.
            if (bestDelta < 200)
                return false;

            // Only a change of at least 200 raw units reaches here. X moving from 32768 to 33100
            // (delta 332) returns "X Axis", while 32768 to 32900 (delta 132) returned false above.
            axisName = FriendlyAxisName(bestUsage);
            return true;
        }

        private static string FriendlyAxisName(ushort usage)
        {
            // Maps Generic Desktop usages 0x30 to 0x38 to display names, with a hex fallback such
            // as "Axis (Usage 0x40)". TryAddAxis only admits 0x30 to 0x38, so axes found here
            // always get a named case.
            return usage switch
            {
                0x30 => "X Axis",
                0x31 => "Y Axis",
                0x32 => "Z Axis",
                0x33 => "X Rotation",
                0x34 => "Y Rotation",
                0x35 => "Z Rotation",
                0x36 => "Slider",
                0x37 => "Dial",
                0x38 => "Wheel",
                _ => $"Axis (Usage 0x{usage:X2})"
            };
        }

        /// <summary>
        /// A cached map is never rebuilt, even if its creation found no preparsed data.
        /// </summary>
        private void Ensure(nint device)
        {
            if (_maps.ContainsKey(device))
                return;

            _maps[device] = DeviceAxisMap.Create(device);
        }

        /// <summary>
        /// Identifies one readable axis by the usage page, usage and link collection that
        /// HidP_GetUsageValue needs.
        /// </summary>
        private readonly struct AxisCap
        {
            public ushort UsagePage { get; init; }
            public ushort Usage { get; init; }
            public ushort LinkCollection { get; init; }
        }

        /// <summary>
        /// Owns a device's preparsed-data buffer, which it frees in Dispose, and lists the axes
        /// found in the device's input value caps.
        /// </summary>
        private sealed class DeviceAxisMap : IDisposable
        {
            public nint PreparsedData { get; private set; }
            public List<AxisCap> Axes { get; private set; } = new();

            public static DeviceAxisMap Create(nint device)
            {
                var map = new DeviceAxisMap();
                map.PreparsedData = HidInterop.GetPreparsedData(device);

                // Every early return leaves Axes empty, which TryGetMovedAxis treats as nothing to
                // detect.
                if (map.PreparsedData == IntPtr.Zero)
                    return map;

                if (HidInterop.HidP_GetCaps(map.PreparsedData, out var caps) != HidInterop.HIDP_STATUS_SUCCESS || caps.NumberInputValueCaps == 0)
                    return map;

                // HidP_GetValueCaps takes the array capacity in valueCapsLength and writes back
                // the number it filled, so the loop uses the returned count.
                ushort valueCapsLength = caps.NumberInputValueCaps;
                var valueCaps = new HidInterop.HIDP_VALUE_CAPS[valueCapsLength];
                int status = HidInterop.HidP_GetValueCaps(
                    HidInterop.HidP_Input,
                    valueCaps,
                    ref valueCapsLength,
                    map.PreparsedData);

                if (status != HidInterop.HIDP_STATUS_SUCCESS)
                    return map;

                for (int i = 0; i < valueCapsLength; i++)
                {
                    var cap = valueCaps[i];

                    // Generic Desktop page.
                    if (cap.UsagePage != 0x01)
                        continue;

                    // A ranged cap covers UsageMin through UsageMax inclusive. Each usage in it is
                    // offered separately with the cap's link collection.
                    if (cap.IsRange)
                    {
                        ushort min = cap.Range.UsageMin;
                        ushort max = cap.Range.UsageMax;
                        for (ushort usage = min; usage <= max; usage++)
                        {
                            map.TryAddAxis(usage, cap.LinkCollection);
                        }
                    }
                    else
                    {
                        map.TryAddAxis(cap.NotRange.Usage, cap.LinkCollection);
                    }
                }

                return map;
            }

            /// <summary>
            /// Keeps only the X, Y, Z, X/Y/Z rotation, Slider, Dial and Wheel usages. Duplicates
            /// are not filtered, so a usage listed by two caps is read twice.
            /// </summary>
            private void TryAddAxis(ushort usage, ushort linkCollection)
            {
                bool isAxisUsage = usage switch
                {
                    0x30 or 0x31 or 0x32 or 0x33 or 0x34 or 0x35 or 0x36 or 0x37 or 0x38 => true,
                    _ => false
                };

                if (isAxisUsage)
                {
                    Axes.Add(new AxisCap
                    {
                        UsagePage = 0x01,
                        Usage = usage,
                        LinkCollection = linkCollection,
                    });
                }
            }

            public void Dispose()
            {
                // Zeroing the handle after freeing makes a second Dispose do nothing. FreeHGlobal
                // matches the AllocHGlobal in HidInterop.GetPreparsedData.
                if (PreparsedData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PreparsedData);
                    PreparsedData = IntPtr.Zero;
                }
            }
        }
    }
}
