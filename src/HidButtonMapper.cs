/*
 * Decodes which buttons are held in a HID input report and numbers them from 1. For each device
 * handle it caches a DeviceMap built from the device's preparsed data. Button usages found in the
 * input button caps get consecutive numbers, in the order the caps list them. When no usable caps
 * can be read, usages 1 to 128 map to themselves. GetDownButtons reads the Button-page usages of a
 * report with HidP_GetUsages, translates them through that map and remembers the result as the
 * device's last known state. Clear frees the maps' unmanaged buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static CaltaNo.Universal.Bindings.HidInterop;

namespace CaltaNo.Universal.Bindings
{
    internal sealed class HidButtonMapper
    {
        /// <summary>
        /// Keyed by raw input device handle. Ensure replaces an entry whose preparsed data is
        /// missing, so a failed lookup is retried on every call.
        /// </summary>
        private readonly Dictionary<nint, DeviceMap> _maps = new();

        public void Clear()
        {
            foreach (var kv in _maps)
                kv.Value.Dispose();

            _maps.Clear();
        }

        public int GetMaxButton(nint device)
        {
            Ensure(device);
            // For a device read through its caps, this is the count of distinct button usages; on
            // every fallback path it is 128.
            return _maps[device].MaxButton;
        }

        public HashSet<int> GetDownButtons(nint device, byte[] report)
        {
            Ensure(device);

            var map = _maps[device];
            // 0x09 is the HID Button usage page. The link collection of 0 passed below asks for
            // buttons in any collection.
            ushort usagePage = 0x09;
            // The buffer is sized from MaxUsageCount; if more buttons are down than it holds, the
            // call fails and the last read's set is returned.
            ushort[] usages = new ushort[map.MaxUsageCount];
            // HidP_GetUsages reads the capacity from usageLength and writes back how many usages
            // it stored.
            uint usageLength = (uint)usages.Length;

            int status = HidInterop.HidP_GetUsages(
                HidInterop.HidP_Input,
                usagePage,
                0,
                usages,
                ref usageLength,
                map.PreparsedData,
                report,
                report.Length);

            // A failed read (such as a report with another report ID) leaves the buttons as the
            // last read found them, so held buttons do not look released.
            if (status != HidInterop.HIDP_STATUS_SUCCESS)
                return new HashSet<int>(map.LastDown);

            var result = new HashSet<int>();

            // An empty but successful read yields an empty set, which is stored as the new last
            // state, so releasing all buttons is seen.
            if (status == HidInterop.HIDP_STATUS_SUCCESS && usageLength > 0)
            {
                for (int i = 0; i < usageLength; i++)
                {
                    ushort usage = usages[i];
                    // A mapped usage becomes its 1-based button number: with caps listing usages 5
                    // to 8, usage 6 becomes button 2. An unmapped usage is added as its raw value.
                    if (map.UsageToButton.TryGetValue(usage, out int button))
                    {
                        result.Add(button);
                    }
                    else
                    {
                        result.Add(usage);
                    }
                }
            }

            // Stored so that a later failed read can fall back to it.
            map.LastDown = result;
            return result;
        }

        /// <summary>
        /// A map built without preparsed data is built again on the next call.
        /// </summary>
        private void Ensure(nint device)
        {
            if (_maps.TryGetValue(device, out var known) && known.PreparsedData != IntPtr.Zero)
                return;

            _maps[device] = DeviceMap.Create(device);
        }

        private sealed class DeviceMap : IDisposable
        {
            public nint PreparsedData { get; private set; }
            public Dictionary<ushort, int> UsageToButton { get; private set; } = new();
            public int MaxButton { get; private set; }
            public int MaxUsageCount { get; private set; }
            public HashSet<int> LastDown { get; set; } = new();

            /// <summary>
            /// Builds the usage-to-button table. Every failure path falls back to an identity table
            /// for usages 1 to 128.
            /// </summary>
            public static DeviceMap Create(nint device)
            {
                var map = new DeviceMap();
                map.PreparsedData = HidInterop.GetPreparsedData(device);

                // Without preparsed data every HidP call would fail, so the map becomes an
                // identity table, and Ensure retries creation on the next call.
                if (map.PreparsedData == IntPtr.Zero)
                {
                    for (ushort usage = 1; usage <= 128; usage++)
                        map.UsageToButton[usage] = usage;

                    map.MaxButton = 128;
                    map.MaxUsageCount = 128;
                    return map;
                }

                int capsStatus = HidInterop.HidP_GetCaps(map.PreparsedData, out var caps);

                if (capsStatus != HidInterop.HIDP_STATUS_SUCCESS)
                {
                    for (ushort usage = 1; usage <= 128; usage++)
                        map.UsageToButton[usage] = usage;

                    map.MaxButton = 128;
                    map.MaxUsageCount = 128;
                    return map;
                }

                map.MaxUsageCount = Math.Max(8, (int)caps.NumberInputButtonCaps);

                ushort buttonCapsLength = caps.NumberInputButtonCaps;
                if (buttonCapsLength == 0)
                {
                    for (ushort usage = 1; usage <= 128; usage++)
                        map.UsageToButton[usage] = usage;

                    map.MaxButton = 128;
                    map.MaxUsageCount = 128;
                    return map;
                }

                var buttonCaps = new HidInterop.HIDP_BUTTON_CAPS[buttonCapsLength];
                // If this call fails, the loop is skipped and the table stays empty, which leads
                // to the identity fallback below.
                int status = HidInterop.HidP_GetButtonCaps(
                    HidInterop.HidP_Input,
                    buttonCaps,
                    ref buttonCapsLength,
                    map.PreparsedData);

                // Numbers run in cap order across all Button-page caps, so buttons from several
                // caps form one sequence.
                int nextButtonNumber = 1;

                if (status == HidInterop.HIDP_STATUS_SUCCESS)
                {
                    for (int i = 0; i < buttonCapsLength; i++)
                    {
                        var cap = buttonCaps[i];

                        if (cap.UsagePage != 0x09)
                            continue;

                        if (cap.IsRange)
                        {
                            ushort min = cap.Range.UsageMin;
                            ushort max = cap.Range.UsageMax;
                            for (ushort usage = min; usage <= max; usage++)
                            {
                                // A usage listed again by a later cap keeps its first number, so
                                // duplicates do not raise MaxButton.
                                if (!map.UsageToButton.ContainsKey(usage))
                                {
                                    map.UsageToButton[usage] = nextButtonNumber;
                                    nextButtonNumber++;
                                }
                            }
                        }
                        else
                        {
                            ushort usage = cap.NotRange.Usage;
                            if (!map.UsageToButton.ContainsKey(usage))
                            {
                                map.UsageToButton[usage] = nextButtonNumber;
                                nextButtonNumber++;
                            }
                        }
                    }
                }

                // Reached when the caps call failed or no cap was on the Button page.
                if (map.UsageToButton.Count == 0)
                {
                    for (ushort usage = 1; usage <= 128; usage++)
                        map.UsageToButton[usage] = usage;

                    map.MaxButton = 128;
                    map.MaxUsageCount = 128;
                    return map;
                }

                // Use the actual number of mapped buttons.
                map.MaxButton = nextButtonNumber - 1;
                // The usage buffer holds at least 8 entries: 3 buttons give MaxButton 3 and a
                // buffer of 8, while 16 buttons give 16 for both.
                map.MaxUsageCount = Math.Max(map.MaxButton, 8);

                return map;
            }

            /// <summary>
            /// Zeroing the handle after FreeHGlobal makes repeated Dispose calls do nothing.
            /// </summary>
            public void Dispose()
            {
                if (PreparsedData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PreparsedData);
                    PreparsedData = IntPtr.Zero;
                }
            }
        }
    }
}
