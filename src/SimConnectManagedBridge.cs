/*
 * Loads the managed SimConnect assembly at runtime through reflection and drives a connection with
 * it, with no compile-time reference. A console logger also writes to a file when a flag file is
 * present. A borderless splash form shows timed progress, and a Win32 raw-input and HID interop
 * layer includes a parser that turns HID input reports into pressed button numbers. In the bridge,
 * the object field and its Type are set together and cleared together by Dispose. Connect must
 * succeed first; until then ReceiveMessage and ExecuteCalculatorCode do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace CaltaNo.Universal.Bindings
{
    /// <summary>
    /// Every call into the simulator goes through reflection on the loaded type. Each failure path
    /// funnels into Dispose, so the bridge is always either fully connected or fully reset.
    /// </summary>
    internal sealed class SimConnectManagedBridge : IDisposable
    {
        /// <summary>
        /// A non-null value is what IsConnected reports as connected.
        /// </summary>
        private object? sim;
        private Type? simType;

        public bool IsConnected => sim != null;

        public string LoadedAssemblyPath { get; private set; } = "(none)";

        /// <summary>
        /// The window handle and user message number go to the SimConnect constructor, which
        /// notifies that window. The owner then calls ReceiveMessage on that message. Connect
        /// returns silently when no assembly is found or anything fails, so callers check
        /// IsConnected afterwards.
        /// </summary>
        public void Connect(IntPtr windowHandle, int userMsg)
        {
            if (IsConnected) return;

            string baseDir = AppContext.BaseDirectory;
            // The fixed locations are tried first, in order: next to the executable, then in a lib
            // subfolder.
            string[] candidates =
            {
                Path.Combine(baseDir, "Microsoft.FlightSimulator.SimConnect.dll"),
                Path.Combine(baseDir, "lib", "Microsoft.FlightSimulator.SimConnect.dll")
            };

            string? managed = null;
            foreach (var p in candidates)
            {
                if (File.Exists(p))
                {
                    managed = p;
                    break;
                }
            }

            // Next, a recursive search of the base directory takes the first match in enumeration
            // order. Access errors while scanning are swallowed.
            if (managed == null)
            {
                try
                {
                    var scan = Directory.EnumerateFiles(baseDir, "Microsoft.FlightSimulator.SimConnect.dll", SearchOption.AllDirectories);
                    foreach (var candidate in scan)
                    {
                        managed = candidate;
                        break;
                    }
                }
                catch
                {
                    // Keep running if scan fails.
                }
            }

            // As a last resort, the current working directory is searched recursively, which may
            // differ from the base directory.
            if (managed == null)
            {
                try
                {
                    var cwdScan = Directory.EnumerateFiles(Environment.CurrentDirectory, "Microsoft.FlightSimulator.SimConnect.dll", SearchOption.AllDirectories);
                    foreach (var candidate in cwdScan)
                    {
                        managed = candidate;
                        break;
                    }
                }
                catch
                {
                    // Keep running if cwd scan fails.
                }
            }

            if (managed == null)
                return;

            try
            {
                var asm = Assembly.LoadFrom(managed);
                // The path is recorded before the type is checked; Dispose resets it to "(none)"
                // if a later step fails.
                LoadedAssemblyPath = managed;
                simType = asm.GetType("Microsoft.FlightSimulator.SimConnect.SimConnect");
                if (simType == null)
                {
                    Dispose();
                    return;
                }

                // The constructor is chosen by shape: five parameters, with string, IntPtr, int
                // and uint in positions one, two, three and five. The fourth parameter's type is
                // not checked, and it receives null.
                ConstructorInfo? simCtor = null;
                foreach (var ctor in simType.GetConstructors())
                {
                    var ps = ctor.GetParameters();
                    if (ps.Length == 5 &&
                        ps[0].ParameterType == typeof(string) &&
                        ps[1].ParameterType == typeof(IntPtr) &&
                        ps[2].ParameterType == typeof(int) &&
                        ps[4].ParameterType == typeof(uint))
                    {
                        simCtor = ctor;
                        break;
                    }
                }

                if (simCtor == null)
                {
                    Dispose();
                    return;
                }

                // The first argument is the client name passed to the simulator, and the last is
                // 0.
                sim = simCtor.Invoke(new object?[] { "CaltaNo Universal Bindings", windowHandle, userMsg, null, 0u });
                return;
            }
            catch
            {
                // Load, type-lookup and constructor exceptions all end here, and the bridge
                // returns to the disconnected state.
                Dispose();
                return;
            }
        }

        /// <summary>
        /// Drains pending simulator messages. It does nothing when disconnected; an exception is
        /// swallowed and leaves the bridge disconnected.
        /// </summary>
        public void ReceiveMessage()
        {
            if (sim == null || simType == null) return;
            try
            {
                var m = simType.GetMethod("ReceiveMessage");
                m?.Invoke(sim, null);
            }
            catch
            {
                // A failed receive means the connection is gone, e.g. after the simulator quit;
                // disposing lets the retry timer connect again.
                Dispose();
            }
        }

        /// <summary>
        /// Does nothing when disconnected. The method is looked up by name on each call, and two
        /// overload shapes are handled: four parameters get the code plus null, null and 0, and one
        /// parameter gets only the code. Any other shape, or an ambiguous name lookup, ends without
        /// a call. Exceptions do not disconnect the bridge, unlike ReceiveMessage.
        /// </summary>
        public void ExecuteCalculatorCode(string code)
        {
            if (sim == null || simType == null) return;
            try
            {
                var m = simType.GetMethod("ExecuteCalculatorCode");
                if (m == null) return;

                var p = m.GetParameters();
                if (p.Length == 4)
                {
                    m.Invoke(sim, new object?[] { code, null, null, 0u });
                }
                else if (p.Length == 1)
                {
                    m.Invoke(sim, new object?[] { code });
                }
            }
            catch
            {
                // no-op on send failure for now.
            }
        }

        /// <summary>
        /// Safe to call repeatedly or while disconnected. The simulator object's own Dispose is
        /// invoked by reflection only when both fields are set, and its errors are ignored.
        /// </summary>
        public void Dispose()
        {
            if (sim != null && simType != null)
            {
                try
                {
                    var disposeMethod = simType.GetMethod("Dispose");
                    disposeMethod?.Invoke(sim, null);
                }
                catch
                {
                    // no-op
                }
            }

            // Clearing both fields makes IsConnected false and lets a later Connect start over.
            sim = null;
            simType = null;
            LoadedAssemblyPath = "(none)";
        }
    }

    internal static class SimpleLog
    {
        /// <summary>
        /// File logging is on only while FSWDebugOn.txt exists in the base directory, and the check
        /// runs on every call. The Logs folder is created on demand.
        /// </summary>
        private static string? GetLogPath()
        {
            string baseDir = AppContext.BaseDirectory;
            string debugFlagPath = Path.Combine(baseDir, "FSWDebugOn.txt");
            if (!File.Exists(debugFlagPath))
                return null;

            string logDir = Path.Combine(baseDir, "Logs");
            Directory.CreateDirectory(logDir);

            return Path.Combine(logDir, "bindings_debug.txt");
        }

        /// <summary>
        /// Every message goes to the console with a local-time timestamp. The same line is appended
        /// to the debug file only when logging is enabled, and file errors are swallowed so logging
        /// never throws.
        /// </summary>
        public static void Info(string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}";
            Console.WriteLine(line);

            try
            {
                string? p = GetLogPath();
                if (p != null)
                    File.AppendAllText(p, line + Environment.NewLine);
            }
            catch
            {
                // no-op
            }
        }
    }

    /// <summary>
    /// Progress runs on a 0–1000 scale. Timer ticks advance it to 900 at most, and CompleteAndClose
    /// jumps to 1000 and closes shortly after. The public methods can be called from any thread.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        private const int ProgressMaximum = 1000;
        private const int FakeProgressCeiling = 900; // leave final 10% for real init
        private const int TimerIntervalMs = 100;     // 10 updates per second
        private const double FakeDurationSeconds = 60.0;

        private readonly Label lblTitle = new Label();
        private readonly Label lblSubtitle = new Label();
        private readonly Label lblStatus = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Panel accent = new Panel();

        private readonly System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// The increment per tick is 900 / (60 × 10) = 1.5, and Math.Round rounds to even, giving
        /// 2. The bar therefore reaches 900 after 450 ticks, about 45 seconds. Math.Max keeps the
        /// step at least 1.
        /// </summary>
        private readonly int _progressStep =
            Math.Max(1, (int)Math.Round(FakeProgressCeiling / (FakeDurationSeconds * (1000.0 / TimerIntervalMs))));

        public SplashForm()
        {
            Text = "CaltaNo Universal Bindings";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(28, 28, 32);
            ClientSize = new Size(520, 240);
            DoubleBuffered = true;

            accent.Dock = DockStyle.Top;
            accent.Height = 6;
            accent.BackColor = Color.FromArgb(191, 158, 74);

            lblTitle.AutoSize = true;
            lblTitle.Text = "CaltaNo Universal Bindings";
            lblTitle.Font = new Font("Segoe UI", 20, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.Location = new Point(28, 32);

            lblSubtitle.AutoSize = true;
            lblSubtitle.Text = "Universal Hardware Interface";
            lblSubtitle.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            lblSubtitle.ForeColor = Color.FromArgb(205, 205, 205);
            lblSubtitle.Location = new Point(31, 76);

            progress.Style = ProgressBarStyle.Continuous;
            progress.Minimum = 0;
            progress.Maximum = ProgressMaximum;
            progress.Value = 0;
            progress.Size = new Size(456, 18);
            progress.Location = new Point(32, 138);

            lblStatus.AutoSize = true;
            lblStatus.Text = "Starting up...";
            lblStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblStatus.ForeColor = Color.FromArgb(225, 225, 225);
            lblStatus.Location = new Point(32, 170);

            progressTimer.Interval = TimerIntervalMs;
            // Each tick adds the step but never passes the ceiling, and the timer stops itself
            // once the ceiling is reached.
            progressTimer.Tick += delegate
            {
                if (progress.Value < FakeProgressCeiling)
                {
                    progress.Value = Math.Min(FakeProgressCeiling, progress.Value + _progressStep);
                }
                else
                {
                    progressTimer.Stop();
                }
            };

            // The 180 ms delay lets the full bar be seen before the form closes, and the timer
            // stops first so Close runs once.
            closeTimer.Interval = 180;
            closeTimer.Tick += delegate
            {
                closeTimer.Stop();
                Close();
            };

            Controls.Add(accent);
            Controls.Add(lblTitle);
            Controls.Add(lblSubtitle);
            Controls.Add(progress);
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// When called off the UI thread, the update is queued with BeginInvoke and the method
        /// returns before the label changes.
        /// </summary>
        public void SetStatus(string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), status);
                return;
            }

            lblStatus.Text = status;
            // Refresh repaints immediately, so the text shows even if the UI thread stays busy
            // right after.
            lblStatus.Refresh();
        }

        /// <summary>
        /// Starting an already running timer is skipped, so repeated calls are harmless.
        /// </summary>
        public void StartFakeProgress()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(StartFakeProgress));
                return;
            }

            if (!progressTimer.Enabled)
                progressTimer.Start();
        }

        /// <summary>
        /// Stopping the progress timer first keeps a late tick from running after the bar is set to
        /// the maximum.
        /// </summary>
        public void CompleteAndClose()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(CompleteAndClose));
                return;
            }

            progressTimer.Stop();
            progress.Value = ProgressMaximum;
            closeTimer.Start();
        }

        /// <summary>
        /// Both timers are stopped and disposed here, so a pending close or progress tick cannot
        /// fire on a closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            progressTimer.Stop();
            closeTimer.Stop();
            progressTimer.Dispose();
            closeTimer.Dispose();
            base.OnFormClosed(e);
        }
    }

    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before the first window is created; SetCompatibleTextRenderingDefault throws
        /// once any window exists.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Win32 raw-input and HID declarations with their constants and struct layouts. The
    /// HidButtonParser nested here uses the private HID functions.
    /// </summary>
    internal static class RawInputInterop
    {
        public const int WM_INPUT = 0x00FF;
        public const uint RIDI_DEVICENAME = 0x20000007;
        public const uint RID_INPUT = 0x10000003;

        public const uint RIM_TYPEMOUSE = 0;
        public const uint RIM_TYPEKEYBOARD = 1;
        public const uint RIM_TYPEHID = 2;

        public const int RIDEV_INPUTSINK = 0x00000100;
        /// <summary>
        /// In RAWKEYBOARD.Flags this bit marks a key release; when it is clear, the key was
        /// pressed.
        /// </summary>
        public const ushort RI_KEY_BREAK = 0x01;
        private const int HIDP_STATUS_SUCCESS = 0x00110000;
        private const ushort HidP_Input = 0;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterRawInputDevices(
            RAWINPUTDEVICE[] pRawInputDevices,
            uint uiNumDevices,
            uint cbSize);

        /// <summary>
        /// The IntPtr overload is used with a zero buffer to ask for the required size in pcbSize.
        /// The byte[] overload then fetches the data.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetRawInputData(
            IntPtr hRawInput,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize,
            uint cbSizeHeader);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetRawInputData(
            IntPtr hRawInput,
            uint uiCommand,
            byte[] pData,
            ref uint pcbSize,
            uint cbSizeHeader);

        /// <summary>
        /// With RIDI_DEVICENAME and Unicode marshaling, the StringBuilder overload returns the
        /// device path. pcbSize is measured in characters.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            StringBuilder pData,
            ref uint pcbSize);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetPreparsedData(IntPtr hObject, out IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS caps);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetButtonCaps(
            ushort reportType,
            [Out] HIDP_BUTTON_CAPS[] buttonCaps,
            ref ushort buttonCapsLength,
            IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetUsages(
            ushort reportType,
            ushort usagePage,
            ushort linkCollection,
            [Out] ushort[] usageList,
            ref uint usageLength,
            IntPtr preparsedData,
            byte[] report,
            uint reportLength);

        /// <summary>
        /// Layouts are sequential to match the native structs field for field; reordering fields
        /// breaks marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public int dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTHEADER
        {
            public int dwType;
            public int dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// For HID input, dwCount reports of dwSizeHid bytes each follow this header in the
        /// raw-input buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTHID
        {
            public int dwSizeHid;
            public int dwCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HIDP_CAPS
        {
            public short Usage;
            public short UsagePage;
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] Reserved;
            public short NumberLinkCollectionNodes;
            public short NumberInputButtonCaps;
            public short NumberInputValueCaps;
            public short NumberInputDataIndices;
            public short NumberOutputButtonCaps;
            public short NumberOutputValueCaps;
            public short NumberOutputDataIndices;
            public short NumberFeatureButtonCaps;
            public short NumberFeatureValueCaps;
            public short NumberFeatureDataIndices;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HIDP_BUTTON_CAPS
        {
            public short UsagePage;
            public byte ReportID;
            public byte IsAlias;
            public short BitField;
            public short LinkCollection;
            public short LinkUsage;
            public short LinkUsagePage;
            public byte IsRange;
            public byte IsStringRange;
            public byte IsDesignatorRange;
            public byte IsAbsolute;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public int[] Reserved;
            public short UsageMin;
            public short UsageMax;
            public short StringMin;
            public short StringMax;
            public short DesignatorMin;
            public short DesignatorMax;
            public short DataIndexMin;
            public short DataIndexMax;
        }

        /// <summary>
        /// Caches preparsed data and input button capabilities per raw-input device handle, then
        /// decodes input reports into 1-based button numbers. The cache is not synchronized, so all
        /// calls belong on one thread.
        /// </summary>
        internal sealed class HidButtonParser
        {
            private sealed class DeviceInfo
            {
                public IntPtr Preparsed;
                public HIDP_CAPS Caps;
                public HIDP_BUTTON_CAPS[] ButtonCaps = Array.Empty<HIDP_BUTTON_CAPS>();
            }

            /// <summary>
            /// Entries live until ResetDevice removes them, so a reused handle keeps its old data
            /// until reset.
            /// </summary>
            private readonly Dictionary<IntPtr, DeviceInfo> cache = new Dictionary<IntPtr, DeviceInfo>();

            /// <summary>
            /// Frees the cached preparsed buffer and drops the entry. An unknown handle is ignored.
            /// </summary>
            public void ResetDevice(IntPtr hDevice)
            {
                if (!cache.TryGetValue(hDevice, out var info))
                    return;

                if (info.Preparsed != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(info.Preparsed);
                    info.Preparsed = IntPtr.Zero;
                }

                cache.Remove(hDevice);
            }

            /// <summary>
            /// Returns false only when device information cannot be obtained. Otherwise it returns
            /// true, possibly with an empty list. Button numbers restart at 1 for each capability
            /// range, so two ranges can both report button 1.
            /// </summary>
            public bool TryGetPressedButtons(IntPtr hDevice, byte[] report, out List<int> pressedButtons)
            {
                pressedButtons = new List<int>();
                if (!EnsureDeviceInfo(hDevice, out var info))
                    return false;

                foreach (var cap in info.ButtonCaps)
                {
                    // Only range capabilities are decoded; single-usage capabilities are skipped.
                    if (cap.IsRange == 0)
                        continue;

                    ushort usagePage = (ushort)cap.UsagePage;
                    // The buffer is sized to the range, for example usages 1..32 give 32 slots.
                    uint maxCount = (uint)(cap.UsageMax - cap.UsageMin + 1);
                    if (maxCount == 0) continue;

                    ushort[] usages = new ushort[maxCount];
                    uint usageLength = maxCount;

                    // usageLength goes in as the buffer capacity and comes back as the number of
                    // usages that are currently on. Link collection 0 is used for every
                    // capability.
                    int status = HidP_GetUsages(
                        HidP_Input,
                        usagePage,
                        0,
                        usages,
                        ref usageLength,
                        info.Preparsed,
                        report,
                        (uint)report.Length);

                    if (status != HIDP_STATUS_SUCCESS)
                        continue;

                    for (int i = 0; i < usageLength; i++)
                    {
                        ushort usage = usages[i];
                        // Usages outside this capability's range are dropped, so another range's
                        // buttons are not counted twice.
                        if (usage < cap.UsageMin || usage > cap.UsageMax)
                            continue;

                        // The number is relative to the range start, for example usage 9 in a
                        // range starting at 9 becomes button 1.
                        int buttonNumber = (usage - cap.UsageMin) + 1;
                        pressedButtons.Add(buttonNumber);
                    }
                }

                return true;
            }

            /// <summary>
            /// A handle that is already cached returns at once. Otherwise preparsed data and
            /// capabilities are fetched. When either fails, nothing is cached and false is
            /// returned, so the next report tries again.
            /// </summary>
            private bool EnsureDeviceInfo(IntPtr hDevice, out DeviceInfo info)
            {
                if (cache.TryGetValue(hDevice, out info!) && info != null)
                    return true;

                info = new DeviceInfo();
                // hDevice is a raw-input handle, not an opened device file, so the preparsed data
                // comes from GetRawInputDeviceInfo and is freed with Marshal.FreeHGlobal.
                IntPtr pre = HidInterop.GetPreparsedData(hDevice);
                if (pre == IntPtr.Zero)
                    return false;

                info.Preparsed = pre;
                if (HidP_GetCaps(pre, out HIDP_CAPS caps) != HIDP_STATUS_SUCCESS)
                {
                    Marshal.FreeHGlobal(pre);
                    return false;
                }

                info.Caps = caps;
                // At least one slot is allocated so the native call always gets a non-empty array.
                // It overwrites filled with the real count.
                ushort numButtonCaps = (ushort)Math.Max(1, (int)caps.NumberInputButtonCaps);
                var buttonCaps = new HIDP_BUTTON_CAPS[numButtonCaps];
                ushort filled = numButtonCaps;

                int capsStatus = HidP_GetButtonCaps(HidP_Input, buttonCaps, ref filled, pre);
                // When button capabilities cannot be read, the device is still cached with an
                // empty list. Later reports then yield no buttons without retrying until
                // ResetDevice.
                if (capsStatus != HIDP_STATUS_SUCCESS || filled == 0)
                {
                    info.ButtonCaps = Array.Empty<HIDP_BUTTON_CAPS>();
                }
                else
                {
                    if (filled != numButtonCaps)
                    {
                        var trimmed = new HIDP_BUTTON_CAPS[filled];
                        Array.Copy(buttonCaps, trimmed, filled);
                        buttonCaps = trimmed;
                    }

                    info.ButtonCaps = buttonCaps;
                }

                // The entry is stored only after the preparsed data and capabilities were read
                // successfully.
                cache[hDevice] = info;
                return true;
            }
        }
    }
}
