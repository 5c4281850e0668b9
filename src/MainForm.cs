/*
 * Binds keyboard keys and joystick or gamepad buttons to cockpit switches on two aircraft tabs,
 * and turns those inputs into SimConnect input-event writes. WM_INPUT messages reach WndProc and
 * are parsed into keyboard or HID reports. Each report either finishes a pending capture, which
 * stores text such as "Key A" or "Joy TOKEN Button N", or is matched against the bindings of the
 * selected tab. A match calls a Write or Toggle helper that keeps the switch position in a field,
 * checks the loaded aircraft title, writes the value and reports the result in lblLast. Bindings
 * and window bounds are loaded in the constructor and saved on FormClosing, while two timers retry
 * the SimConnect connection and poll an update feed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CaltaNo.Universal.Bindings.Settings;

namespace CaltaNo.Universal.Bindings;

/// <summary>
/// Everything here runs on the UI thread: WndProc, both WinForms timers, and the awaited update
/// calls, which resume on the form's synchronization context. The binding, position and held-button
/// fields below are therefore read and written without locks.
/// </summary>
public sealed class MainForm : Form
{
    // Lear 35A LVARs
    private const string LVAR_STEER_ON = "GENERIC_LEAR_STEER_ON_PILOT_1";
    /// <summary>
    /// Each of these names is passed as the input-event name to SetInputEventNumber on the native
    /// bridge. The same text appears after "L:" in the lblLast status line. Each Write helper pairs
    /// one of them with AircraftFamily.Lear35A for the loaded-aircraft check.
    /// </summary>
    private const string LVAR_MANUV_RP = "GENERIC_Manuv_RP_Switch_Pilot_1";
    private const string LVAR_PITCH_SYNC = "GENERIC_Pitch_Sync_Switch_Pilot_1";
    private const string LVAR_STEER_LOCK = "GENERIC_LEAR_STEER_LOCK_1";
    private const string LVAR_HALF_BANK = "GENERIC_LEAR_AP_BNC_1";
    private const string LVAR_ALT_SELECT = "GENERIC_LEAR_AP_ALTSEL_1";
    private const string LVAR_GO_AROUND = "GENERIC_LEAR_GO_AROUND";
    private const string LVAR_AP_LIGHT_TEST = "AUTOPILOT_LIGHT_TEST";
    private const string LVAR_AP_MODE_TEST = "AUTOPILOT_MODE_TEST";
    private const string LVAR_GEAR_HORN_TEST = "SWITCH_LEAR_SW_GEAR_TEST";
    /// <summary>
    /// Title patterns for the loaded-aircraft check. IsLoadedAircraftAllowed requires the title to
    /// start with AIRCRAFT_PREFIX_LEAR but only to contain AIRCRAFT_PREFIX_C414, ignoring case in
    /// both. The expected value is also quoted in the blocked status note.
    /// </summary>
    private const string AIRCRAFT_PREFIX_LEAR = "LEARJET 35A";
    private const string AIRCRAFT_PREFIX_C414 = "C414AW";
    /// <summary>
    /// IsServerVersionNewer compares this with the feed's Version after padding both to three
    /// parts. The text shown in lblVersion is a separate literal set in BuildUI.
    /// </summary>
    private const string LocalAppVersion = "1.8.0";
    /// <summary>
    /// Default feed address. When the CALTANO_UPDATE_URL environment variable is set, it replaces
    /// this on every check.
    /// </summary>
    private const string BindingLatestUrl = "https://updates.example/module/binding/latest";
    /// <summary>
    /// One shared client serves both the feed check and the update download. GetAsync buffers the
    /// whole body by default, so the 20-second timeout covers the full download. A slower transfer
    /// ends in the catch block of DownloadPendingUpdateAsync and is shown in lblLast.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    /// <summary>
    /// The battery toggles send 0 or 1, taken from batt1State or batt2State, which are flipped
    /// locally on each press.
    /// </summary>
    private const string LVAR_BATT1 = "GENERIC_LEAR_BATT1";
    private const string LVAR_BATT2 = "GENERIC_LEAR_BATT2";
    /// <summary>
    /// C-414 names go through WriteC414Input, which sends two-state or momentary 0/1 values. The
    /// two fuel pump names go through WriteC414FuelPump with 0 LOW, 1 OFF and 2 HIGH. Every one is
    /// checked against AircraftFamily.C414Chancellor first.
    /// </summary>
    private const string LVAR_C414_PROP_SYNC = "PHASE_SWITCH";
    private const string LVAR_C414_STARTER_L = "TOGGLE_STARTER1";
    private const string LVAR_C414_STARTER_R = "TOGGLE_STARTER2";
    private const string LVAR_C414_BATT_MASTER = "GENERIC_ELECTRICAL_Switch_Battery_Master_1";
    private const string LVAR_C414_LEFT_FUEL_PUMP = "GENERIC_Momentary_AUX_LEFT_PUMP_SWITCH";
    private const string LVAR_C414_RIGHT_FUEL_PUMP = "GENERIC_Momentary_AUX_RIGHT_PUMP_SWITCH";
    private const string LVAR_C414_CABIN_HEAT = "CABIN_HEAT";
    private const string LVAR_C414_STALL_VENT_HEAT = "STALL_VENT_HEAT";
    private const string LVAR_C414_PANEL_MASTER = "GENERIC_ELECTRICAL_Panel_Master";
    private const string LVAR_C414_BATTERY_BAR = "generic_master_bar_1";
    private const string LVAR_C414_MAGNETO_BAR = "generic_magneto_bar_1";
    /// <summary>
    /// Each starter name receives the three-way value from ComputeThreeWayValue: 0 generator, 1
    /// off, 2 starter.
    /// </summary>
    private const string LVAR_STARTER_L = "GENERIC_Momentary_LEAR_STARTER_L";
    private const string LVAR_STARTER_R = "GENERIC_Momentary_LEAR_STARTER_R";
    /// <summary>
    /// Receives emerBattPos unchanged: 0 EMER, 1 STBY, 2 OFF, as WriteEmerBatt labels them.
    /// </summary>
    private const string LVAR_EMER_BATT = "GENERIC_Momentary_LEAR_SW_EMER_BATT";
    /// <summary>
    /// Signed spring-centred value: 1 while the up binding is held, -1 while the down binding is
    /// held, and 0 on release.
    /// </summary>
    private const string LVAR_AP_PITCH_REF = "AP_PITCH_REF";
    /// <summary>
    /// Selects which title rule and which prefix IsLoadedAircraftAllowed applies before a write.
    /// </summary>
    private enum AircraftFamily
    {
        Lear35A,
        C414Chancellor
    }

    /// <summary>
    /// One value per Lear binding row. BeginCapture stores it in capture, and EndCapture uses it to
    /// choose the binding field to fill. None means no Lear capture is pending. C-414 rows use
    /// string keys instead and leave this at None while their capture runs.
    /// </summary>
    private enum CaptureTarget
    {
        None,
        SteerOn,
        ManuvRp,
        PitchSync,
        SteerLock,
        HalfBank,
        AltSelect,
        GoAround,
        ApLightTest,
        ApModeTest,
        Batt1,
        Batt2,
        GenL,
        StartL,
        GenR,
        StartR,
        EmerBattOn,
        EmerBattOff,
        ApPitchUp,
        ApPitchDown,
        GearHornTestUp,
        GearHornMuteDown
    }

    /// <summary>
    /// Shape of the update feed JSON, read with case-insensitive property names. A feed without
    /// Version or DownloadUrl hides the update link. FileName is optional; when blank, a name is
    /// built from Version.
    /// </summary>
    private sealed class BindingUpdateInfo
    {
        public string Version { get; set; } = "";
        public string FileName { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }

    /// <summary>
    /// Created on the first connect attempt and reused afterwards, so it stays null until then and
    /// every use is null-conditional. It is the only route for input-event writes in
    /// TrySetInputEventForAircraft.
    /// </summary>
    private SimConnectBridge? native;
    /// <summary>
    /// Non-null while a C-414 row waits for an input. EndCapture checks it before capture, so a
    /// pending C-414 capture takes precedence over a Lear one.
    /// </summary>
    private string? c414CaptureKey;
    /// <summary>
    /// Window message id that both SimConnect bridges are given. WndProc answers it by pumping both
    /// bridges.
    /// </summary>
    private const int WM_USER_SIMCONNECT = 0x0400 + 2; // 1026
    /// <summary>
    /// Maps a raw input device handle to its binding token, so GetRawInputDeviceInfo runs once per
    /// handle. Fallback tokens are cached too: a handle whose name lookup failed keeps its HANDLE_
    /// token for the life of the form.
    /// </summary>
    private readonly Dictionary<IntPtr, string> _deviceTokenCache = new();
    /// <summary>
    /// Tried first by EnsureSimConnected. It is also pumped in WndProc, searched by reflection for
    /// the aircraft title, and used to run calculator code in WriteC414BEvent.
    /// </summary>
    private readonly SimConnectManagedBridge managed = new SimConnectManagedBridge();

    /// <summary>
    /// Loaded once in the constructor and saved once in MainForm_FormClosing.
    /// </summary>
    private readonly SettingsStore _settingsStore = new SettingsStore("CaltaNo", "UniversalBindings");
    private UserSettings _settings = new UserSettings();
    /// <summary>
    /// Set only when the feed reports a newer version, cleared by HideBindingUpdateLink, and read
    /// when the link is clicked.
    /// </summary>
    private BindingUpdateInfo? pendingUpdate;
    /// <summary>
    /// Re-entry guards: without them, a slow feed request could overlap the next five-minute tick,
    /// and a second link click could start a second download. Plain bools are enough because every
    /// caller runs on the UI thread.
    /// </summary>
    private bool updateCheckRunning;
    private bool updateDownloadRunning;

    /// <summary>
    /// Makes the foreground push in OnShown happen only on the first show.
    /// </summary>
    private bool _didForceInitialForeground;

    // Aircraft tab pages
    private readonly TabControl aircraftTabs = new TabControl();
    /// <summary>
    /// Tab identity, not tab index, decides which aircraft's bindings respond to input
    /// (IsLearTabActive, IsC414TabActive) and which panel the mouse wheel scrolls.
    /// </summary>
    private readonly TabPage tabLear35A2024 = new TabPage();
    private readonly TabPage tabC414Chancellor2024 = new TabPage();

    // Universal layout panels
    private readonly Panel contentScroll = new Panel();
    /// <summary>
    /// Scroll host for the C-414 tab; contentScroll is the one for the Lear tab.
    /// </summary>
    private readonly Panel c414ContentScroll = new Panel();
    private readonly Panel bottomBar = new Panel();

    // Bottom bar controls
    private readonly Button btnConnectSim = new Button();
    /// <summary>
    /// Retries SimConnect every 20 s while disconnected. The update timer below re-checks the feed
    /// every 300000 ms, which is five minutes.
    /// </summary>
    private readonly System.Windows.Forms.Timer simConnectRetryTimer = new System.Windows.Forms.Timer();
    private readonly System.Windows.Forms.Timer updateCheckTimer = new System.Windows.Forms.Timer();

    // Momentary group + tip + binding
    private readonly DarkGroupBox grpMomentary = new DarkGroupBox();
    /// <summary>
    /// The C-414 groups are filled by AddC414BindingRow rather than through per-switch fields.
    /// </summary>
    private readonly DarkGroupBox grpC414Momentary = new DarkGroupBox();
    private readonly DarkGroupBox grpC414Toggle = new DarkGroupBox();
    private readonly DarkGroupBox grpC414ThreeWay = new DarkGroupBox();
    private readonly DarkGroupBox grpC414ThreeWaySwitch1 = new DarkGroupBox();  // Left fuel pump
    private readonly DarkGroupBox grpC414ThreeWaySwitch2 = new DarkGroupBox();  // Right fuel pump
    
    /// <summary>
    /// C-414 binding text by row key. AddC414BindingRow seeds each key with "Unbound". Only keys
    /// listed in C414BindingKeys are loaded and saved, so a new row needs its key in both places.
    /// </summary>
    private readonly Dictionary<string, string> c414Bindings = new Dictionary<string, string>();
    /// <summary>
    /// Row key to its "Bind:" label, so SetC414Binding can refresh the display when a capture, a
    /// Clear click or loading changes the text.
    /// </summary>
    private readonly Dictionary<string, Label> c414BindingLabels = new Dictionary<string, Label>();
    /// <summary>
    /// Display name of the row being captured; used only in the status text written by EndCapture.
    /// </summary>
    private string c414CaptureName = string.Empty;
    /// <summary>
    /// Every Lear row has the same four controls: a Bind button that starts capture, a "Bind:"
    /// label, a right-aligned location tip (the Value label), and a Clear button that resets the
    /// binding field to "Unbound".
    /// </summary>
    private readonly Button btnBindSteerOn = new Button();
    private readonly Label lblSteerOnBinding = new Label();

    /// <summary>
    /// These Value labels hold only location hints. LayoutRightTips sets their left edge and width.
    /// </summary>
    private readonly Label lblSteerOnValue = new Label();

    private readonly Button btnClearSteerOn = new Button();

    private readonly Button btnBindManuvRp = new Button();
    private readonly Label lblManuvRpBinding = new Label();
    private readonly Label lblManuvRpValue = new Label();
    private readonly Button btnClearManuvRp = new Button();

    private readonly Button btnBindPitchSync = new Button();
    private readonly Label lblPitchSyncBinding = new Label();
    private readonly Label lblPitchSyncValue = new Label();
    private readonly Button btnClearPitchSync = new Button();

    private readonly Button btnBindSteerLock = new Button();
    private readonly Label lblSteerLockBinding = new Label();
    private readonly Label lblSteerLockValue = new Label();
    private readonly Button btnClearSteerLock = new Button();

    // New momentary switches
    private readonly Button btnBindHalfBank = new Button();
    private readonly Label lblHalfBankBinding = new Label();
    private readonly Label lblHalfBankValue = new Label();
    private readonly Button btnClearHalfBank = new Button();

    private readonly Button btnBindAltSelect = new Button();
    private readonly Label lblAltSelectBinding = new Label();
    private readonly Label lblAltSelectValue = new Label();
    private readonly Button btnClearAltSelect = new Button();

    private readonly Button btnBindGoAround = new Button();
    private readonly Label lblGoAroundBinding = new Label();
    private readonly Label lblGoAroundValue = new Label();
    private readonly Button btnClearGoAround = new Button();

    private readonly Button btnBindApLightTest = new Button();
    private readonly Label lblApLightTestBinding = new Label();
    private readonly Label lblApLightTestValue = new Label();
    private readonly Button btnClearApLightTest = new Button();

    private readonly Button btnBindApModeTest = new Button();
    private readonly Label lblApModeTestBinding = new Label();
    private readonly Label lblApModeTestValue = new Label();
    private readonly Button btnClearApModeTest = new Button();

    /// <summary>
    /// Holds the two battery rows. They act on a key or button press only and flip a locally kept
    /// state.
    /// </summary>
    private readonly DarkGroupBox grpToggle = new DarkGroupBox();
    private readonly Button btnBindBatt1 = new Button();
    private readonly Label lblBatt1Binding = new Label();
    private readonly Label lblBatt1Value = new Label();
    private readonly Button btnClearBatt1 = new Button();
    private readonly Button btnBindBatt2 = new Button();
    private readonly Label lblBatt2Binding = new Label();
    private readonly Label lblBatt2Value = new Label();
    private readonly Button btnClearBatt2 = new Button();

    // 3-way groups
    private readonly DarkGroupBox grpThreeWay = new DarkGroupBox();
    /// <summary>
    /// Switches 2 to 5 each hold two rows that drive one shared value, as grpThreeWay does for the
    /// left starter.
    /// </summary>
    private readonly DarkGroupBox grpThreeWaySwitch2 = new DarkGroupBox();
    private readonly DarkGroupBox grpThreeWaySwitch3 = new DarkGroupBox();
    private readonly DarkGroupBox grpThreeWaySwitch4 = new DarkGroupBox();
    private readonly DarkGroupBox grpThreeWaySwitch5 = new DarkGroupBox();
    private readonly Button btnBindGenL = new Button();
    private readonly Label lblGenLBinding = new Label();
    private readonly Label lblGenLValue = new Label();
    private readonly Button btnClearGenL = new Button();
    private readonly Button btnBindStartL = new Button();
    private readonly Label lblStartLBinding = new Label();
    private readonly Label lblStartLValue = new Label();
    private readonly Button btnClearStartL = new Button();
    private readonly Button btnBindGenR = new Button();
    private readonly Label lblGenRBinding = new Label();
    private readonly Label lblGenRValue = new Label();
    private readonly Button btnClearGenR = new Button();
    private readonly Button btnBindStartR = new Button();
    private readonly Label lblStartRBinding = new Label();
    private readonly Label lblStartRValue = new Label();
    private readonly Button btnClearStartR = new Button();
    private readonly Button btnBindEmerBattOn = new Button();
    private readonly Label lblEmerBattOnBinding = new Label();
    private readonly Label lblEmerBattOnValue = new Label();
    private readonly Button btnClearEmerBattOn = new Button();
    private readonly Button btnBindEmerBattOff = new Button();
    private readonly Label lblEmerBattOffBinding = new Label();
    private readonly Label lblEmerBattOffValue = new Label();
    private readonly Button btnClearEmerBattOff = new Button();
    private readonly Button btnBindApPitchUp = new Button();
    private readonly Label lblApPitchUpBinding = new Label();
    private readonly Label lblApPitchUpValue = new Label();
    private readonly Button btnClearApPitchUp = new Button();
    private readonly Button btnBindApPitchDown = new Button();
    private readonly Label lblApPitchDownBinding = new Label();
    private readonly Label lblApPitchDownValue = new Label();
    private readonly Button btnClearApPitchDown = new Button();
    private readonly Button btnBindGearHornTestUp = new Button();
    private readonly Label lblGearHornTestUpBinding = new Label();
    private readonly Label lblGearHornTestUpValue = new Label();
    private readonly Button btnClearGearHornTestUp = new Button();
    private readonly Button btnBindGearHornMuteDown = new Button();
    private readonly Label lblGearHornMuteDownBinding = new Label();
    private readonly Label lblGearHornMuteDownValue = new Label();
    private readonly Button btnClearGearHornMuteDown = new Button();

    // Status + version (bottom right)
    private readonly Label lblSimStatus = new Label();
    /// <summary>
    /// Single status line written by almost every action: capture prompts, writes, raw joystick
    /// events, update results and the settings load message.
    /// </summary>
    private readonly Label lblLast = new Label();
    private readonly Label lblVersion = new Label();
    /// <summary>
    /// Hidden until CheckForBindingUpdateAsync finds a newer version. Clicking it runs
    /// DownloadPendingUpdateAsync.
    /// </summary>
    private readonly LinkLabel lnkUpdateAvailable = new LinkLabel();

    /// <summary>
    /// Lear binding strings. "Unbound" is the empty value. Otherwise the text is "Key NAME" from
    /// the keyboard, "Joy TOKEN Button N" from a HID button, a stored "Joystick Button N", or
    /// whatever AxisAwareCaptureDetector returned. Keyboard input compares whole strings ignoring
    /// case; joystick input goes through BindingMatches.
    /// </summary>
    private string steerOnBinding = "Unbound";
    private string manuvRpBinding = "Unbound";
    private string pitchSyncBinding = "Unbound";
    private string steerLockBinding = "Unbound";
    private string halfBankBinding = "Unbound";
    private string altSelectBinding = "Unbound";
    private string goAroundBinding = "Unbound";
    private string apLightTestBinding = "Unbound";
    private string apModeTestBinding = "Unbound";
    private string batt1Binding = "Unbound";
    private string batt2Binding = "Unbound";
    private string genLBinding = "Unbound";
    private string startLBinding = "Unbound";
    private string genRBinding = "Unbound";
    private string startRBinding = "Unbound";
    private string emerBattOnBinding = "Unbound";
    private string emerBattOffBinding = "Unbound";
    private string apPitchUpBinding = "Unbound";
    private string apPitchDownBinding = "Unbound";
    private string gearHornTestUpBinding = "Unbound";
    private string gearHornMuteDownBinding = "Unbound";


    /// <summary>
    /// Lear capture target, None outside capture. The input handlers treat capture != None or a
    /// non-null c414CaptureKey as capture mode.
    /// </summary>
    private CaptureTarget capture = CaptureTarget.None;

    /// <summary>
    /// Virtual keys currently held. A held key keeps sending make events; only the first passes.
    /// The break event removes the key, so the next press counts again.
    /// </summary>
    private readonly HashSet<ushort> downKeys = new HashSet<ushort>();
    /// <summary>
    /// Keeps per-device button state for normal operation. It supplies down and up edges and the
    /// IsButtonDown check used to release held momentary switches.
    /// </summary>
    private readonly HidButtonEdgeDetector detector = new HidButtonEdgeDetector();

    /// <summary>
    /// Used only while a capture is pending; it decides what in a HID report counts as the captured
    /// input.
    /// </summary>
    private readonly AxisAwareCaptureDetector captureDetector = new AxisAwareCaptureDetector();
    /// <summary>
    /// True at start and after each BeginCapture or BeginC414Capture. The next HID report is then
    /// either captured at once or used to snapshot state, so a button already held when capture
    /// starts is not taken as the new binding.
    /// </summary>
    private bool capturePriming = true;

    /// <summary>
    /// Held-button record for a momentary row. It is set on a matched down edge, together with the
    /// device and the button. It is cleared, with a 0 write, when a later report from that device
    /// shows the button up.
    /// </summary>
    private bool steerOnJoyHeld;
    private IntPtr steerOnJoyDevice = IntPtr.Zero;
    private int steerOnJoyButton = -1;

    private bool manuvRpJoyHeld;
    private IntPtr manuvRpJoyDevice = IntPtr.Zero;
    private int manuvRpJoyButton = -1;

    private bool pitchSyncJoyHeld;
    private IntPtr pitchSyncJoyDevice = IntPtr.Zero;
    private int pitchSyncJoyButton = -1;

    private bool steerLockJoyHeld;
    private IntPtr steerLockJoyDevice = IntPtr.Zero;
    private int steerLockJoyButton = -1;

    private bool halfBankJoyHeld;
    private IntPtr halfBankJoyDevice = IntPtr.Zero;
    private int halfBankJoyButton = -1;

    private bool altSelectJoyHeld;
    private IntPtr altSelectJoyDevice = IntPtr.Zero;
    private int altSelectJoyButton = -1;

    private bool goAroundJoyHeld;
    private IntPtr goAroundJoyDevice = IntPtr.Zero;
    private int goAroundJoyButton = -1;

    private bool apLightTestJoyHeld;
    private IntPtr apLightTestJoyDevice = IntPtr.Zero;
    private int apLightTestJoyButton = -1;

    private bool apModeTestJoyHeld;
    private IntPtr apModeTestJoyDevice = IntPtr.Zero;
    private int apModeTestJoyButton = -1;

    /// <summary>
    /// Shared by the pitch-ref up and down rows, since both write the same value; gearHorn fields
    /// below are shared the same way by test and mute. The last matching press sets the record.
    /// </summary>
    private bool apPitchJoyHeld;
    private IntPtr apPitchJoyDevice = IntPtr.Zero;
    private int apPitchJoyButton = -1;

    private bool gearHornJoyHeld;
    private IntPtr gearHornJoyDevice = IntPtr.Zero;
    private int gearHornJoyButton = -1;

    /// <summary>
    /// Positions as this form believes them, starting at 0. No code here reads them back from the
    /// simulator, so each press flips from the local value.
    /// </summary>
    private int batt1State;
    private int batt2State;
    private int c414PropSyncState;
    private int c414BattMasterState;
    private int c414CabinHeatState;
    private int c414StallVentHeatState;
    private int c414PanelMasterState;
    private int c414BatteryBarState;
    private int c414MagnetoBarState;
    /// <summary>
    /// Both pumps start at OFF. Their low and high bindings move them between LOW, OFF and HIGH, as
    /// traced in HandleC414Binding.
    /// </summary>
    private int c414LeftFuelPumpPos = 1;  // 0=LOW, 1=OFF, 2=HIGH
    private int c414RightFuelPumpPos = 1; // 0=LOW, 1=OFF, 2=HIGH
    /// <summary>
    /// Generator and starter halves of the two Lear three-way switches. Switching one half on
    /// clears the other, so a pair never has both at 1.
    /// </summary>
    private int genLState;
    private int startLState;
    private int genRState;
    private int startRState;
    private int emerBattOnState;
    private int emerBattOffState;

    /// <summary>
    /// Changed only by ToggleEmerBattOn and ToggleEmerBattOff, each moving between its own position
    /// and OFF.
    /// </summary>
    private int emerBattPos = 2; // 0=EMER, 1=STBY, 2=OFF (default)

    /// <summary>
    /// Builds every control, then loads settings and applies window bounds and bindings on top of
    /// the defaults BuildUI wrote, then shows the load message. Raw input and SimConnect wait for
    /// the window handle in OnHandleCreated.
    /// </summary>
    public MainForm()
    {
        Text = "CaltaNo Hardware Bindings";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 420);
        MinimumSize = new Size(980, 420);

        ShowInTaskbar = true;
        // Must run before ApplyBindingsFromSettings. BuildUI sets every "Bind:" label to Unbound
        // and registers the C-414 rows. Run afterwards, it would overwrite the loaded bindings on
        // screen and leave the C-414 labels unfound.
        BuildUI();

        _settings = _settingsStore.LoadOrDefault(out var loadMessage);

        ApplySettingsToUi(_settings);
        ApplyBindingsFromSettings(_settings);

        lblLast.Text = loadMessage;

        // Runs before any connect attempt; connecting happens once the handle exists.
        RefreshSimStatus();
        RefreshPreview();
        FormClosing += MainForm_FormClosing;
    }

    /// <summary>
    /// Brings the window forward once, on first show. Later shows return early.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (_didForceInitialForeground)
            return;

        _didForceInitialForeground = true;

        // A minimised start is restored first, so the activation below has a visible window to
        // raise.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        ShowInTaskbar = true;
        Show();
        Activate();
        BringToFront();
        Focus();

        // Making the form topmost for a moment lifts it above other windows; clearing the flag
        // straight away lets them cover it again normally.
        TopMost = true;
        TopMost = false;
    }


    /// <summary>
    /// Raw input registration and SimConnect both need the window handle, so they start here.
    /// RIDEV_INPUTSINK keeps WM_INPUT arriving while another window, such as the simulator, has
    /// focus.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // Register raw input devices for keyboard + HID joysticks/gamepads
        var devices = new[]
        {
            // Keyboard (Generic Desktop / Keyboard)
            new RawInputInterop.RAWINPUTDEVICE
            {
                // Mice are not registered, so ProcessRawInput only ever sees keyboard and HID
                // packets.
                usUsagePage = 0x01,
                usUsage = 0x06,
                dwFlags = RawInputInterop.RIDEV_INPUTSINK,
                hwndTarget = Handle
            },

            // Joystick
            new RawInputInterop.RAWINPUTDEVICE
            {
                usUsagePage = 0x01,
                usUsage = 0x04,
                dwFlags = RawInputInterop.RIDEV_INPUTSINK,
                hwndTarget = Handle
            },

            // Gamepad
            new RawInputInterop.RAWINPUTDEVICE
            {
                usUsagePage = 0x01,
                usUsage = 0x05,
                dwFlags = RawInputInterop.RIDEV_INPUTSINK,
                hwndTarget = Handle
            },
        };

        // The size argument is the marshalled struct size, which the API requires alongside the
        // device count.
        RawInputInterop.RegisterRawInputDevices(
            devices,
            (uint)devices.Length,
            (uint)Marshal.SizeOf<RawInputInterop.RAWINPUTDEVICE>()
        );

        // Attempt SimConnect connection immediately
        EnsureSimConnected();

        // Safety net: some sims start a moment later; retry every 20 seconds
        simConnectRetryTimer.Interval = 20000;
        // The tick handler is attached here rather than in BuildUI, and detached again in
        // MainForm_FormClosing.
        simConnectRetryTimer.Tick += SimConnectRetryTimer_Tick;
        simConnectRetryTimer.Start();

        updateCheckTimer.Interval = 300000;
        // This async lambda needs no guard of its own: CheckForBindingUpdateAsync catches its own
        // exceptions and skips the call when a check is still running.
        updateCheckTimer.Tick += async (_, __) => await CheckForBindingUpdateAsync();
        updateCheckTimer.Start();

        // The first check starts at once. The task is discarded, and the method catches its
        // failures internally.
        _ = CheckForBindingUpdateAsync();

        RefreshSimStatus();
    }

    /// <summary>
    /// Two messages matter here. The SimConnect notification pumps both bridges and refreshes the
    /// status text; WM_INPUT is parsed. Exceptions are swallowed so one bad message cannot break
    /// the message loop, and base.WndProc still sees every message.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_USER_SIMCONNECT)
        {
            try { managed.ReceiveMessage(); native?.ReceiveMessage(); } catch { }
            RefreshSimStatus();
        }

        if (m.Msg == RawInputInterop.WM_INPUT)
        {
            // For WM_INPUT, LParam is the raw input handle that GetRawInputData reads.
            try { ProcessRawInput(m.LParam); } catch { }
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Timers stop first so no tick runs during the save. Then window bounds and all bindings are
    /// copied into _settings and written.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        simConnectRetryTimer.Stop();
        simConnectRetryTimer.Tick -= SimConnectRetryTimer_Tick;
        updateCheckTimer.Stop();

        CaptureUiToSettings(_settings);
        CaptureBindingsToSettings(_settings);

        _settingsStore.Save(_settings, out var saveMessage);

        // The save message replaces lblLast only while it is null or still shows the load message
        // (text starting "Loaded" or "No previous"), so a later status line is kept.
        if (lblLast.Text == null ||
            lblLast.Text.StartsWith("Loaded", StringComparison.OrdinalIgnoreCase) ||
            lblLast.Text.StartsWith("No previous", StringComparison.OrdinalIgnoreCase))
        {
            lblLast.Text = saveMessage;
        }
    }

    /// <summary>
    /// Builds both tabs and the bottom bar. Lear rows share one column grid: name at x 16, Bind at
    /// 310, Clear at 406, the "Bind:" label at 490, and a tip whose x comes from LayoutRightTips.
    /// Rows are 44 px apart.
    /// </summary>
    private void BuildUI()
    {
        // Content scroll area (universal)
        contentScroll.Dock = DockStyle.Fill;
        contentScroll.AutoScroll = true;
        contentScroll.BackColor = SystemColors.Control;
        contentScroll.Padding = new Padding(10);

        // Bottom bar (universal)
        bottomBar.Dock = DockStyle.Bottom;
        // 86 px tall: status text at y 6, lblLast at y 46, the version label 26 px above the
        // bottom and the update link 50 px above it.
        bottomBar.Height = 86;
        bottomBar.Padding = new Padding(10, 6, 10, 6);
        bottomBar.BackColor = SystemColors.ControlLight;

        // Left status text
        lblSimStatus.AutoSize = true;
        lblSimStatus.Location = new Point(10, 6);
        lblSimStatus.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);

        lblLast.AutoSize = false;
        lblLast.Location = new Point(10, 46);
        lblLast.Size = new Size(760, 24);

        // Connect button - positioned by PositionBottomBarControls()
        btnConnectSim.Size = new Size(170, 32);
        btnConnectSim.Text = "Connect to Sim";
        // Top anchor only; PositionBottomBarControls recomputes the horizontal position on every
        // resize.
        btnConnectSim.Anchor = AnchorStyles.Top;
        // Manual retry. While connected, RefreshSimStatus disables the button, and
        // EnsureSimConnected would return at once anyway.
        btnConnectSim.Click += (_, __) =>
        {
            EnsureSimConnected();
            RefreshSimStatus();
        };

        // Version label - bottom right
        lblVersion.AutoSize = true;
        // Display text only; update checks compare LocalAppVersion instead.
        lblVersion.Text = "Version 1.8";
        lblVersion.TextAlign = ContentAlignment.MiddleRight;

        lnkUpdateAvailable.AutoSize = true;
        lnkUpdateAvailable.Text = "New version available - click here to download";
        lnkUpdateAvailable.TextAlign = ContentAlignment.MiddleRight;
        lnkUpdateAvailable.LinkColor = Color.FromArgb(0, 102, 204);
        lnkUpdateAvailable.ActiveLinkColor = Color.FromArgb(0, 70, 140);
        lnkUpdateAvailable.VisitedLinkColor = Color.FromArgb(0, 102, 204);
        lnkUpdateAvailable.Visible = false;
        // DownloadPendingUpdateAsync disables the link while it runs, so repeated clicks during a
        // download do nothing.
        lnkUpdateAvailable.LinkClicked += async (_, __) => await DownloadPendingUpdateAsync();

        bottomBar.Controls.Add(lblSimStatus);
        bottomBar.Controls.Add(lblLast);
        bottomBar.Controls.Add(btnConnectSim);
        bottomBar.Controls.Add(lnkUpdateAvailable);
        bottomBar.Controls.Add(lblVersion);

        // The version label, update link, Connect button and lblLast width all depend on the bar
        // width.
        bottomBar.Resize += (_, __) =>
        {
            PositionBottomBarControls();
        };

        // Call positioning once to initialize layout
        PositionBottomBarControls();

        // Aircraft tabs
        aircraftTabs.Dock = DockStyle.Fill;
        // Owner draw lets AircraftTabs_DrawItem paint every tab header with custom colours.
        aircraftTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        aircraftTabs.SizeMode = TabSizeMode.Fixed;
        aircraftTabs.ItemSize = new Size(220, 34);
        aircraftTabs.Padding = new Point(18, 6);
        aircraftTabs.DrawItem += AircraftTabs_DrawItem;

        tabLear35A2024.Text = "Lear 35A 2024";
        tabC414Chancellor2024.Text = "C414AW Chancellor 2020/2024";
        tabLear35A2024.Padding = new Padding(3);
        tabC414Chancellor2024.Padding = new Padding(3);

        tabLear35A2024.Controls.Add(contentScroll);
        tabC414Chancellor2024.Controls.Add(c414ContentScroll);
        aircraftTabs.TabPages.Add(tabLear35A2024);
        aircraftTabs.TabPages.Add(tabC414Chancellor2024);

        // WinForms lays out docked controls from the last added backwards. bottomBar therefore
        // docks to the bottom first, and the tab control fills what remains.
        Controls.Add(aircraftTabs);
        Controls.Add(bottomBar);

        // Momentary group (docked like 3-way)
        grpMomentary.Text = "Momentary Switches";
        grpMomentary.Dock = DockStyle.Top;
        grpMomentary.Padding = new Padding(10);
        // 16 × 29 = 464 px fits nine rows: the ninth starts at 28 + 8 × 44 = 380 and ends at 410,
        // leaving room for padding.
        grpMomentary.Height = 16 * 29;

        // Each following row sits rowGap + 14 = 44 px below the previous one.
        const int rowY = 28;
        const int rowGap = 30;

        // Row 1
        var lblSteerOn = new Label 
        { 
            Text = "Control Wheel Master Switch", 
            AutoSize = true, 
            Location = new Point(16, rowY + 6)
        };

        btnBindSteerOn.Text = "Bind...";
        btnBindSteerOn.Location = new Point(310, rowY);
        btnBindSteerOn.Size = new Size(90, 30);
        btnBindSteerOn.Click += (_, __) => BeginCapture(CaptureTarget.SteerOn);

        btnBindManuvRp.Click += (_, __) => BeginCapture(CaptureTarget.ManuvRp);
        btnBindPitchSync.Click += (_, __) => BeginCapture(CaptureTarget.PitchSync);

        btnClearSteerOn.Text = "Clear";
        btnClearSteerOn.Location = new Point(406, rowY);
        btnClearSteerOn.Size = new Size(70, 30);
        btnClearSteerOn.Click += (_, __) =>
        {
            steerOnBinding = "Unbound";
            lblSteerOnBinding.Text = "Bind: Unbound";
        };

        btnClearManuvRp.Click += (_, __) =>
        {
            manuvRpBinding = "Unbound";
            lblManuvRpBinding.Text = "Bind: Unbound";
        };

        btnClearPitchSync.Click += (_, __) =>
        {
            pitchSyncBinding = "Unbound";
            lblPitchSyncBinding.Text = "Bind: Unbound";
        };

        lblSteerOnBinding.Text = "Bind: Unbound";
        lblSteerOnBinding.AutoSize = true;
        lblSteerOnBinding.Location = new Point(490, rowY + 6);

        // Placeholder x. The real left edge and width come from LayoutRightTips once the group has
        // a width.
        lblSteerOnValue.Text = "Located on pilot's yoke";
        lblSteerOnValue.AutoSize = true;
        lblSteerOnValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblSteerOnValue.Location = new Point(0, rowY + 6); // real location applied by LayoutRightTips()

        // Row 2
        int rowY2 = rowY + rowGap + 14;

        // rowY2 = 28 + 30 + 14 = 72; each later row adds another 44.
        var lblManuvRp = new Label
        {
            Text = "MANUV Roll Pitch Switch",
            AutoSize = true,
            Location = new Point(16, rowY2 + 6)
        };

        btnBindManuvRp.Text = "Bind...";
        btnBindManuvRp.Location = new Point(310, rowY2);
        btnBindManuvRp.Size = new Size(90, 30);
        btnBindManuvRp.Click += (_, __) => BeginCapture(CaptureTarget.ManuvRp);

        btnClearManuvRp.Text = "Clear";
        btnClearManuvRp.Location = new Point(406, rowY2);
        btnClearManuvRp.Size = new Size(70, 30);
        btnClearManuvRp.Click += (_, __) =>
        {
            manuvRpBinding = "Unbound";
            lblManuvRpBinding.Text = "Bind: Unbound";
        };

        lblManuvRpBinding.Text = "Bind: Unbound";
        lblManuvRpBinding.AutoSize = true;
        lblManuvRpBinding.Location = new Point(490, rowY2 + 6);

        lblManuvRpValue.Text = "Located on pilot's yoke";
        lblManuvRpValue.AutoSize = true;
        lblManuvRpValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblManuvRpValue.Location = new Point(0, rowY2 + 6);

        // Row 3
        int rowY3 = rowY2 + rowGap + 14;

        var lblPitchSync = new Label
        {
            Text = "Pitch Sync Switch",
            AutoSize = true,
            Location = new Point(16, rowY3 + 6)
        };

        btnBindPitchSync.Text = "Bind...";
        btnBindPitchSync.Location = new Point(310, rowY3);
        btnBindPitchSync.Size = new Size(90, 30);
        btnBindPitchSync.Click += (_, __) => BeginCapture(CaptureTarget.PitchSync);

        btnClearPitchSync.Text = "Clear";
        btnClearPitchSync.Location = new Point(406, rowY3);
        btnClearPitchSync.Size = new Size(70, 30);
        btnClearPitchSync.Click += (_, __) =>
        {
            pitchSyncBinding = "Unbound";
            lblPitchSyncBinding.Text = "Bind: Unbound";
        };

        lblPitchSyncBinding.Text = "Bind: Unbound";
        lblPitchSyncBinding.AutoSize = true;
        lblPitchSyncBinding.Location = new Point(490, rowY3 + 6);

        lblPitchSyncValue.Text = "Located on pilot's yoke";
        lblPitchSyncValue.AutoSize = true;
        lblPitchSyncValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblPitchSyncValue.Location = new Point(0, rowY3 + 6);

        // Row 4
        int rowY4 = rowY3 + rowGap + 14;

        var lblSteerLock = new Label
        {
            Text = "Lear Steer Lock Switch",
            AutoSize = true,
            Location = new Point(16, rowY4 + 6)
        };

        btnBindSteerLock.Text = "Bind...";
        btnBindSteerLock.Location = new Point(310, rowY4);
        btnBindSteerLock.Size = new Size(90, 30);
        btnBindSteerLock.Click += (_, __) => BeginCapture(CaptureTarget.SteerLock);

        btnClearSteerLock.Text = "Clear";
        btnClearSteerLock.Location = new Point(406, rowY4);
        btnClearSteerLock.Size = new Size(70, 30);
        btnClearSteerLock.Click += (_, __) =>
        {
            steerLockBinding = "Unbound";
            lblSteerLockBinding.Text = "Bind: Unbound";
        };

        lblSteerLockBinding.Text = "Bind: Unbound";
        lblSteerLockBinding.AutoSize = true;
        lblSteerLockBinding.Location = new Point(490, rowY4 + 6);

        lblSteerLockValue.Text = "Located on center pedestal";
        lblSteerLockValue.AutoSize = true;
        lblSteerLockValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblSteerLockValue.Location = new Point(0, rowY4 + 6);

        // Add controls to the group
        grpMomentary.Controls.Add(lblSteerOn);
        grpMomentary.Controls.Add(btnBindSteerOn);
        grpMomentary.Controls.Add(btnClearSteerOn);
        grpMomentary.Controls.Add(lblSteerOnBinding);
        grpMomentary.Controls.Add(lblSteerOnValue);

        grpMomentary.Controls.Add(lblManuvRp);
        grpMomentary.Controls.Add(btnBindManuvRp);
        grpMomentary.Controls.Add(btnClearManuvRp);
        grpMomentary.Controls.Add(lblManuvRpBinding);
        grpMomentary.Controls.Add(lblManuvRpValue);

        grpMomentary.Controls.Add(lblPitchSync);
        grpMomentary.Controls.Add(btnBindPitchSync);
        grpMomentary.Controls.Add(btnClearPitchSync);
        grpMomentary.Controls.Add(lblPitchSyncBinding);
        grpMomentary.Controls.Add(lblPitchSyncValue);

        grpMomentary.Controls.Add(lblSteerLock);
        grpMomentary.Controls.Add(btnBindSteerLock);
        grpMomentary.Controls.Add(btnClearSteerLock);
        grpMomentary.Controls.Add(lblSteerLockBinding);
        grpMomentary.Controls.Add(lblSteerLockValue);

        // Row 5 - Half Bank
        int rowY5 = rowY4 + rowGap + 14;

        var lblHalfBank = new Label
        {
            Text = "Half Bank",
            AutoSize = true,
            Location = new Point(16, rowY5 + 6)
        };

        btnBindHalfBank.Text = "Bind...";
        btnBindHalfBank.Location = new Point(310, rowY5);
        btnBindHalfBank.Size = new Size(90, 30);
        btnBindHalfBank.Click += (_, __) => BeginCapture(CaptureTarget.HalfBank);

        btnClearHalfBank.Text = "Clear";
        btnClearHalfBank.Location = new Point(406, rowY5);
        btnClearHalfBank.Size = new Size(70, 30);
        btnClearHalfBank.Click += (_, __) =>
        {
            halfBankBinding = "Unbound";
            lblHalfBankBinding.Text = "Bind: Unbound";
        };

        lblHalfBankBinding.Text = "Bind: Unbound";
        lblHalfBankBinding.AutoSize = true;
        lblHalfBankBinding.Location = new Point(490, rowY5 + 6);

        lblHalfBankValue.Text = "Located on autopilot panel";
        lblHalfBankValue.AutoSize = true;
        lblHalfBankValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblHalfBankValue.Location = new Point(0, rowY5 + 6);

        grpMomentary.Controls.Add(lblHalfBank);
        grpMomentary.Controls.Add(btnBindHalfBank);
        grpMomentary.Controls.Add(btnClearHalfBank);
        grpMomentary.Controls.Add(lblHalfBankBinding);
        grpMomentary.Controls.Add(lblHalfBankValue);

        // Row 6 - Altitude Select
        int rowY6 = rowY5 + rowGap + 14;

        var lblAltSelect = new Label
        {
            Text = "Altitude Select",
            AutoSize = true,
            Location = new Point(16, rowY6 + 6)
        };

        btnBindAltSelect.Text = "Bind...";
        btnBindAltSelect.Location = new Point(310, rowY6);
        btnBindAltSelect.Size = new Size(90, 30);
        btnBindAltSelect.Click += (_, __) => BeginCapture(CaptureTarget.AltSelect);

        btnClearAltSelect.Text = "Clear";
        btnClearAltSelect.Location = new Point(406, rowY6);
        btnClearAltSelect.Size = new Size(70, 30);
        btnClearAltSelect.Click += (_, __) =>
        {
            altSelectBinding = "Unbound";
            lblAltSelectBinding.Text = "Bind: Unbound";
        };

        lblAltSelectBinding.Text = "Bind: Unbound";
        lblAltSelectBinding.AutoSize = true;
        lblAltSelectBinding.Location = new Point(490, rowY6 + 6);

        lblAltSelectValue.Text = "Located on autopilot panel";
        lblAltSelectValue.AutoSize = true;
        lblAltSelectValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblAltSelectValue.Location = new Point(0, rowY6 + 6);

        grpMomentary.Controls.Add(lblAltSelect);
        grpMomentary.Controls.Add(btnBindAltSelect);
        grpMomentary.Controls.Add(btnClearAltSelect);
        grpMomentary.Controls.Add(lblAltSelectBinding);
        grpMomentary.Controls.Add(lblAltSelectValue);

        // Row 7 - Go Around
        int rowY7 = rowY6 + rowGap + 14;

        var lblGoAround = new Label
        {
            Text = "Go Around",
            AutoSize = true,
            Location = new Point(16, rowY7 + 6)
        };

        btnBindGoAround.Text = "Bind...";
        btnBindGoAround.Location = new Point(310, rowY7);
        btnBindGoAround.Size = new Size(90, 30);
        btnBindGoAround.Click += (_, __) => BeginCapture(CaptureTarget.GoAround);

        btnClearGoAround.Text = "Clear";
        btnClearGoAround.Location = new Point(406, rowY7);
        btnClearGoAround.Size = new Size(70, 30);
        btnClearGoAround.Click += (_, __) =>
        {
            goAroundBinding = "Unbound";
            lblGoAroundBinding.Text = "Bind: Unbound";
        };

        lblGoAroundBinding.Text = "Bind: Unbound";
        lblGoAroundBinding.AutoSize = true;
        lblGoAroundBinding.Location = new Point(490, rowY7 + 6);

        lblGoAroundValue.Text = "Located on left throttle lever";
        lblGoAroundValue.AutoSize = true;
        lblGoAroundValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblGoAroundValue.Location = new Point(0, rowY7 + 6);

        grpMomentary.Controls.Add(lblGoAround);
        grpMomentary.Controls.Add(btnBindGoAround);
        grpMomentary.Controls.Add(btnClearGoAround);
        grpMomentary.Controls.Add(lblGoAroundBinding);
        grpMomentary.Controls.Add(lblGoAroundValue);

        // Row 8 - AP Light Test
        int rowY8 = rowY7 + rowGap + 14;

        var lblApLightTest = new Label
        {
            Text = "Autopilot Light Test",
            AutoSize = true,
            Location = new Point(16, rowY8 + 6)
        };

        btnBindApLightTest.Text = "Bind...";
        btnBindApLightTest.Location = new Point(310, rowY8);
        btnBindApLightTest.Size = new Size(90, 30);
        btnBindApLightTest.Click += (_, __) => BeginCapture(CaptureTarget.ApLightTest);

        btnClearApLightTest.Text = "Clear";
        btnClearApLightTest.Location = new Point(406, rowY8);
        btnClearApLightTest.Size = new Size(70, 30);
        btnClearApLightTest.Click += (_, __) =>
        {
            apLightTestBinding = "Unbound";
            lblApLightTestBinding.Text = "Bind: Unbound";
        };

        lblApLightTestBinding.Text = "Bind: Unbound";
        lblApLightTestBinding.AutoSize = true;
        lblApLightTestBinding.Location = new Point(490, rowY8 + 6);

        lblApLightTestValue.Text = "Located on autopilot panel";
        lblApLightTestValue.AutoSize = true;
        lblApLightTestValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblApLightTestValue.Location = new Point(0, rowY8 + 6);

        grpMomentary.Controls.Add(lblApLightTest);
        grpMomentary.Controls.Add(btnBindApLightTest);
        grpMomentary.Controls.Add(btnClearApLightTest);
        grpMomentary.Controls.Add(lblApLightTestBinding);
        grpMomentary.Controls.Add(lblApLightTestValue);

        // Row 9 - AP Mode Test
        int rowY9 = rowY8 + rowGap + 14;

        var lblApModeTest = new Label
        {
            Text = "Autopilot Mode Test",
            AutoSize = true,
            Location = new Point(16, rowY9 + 6)
        };

        btnBindApModeTest.Text = "Bind...";
        btnBindApModeTest.Location = new Point(310, rowY9);
        btnBindApModeTest.Size = new Size(90, 30);
        btnBindApModeTest.Click += (_, __) => BeginCapture(CaptureTarget.ApModeTest);

        btnClearApModeTest.Text = "Clear";
        btnClearApModeTest.Location = new Point(406, rowY9);
        btnClearApModeTest.Size = new Size(70, 30);
        btnClearApModeTest.Click += (_, __) =>
        {
            apModeTestBinding = "Unbound";
            lblApModeTestBinding.Text = "Bind: Unbound";
        };

        lblApModeTestBinding.Text = "Bind: Unbound";
        lblApModeTestBinding.AutoSize = true;
        lblApModeTestBinding.Location = new Point(490, rowY9 + 6);

        lblApModeTestValue.Text = "Located on autopilot panel";
        lblApModeTestValue.AutoSize = true;
        lblApModeTestValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblApModeTestValue.Location = new Point(0, rowY9 + 6);

        grpMomentary.Controls.Add(lblApModeTest);
        grpMomentary.Controls.Add(btnBindApModeTest);
        grpMomentary.Controls.Add(btnClearApModeTest);
        grpMomentary.Controls.Add(lblApModeTestBinding);
        grpMomentary.Controls.Add(lblApModeTestValue);

        // Toggle group (docked under Momentary)
        grpToggle.Text = "Toggle Switches";
        grpToggle.Dock = DockStyle.Top;
        grpToggle.Padding = new Padding(10);
        // Two rows at y 28 and 72; the second ends at 102, inside the 120 px height.
        grpToggle.Height = 120;

        const int toggleY = 28;
        const int toggleGap = 30;

        var lblBatt1 = new Label
        {
            Text = "Battery 1",
            AutoSize = true,
            Location = new Point(16, toggleY + 6)
        };

        btnBindBatt1.Text = "Bind...";
        btnBindBatt1.Location = new Point(310, toggleY);
        btnBindBatt1.Size = new Size(90, 30);
        btnBindBatt1.Click += (_, __) => BeginCapture(CaptureTarget.Batt1);

        btnClearBatt1.Text = "Clear";
        btnClearBatt1.Location = new Point(406, toggleY);
        btnClearBatt1.Size = new Size(70, 30);
        btnClearBatt1.Click += (_, __) =>
        {
            batt1Binding = "Unbound";
            lblBatt1Binding.Text = "Bind: Unbound";
        };

        lblBatt1Binding.Text = "Bind: Unbound";
        lblBatt1Binding.AutoSize = true;
        lblBatt1Binding.Location = new Point(490, toggleY + 6);

        lblBatt1Value.Text = "Located on pilot lower panel";
        lblBatt1Value.AutoSize = true;
        lblBatt1Value.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblBatt1Value.Location = new Point(0, toggleY + 6);

        int toggleY2 = toggleY + toggleGap + 14;

        var lblBatt2 = new Label
        {
            Text = "Battery 2",
            AutoSize = true,
            Location = new Point(16, toggleY2 + 6)
        };

        btnBindBatt2.Text = "Bind...";
        btnBindBatt2.Location = new Point(310, toggleY2);
        btnBindBatt2.Size = new Size(90, 30);
        btnBindBatt2.Click += (_, __) => BeginCapture(CaptureTarget.Batt2);

        btnClearBatt2.Text = "Clear";
        btnClearBatt2.Location = new Point(406, toggleY2);
        btnClearBatt2.Size = new Size(70, 30);
        btnClearBatt2.Click += (_, __) =>
        {
            batt2Binding = "Unbound";
            lblBatt2Binding.Text = "Bind: Unbound";
        };

        lblBatt2Binding.Text = "Bind: Unbound";
        lblBatt2Binding.AutoSize = true;
        lblBatt2Binding.Location = new Point(490, toggleY2 + 6);

        lblBatt2Value.Text = "Located on pilot lower panel";
        lblBatt2Value.AutoSize = true;
        lblBatt2Value.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblBatt2Value.Location = new Point(0, toggleY2 + 6);

        grpToggle.Controls.Add(lblBatt1);
        grpToggle.Controls.Add(btnBindBatt1);
        grpToggle.Controls.Add(btnClearBatt1);
        grpToggle.Controls.Add(lblBatt1Binding);
        grpToggle.Controls.Add(lblBatt1Value);

        grpToggle.Controls.Add(lblBatt2);
        grpToggle.Controls.Add(btnBindBatt2);
        grpToggle.Controls.Add(btnClearBatt2);
        grpToggle.Controls.Add(lblBatt2Binding);
        grpToggle.Controls.Add(lblBatt2Value);

        // 3-Way Switch 1 group (docked under Toggle)
        grpThreeWay.Text = "3-Way Position Switch 1";
        grpThreeWay.Dock = DockStyle.Top;
        grpThreeWay.Padding = new Padding(10);

        grpThreeWaySwitch2.Text = "3-Way Position Switch 2";
        grpThreeWaySwitch2.Dock = DockStyle.Top;
        grpThreeWaySwitch2.Padding = new Padding(10);

        grpThreeWaySwitch3.Text = "3-Way Position Switch 3";
        grpThreeWaySwitch3.Dock = DockStyle.Top;
        grpThreeWaySwitch3.Padding = new Padding(10);

        grpThreeWaySwitch4.Text = "3-Way Momentary Switch 4";
        grpThreeWaySwitch4.Dock = DockStyle.Top;
        grpThreeWaySwitch4.Padding = new Padding(10);

        grpThreeWaySwitch5.Text = "3-Way Momentary Switch 5";
        grpThreeWaySwitch5.Dock = DockStyle.Top;
        grpThreeWaySwitch5.Padding = new Padding(10);

        // Shared geometry for the five two-row three-way groups.
        const int rowH = 30;
        const int gap = rowH + 14;
        const int topPad = 28;
        const int boxExtra = 32;

        // groupHeight = 28 + 44 + 30 + 32 = 134: top pad, row pitch, the second row's height and a
        // bottom margin.
        int groupHeight = (topPad) + gap + rowH + boxExtra;

        grpThreeWay.Height = groupHeight;
        grpThreeWaySwitch2.Height = groupHeight;
        grpThreeWaySwitch3.Height = groupHeight;
        grpThreeWaySwitch4.Height = groupHeight;
        grpThreeWaySwitch5.Height = groupHeight;

        // Each three-way group is its own container, so its first row starts again at y 28.
        int rowY1 = topPad;

        var lblGenL = new Label
        {
            Text = "Left Generator",
            AutoSize = true,
            Location = new Point(16, rowY1 + 6)
        };

        btnBindGenL.Text = "Bind...";
        btnBindGenL.Location = new Point(310, rowY1);
        btnBindGenL.Size = new Size(90, 30);
        btnBindGenL.Click += (_, __) => BeginCapture(CaptureTarget.GenL);

        btnClearGenL.Text = "Clear";
        btnClearGenL.Location = new Point(406, rowY1);
        btnClearGenL.Size = new Size(70, 30);
        btnClearGenL.Click += (_, __) =>
        {
            genLBinding = "Unbound";
            lblGenLBinding.Text = "Bind: Unbound";
        };

        lblGenLBinding.Text = "Bind: Unbound";
        lblGenLBinding.AutoSize = true;
        lblGenLBinding.Location = new Point(490, rowY1 + 6);

        lblGenLValue.Text = "Located on pilot lower panel";
        lblGenLValue.AutoSize = true;
        lblGenLValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblGenLValue.Location = new Point(0, rowY1 + 6);

        int startLRowY = rowY1 + gap;

        var lblStartL = new Label
        {
            Text = "Left Starter",
            AutoSize = true,
            Location = new Point(16, startLRowY + 6)
        };

        btnBindStartL.Text = "Bind...";
        btnBindStartL.Location = new Point(310, startLRowY);
        btnBindStartL.Size = new Size(90, 30);
        btnBindStartL.Click += (_, __) => BeginCapture(CaptureTarget.StartL);

        btnClearStartL.Text = "Clear";
        btnClearStartL.Location = new Point(406, startLRowY);
        btnClearStartL.Size = new Size(70, 30);
        btnClearStartL.Click += (_, __) =>
        {
            startLBinding = "Unbound";
            lblStartLBinding.Text = "Bind: Unbound";
        };

        lblStartLBinding.Text = "Bind: Unbound";
        lblStartLBinding.AutoSize = true;
        lblStartLBinding.Location = new Point(490, startLRowY + 6);

        lblStartLValue.Text = "Located on pilot lower panel";
        lblStartLValue.AutoSize = true;
        lblStartLValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblStartLValue.Location = new Point(0, startLRowY + 6);

        grpThreeWay.Controls.Add(lblGenL);
        grpThreeWay.Controls.Add(btnBindGenL);
        grpThreeWay.Controls.Add(btnClearGenL);
        grpThreeWay.Controls.Add(lblGenLBinding);
        grpThreeWay.Controls.Add(lblGenLValue);

        grpThreeWay.Controls.Add(lblStartL);
        grpThreeWay.Controls.Add(btnBindStartL);
        grpThreeWay.Controls.Add(btnClearStartL);
        grpThreeWay.Controls.Add(lblStartLBinding);
        grpThreeWay.Controls.Add(lblStartLValue);

        // ---- 3-Way Switch 2: Right Generator / Right Starter ----
        int genRRowY = topPad;

        var lblGenR = new Label
        {
            Text = "Right Generator",
            AutoSize = true,
            Location = new Point(16, genRRowY + 6)
        };

        btnBindGenR.Text = "Bind...";
        btnBindGenR.Location = new Point(310, genRRowY);
        btnBindGenR.Size = new Size(90, 30);
        btnBindGenR.Click += (_, __) => BeginCapture(CaptureTarget.GenR);

        btnClearGenR.Text = "Clear";
        btnClearGenR.Location = new Point(406, genRRowY);
        btnClearGenR.Size = new Size(70, 30);
        btnClearGenR.Click += (_, __) =>
        {
            genRBinding = "Unbound";
            lblGenRBinding.Text = "Bind: Unbound";
        };

        lblGenRBinding.Text = "Bind: Unbound";
        lblGenRBinding.AutoSize = true;
        lblGenRBinding.Location = new Point(490, genRRowY + 6);

        lblGenRValue.Text = "Located on pilot lower panel";
        lblGenRValue.AutoSize = true;
        lblGenRValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblGenRValue.Location = new Point(0, genRRowY + 6);

        int startRRowY = genRRowY + gap;

        var lblStartR = new Label
        {
            Text = "Right Starter",
            AutoSize = true,
            Location = new Point(16, startRRowY + 6)
        };

        btnBindStartR.Text = "Bind...";
        btnBindStartR.Location = new Point(310, startRRowY);
        btnBindStartR.Size = new Size(90, 30);
        btnBindStartR.Click += (_, __) => BeginCapture(CaptureTarget.StartR);

        btnClearStartR.Text = "Clear";
        btnClearStartR.Location = new Point(406, startRRowY);
        btnClearStartR.Size = new Size(70, 30);
        btnClearStartR.Click += (_, __) =>
        {
            startRBinding = "Unbound";
            lblStartRBinding.Text = "Bind: Unbound";
        };

        lblStartRBinding.Text = "Bind: Unbound";
        lblStartRBinding.AutoSize = true;
        lblStartRBinding.Location = new Point(490, startRRowY + 6);

        lblStartRValue.Text = "Located on pilot lower panel";
        lblStartRValue.AutoSize = true;
        lblStartRValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblStartRValue.Location = new Point(0, startRRowY + 6);

        grpThreeWaySwitch2.Controls.Add(lblGenR);
        grpThreeWaySwitch2.Controls.Add(btnBindGenR);
        grpThreeWaySwitch2.Controls.Add(btnClearGenR);
        grpThreeWaySwitch2.Controls.Add(lblGenRBinding);
        grpThreeWaySwitch2.Controls.Add(lblGenRValue);

        grpThreeWaySwitch2.Controls.Add(lblStartR);
        grpThreeWaySwitch2.Controls.Add(btnBindStartR);
        grpThreeWaySwitch2.Controls.Add(btnClearStartR);
        grpThreeWaySwitch2.Controls.Add(lblStartRBinding);
        grpThreeWaySwitch2.Controls.Add(lblStartRValue);

        // ---- 3-Way Switch 3: EMER Battery ON / EMER Battery OFF ----
        int emerOnRowY = topPad;

        // EMER row: ToggleEmerBattOn moves emerBattPos between 0 (EMER) and 2 (OFF).
        var lblEmerBattOn = new Label
        {
            Text = "Emergency Battery (EMER)",
            AutoSize = true,
            Location = new Point(16, emerOnRowY + 6)
        };

        btnBindEmerBattOn.Text = "Bind...";
        btnBindEmerBattOn.Location = new Point(310, emerOnRowY);
        btnBindEmerBattOn.Size = new Size(90, 30);
        btnBindEmerBattOn.Click += (_, __) => BeginCapture(CaptureTarget.EmerBattOn);

        btnClearEmerBattOn.Text = "Clear";
        btnClearEmerBattOn.Location = new Point(406, emerOnRowY);
        btnClearEmerBattOn.Size = new Size(70, 30);
        btnClearEmerBattOn.Click += (_, __) =>
        {
            emerBattOnBinding = "Unbound";
            lblEmerBattOnBinding.Text = "Bind: Unbound";
        };

        lblEmerBattOnBinding.Text = "Bind: Unbound";
        lblEmerBattOnBinding.AutoSize = true;
        lblEmerBattOnBinding.Location = new Point(490, emerOnRowY + 6);

        lblEmerBattOnValue.Text = "Located on pilot lower panel";
        lblEmerBattOnValue.AutoSize = true;
        lblEmerBattOnValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblEmerBattOnValue.Location = new Point(0, emerOnRowY + 6);

        int emerOffRowY = emerOnRowY + gap;

        // The STBY row is bound through CaptureTarget.EmerBattOff. ToggleEmerBattOff moves
        // emerBattPos between 1 (STBY) and 2 (OFF).
        var lblEmerBattOff = new Label
        {
            Text = "Emergency Battery (STBY)",
            AutoSize = true,
            Location = new Point(16, emerOffRowY + 6)
        };

        btnBindEmerBattOff.Text = "Bind...";
        btnBindEmerBattOff.Location = new Point(310, emerOffRowY);
        btnBindEmerBattOff.Size = new Size(90, 30);
        btnBindEmerBattOff.Click += (_, __) => BeginCapture(CaptureTarget.EmerBattOff);

        btnClearEmerBattOff.Text = "Clear";
        btnClearEmerBattOff.Location = new Point(406, emerOffRowY);
        btnClearEmerBattOff.Size = new Size(70, 30);
        btnClearEmerBattOff.Click += (_, __) =>
        {
            emerBattOffBinding = "Unbound";
            lblEmerBattOffBinding.Text = "Bind: Unbound";
        };

        lblEmerBattOffBinding.Text = "Bind: Unbound";
        lblEmerBattOffBinding.AutoSize = true;
        lblEmerBattOffBinding.Location = new Point(490, emerOffRowY + 6);

        lblEmerBattOffValue.Text = "Located on pilot lower panel";
        lblEmerBattOffValue.AutoSize = true;
        lblEmerBattOffValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblEmerBattOffValue.Location = new Point(0, emerOffRowY + 6);

        grpThreeWaySwitch3.Controls.Add(lblEmerBattOn);
        grpThreeWaySwitch3.Controls.Add(btnBindEmerBattOn);
        grpThreeWaySwitch3.Controls.Add(btnClearEmerBattOn);
        grpThreeWaySwitch3.Controls.Add(lblEmerBattOnBinding);
        grpThreeWaySwitch3.Controls.Add(lblEmerBattOnValue);

        grpThreeWaySwitch3.Controls.Add(lblEmerBattOff);
        grpThreeWaySwitch3.Controls.Add(btnBindEmerBattOff);
        grpThreeWaySwitch3.Controls.Add(btnClearEmerBattOff);
        grpThreeWaySwitch3.Controls.Add(lblEmerBattOffBinding);
        grpThreeWaySwitch3.Controls.Add(lblEmerBattOffValue);

        // ---- 3-Way Switch 4: AP Pitch Ref Up / AP Pitch Ref Down ----
        int apPitchUpRowY = topPad;

        // While held, Up writes 1 and Down writes -1; releasing either writes 0.
        var lblApPitchUp = new Label
        {
            Text = "Autopilot Pitch Ref Up",
            AutoSize = true,
            Location = new Point(16, apPitchUpRowY + 6)
        };

        btnBindApPitchUp.Text = "Bind...";
        btnBindApPitchUp.Location = new Point(310, apPitchUpRowY);
        btnBindApPitchUp.Size = new Size(90, 30);
        btnBindApPitchUp.Click += (_, __) => BeginCapture(CaptureTarget.ApPitchUp);

        btnClearApPitchUp.Text = "Clear";
        btnClearApPitchUp.Location = new Point(406, apPitchUpRowY);
        btnClearApPitchUp.Size = new Size(70, 30);
        btnClearApPitchUp.Click += (_, __) =>
        {
            apPitchUpBinding = "Unbound";
            lblApPitchUpBinding.Text = "Bind: Unbound";
        };

        lblApPitchUpBinding.Text = "Bind: Unbound";
        lblApPitchUpBinding.AutoSize = true;
        lblApPitchUpBinding.Location = new Point(490, apPitchUpRowY + 6);

        lblApPitchUpValue.Text = "Located on pilot's yoke";
        lblApPitchUpValue.AutoSize = true;
        lblApPitchUpValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblApPitchUpValue.Location = new Point(0, apPitchUpRowY + 6);

        int apPitchDownRowY = apPitchUpRowY + gap;

        var lblApPitchDown = new Label
        {
            Text = "Autopilot Pitch Ref Down",
            AutoSize = true,
            Location = new Point(16, apPitchDownRowY + 6)
        };

        btnBindApPitchDown.Text = "Bind...";
        btnBindApPitchDown.Location = new Point(310, apPitchDownRowY);
        btnBindApPitchDown.Size = new Size(90, 30);
        btnBindApPitchDown.Click += (_, __) => BeginCapture(CaptureTarget.ApPitchDown);

        btnClearApPitchDown.Text = "Clear";
        btnClearApPitchDown.Location = new Point(406, apPitchDownRowY);
        btnClearApPitchDown.Size = new Size(70, 30);
        btnClearApPitchDown.Click += (_, __) =>
        {
            apPitchDownBinding = "Unbound";
            lblApPitchDownBinding.Text = "Bind: Unbound";
        };

        lblApPitchDownBinding.Text = "Bind: Unbound";
        lblApPitchDownBinding.AutoSize = true;
        lblApPitchDownBinding.Location = new Point(490, apPitchDownRowY + 6);

        lblApPitchDownValue.Text = "Located on pilot's yoke";
        lblApPitchDownValue.AutoSize = true;
        lblApPitchDownValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblApPitchDownValue.Location = new Point(0, apPitchDownRowY + 6);

        grpThreeWaySwitch4.Controls.Add(lblApPitchUp);
        grpThreeWaySwitch4.Controls.Add(btnBindApPitchUp);
        grpThreeWaySwitch4.Controls.Add(btnClearApPitchUp);
        grpThreeWaySwitch4.Controls.Add(lblApPitchUpBinding);
        grpThreeWaySwitch4.Controls.Add(lblApPitchUpValue);

        grpThreeWaySwitch4.Controls.Add(lblApPitchDown);
        grpThreeWaySwitch4.Controls.Add(btnBindApPitchDown);
        grpThreeWaySwitch4.Controls.Add(btnClearApPitchDown);
        grpThreeWaySwitch4.Controls.Add(lblApPitchDownBinding);
        grpThreeWaySwitch4.Controls.Add(lblApPitchDownValue);

        // ---- 3-Way Switch 5: Gear Horn Test Up / Mute Down ----
        int gearHornUpRowY = topPad;

        // The sign is reversed from the pitch-ref switch: Test Up writes -1 and Mute Down writes
        // 1. Both go back to 0 on release.
        var lblGearHornTestUp = new Label
        {
            Text = "Gear Horn Test Up",
            AutoSize = true,
            Location = new Point(16, gearHornUpRowY + 6)
        };

        btnBindGearHornTestUp.Text = "Bind...";
        btnBindGearHornTestUp.Location = new Point(310, gearHornUpRowY);
        btnBindGearHornTestUp.Size = new Size(90, 30);
        btnBindGearHornTestUp.Click += (_, __) => BeginCapture(CaptureTarget.GearHornTestUp);

        btnClearGearHornTestUp.Text = "Clear";
        btnClearGearHornTestUp.Location = new Point(406, gearHornUpRowY);
        btnClearGearHornTestUp.Size = new Size(70, 30);
        btnClearGearHornTestUp.Click += (_, __) =>
        {
            gearHornTestUpBinding = "Unbound";
            lblGearHornTestUpBinding.Text = "Bind: Unbound";
        };

        lblGearHornTestUpBinding.Text = "Bind: Unbound";
        lblGearHornTestUpBinding.AutoSize = true;
        lblGearHornTestUpBinding.Location = new Point(490, gearHornUpRowY + 6);

        lblGearHornTestUpValue.Text = "Located on co-pilot's panel";
        lblGearHornTestUpValue.AutoSize = true;
        lblGearHornTestUpValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblGearHornTestUpValue.Location = new Point(0, gearHornUpRowY + 6);

        int rowY10 = gearHornUpRowY + gap;

        var lblGearHornMuteDown = new Label
        {
            Text = "Gear Horn Mute Down",
            AutoSize = true,
            Location = new Point(16, rowY10 + 6)
        };

        btnBindGearHornMuteDown.Text = "Bind...";
        btnBindGearHornMuteDown.Location = new Point(310, rowY10);
        btnBindGearHornMuteDown.Size = new Size(90, 30);
        btnBindGearHornMuteDown.Click += (_, __) => BeginCapture(CaptureTarget.GearHornMuteDown);

        btnClearGearHornMuteDown.Text = "Clear";
        btnClearGearHornMuteDown.Location = new Point(406, rowY10);
        btnClearGearHornMuteDown.Size = new Size(70, 30);
        btnClearGearHornMuteDown.Click += (_, __) =>
        {
            gearHornMuteDownBinding = "Unbound";
            lblGearHornMuteDownBinding.Text = "Bind: Unbound";
        };

        lblGearHornMuteDownBinding.Text = "Bind: Unbound";
        lblGearHornMuteDownBinding.AutoSize = true;
        lblGearHornMuteDownBinding.Location = new Point(490, rowY10 + 6);

        lblGearHornMuteDownValue.Text = "Located on co-pilot's panel";
        lblGearHornMuteDownValue.AutoSize = true;
        lblGearHornMuteDownValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblGearHornMuteDownValue.Location = new Point(0, rowY10 + 6);

        grpThreeWaySwitch5.Controls.Add(lblGearHornTestUp);
        grpThreeWaySwitch5.Controls.Add(btnBindGearHornTestUp);
        grpThreeWaySwitch5.Controls.Add(btnClearGearHornTestUp);
        grpThreeWaySwitch5.Controls.Add(lblGearHornTestUpBinding);
        grpThreeWaySwitch5.Controls.Add(lblGearHornTestUpValue);

        grpThreeWaySwitch5.Controls.Add(lblGearHornMuteDown);
        grpThreeWaySwitch5.Controls.Add(btnBindGearHornMuteDown);
        grpThreeWaySwitch5.Controls.Add(btnClearGearHornMuteDown);
        grpThreeWaySwitch5.Controls.Add(lblGearHornMuteDownBinding);
        grpThreeWaySwitch5.Controls.Add(lblGearHornMuteDownValue);

        // Stacking order (last added docks topmost):
        // grpThreeWaySwitch5, grpThreeWaySwitch4, grpThreeWaySwitch3, grpThreeWaySwitch2, grpThreeWay, grpToggle, grpMomentary
        contentScroll.Controls.Add(grpThreeWaySwitch5);
        contentScroll.Controls.Add(grpThreeWaySwitch4);
        contentScroll.Controls.Add(grpThreeWaySwitch3);
        contentScroll.Controls.Add(grpThreeWaySwitch2);
        contentScroll.Controls.Add(grpThreeWay);
        contentScroll.Controls.Add(grpToggle);
        contentScroll.Controls.Add(grpMomentary);

        // Built after the Lear groups but before the resize hooks and wheel wiring, so
        // WireMouseWheelForwarding also reaches the C-414 controls.
        BuildC414Tab();

        // Tip labels are laid out per-group by LayoutRightTips().
        grpMomentary.SizeChanged += (_, __) => LayoutRightTips();
        // Any group or panel resize re-runs the whole tip layout. It reads only current widths, so
        // repeated calls settle on the same result.
        grpToggle.SizeChanged += (_, __) => LayoutRightTips();
        grpThreeWay.SizeChanged += (_, __) => LayoutRightTips();
        grpThreeWaySwitch2.SizeChanged += (_, __) => LayoutRightTips();
        grpThreeWaySwitch3.SizeChanged += (_, __) => LayoutRightTips();
        grpThreeWaySwitch4.SizeChanged += (_, __) => LayoutRightTips();
        grpThreeWaySwitch5.SizeChanged += (_, __) => LayoutRightTips();
        contentScroll.SizeChanged += (_, __) => LayoutRightTips();
        // Early calls return while grpMomentary still has zero width. The SizeChanged hooks run it
        // again once docking gives it a width.
        LayoutRightTips();

        // Runs last so the recursion reaches every control built above. The ControlAdded hooks
        // cover controls added later.
        WireMouseWheelForwarding(this);
    }

    /// <summary>
    /// Group heights follow the 44 px row pitch. Two rows end at 72 + 30 = 102, plus 24 gives 126.
    /// Seven rows end at 292 + 30 = 322, plus 24 gives 346.
    /// </summary>
    private void BuildC414Tab()
    {
        c414ContentScroll.Dock = DockStyle.Fill;
        c414ContentScroll.AutoScroll = true;
        c414ContentScroll.BackColor = SystemColors.Control;
        c414ContentScroll.Padding = new Padding(10);

        grpC414Momentary.Text = "Momentary Switches";
        grpC414Momentary.Dock = DockStyle.Top;
        grpC414Momentary.Padding = new Padding(10);
        grpC414Momentary.Height = 126;
        // Row keys double as persistence keys and must also appear in C414BindingKeys.
        AddC414BindingRow(grpC414Momentary, "c414_starter_l", "Left Engine Starter", "Located on left pedestal", 28);
        AddC414BindingRow(grpC414Momentary, "c414_starter_r", "Right Engine Starter", "Located on left pedestal", 28 + 44);

        grpC414Toggle.Text = "Toggle Switches";
        grpC414Toggle.Dock = DockStyle.Top;
        grpC414Toggle.Padding = new Padding(10);
        grpC414Toggle.Height = 346;
        AddC414BindingRow(grpC414Toggle, "c414_prop_sync", "Prop Sync Switch", "Located on main pilot panel", 28);
        AddC414BindingRow(grpC414Toggle, "c414_batt_master", "Battery Switch", "Located on left pedestal", 28 + 44);
        AddC414BindingRow(grpC414Toggle, "c414_cabin_heat", "Cabin Heat", "Located on left pedestal", 28 + 88);
        AddC414BindingRow(grpC414Toggle, "c414_stall_vent_heat", "Stall Vent Heat", "Located on left pedestal", 28 + 132);
        AddC414BindingRow(grpC414Toggle, "c414_panel_master", "Main Panel Light Switch", "Located on center pedestal", 28 + 176);
        AddC414BindingRow(grpC414Toggle, "c414_battery_bar", "Battery Bar", "Located on left pedestal", 28 + 220);
        AddC414BindingRow(grpC414Toggle, "c414_magneto_bar", "Magneto Bar", "Located on left pedestal", 28 + 264);

        grpC414ThreeWay.Dock = DockStyle.Top;
        grpC414ThreeWay.Padding = new Padding(10);
        grpC414ThreeWay.Text = "Three-Way Switch 1 - Left Fuel Pump";
        grpC414ThreeWay.Height = 126;
        AddC414BindingRow(grpC414ThreeWay, "c414_left_fuel_low", "Left Fuel Pump Low", "Located on left pedestal", 28);
        AddC414BindingRow(grpC414ThreeWay, "c414_left_fuel_high", "Left Fuel Pump High", "Located on left pedestal", 28 + 44);

        grpC414ThreeWaySwitch2.Dock = DockStyle.Top;
        grpC414ThreeWaySwitch2.Padding = new Padding(10);
        grpC414ThreeWaySwitch2.Text = "Three-Way Switch 2 - Right Fuel Pump";
        grpC414ThreeWaySwitch2.Height = 126;
        AddC414BindingRow(grpC414ThreeWaySwitch2, "c414_right_fuel_low", "Right Fuel Pump Low", "Located on left pedestal", 28);
        AddC414BindingRow(grpC414ThreeWaySwitch2, "c414_right_fuel_high", "Right Fuel Pump High", "Located on left pedestal", 28 + 44);

        // Added in reverse because the last added docks first, at the top; the momentary group
        // therefore ends up at the top of the tab.
        c414ContentScroll.Controls.Add(grpC414ThreeWaySwitch2);
        c414ContentScroll.Controls.Add(grpC414ThreeWay);
        c414ContentScroll.Controls.Add(grpC414Toggle);
        c414ContentScroll.Controls.Add(grpC414Momentary);
    }

    /// <summary>
    /// Creates one C-414 row on the same column grid as the Lear rows and registers its key.
    /// c414Bindings starts at "Unbound", and c414BindingLabels remembers the label to refresh.
    /// </summary>
    private void AddC414BindingRow(Control group, string key, string name, string hint, int y)
    {
        var lblName = new Label
        {
            Text = name,
            AutoSize = true,
            Location = new Point(16, y + 6)
        };

        var btnBind = new Button
        {
            Text = "Bind...",
            Location = new Point(310, y),
            Size = new Size(90, 30)
        };
        // The lambda captures this row's key and name, so each Bind button starts capture for its
        // own row.
        btnBind.Click += (_, __) => BeginC414Capture(key, name);

        var btnClear = new Button
        {
            Text = "Clear",
            Location = new Point(406, y),
            Size = new Size(70, 30)
        };
        // Clearing through SetC414Binding keeps the dictionary and the label in step.
        btnClear.Click += (_, __) => SetC414Binding(key, "Unbound");

        var lblBinding = new Label
        {
            Text = "Bind: Unbound",
            AutoSize = true,
            Location = new Point(490, y + 6)
        };

        // Hint is anchored within the group and resized with it.
        var lblHint = new Label
        {
            Text = hint,
            AutoSize = false,
            Location = new Point(620, y + 6),
            Width = Math.Max(120, group.ClientSize.Width - 638),
            Height = 24,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleRight
        };
        // The tip spans from x 620 to 18 px inside the group's right edge; for a group 1000 px
        // wide that is 1000 − 638 = 362 px. The floor on resize is 80 px, lower than the 120 px
        // used at creation.
        group.SizeChanged += (_, __) =>
        {
            lblHint.Left = 620;
            lblHint.Width = Math.Max(80, group.ClientSize.Width - 638);
        };

        // Loaded values replace this later, through SetC414Binding in ApplyBindingsFromSettings.
        c414Bindings[key] = "Unbound";
        c414BindingLabels[key] = lblBinding;

        group.Controls.Add(lblName);
        group.Controls.Add(btnBind);
        group.Controls.Add(btnClear);
        group.Controls.Add(lblBinding);
        group.Controls.Add(lblHint);
    }

    /// <summary>
    /// Starts capture for a C-414 row. capture is forced to None so EndCapture takes the C-414
    /// branch, and capturePriming makes the next HID report prime state first.
    /// </summary>
    private void BeginC414Capture(string key, string name)
    {
        c414CaptureKey = key;
        c414CaptureName = name;
        capture = CaptureTarget.None;
        capturePriming = true;
        lblLast.Text = "Last: Capturing " + name + "... press a key or joystick button";
    }

    /// <summary>
    /// Stores the text even for a key with no row. When a label exists, it shows the shortened form
    /// from MakeBindingDisplayText.
    /// </summary>
    private void SetC414Binding(string key, string bindingText)
    {
        c414Bindings[key] = bindingText;
        if (c414BindingLabels.TryGetValue(key, out var label))
            label.Text = "Bind: " + MakeBindingDisplayText(bindingText);
    }

    /// <summary>
    /// Unknown keys read as "Unbound". BindingMatches never matches that against joystick text, and
    /// keyboard text never equals it.
    /// </summary>
    private string GetC414Binding(string key)
    {
        return c414Bindings.TryGetValue(key, out var text) ? text : "Unbound";
    }

    /// <summary>
    /// Tries the device-token text first, then the plain "Joystick Button N" text when one is
    /// given, so a C-414 binding saved in either form still fires.
    /// </summary>
    private bool C414BindingMatches(string key, string bindingText, string? legacyBindingText = null)
    {
        var stored = GetC414Binding(key);
        return BindingMatches(bindingText, stored) ||
               (legacyBindingText != null && BindingMatches(legacyBindingText, stored));
    }

    /// <summary>
    /// Thirteen keys, one per row built in BuildC414Tab. This list, not the dictionary, drives
    /// loading and saving.
    /// </summary>
    private static string[] C414BindingKeys()
    {
        return new[]
        {
            "c414_starter_l", "c414_starter_r", "c414_prop_sync", "c414_batt_master",
            "c414_cabin_heat", "c414_stall_vent_heat", "c414_panel_master",
            "c414_battery_bar", "c414_magneto_bar", "c414_left_fuel_low",
            "c414_left_fuel_high", "c414_right_fuel_low", "c414_right_fuel_high"
        };
    }

    /// <summary>
    /// Places the right-hand tips group by group. The column starts at x 620 or 20 px right of the
    /// widest "Bind:" label, whichever is larger, and runs to 18 px from the group's edge, with at
    /// least 80 px. Example: a label ending at 640 gives left 660, and in a 1000 px group the width
    /// is 1000 − 660 − 18 = 322.
    /// </summary>
    private void LayoutRightTips()
    {
        // Each group computes its own tip column from its width and its binding labels.
        if (grpMomentary == null || grpMomentary.ClientSize.Width <= 0) return;

        // Compute the right-side locations for Lear controls.
        int labelRight = 620;
        labelRight = Math.Max(labelRight, lblSteerOnBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblManuvRpBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblPitchSyncBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblHalfBankBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblAltSelectBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblGoAroundBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblApLightTestBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblApModeTestBinding.Right + 20);
        labelRight = Math.Max(labelRight, lblSteerLockBinding.Right + 20);

        int maxTipWidth = Math.Max(80, grpMomentary.ClientSize.Width - labelRight - 18);

        // Apply the momentary group layout to all momentary tips.
        ApplyTipLayout(lblSteerOnValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblManuvRpValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblPitchSyncValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblHalfBankValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblAltSelectValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblGoAroundValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblApLightTestValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblApModeTestValue, labelRight, maxTipWidth);
        ApplyTipLayout(lblSteerLockValue, labelRight, maxTipWidth);

        // Each later group gets its own column, so a long binding in one group does not push the
        // tips in the others.
        if (grpToggle != null && grpToggle.ClientSize.Width > 0)
        {
            int labelRightToggle = 620;
            labelRightToggle = Math.Max(labelRightToggle, lblBatt1Binding.Right + 20);
            labelRightToggle = Math.Max(labelRightToggle, lblBatt2Binding.Right + 20);
            int maxTipWidthToggle = Math.Max(80, grpToggle.ClientSize.Width - labelRightToggle - 18);
            ApplyTipLayout(lblBatt1Value, labelRightToggle, maxTipWidthToggle);
            ApplyTipLayout(lblBatt2Value, labelRightToggle, maxTipWidthToggle);
        }

        if (grpThreeWay != null && grpThreeWay.ClientSize.Width > 0)
        {
            int labelRight3 = 620;
            labelRight3 = Math.Max(labelRight3, lblGenLBinding.Right + 20);
            labelRight3 = Math.Max(labelRight3, lblStartLBinding.Right + 20);
            int maxTipWidth3 = Math.Max(80, grpThreeWay.ClientSize.Width - labelRight3 - 18);
            ApplyTipLayout(lblGenLValue, labelRight3, maxTipWidth3);
            ApplyTipLayout(lblStartLValue, labelRight3, maxTipWidth3);
        }

        if (grpThreeWaySwitch2 != null && grpThreeWaySwitch2.ClientSize.Width > 0)
        {
            int labelRight2 = 620;
            labelRight2 = Math.Max(labelRight2, lblGenRBinding.Right + 20);
            labelRight2 = Math.Max(labelRight2, lblStartRBinding.Right + 20);
            int maxTipWidth2 = Math.Max(80, grpThreeWaySwitch2.ClientSize.Width - labelRight2 - 18);
            ApplyTipLayout(lblGenRValue, labelRight2, maxTipWidth2);
            ApplyTipLayout(lblStartRValue, labelRight2, maxTipWidth2);
        }

        if (grpThreeWaySwitch3 != null && grpThreeWaySwitch3.ClientSize.Width > 0)
        {
            int labelRightE = 620;
            labelRightE = Math.Max(labelRightE, lblEmerBattOnBinding.Right + 20);
            labelRightE = Math.Max(labelRightE, lblEmerBattOffBinding.Right + 20);
            int maxTipWidthE = Math.Max(80, grpThreeWaySwitch3.ClientSize.Width - labelRightE - 18);
            ApplyTipLayout(lblEmerBattOnValue, labelRightE, maxTipWidthE);
            ApplyTipLayout(lblEmerBattOffValue, labelRightE, maxTipWidthE);
        }

        if (grpThreeWaySwitch4 != null && grpThreeWaySwitch4.ClientSize.Width > 0)
        {
            int labelRightE = 620;
            labelRightE = Math.Max(labelRightE, lblApPitchUpBinding.Right + 20);
            labelRightE = Math.Max(labelRightE, lblApPitchDownBinding.Right + 20);
            int maxTipWidthE = Math.Max(80, grpThreeWaySwitch4.ClientSize.Width - labelRightE - 18);
            ApplyTipLayout(lblApPitchUpValue, labelRightE, maxTipWidthE);
            ApplyTipLayout(lblApPitchDownValue, labelRightE, maxTipWidthE);
        }

        if (grpThreeWaySwitch5 != null && grpThreeWaySwitch5.ClientSize.Width > 0)
        {
            int labelRightE = 620;
            labelRightE = Math.Max(labelRightE, lblGearHornTestUpBinding.Right + 20);
            labelRightE = Math.Max(labelRightE, lblGearHornMuteDownBinding.Right + 20);
            int maxTipWidthE = Math.Max(80, grpThreeWaySwitch5.ClientSize.Width - labelRightE - 18);
            ApplyTipLayout(lblGearHornTestUpValue, labelRightE, maxTipWidthE);
            ApplyTipLayout(lblGearHornMuteDownValue, labelRightE, maxTipWidthE);
        }
    }

    /// <summary>
    /// With AutoSize off, a fixed width plus right alignment pushes short hints to the right edge.
    /// The right anchor then widens the tip with its group. Copying the parent's back colour keeps
    /// the wider label from showing a different fill.
    /// </summary>
    private static void ApplyTipLayout(Label tip, int left, int width)
    {
        if (tip == null) return;
        tip.AutoSize = false;
        tip.Left = left;
        tip.Width = width;
        tip.Height = Math.Max(tip.Height, 24);
        tip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tip.TextAlign = ContentAlignment.MiddleRight;
        tip.BackColor = tip.Parent?.BackColor ?? SystemColors.Control;
    }



    /// <summary>
    /// Starts capture for a Lear row and clears any pending C-414 capture, so EndCapture writes to
    /// the Lear field. The next HID report only primes state unless it already carries a capture.
    /// </summary>
    private void BeginCapture(CaptureTarget target)
    {
        capture = target;
        // Clearing a pending C-414 capture makes EndCapture bind the Lear target.
        c414CaptureKey = null;
        capturePriming = true;
        // Status prompt naming the row. SteerOn is prompted as "Master Reset", the same name
        // WriteSteerOn reports.
        lblLast.Text = target switch
        {
            CaptureTarget.SteerOn => "Last: Capturing Master Reset... press a key or joystick button",
            CaptureTarget.ManuvRp => "Last: Capturing MANUV Roll Pitch... press a key or joystick button",
            CaptureTarget.PitchSync => "Last: Capturing Pitch Sync... press a key or joystick button",
            CaptureTarget.SteerLock => "Last: Capturing Steer Lock... press a key or joystick button",
            CaptureTarget.HalfBank => "Last: Capturing Half Bank... press a key or joystick button",
            CaptureTarget.AltSelect => "Last: Capturing Altitude Select... press a key or joystick button",
            CaptureTarget.GoAround => "Last: Capturing Go Around... press a key or joystick button",
            CaptureTarget.ApLightTest => "Last: Capturing Autopilot Light Test... press a key or joystick button",
            CaptureTarget.ApModeTest => "Last: Capturing Autopilot Mode Test... press a key or joystick button",
            CaptureTarget.Batt1 => "Last: Capturing Battery 1... press a key or joystick button",
            CaptureTarget.Batt2 => "Last: Capturing Battery 2... press a key or joystick button",
            CaptureTarget.GenL => "Last: Capturing Left Generator... press a key or joystick button",
            CaptureTarget.StartL => "Last: Capturing Left Starter... press a key or joystick button",
            CaptureTarget.GenR => "Last: Capturing Right Generator... press a key or joystick button",
            CaptureTarget.StartR => "Last: Capturing Right Starter... press a key or joystick button",
            CaptureTarget.EmerBattOn => "Last: Capturing Emergency Battery ON... press a key or joystick button",
            CaptureTarget.EmerBattOff => "Last: Capturing Emergency Battery OFF... press a key or joystick button",
            CaptureTarget.ApPitchUp => "Last: Capturing AP Pitch Ref Up... press a key or joystick button",
            CaptureTarget.ApPitchDown => "Last: Capturing AP Pitch Ref Down... press a key or joystick button",
            CaptureTarget.GearHornTestUp => "Last: Capturing Gear Horn Test Up... press a key or joystick button",
            CaptureTarget.GearHornMuteDown => "Last: Capturing Gear Horn Mute Down... press a key or joystick button",
            _ => "Last: Capturing..."
        };
    }

    /// <summary>
    /// Finishes whichever capture is pending. A pending C-414 key wins and is cleared together with
    /// capture. Otherwise the field chosen by capture receives the text, and its label shows the
    /// shortened form.
    /// </summary>
    private void EndCapture(string bindingText)
    {
        if (c414CaptureKey != null)
        {
            SetC414Binding(c414CaptureKey, bindingText);
            lblLast.Text = "Last: Bound " + c414CaptureName + " to " + MakeBindingDisplayText(bindingText);
            c414CaptureKey = null;
            c414CaptureName = string.Empty;
            capture = CaptureTarget.None;
            return;
        }

        if (capture == CaptureTarget.SteerOn)
        {
            steerOnBinding = bindingText;
            lblSteerOnBinding.Text = "Bind: " + MakeBindingDisplayText(steerOnBinding);
        }
        else if (capture == CaptureTarget.ManuvRp)
        {
            manuvRpBinding = bindingText;
            lblManuvRpBinding.Text = "Bind: " + MakeBindingDisplayText(manuvRpBinding);
        }
        else if (capture == CaptureTarget.PitchSync)
        {
            pitchSyncBinding = bindingText;
            lblPitchSyncBinding.Text = "Bind: " + MakeBindingDisplayText(pitchSyncBinding);
        }
        else if (capture == CaptureTarget.SteerLock)
        {
            steerLockBinding = bindingText;
            lblSteerLockBinding.Text = "Bind: " + MakeBindingDisplayText(steerLockBinding);
        }
        else if (capture == CaptureTarget.HalfBank)
        {
            halfBankBinding = bindingText;
            lblHalfBankBinding.Text = "Bind: " + MakeBindingDisplayText(halfBankBinding);
        }
        else if (capture == CaptureTarget.AltSelect)
        {
            altSelectBinding = bindingText;
            lblAltSelectBinding.Text = "Bind: " + MakeBindingDisplayText(altSelectBinding);
        }
        else if (capture == CaptureTarget.GoAround)
        {
            goAroundBinding = bindingText;
            lblGoAroundBinding.Text = "Bind: " + MakeBindingDisplayText(goAroundBinding);
        }
        else if (capture == CaptureTarget.ApLightTest)
        {
            apLightTestBinding = bindingText;
            lblApLightTestBinding.Text = "Bind: " + MakeBindingDisplayText(apLightTestBinding);
        }
        else if (capture == CaptureTarget.ApModeTest)
        {
            apModeTestBinding = bindingText;
            lblApModeTestBinding.Text = "Bind: " + MakeBindingDisplayText(apModeTestBinding);
        }
        else if (capture == CaptureTarget.Batt1)
        {
            batt1Binding = bindingText;
            lblBatt1Binding.Text = "Bind: " + MakeBindingDisplayText(batt1Binding);
        }
        else if (capture == CaptureTarget.Batt2)
        {
            batt2Binding = bindingText;
            lblBatt2Binding.Text = "Bind: " + MakeBindingDisplayText(batt2Binding);
        }
        else if (capture == CaptureTarget.GenL)
        {
            genLBinding = bindingText;
            lblGenLBinding.Text = "Bind: " + MakeBindingDisplayText(genLBinding);
        }
        else if (capture == CaptureTarget.StartL)
        {
            startLBinding = bindingText;
            lblStartLBinding.Text = "Bind: " + MakeBindingDisplayText(startLBinding);
        }
        else if (capture == CaptureTarget.GenR)
        {
            genRBinding = bindingText;
            lblGenRBinding.Text = "Bind: " + MakeBindingDisplayText(genRBinding);
        }
        else if (capture == CaptureTarget.StartR)
        {
            startRBinding = bindingText;
            lblStartRBinding.Text = "Bind: " + MakeBindingDisplayText(startRBinding);
        }
        else if (capture == CaptureTarget.EmerBattOn)
        {
            emerBattOnBinding = bindingText;
            lblEmerBattOnBinding.Text = "Bind: " + MakeBindingDisplayText(emerBattOnBinding);
        }
        else if (capture == CaptureTarget.EmerBattOff)
        {
            emerBattOffBinding = bindingText;
            lblEmerBattOffBinding.Text = "Bind: " + MakeBindingDisplayText(emerBattOffBinding);
        }
        else if (capture == CaptureTarget.ApPitchUp)
        {
            apPitchUpBinding = bindingText;
            lblApPitchUpBinding.Text = "Bind: " + MakeBindingDisplayText(apPitchUpBinding);
        }
        else if (capture == CaptureTarget.ApPitchDown)
        {
            apPitchDownBinding = bindingText;
            lblApPitchDownBinding.Text = "Bind: " + MakeBindingDisplayText(apPitchDownBinding);
        }
        else if (capture == CaptureTarget.GearHornTestUp)
        {
            gearHornTestUpBinding = bindingText;
            lblGearHornTestUpBinding.Text = "Bind: " + MakeBindingDisplayText(gearHornTestUpBinding);
        }
        else if (capture == CaptureTarget.GearHornMuteDown)
        {
            gearHornMuteDownBinding = bindingText;
            lblGearHornMuteDownBinding.Text = "Bind: " + MakeBindingDisplayText(gearHornMuteDownBinding);
        }

        // The status line shows the full stored text, not the shortened display form.
        lblLast.Text = "Last: Bound " + bindingText;
        capture = CaptureTarget.None;
    }

    /// <summary>
    /// Right-aligns the version label and update link 10 px from the right edge, never left of x
    /// 10, and centres the Connect button. lblLast then stretches to 10 px short of whichever
    /// right-hand label starts further left. Example: a 1080 px bar and a 170 px button place the
    /// button at (1080 − 170) / 2 = 455.
    /// </summary>
    private void PositionBottomBarControls()
    {
        // Keep version label at far bottom-right
        int versionX = bottomBar.ClientSize.Width - 10 - lblVersion.PreferredWidth;
        if (versionX < 10) versionX = 10;
        lblVersion.Location = new Point(versionX, bottomBar.ClientSize.Height - 26);

        int updateX = bottomBar.ClientSize.Width - 10 - lnkUpdateAvailable.PreferredWidth;
        if (updateX < 10) updateX = 10;
        lnkUpdateAvailable.Location = new Point(updateX, bottomBar.ClientSize.Height - 50);

        // Center the Connect button horizontally near the top
        int buttonX = Math.Max(10, (bottomBar.ClientSize.Width - btnConnectSim.Width) / 2);
        btnConnectSim.Location = new Point(buttonX, 10);

        // Available space for the last raw payload line (between status and bottom-right links)
        int availableRight = Math.Min(versionX, updateX) - 10;
        int labelWidth = Math.Max(100, availableRight - lblLast.Left);
        lblLast.Size = new Size(labelWidth, 24);
    }

    /// <summary>
    /// Fetches the feed, then shows the link when the server version is newer and hides it
    /// otherwise. Any failure leaves the link as it was, and the running flag stops overlapping
    /// checks.
    /// </summary>
    private async Task CheckForBindingUpdateAsync()
    {
        if (updateCheckRunning) return;
        updateCheckRunning = true;
        try
        {
            // The environment override is read on every check, so it can change while the app
            // runs.
            using var response = await UpdateHttp.GetAsync(Environment.GetEnvironmentVariable("CALTANO_UPDATE_URL") ?? BindingLatestUrl);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync();
            var info = await JsonSerializer.DeserializeAsync<BindingUpdateInfo>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A feed missing either field counts as no update and clears any pending one.
            if (info is null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                HideBindingUpdateLink();
                return;
            }

            if (IsServerVersionNewer(info.Version, LocalAppVersion))
            {
                pendingUpdate = info;
                lnkUpdateAvailable.Text = "New version available - click here to download";
                lnkUpdateAvailable.Visible = true;
                PositionBottomBarControls();
            }
            else
            {
                HideBindingUpdateLink();
            }
        }
        catch
        {
            // Must never block bindings.
        }
        finally
        {
            updateCheckRunning = false;
        }
    }

    private void HideBindingUpdateLink()
    {
        pendingUpdate = null;
        lnkUpdateAvailable.Visible = false;
        PositionBottomBarControls();
    }

    /// <summary>
    /// Downloads the pending update into the user's Downloads folder and opens that folder. The
    /// link is disabled and relabelled meanwhile, and the finally block restores it whatever the
    /// outcome.
    /// </summary>
    private async Task DownloadPendingUpdateAsync()
    {
        if (pendingUpdate is null || string.IsNullOrWhiteSpace(pendingUpdate.DownloadUrl) || updateDownloadRunning)
            return;

        updateDownloadRunning = true;
        lnkUpdateAvailable.Enabled = false;
        var oldLinkText = lnkUpdateAvailable.Text;
        lnkUpdateAvailable.Text = "Downloading update...";
        PositionBottomBarControls();

        try
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);

            // The server-supplied name is reduced to a bare file name. A blank name falls back to
            // one built from Version, and a missing .zip extension is added, so "setup" becomes
            // "setup.zip".
            var fileName = SanitizeFileName(pendingUpdate.FileName);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"CaltaNo.Universal.Bindings.{pendingUpdate.Version}.zip";
            if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                fileName += ".zip";

            // Picks a free name so an earlier download with the same name is not overwritten.
            var targetPath = GetAvailableDownloadPath(Path.Combine(downloads, fileName));

            using var response = await UpdateHttp.GetAsync(pendingUpdate.DownloadUrl);
            response.EnsureSuccessStatusCode();

            // CreateNew throws if the file appeared after the existence check; that failure lands
            // in the catch block and is shown in lblLast.
            using (var fs = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(fs);
            }

            lblLast.Text = "Downloaded update: " + targetPath;
            // Shell-executing a folder path opens it in the file manager.
            Process.Start(new ProcessStartInfo
            {
                FileName = downloads,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            lblLast.Text = "Update download failed: " + ex.Message;
        }
        finally
        {
            lnkUpdateAvailable.Text = oldLinkText;
            lnkUpdateAvailable.Enabled = true;
            updateDownloadRunning = false;
            PositionBottomBarControls();
        }
    }

    /// <summary>
    /// Text that will not parse on either side counts as not newer, so a bad feed hides the link.
    /// Example: "v1.9" becomes 1.9.0, which is greater than 1.8.0, while "1.8" becomes 1.8.0 and is
    /// not newer.
    /// </summary>
    private static bool IsServerVersionNewer(string serverVersion, string localVersion)
    {
        if (!TryParseVersion(serverVersion, out var serverV) || !TryParseVersion(localVersion, out var localV))
            return false;
        return serverV > localV;
    }

    /// <summary>
    /// Trims the text, drops one leading v, and appends ".0" until there are three dot-separated
    /// parts, so "v2" becomes "2.0.0". Empty input grows to ".0.0.0", which Version.TryParse
    /// rejects, so the result is false.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            text = text[1..];

        var parts = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
        while (parts.Length < 3)
        {
            text += ".0";
            parts = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
        }

        return Version.TryParse(text, out version!);
    }

    /// <summary>
    /// Path.GetFileName drops any directory part, so only a bare name is combined with the
    /// Downloads path. Null gives an empty name, and each invalid file-name character becomes '_'.
    /// </summary>
    private static string SanitizeFileName(string? value)
    {
        var name = Path.GetFileName(value ?? string.Empty);
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Returns the path unchanged if no file exists there. Otherwise it tries "name (1).zip" up to
    /// "name (999).zip", then falls back to a name_yyyyMMdd_HHmmss suffix.
    /// </summary>
    private static string GetAvailableDownloadPath(string path)
    {
        if (!File.Exists(path))
            return path;

        var dir = Path.GetDirectoryName(path) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        for (int i = 1; i < 1000; i++)
        {
            var next = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(next))
                return next;
        }

        return Path.Combine(dir, $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
    }

    /// <summary>
    /// Owner-draws each tab header. The selected tab gets a green fill and a 2 px light border; the
    /// others get dark grey with a 1.4 px border. Text is white and centred, with an ellipsis when
    /// it does not fit.
    /// </summary>
    private void AircraftTabs_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tabs || e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
        var page = tabs.TabPages[e.Index];
        var rect = tabs.GetTabRect(e.Index);
        rect.Inflate(-2, -2);

        bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        var fill = selected ? Color.FromArgb(44, 95, 58) : Color.FromArgb(52, 52, 52);
        var border = selected ? Color.FromArgb(80, 220, 120) : Color.FromArgb(92, 92, 92);
        var textColor = Color.White;

        using var fillBrush = new SolidBrush(fill);
        using var borderPen = new Pen(border, selected ? 2f : 1.4f);
        e.Graphics.FillRectangle(fillBrush, rect);
        e.Graphics.DrawRectangle(borderPen, rect);

        var textRect = Rectangle.Inflate(rect, -10, -4);
        TextRenderer.DrawText(e.Graphics, page.Text, tabs.Font, textRect, textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        e.DrawFocusRectangle();
    }

    /// <summary>
    /// While either bridge reports a connection the button is disabled, so it can only start a
    /// retry while disconnected.
    /// </summary>
    private void RefreshSimStatus()
    {
        bool ok = IsSimConnected();
        lblSimStatus.Text = ok ? "SimConnect: Connected" : "SimConnect: Not connected";
        btnConnectSim.Text = ok ? "Connected" : "Connect to Sim";
        btnConnectSim.Enabled = !ok;
    }

    /// <summary>
    /// A connection on either bridge counts as connected.
    /// </summary>
    private bool IsSimConnected()
    {
        return (native?.IsConnected ?? false) || managed.IsConnected;
    }

    /// <summary>
    /// Tries the managed bridge, then the native one. Both attempts run even when the first
    /// succeeds, so both bridges can be connected at once, and WndProc pumps both. Failures are
    /// ignored and left to the retry timer or the Connect button.
    /// </summary>
    private void EnsureSimConnected()
    {
        if (IsSimConnected())
            return;

        // Preferred path: managed SimConnect
        try
        {
            managed.Connect(Handle, WM_USER_SIMCONNECT);
        }
        catch
        {
            // ignore and let native attempt if available
        }

        // Fallback: native bridge
        try
        {
            if (native == null)
            {
                // Created once; later retries reuse it with the same handle and message id.
                native = new SimConnectBridge(Handle, (uint)WM_USER_SIMCONNECT);
            }
            native.Connect("CaltaNo Universal Bindings");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Reconnects only while disconnected; otherwise it just refreshes the status text.
    /// </summary>
    private void SimConnectRetryTimer_Tick(object? sender, EventArgs e)
    {
        if (IsSimConnected())
        {
            RefreshSimStatus();
            return;
        }

        EnsureSimConnected();
        RefreshSimStatus();
    }

    private void RefreshPreview()
    {
    }

   

    /// <summary>
    /// Hooks mouse-wheel forwarding on a control and its whole subtree. Removing each handler
    /// before adding it keeps one subscription per control, even when a control is reached twice,
    /// once by the initial walk and once through ControlAdded.
    /// </summary>
    private void WireMouseWheelForwarding(Control root)
    {
        if (root == null)
            return;

        root.MouseWheel -= ForwardMouseWheelToActiveScrollPanel;
        root.MouseWheel += ForwardMouseWheelToActiveScrollPanel;
        root.ControlAdded -= MouseWheelRoot_ControlAdded;
        root.ControlAdded += MouseWheelRoot_ControlAdded;

        foreach (Control child in root.Controls)
            WireMouseWheelForwarding(child);
    }

    /// <summary>
    /// Controls added after BuildUI get the same forwarding.
    /// </summary>
    private void MouseWheelRoot_ControlAdded(object? sender, ControlEventArgs e)
    {
        if (e.Control != null)
            WireMouseWheelForwarding(e.Control);
    }

    /// <summary>
    /// Scrolls the selected tab's panel by one fixed step per wheel event, whatever control is
    /// under the pointer. A step is 24 px per system scroll line, or 3 lines if the setting is zero
    /// or less. With 3 lines, one notch up from y 100 lands at 100 − 72 = 28, clamped to
    /// 0..maxScroll. Only the sign of Delta is used.
    /// </summary>
    private void ForwardMouseWheelToActiveScrollPanel(object? sender, MouseEventArgs e)
    {
        var target = aircraftTabs.SelectedTab == tabC414Chancellor2024 ? c414ContentScroll : contentScroll;

        if (target == null || !target.Visible)
            return;

        int maxScroll = Math.Max(
            0,
            target.DisplayRectangle.Height - target.ClientSize.Height
        );

        if (maxScroll <= 0)
            return;

        int systemLines = SystemInformation.MouseWheelScrollLines;
        if (systemLines <= 0) systemLines = 3;

        int pixelsPerStep = Math.Max(24, 24 * systemLines);

        // AutoScrollPosition reads back negative, so it is negated here; the setter takes the
        // positive offset.
        int currentY = -target.AutoScrollPosition.Y;
        int deltaSteps = Math.Sign(e.Delta);

        int newY = currentY - (deltaSteps * pixelsPerStep);

        if (newY < 0)
            newY = 0;
        if (newY > maxScroll)
            newY = maxScroll;

        target.AutoScrollPosition = new Point(0, newY);

        // Marking the event handled stops the control's own wheel handling from scrolling a second
        // time.
        if (e is HandledMouseEventArgs h)
            h.Handled = true;
    }

    // ---------------------------
    // Settings <-> UI
    // ---------------------------
    private void ApplySettingsToUi(UserSettings s)
    {
        // Restores saved bounds only when both width and height exist, switching to manual
        // placement; location is applied only when both X and Y exist. The maximised state is
        // applied last, so the saved bounds become the restore size.
        if (s.WindowW is not null && s.WindowH is not null)
        {
            StartPosition = FormStartPosition.Manual;

            if (s.WindowX is not null && s.WindowY is not null)
                Location = new Point(s.WindowX.Value, s.WindowY.Value);

            Size = new Size(s.WindowW.Value, s.WindowH.Value);
        }

        if (s.WindowMaximized)
            WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// RestoreBounds is used while maximised or minimised, so the normal size and position are
    /// saved rather than the maximised ones.
    /// </summary>
    private void CaptureUiToSettings(UserSettings s)
    {
        s.WindowMaximized = (WindowState == FormWindowState.Maximized);

        var b = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;

        s.WindowX = b.X;
        s.WindowY = b.Y;
        s.WindowW = b.Width;
        s.WindowH = b.Height;
    }

    /// <summary>
    /// Copies saved binding text onto the Lear fields and labels; missing or blank entries keep the
    /// "Unbound" default. These settings key names must match those in CaptureBindingsToSettings.
    /// </summary>
    private void ApplyBindingsFromSettings(UserSettings s)
    {
        if (s.Bindings.TryGetValue("momentary_steer_on", out var steerOnText) && !string.IsNullOrWhiteSpace(steerOnText))
        {
            steerOnBinding = steerOnText;
            lblSteerOnBinding.Text = "Bind: " + MakeBindingDisplayText(steerOnBinding);
        }

        if (s.Bindings.TryGetValue("momentary_manuv_roll_pitch", out var manuvRpText) && !string.IsNullOrWhiteSpace(manuvRpText))
        {
            manuvRpBinding = manuvRpText;
            lblManuvRpBinding.Text = "Bind: " + MakeBindingDisplayText(manuvRpBinding);
        }

        if (s.Bindings.TryGetValue("momentary_pitch_sync", out var pitchSyncText) && !string.IsNullOrWhiteSpace(pitchSyncText))
        {
            pitchSyncBinding = pitchSyncText;
            lblPitchSyncBinding.Text = "Bind: " + MakeBindingDisplayText(pitchSyncBinding);
        }

        if (s.Bindings.TryGetValue("momentary_steer_lock", out var steerLockText) && !string.IsNullOrWhiteSpace(steerLockText))
        {
            steerLockBinding = steerLockText;
            lblSteerLockBinding.Text = "Bind: " + MakeBindingDisplayText(steerLockBinding);
        }

        if (s.Bindings.TryGetValue("momentary_half_bank", out var halfBankText) && !string.IsNullOrWhiteSpace(halfBankText))
        {
            halfBankBinding = halfBankText;
            lblHalfBankBinding.Text = "Bind: " + MakeBindingDisplayText(halfBankBinding);
        }

        if (s.Bindings.TryGetValue("momentary_alt_select", out var altSelectText) && !string.IsNullOrWhiteSpace(altSelectText))
        {
            altSelectBinding = altSelectText;
            lblAltSelectBinding.Text = "Bind: " + MakeBindingDisplayText(altSelectBinding);
        }

        if (s.Bindings.TryGetValue("momentary_go_around", out var goAroundText) && !string.IsNullOrWhiteSpace(goAroundText))
        {
            goAroundBinding = goAroundText;
            lblGoAroundBinding.Text = "Bind: " + MakeBindingDisplayText(goAroundBinding);
        }

        if (s.Bindings.TryGetValue("momentary_ap_light_test", out var apLightTestText) && !string.IsNullOrWhiteSpace(apLightTestText))
        {
            apLightTestBinding = apLightTestText;
            lblApLightTestBinding.Text = "Bind: " + MakeBindingDisplayText(apLightTestBinding);
        }

        if (s.Bindings.TryGetValue("momentary_ap_mode_test", out var apModeTestText) && !string.IsNullOrWhiteSpace(apModeTestText))
        {
            apModeTestBinding = apModeTestText;
            lblApModeTestBinding.Text = "Bind: " + MakeBindingDisplayText(apModeTestBinding);
        }

        if (s.Bindings.TryGetValue("toggle_batt1", out var batt1Text) && !string.IsNullOrWhiteSpace(batt1Text))
        {
            batt1Binding = batt1Text;
            lblBatt1Binding.Text = "Bind: " + MakeBindingDisplayText(batt1Binding);
        }

        if (s.Bindings.TryGetValue("toggle_batt2", out var batt2Text) && !string.IsNullOrWhiteSpace(batt2Text))
        {
            batt2Binding = batt2Text;
            lblBatt2Binding.Text = "Bind: " + MakeBindingDisplayText(batt2Binding);
        }

        if (s.Bindings.TryGetValue("threeway_gen_l", out var genLText) && !string.IsNullOrWhiteSpace(genLText))
        {
            genLBinding = genLText;
            lblGenLBinding.Text = "Bind: " + MakeBindingDisplayText(genLBinding);
        }

        if (s.Bindings.TryGetValue("threeway_start_l", out var startLText) && !string.IsNullOrWhiteSpace(startLText))
        {
            startLBinding = startLText;
            lblStartLBinding.Text = "Bind: " + MakeBindingDisplayText(startLBinding);
        }

        if (s.Bindings.TryGetValue("threeway_gen_r", out var genRText) && !string.IsNullOrWhiteSpace(genRText))
        {
            genRBinding = genRText;
            lblGenRBinding.Text = "Bind: " + MakeBindingDisplayText(genRBinding);
        }

        if (s.Bindings.TryGetValue("threeway_start_r", out var startRText) && !string.IsNullOrWhiteSpace(startRText))
        {
            startRBinding = startRText;
            lblStartRBinding.Text = "Bind: " + MakeBindingDisplayText(startRBinding);
        }

        if (s.Bindings.TryGetValue("threeway_emer_on", out var emerOnText) && !string.IsNullOrWhiteSpace(emerOnText))
        {
            emerBattOnBinding = emerOnText;
            lblEmerBattOnBinding.Text = "Bind: " + MakeBindingDisplayText(emerBattOnBinding);
        }

        if (s.Bindings.TryGetValue("threeway_emer_off", out var emerOffText) && !string.IsNullOrWhiteSpace(emerOffText))
        {
            emerBattOffBinding = emerOffText;
            lblEmerBattOffBinding.Text = "Bind: " + MakeBindingDisplayText(emerBattOffBinding);
        }

        if (s.Bindings.TryGetValue("threeway_ap_pitch_up", out var apPitchUpText) && !string.IsNullOrWhiteSpace(apPitchUpText))
        {
            apPitchUpBinding = apPitchUpText;
            lblApPitchUpBinding.Text = "Bind: " + MakeBindingDisplayText(apPitchUpBinding);
        }

        if (s.Bindings.TryGetValue("threeway_ap_pitch_down", out var apPitchDownText) && !string.IsNullOrWhiteSpace(apPitchDownText))
        {
            apPitchDownBinding = apPitchDownText;
            lblApPitchDownBinding.Text = "Bind: " + MakeBindingDisplayText(apPitchDownBinding);
        }

        if (s.Bindings.TryGetValue("threeway_gear_horn_test_up", out var gearHornTestUpText) && !string.IsNullOrWhiteSpace(gearHornTestUpText))
        {
            gearHornTestUpBinding = gearHornTestUpText;
            lblGearHornTestUpBinding.Text = "Bind: " + MakeBindingDisplayText(gearHornTestUpBinding);
        }

        if (s.Bindings.TryGetValue("threeway_gear_horn_mute_down", out var gearHornMuteDownText) && !string.IsNullOrWhiteSpace(gearHornMuteDownText))
        {
            gearHornMuteDownBinding = gearHornMuteDownText;
            lblGearHornMuteDownBinding.Text = "Bind: " + MakeBindingDisplayText(gearHornMuteDownBinding);
        }
        else if (s.Bindings.TryGetValue("momentary_gear_horn_mute", out var legacyGearHornMuteText) && !string.IsNullOrWhiteSpace(legacyGearHornMuteText))
        {
            // Reached only when threeway_gear_horn_mute_down is missing or blank; the
            // momentary_gear_horn_mute text then fills the mute-down row.
            gearHornMuteDownBinding = legacyGearHornMuteText;
            lblGearHornMuteDownBinding.Text = "Bind: " + MakeBindingDisplayText(gearHornMuteDownBinding);
        }

        // C-414 entries are read for exactly the keys in C414BindingKeys, and blank values are
        // skipped.
        foreach (var key in C414BindingKeys())
        {
            if (s.Bindings.TryGetValue(key, out var c414Text) && !string.IsNullOrWhiteSpace(c414Text))
                SetC414Binding(key, c414Text);
        }
    }

    /// <summary>
    /// Writes every Lear field and every C-414 key, including "Unbound", so cleared bindings
    /// overwrite earlier saved ones. The momentary_gear_horn_mute entry read during loading is
    /// neither written nor removed here.
    /// </summary>
    private void CaptureBindingsToSettings(UserSettings s)
    {
        s.Bindings["momentary_steer_on"] = steerOnBinding;
        s.Bindings["momentary_manuv_roll_pitch"] = manuvRpBinding;
        s.Bindings["momentary_pitch_sync"] = pitchSyncBinding;
        s.Bindings["momentary_steer_lock"] = steerLockBinding;
        s.Bindings["momentary_half_bank"] = halfBankBinding;
        s.Bindings["momentary_alt_select"] = altSelectBinding;
        s.Bindings["momentary_go_around"] = goAroundBinding;
        s.Bindings["momentary_ap_light_test"] = apLightTestBinding;
        s.Bindings["momentary_ap_mode_test"] = apModeTestBinding;

        s.Bindings["toggle_batt1"] = batt1Binding;
        s.Bindings["toggle_batt2"] = batt2Binding;

        s.Bindings["threeway_gen_l"] = genLBinding;
        s.Bindings["threeway_start_l"] = startLBinding;
        s.Bindings["threeway_gen_r"] = genRBinding;
        s.Bindings["threeway_start_r"] = startRBinding;

        s.Bindings["threeway_emer_on"] = emerBattOnBinding;
        s.Bindings["threeway_emer_off"] = emerBattOffBinding;

        s.Bindings["threeway_ap_pitch_up"] = apPitchUpBinding;
        s.Bindings["threeway_ap_pitch_down"] = apPitchDownBinding;

        s.Bindings["threeway_gear_horn_test_up"] = gearHornTestUpBinding;
        s.Bindings["threeway_gear_horn_mute_down"] = gearHornMuteDownBinding;

        foreach (var key in C414BindingKeys())
            s.Bindings[key] = GetC414Binding(key);
    }

    /// <summary>
    /// Builds the device part of a joystick binding. The device name is reduced to
    /// "VIDxxxx_PIDxxxx" when possible; otherwise the full name is kept. A device with no name, or
    /// a failed lookup, gets "HANDLE_" plus the handle in hex. Each result is cached per handle.
    /// </summary>
    private string GetDeviceToken(IntPtr device)
    {
        // A zero handle gives "UNKNOWN" and is not cached.
        if (device == IntPtr.Zero)
            return "UNKNOWN";

        // A cached blank token is ignored and recomputed.
        if (_deviceTokenCache.TryGetValue(device, out var cached) && !string.IsNullOrWhiteSpace(cached))
            return cached;

        string token;

        try
        {
            uint size = 0;
            // The first call, with a null buffer, only reports the needed size.
            _ = RawInputInterop.GetRawInputDeviceInfo(device, RawInputInterop.RIDI_DEVICENAME, IntPtr.Zero, ref size);

            if (size > 0)
            {
                var sb = new System.Text.StringBuilder((int)size);
                _ = RawInputInterop.GetRawInputDeviceInfo(device, RawInputInterop.RIDI_DEVICENAME, sb, ref size);

                var raw = sb.ToString();
                // Example: a device name containing "VID_1234&PID_abcd" gives "VID1234_PIDABCD".
                token = ExtractVidPidToken(raw);

                if (string.IsNullOrWhiteSpace(token))
                {
                    // Keep a safer fallback than HANDLE_ when name parsing fails.
                    token = raw;
                }
            }
            else
            {
                token = $"HANDLE_{device.ToInt64():X}";
            }
        }
        catch
        {
            token = $"HANDLE_{device.ToInt64():X}";
        }

        _deviceTokenCache[device] = token;
        return token;
    }

    /// <summary>
    /// Takes the first VID_ group of four hex digits and the first PID_ group after it,
    /// upper-cased. A name without both gives an empty string, which GetDeviceToken replaces with
    /// the full name.
    /// </summary>
    private static string ExtractVidPidToken(string rawDeviceName)
    {
        if (string.IsNullOrWhiteSpace(rawDeviceName))
            return string.Empty;

        var m = Regex.Match(rawDeviceName, @"VID_([0-9A-Fa-f]{4}).*PID_([0-9A-Fa-f]{4})");
        if (!m.Success)
            return string.Empty;

        return "VID" + m.Groups[1].Value.ToUpperInvariant() + "_PID" + m.Groups[2].Value.ToUpperInvariant();
    }

    /// <summary>
    /// Example: button 5 on a device with token VID1234_PIDABCD gives "Joy VID1234_PIDABCD Button
    /// 5".
    /// </summary>
    private string MakeJoystickBinding(IntPtr device, int btn)
    {
        var token = GetDeviceToken(device);
        return $"Joy {token} Button {btn}";
    }

    /// <summary>
    /// Shortens binding text for labels. "Joy TOKEN Button N" keeps only the part of TOKEN after
    /// its last underscore, so "Joy VID1234_PIDABCD Button 5" shows as "PIDABCD Button 5".
    /// "Joystick Button 5" shows as "Button 5". Other text, including "Key A" and "Unbound", is
    /// returned unchanged.
    /// </summary>
    private static string MakeBindingDisplayText(string bindingText)
    {
        if (string.IsNullOrWhiteSpace(bindingText))
            return bindingText;

        var m = Regex.Match(bindingText, @"^Joy\s+(\S+)\s+Button\s+(\d+)$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var tok = m.Groups[1].Value;
            var btn = m.Groups[2].Value;

            int i = tok.LastIndexOf('_');
            // A token with no underscore, or one ending in an underscore, is kept whole.
            if (i >= 0 && i < tok.Length - 1)
                tok = tok.Substring(i + 1);

            return tok + " Button " + btn;
        }

        if (bindingText.StartsWith("Joystick Button ", StringComparison.OrdinalIgnoreCase))
            return "Button " + bindingText.Substring("Joystick Button ".Length).Trim();

        return bindingText;
    }

    /// <summary>
    /// Joystick matching rule: blank stored text never matches; equal text, ignoring case, does. A
    /// stored "Joystick Button N" matches any input ending in "Button N", whatever device sent it.
    /// Example: stored "Joystick Button 3" matches "Joy VID1234_PIDABCD Button 3" but not "...
    /// Button 13".
    /// </summary>
    private bool BindingMatches(string inputText, string storedBinding)
    {
        if (string.IsNullOrWhiteSpace(storedBinding))
            return false;

        if (string.Equals(inputText, storedBinding, StringComparison.OrdinalIgnoreCase))
            return true;

        if (storedBinding.StartsWith("Joystick Button ", StringComparison.OrdinalIgnoreCase))
        {
            // Preserve compatibility with existing settings saved as "Joystick Button N".
            var suffix = "Button " + storedBinding.Substring("Joystick Button ".Length).Trim();
            return inputText.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }


    // ---------------------------
    // Raw Input: keyboard + HID buttons
    // ---------------------------
    private void ProcessRawInput(IntPtr hRawInput)
    {
        // Reads one WM_INPUT packet the usual two-call way, size first and data second, then
        // routes it as keyboard or HID. The header's device handle goes with HID data so bindings
        // can name the device.
        uint size = 0;

        // Query required buffer size
        RawInputInterop.GetRawInputData(
            hRawInput,
            RawInputInterop.RID_INPUT,
            IntPtr.Zero,
            ref size,
            (uint)Marshal.SizeOf<RawInputInterop.RAWINPUTHEADER>()
        );

        if (size == 0)
            return;

        byte[] data = new byte[size];

        if (RawInputInterop.GetRawInputData(
                hRawInput,
                RawInputInterop.RID_INPUT,
                data,
                ref size,
                (uint)Marshal.SizeOf<RawInputInterop.RAWINPUTHEADER>()) == 0)
        {
            // A zero result means nothing was copied, so the packet is dropped.
            return;
        }

        var header = ByteArrayToStruct<RawInputInterop.RAWINPUTHEADER>(data, 0);

        if (header.dwType == RawInputInterop.RIM_TYPEKEYBOARD)
        {
            HandleRawKeyboard(data);
            return;
        }

        if (header.dwType == RawInputInterop.RIM_TYPEHID)
        {
            HandleRawHidButtons(header.hDevice, data);
        }
    }

    /// <summary>
    /// Turns a keyboard packet into "Key " plus the upper-cased Keys name; for example, VKey 65
    /// gives "Key A". In capture mode the first key-down ends the capture. Otherwise the first
    /// binding that matches, in the fixed order below, handles the edge and the method returns, so
    /// a key bound to two Lear switches drives only the earlier one.
    /// </summary>
    private void HandleRawKeyboard(byte[] data)
    {
        int offset = Marshal.SizeOf<RawInputInterop.RAWINPUTHEADER>();
        if (offset + Marshal.SizeOf<RawInputInterop.RAWKEYBOARD>() > data.Length)
            return;

        var kb = ByteArrayToStruct<RawInputInterop.RAWKEYBOARD>(data, offset);
        if (kb.VKey == 0)
            return;

        // RI_KEY_BREAK marks a release; without it the packet is a press.
        bool isDown = (kb.Flags & RawInputInterop.RI_KEY_BREAK) == 0;

        var keys = (System.Windows.Forms.Keys)kb.VKey;
        string canonical = "Key " + keys.ToString().ToUpperInvariant();

        // Capture ignores releases, and downKeys is not updated while capturing.
        if (capture != CaptureTarget.None || c414CaptureKey != null)
        {
            if (isDown)
                EndCapture(canonical);
            return;
        }

        // de-repeat
        if (isDown)
        {
            // Repeats of a held key stop here.
            if (downKeys.Contains(kb.VKey)) return;
            downKeys.Add(kb.VKey);
        }
        else
        {
            downKeys.Remove(kb.VKey);
        }

        // Both flags are read once per packet; the selected tab decides which aircraft's bindings
        // respond.
        bool isLear35ATabActive = IsLearTabActive();
        bool isC414TabActive = IsC414TabActive();

        // Momentary rows: key down writes 1, key up writes 0.
        if (isLear35ATabActive && string.Equals(canonical, steerOnBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteSteerOn(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, manuvRpBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteManuvRp(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, pitchSyncBinding, StringComparison.OrdinalIgnoreCase))
        {
            WritePitchSync(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, steerLockBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteSteerLock(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, halfBankBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteHalfBank(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, altSelectBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteAltSelect(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, goAroundBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteGoAround(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, apLightTestBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteApLightTest(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, apModeTestBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteApModeTest(isDown ? 1 : 0);
            return;
        }

        // C-414 bindings receive both edges. HandleC414Binding writes on release only for the
        // starters.
        if (isC414TabActive && HandleC414Binding(canonical, isDown))
            return;

        // Toggle and three-way rows act on key-down only; a release passes through without
        // writing.
        if (isLear35ATabActive && isDown && string.Equals(canonical, batt1Binding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleBatt1();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, batt2Binding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleBatt2();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, genLBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleThreeWayGenL();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, startLBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleThreeWayStartL();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, genRBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleThreeWayGenR();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, startRBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleThreeWayStartR();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, emerBattOnBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleEmerBattOn();
            return;
        }

        if (isLear35ATabActive && isDown && string.Equals(canonical, emerBattOffBinding, StringComparison.OrdinalIgnoreCase))
        {
            ToggleEmerBattOff();
            return;
        }

        // Pitch ref is spring-centred: the up press writes 1, the down press -1, and either
        // release 0.
        if (isLear35ATabActive && string.Equals(canonical, apPitchUpBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteApPitchRef(isDown ? 1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, apPitchDownBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteApPitchRef(isDown ? -1 : 0);
            return;
        }

        // Test Up writes -1 and Mute Down writes 1; each returns to 0 on release.
        if (isLear35ATabActive && string.Equals(canonical, gearHornTestUpBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteGearHornTest(isDown ? -1 : 0);
            return;
        }

        if (isLear35ATabActive && string.Equals(canonical, gearHornMuteDownBinding, StringComparison.OrdinalIgnoreCase))
        {
            WriteGearHornTest(isDown ? 1 : 0);
            return;
        }
    }

    /// <summary>
    /// Handles one HID packet. It takes the newest report and, while a capture is pending, primes
    /// or captures. Otherwise it turns button edges into switch writes, then releases any held
    /// momentary switch whose button is no longer down on this device.
    /// </summary>
    private void HandleRawHidButtons(IntPtr device, byte[] data)
    {
        int offset = Marshal.SizeOf<RawInputInterop.RAWINPUTHEADER>();
        if (offset + Marshal.SizeOf<RawInputInterop.RAWINPUTHID>() > data.Length)
            return;

        var hid = ByteArrayToStruct<RawInputInterop.RAWINPUTHID>(data, offset);

        int hidDataOffset = offset + Marshal.SizeOf<RawInputInterop.RAWINPUTHID>();
        // Size of all reports in the packet. Example: dwSizeHid 8 and dwCount 3 give 24 bytes, and
        // the newest report starts 16 bytes after hidDataOffset.
        int reportLen = hid.dwSizeHid * hid.dwCount;

        if (reportLen <= 0 || hidDataOffset + reportLen > data.Length)
            return;

        // Latest report only
        int lastReportOffset = hidDataOffset + ((hid.dwCount - 1) * hid.dwSizeHid);
        // Only the newest report is copied; earlier reports in a batched packet are not examined.
        byte[] report = new byte[hid.dwSizeHid];
        Buffer.BlockCopy(data, lastReportOffset, report, 0, report.Length);

        // Read once so every match below sees the same tab state.
        bool isLear35ATabActive = IsLearTabActive();
        bool isC414TabActive = IsC414TabActive();

        // Priming pass: snapshot current state so held buttons don't trigger on capture.
        if (capturePriming)
        {
            if (capture != CaptureTarget.None || c414CaptureKey != null)
            {
                // Try to capture immediately. If nothing is captured, keep capture open but prime state.
                if (captureDetector.TryCapture(device, report, out var earlyText))
                {
                    // If earlyText is a "Joystick Button N" pattern, compress using stable device token
                    if (earlyText.StartsWith("Joystick Button ", StringComparison.OrdinalIgnoreCase))
                    {
                        var sEarly = earlyText.Substring("Joystick Button ".Length).Trim();
                        if (int.TryParse(sEarly, out var b0))
                            earlyText = MakeJoystickBinding(device, b0);
                    }

                    // Priming the edge detector with the captured report records the pressed
                    // button's state, so it does not fire its new binding as a fresh down edge
                    // afterwards.
                    detector.Prime(device, report);
                    capturePriming = false;
                    EndCapture(earlyText);
                    return;
                }
            }

            // Always prime button edge detector + axis capture detector during priming so no previously-held state triggers later.
            detector.Prime(device, report);
            // Priming ends after one report even when nothing was captured; the next report goes
            // to the capture branch below.
            captureDetector.Prime(device, report);
            capturePriming = false;
            return;
        }

        // Capture mode: accept whatever the capture detector reports
        if (capture != CaptureTarget.None || c414CaptureKey != null)
        {
            // While capturing, nothing else runs for this report, so bound switches do not fire.
            if (captureDetector.TryCapture(device, report, out var capturedText))
            {
                // If capturedText is a button edge string ("Joystick Button N"), compress device into stable token
                if (capturedText.StartsWith("Joystick Button ", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "Joystick Button 7" from the detector becomes "Joy TOKEN Button 7".
                    // Text that is not a button string is stored exactly as returned.
                    var s = capturedText.Substring("Joystick Button ".Length).Trim();
                    if (int.TryParse(s, out var b))
                        capturedText = MakeJoystickBinding(device, b);
                }

                EndCapture(capturedText);
            }
            return;
        }

        // Normal operation: button edges
        if (detector.TryDetectButtonDown(device, report, out var btnDown))
        {
            // Down edge. Unlike the keyboard path there is no early return, so every Lear row
            // whose binding matches this button fires, plus the first matching C-414 row. Both the
            // device-token text and the plain "Joystick Button N" text are tried.
            var b = MakeJoystickBinding(device, btnDown);
            var legacyButtonText = "Joystick Button " + btnDown.ToString();
            lblLast.Text = "Raw: " + MakeBindingDisplayText(b) + " DOWN";

            bool matched = false;

            if (isLear35ATabActive &&
                (BindingMatches(b, steerOnBinding) || BindingMatches(legacyButtonText, steerOnBinding)))
            {
                // Momentary rows record the device and button, so the check at the end can write 0
                // when the button is later seen up.
                matched = true;
                WriteSteerOn(1);
                steerOnJoyHeld = true;
                steerOnJoyDevice = device;
                steerOnJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, manuvRpBinding) || BindingMatches(legacyButtonText, manuvRpBinding)))
            {
                matched = true;
                WriteManuvRp(1);
                manuvRpJoyHeld = true;
                manuvRpJoyDevice = device;
                manuvRpJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, pitchSyncBinding) || BindingMatches(legacyButtonText, pitchSyncBinding)))
            {
                matched = true;
                WritePitchSync(1);
                pitchSyncJoyHeld = true;
                pitchSyncJoyDevice = device;
                pitchSyncJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, steerLockBinding) || BindingMatches(legacyButtonText, steerLockBinding)))
            {
                matched = true;
                WriteSteerLock(1);
                steerLockJoyHeld = true;
                steerLockJoyDevice = device;
                steerLockJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, halfBankBinding) || BindingMatches(legacyButtonText, halfBankBinding)))
            {
                matched = true;
                WriteHalfBank(1);
                halfBankJoyHeld = true;
                halfBankJoyDevice = device;
                halfBankJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, altSelectBinding) || BindingMatches(legacyButtonText, altSelectBinding)))
            {
                matched = true;
                WriteAltSelect(1);
                altSelectJoyHeld = true;
                altSelectJoyDevice = device;
                altSelectJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, goAroundBinding) || BindingMatches(legacyButtonText, goAroundBinding)))
            {
                matched = true;
                WriteGoAround(1);
                goAroundJoyHeld = true;
                goAroundJoyDevice = device;
                goAroundJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, apLightTestBinding) || BindingMatches(legacyButtonText, apLightTestBinding)))
            {
                matched = true;
                WriteApLightTest(1);
                apLightTestJoyHeld = true;
                apLightTestJoyDevice = device;
                apLightTestJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, apModeTestBinding) || BindingMatches(legacyButtonText, apModeTestBinding)))
            {
                matched = true;
                WriteApModeTest(1);
                apModeTestJoyHeld = true;
                apModeTestJoyDevice = device;
                apModeTestJoyButton = btnDown;
            }

            // Battery and three-way rows latch, so they keep no held record and act on the down
            // edge only.
            if (isLear35ATabActive &&
                (BindingMatches(b, batt1Binding) || BindingMatches(legacyButtonText, batt1Binding)))
            {
                matched = true;
                ToggleBatt1();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, batt2Binding) || BindingMatches(legacyButtonText, batt2Binding)))
            {
                matched = true;
                ToggleBatt2();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, genLBinding) || BindingMatches(legacyButtonText, genLBinding)))
            {
                matched = true;
                ToggleThreeWayGenL();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, startLBinding) || BindingMatches(legacyButtonText, startLBinding)))
            {
                matched = true;
                ToggleThreeWayStartL();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, genRBinding) || BindingMatches(legacyButtonText, genRBinding)))
            {
                matched = true;
                ToggleThreeWayGenR();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, startRBinding) || BindingMatches(legacyButtonText, startRBinding)))
            {
                matched = true;
                ToggleThreeWayStartR();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, emerBattOnBinding) || BindingMatches(legacyButtonText, emerBattOnBinding)))
            {
                matched = true;
                ToggleEmerBattOn();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, emerBattOffBinding) || BindingMatches(legacyButtonText, emerBattOffBinding)))
            {
                matched = true;
                ToggleEmerBattOff();
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, apPitchUpBinding) || BindingMatches(legacyButtonText, apPitchUpBinding)))
            {
                matched = true;
                // Up and down share one held record. If one button matched both rows, the down
                // write of -1 comes last and stays.
                WriteApPitchRef(1);
                apPitchJoyHeld = true;
                apPitchJoyDevice = device;
                apPitchJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, apPitchDownBinding) || BindingMatches(legacyButtonText, apPitchDownBinding)))
            {
                matched = true;
                WriteApPitchRef(-1);
                apPitchJoyHeld = true;
                apPitchJoyDevice = device;
                apPitchJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, gearHornTestUpBinding) || BindingMatches(legacyButtonText, gearHornTestUpBinding)))
            {
                matched = true;
                WriteGearHornTest(-1);
                gearHornJoyHeld = true;
                gearHornJoyDevice = device;
                gearHornJoyButton = btnDown;
            }

            if (isLear35ATabActive &&
                (BindingMatches(b, gearHornMuteDownBinding) || BindingMatches(legacyButtonText, gearHornMuteDownBinding)))
            {
                matched = true;
                WriteGearHornTest(1);
                gearHornJoyHeld = true;
                gearHornJoyDevice = device;
                gearHornJoyButton = btnDown;
            }

            // Only the first matching C-414 key is handled, inside HandleC414Binding.
            if (isC414TabActive && HandleC414Binding(b, true, legacyButtonText))
                matched = true;

            if (!matched)
                lblLast.Text = "Raw: " + MakeBindingDisplayText(b) + " DOWN (no match)";
        }

        // Up edge: momentary rows write 0, latched rows only count as matched, and spring-centred
        // rows write 0.
        if (detector.TryDetectButtonUp(device, report, out var btnUp))
        {
            var b = MakeJoystickBinding(device, btnUp);
            var legacyButtonText = "Joystick Button " + btnUp.ToString();
            lblLast.Text = "Raw: " + MakeBindingDisplayText(b) + " UP";

            bool matched = false;

            if (isLear35ATabActive && (BindingMatches(b, steerOnBinding) || BindingMatches(legacyButtonText, steerOnBinding))) { matched = true; WriteSteerOn(0); }
            if (isLear35ATabActive && (BindingMatches(b, manuvRpBinding) || BindingMatches(legacyButtonText, manuvRpBinding))) { matched = true; WriteManuvRp(0); }
            if (isLear35ATabActive && (BindingMatches(b, pitchSyncBinding) || BindingMatches(legacyButtonText, pitchSyncBinding))) { matched = true; WritePitchSync(0); }
            if (isLear35ATabActive && (BindingMatches(b, steerLockBinding) || BindingMatches(legacyButtonText, steerLockBinding))) { matched = true; WriteSteerLock(0); }
            if (isLear35ATabActive && (BindingMatches(b, halfBankBinding) || BindingMatches(legacyButtonText, halfBankBinding))) { matched = true; WriteHalfBank(0); }
            if (isLear35ATabActive && (BindingMatches(b, altSelectBinding) || BindingMatches(legacyButtonText, altSelectBinding))) { matched = true; WriteAltSelect(0); }
            if (isLear35ATabActive && (BindingMatches(b, goAroundBinding) || BindingMatches(legacyButtonText, goAroundBinding))) { matched = true; WriteGoAround(0); }
            if (isLear35ATabActive && (BindingMatches(b, apLightTestBinding) || BindingMatches(legacyButtonText, apLightTestBinding))) { matched = true; WriteApLightTest(0); }
            if (isLear35ATabActive && (BindingMatches(b, apModeTestBinding) || BindingMatches(legacyButtonText, apModeTestBinding))) { matched = true; WriteApModeTest(0); }
            // Three-way rows latch on the press, so a release only marks the event as matched for
            // the status line.
            if (isLear35ATabActive && (BindingMatches(b, genLBinding) || BindingMatches(legacyButtonText, genLBinding) ||
                                        BindingMatches(b, startLBinding) || BindingMatches(legacyButtonText, startLBinding) ||
                                        BindingMatches(b, genRBinding) || BindingMatches(legacyButtonText, genRBinding) ||
                                        BindingMatches(b, startRBinding) || BindingMatches(legacyButtonText, startRBinding) ||
                                        BindingMatches(b, emerBattOnBinding) || BindingMatches(legacyButtonText, emerBattOnBinding) ||
                                        BindingMatches(b, emerBattOffBinding) || BindingMatches(legacyButtonText, emerBattOffBinding)))
            {
                matched = true;
            }
            if (isLear35ATabActive && (BindingMatches(b, apPitchUpBinding) || BindingMatches(legacyButtonText, apPitchUpBinding) ||
                                        BindingMatches(b, apPitchDownBinding) || BindingMatches(legacyButtonText, apPitchDownBinding)))
            {
                matched = true;
                WriteApPitchRef(0);
            }
            if (isLear35ATabActive && (BindingMatches(b, gearHornTestUpBinding) || BindingMatches(legacyButtonText, gearHornTestUpBinding) ||
                                        BindingMatches(b, gearHornMuteDownBinding) || BindingMatches(legacyButtonText, gearHornMuteDownBinding)))
            {
                matched = true;
                WriteGearHornTest(0);
            }
            if (isC414TabActive && HandleC414Binding(b, false, legacyButtonText))
                matched = true;

            if (!matched)
                lblLast.Text = "Raw: " + MakeBindingDisplayText(b) + " UP (no match)";
        }

        // Safety: if a held joystick button is no longer down in the report, force UP so the momentary value doesn't latch.
        if (steerOnJoyHeld &&
            device == steerOnJoyDevice &&
            !detector.IsButtonDown(device, report, steerOnJoyButton))
        {
            // After an ordinary release the up-edge code has already written 0; this block writes
            // 0 again and clears the held record.
            WriteSteerOn(0);
            steerOnJoyHeld = false;
            steerOnJoyDevice = IntPtr.Zero;
            steerOnJoyButton = -1;
        }

        if (manuvRpJoyHeld &&
            device == manuvRpJoyDevice &&
            !detector.IsButtonDown(device, report, manuvRpJoyButton))
        {
            WriteManuvRp(0);
            manuvRpJoyHeld = false;
            manuvRpJoyDevice = IntPtr.Zero;
            manuvRpJoyButton = -1;
        }

        if (pitchSyncJoyHeld &&
            device == pitchSyncJoyDevice &&
            !detector.IsButtonDown(device, report, pitchSyncJoyButton))
        {
            WritePitchSync(0);
            pitchSyncJoyHeld = false;
            pitchSyncJoyDevice = IntPtr.Zero;
            pitchSyncJoyButton = -1;
        }

        if (apPitchJoyHeld &&
            device == apPitchJoyDevice &&
            !detector.IsButtonDown(device, report, apPitchJoyButton))
        {
            WriteApPitchRef(0);
            apPitchJoyHeld = false;
            apPitchJoyDevice = IntPtr.Zero;
            apPitchJoyButton = -1;
        }

        if (gearHornJoyHeld &&
            device == gearHornJoyDevice &&
            !detector.IsButtonDown(device, report, gearHornJoyButton))
        {
            WriteGearHornTest(0);
            gearHornJoyHeld = false;
            gearHornJoyDevice = IntPtr.Zero;
            gearHornJoyButton = -1;
        }

        if (steerLockJoyHeld &&
            device == steerLockJoyDevice &&
            !detector.IsButtonDown(device, report, steerLockJoyButton))
        {
            WriteSteerLock(0);
            steerLockJoyHeld = false;
            steerLockJoyDevice = IntPtr.Zero;
            steerLockJoyButton = -1;
        }

        if (halfBankJoyHeld &&
            device == halfBankJoyDevice &&
            !detector.IsButtonDown(device, report, halfBankJoyButton))
        {
            WriteHalfBank(0);
            halfBankJoyHeld = false;
            halfBankJoyDevice = IntPtr.Zero;
            halfBankJoyButton = -1;
        }

        if (altSelectJoyHeld &&
            device == altSelectJoyDevice &&
            !detector.IsButtonDown(device, report, altSelectJoyButton))
        {
            WriteAltSelect(0);
            altSelectJoyHeld = false;
            altSelectJoyDevice = IntPtr.Zero;
            altSelectJoyButton = -1;
        }

        if (goAroundJoyHeld &&
            device == goAroundJoyDevice &&
            !detector.IsButtonDown(device, report, goAroundJoyButton))
        {
            WriteGoAround(0);
            goAroundJoyHeld = false;
            goAroundJoyDevice = IntPtr.Zero;
            goAroundJoyButton = -1;
        }

        if (apLightTestJoyHeld &&
            device == apLightTestJoyDevice &&
            !detector.IsButtonDown(device, report, apLightTestJoyButton))
        {
            WriteApLightTest(0);
            apLightTestJoyHeld = false;
            apLightTestJoyDevice = IntPtr.Zero;
            apLightTestJoyButton = -1;
        }

        if (apModeTestJoyHeld &&
            device == apModeTestJoyDevice &&
            !detector.IsButtonDown(device, report, apModeTestJoyButton))
        {
            WriteApModeTest(0);
            apModeTestJoyHeld = false;
            apModeTestJoyDevice = IntPtr.Zero;
            apModeTestJoyButton = -1;
        }
    }

    /// <summary>
    /// Checks the C-414 rows in a fixed order and handles only the first whose binding matches,
    /// returning true whether or not anything was written. Starters follow the input, 1 on press
    /// and 0 on release. The other two-state rows flip their stored state on press only.
    /// </summary>
    private bool HandleC414Binding(string bindingText, bool isDown, string? legacyBindingText = null)
    {
        if (C414BindingMatches("c414_starter_l", bindingText, legacyBindingText))
        {
            WriteC414Input("Left Engine Starter", LVAR_C414_STARTER_L, isDown ? 1 : 0);
            return true;
        }
        if (C414BindingMatches("c414_starter_r", bindingText, legacyBindingText))
        {
            WriteC414Input("Right Engine Starter", LVAR_C414_STARTER_R, isDown ? 1 : 0);
            return true;
        }
        if (C414BindingMatches("c414_prop_sync", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                // Example: state 0, a press writes 1; the next press writes 0.
                c414PropSyncState = c414PropSyncState == 0 ? 1 : 0;
                WriteC414Input("Prop Sync Switch", LVAR_C414_PROP_SYNC, c414PropSyncState);
            }
            return true;
        }
        if (C414BindingMatches("c414_batt_master", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414BattMasterState = c414BattMasterState == 0 ? 1 : 0;
                WriteC414Input("Battery Switch", LVAR_C414_BATT_MASTER, c414BattMasterState);
            }
            return true;
        }
        if (C414BindingMatches("c414_cabin_heat", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414CabinHeatState = c414CabinHeatState == 0 ? 1 : 0;
                WriteC414Input("Cabin Heat", LVAR_C414_CABIN_HEAT, c414CabinHeatState);
            }
            return true;
        }
        if (C414BindingMatches("c414_stall_vent_heat", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414StallVentHeatState = c414StallVentHeatState == 0 ? 1 : 0;
                WriteC414Input("Stall Vent Heat", LVAR_C414_STALL_VENT_HEAT, c414StallVentHeatState);
            }
            return true;
        }
        if (C414BindingMatches("c414_panel_master", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414PanelMasterState = c414PanelMasterState == 0 ? 1 : 0;
                WriteC414Input("Main Panel Light Switch", LVAR_C414_PANEL_MASTER, c414PanelMasterState);
            }
            return true;
        }
        if (C414BindingMatches("c414_battery_bar", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414BatteryBarState = c414BatteryBarState == 0 ? 1 : 0;
                WriteC414Input("Battery Bar", LVAR_C414_BATTERY_BAR, c414BatteryBarState);
            }
            return true;
        }
        if (C414BindingMatches("c414_magneto_bar", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414MagnetoBarState = c414MagnetoBarState == 0 ? 1 : 0;
                WriteC414Input("Magneto Bar", LVAR_C414_MAGNETO_BAR, c414MagnetoBarState);
            }
            return true;
        }
        // Left and Right fuel pump 0..1..2 states use dedicated low/high bindings.
        if (C414BindingMatches("c414_left_fuel_low", bindingText, legacyBindingText))
        {
            // From OFF (1) or HIGH (2), a low press goes to LOW (0); from LOW it returns to OFF. A
            // low press then a high press therefore goes 1 → 0 → 2 without passing OFF.
            if (isDown)
            {
                // Toggle LOW <-> OFF
                c414LeftFuelPumpPos = c414LeftFuelPumpPos == 0 ? 1 : 0;
                WriteC414FuelPump("Left Fuel Pump Low", LVAR_C414_LEFT_FUEL_PUMP, c414LeftFuelPumpPos);
            }
            return true;
        }

        if (C414BindingMatches("c414_left_fuel_high", bindingText, legacyBindingText))
        {
            // From LOW or OFF, a high press goes to HIGH (2); from HIGH it returns to OFF (1).
            if (isDown)
            {
                // Toggle HIGH <-> OFF
                c414LeftFuelPumpPos = c414LeftFuelPumpPos == 2 ? 1 : 2;
                WriteC414FuelPump("Left Fuel Pump High", LVAR_C414_LEFT_FUEL_PUMP, c414LeftFuelPumpPos);
            }
            return true;
        }

        if (C414BindingMatches("c414_right_fuel_low", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                // Same rule as the left pump, applied to the right pump's own position.
                c414RightFuelPumpPos = c414RightFuelPumpPos == 0 ? 1 : 0;
                WriteC414FuelPump("Right Fuel Pump Low", LVAR_C414_RIGHT_FUEL_PUMP, c414RightFuelPumpPos);
            }
            return true;
        }

        if (C414BindingMatches("c414_right_fuel_high", bindingText, legacyBindingText))
        {
            if (isDown)
            {
                c414RightFuelPumpPos = c414RightFuelPumpPos == 2 ? 1 : 2;
                WriteC414FuelPump("Right Fuel Pump High", LVAR_C414_RIGHT_FUEL_PUMP, c414RightFuelPumpPos);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes one C-414 value and reports it. The check result is only used through the note
    /// appended when the write was blocked.
    /// </summary>
    private void WriteC414Input(string name, string lvar, int value)
    {
        TrySetInputEventForAircraft(lvar, value, AircraftFamily.C414Chancellor, out var gateNote);
        lblLast.Text = $"Last: C-414 {name} -> L:{lvar}={value}{gateNote}";
    }

    /// <summary>
    /// Sends a B: event by two routes: calculator code through the managed bridge that sets the
    /// event to 1, and TriggerBEvent through the native bridge. A failed title check stops both and
    /// reports the loaded title.
    /// </summary>
    private void WriteC414BEvent(string name, string eventName)
    {
        if (!IsLoadedAircraftAllowed(AircraftFamily.C414Chancellor, out var loadedTitle, out var expectedPrefix))
        {
            var shownTitle = string.IsNullOrWhiteSpace(loadedTitle) ? "unknown aircraft" : loadedTitle;
            lblLast.Text = $"Last: {AIRCRAFT_PREFIX_C414} {name} -> B:{eventName} (blocked: loaded '{shownTitle}', expected '{expectedPrefix}')";
            return;
        }

        managed.ExecuteCalculatorCode("1 (>B:" + eventName + ")");
        native?.TriggerBEvent(eventName);
        lblLast.Text = "Last: C414AW " + name + " -> B:" + eventName;
    }

    /// <summary>
    /// Like WriteC414Input, but shows the position as LOW, OFF or HIGH.
    /// </summary>
    private void WriteC414FuelPump(string name, string lvar, int value)
    {
        TrySetInputEventForAircraft(lvar, value, AircraftFamily.C414Chancellor, out var gateNote);
        var posText = value switch
        {
            0 => "LOW",
            1 => "OFF",
            2 => "HIGH",
            _ => value.ToString()
        };
        lblLast.Text = $"Last: C-414 {name} -> L:{lvar}={value} ({posText}){gateNote}";
    }

    /// <summary>
    /// With no tab selected, the Lear bindings stay active.
    /// </summary>
    private bool IsLearTabActive()
    {
        // Lear (Lear 35A) keeps priority unless the C-414 tab is explicitly selected.
        return aircraftTabs.SelectedTab == null || aircraftTabs.SelectedTab == tabLear35A2024;
    }

    private bool IsC414TabActive()
    {
        return aircraftTabs.SelectedTab == tabC414Chancellor2024;
    }

    /// <summary>
    /// Writes one input-event value if the loaded aircraft passes the title check. The write goes
    /// only through the native bridge; while native is null the call is skipped and true is still
    /// returned. gateNote stays empty unless the write was blocked, in which case it names the
    /// loaded and expected titles.
    /// </summary>
    private bool TrySetInputEventForAircraft(string inputEventName, int value, AircraftFamily aircraftFamily, out string gateNote)
    {
        gateNote = string.Empty;

        if (!IsLoadedAircraftAllowed(aircraftFamily, out var loadedTitle, out var expectedPrefix))
        {
            var shownTitle = string.IsNullOrWhiteSpace(loadedTitle) ? "unknown aircraft" : loadedTitle;
            gateNote = $" (blocked: loaded '{shownTitle}', expected '{expectedPrefix}')";
            return false;
        }

        native?.SetInputEventNumber(inputEventName, value);

        return true;
    }

    /// <summary>
    /// Lear titles must start with the Lear prefix; C-414 titles need only contain theirs, ignoring
    /// case. expectedPrefix is set first so the blocked note can quote it.
    /// </summary>
    private bool IsLoadedAircraftAllowed(AircraftFamily aircraftFamily, out string loadedTitle, out string expectedPrefix)
    {
        expectedPrefix = aircraftFamily == AircraftFamily.Lear35A ? AIRCRAFT_PREFIX_LEAR : AIRCRAFT_PREFIX_C414;
        loadedTitle = string.Empty;

        if (!TryGetLoadedAircraftTitle(out loadedTitle))
            return true; // Unknown state; do not block writes if title is unavailable.

        if (aircraftFamily == AircraftFamily.C414Chancellor)
            return loadedTitle.Contains(AIRCRAFT_PREFIX_C414, StringComparison.OrdinalIgnoreCase);

        return loadedTitle.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks native first, then managed; the first non-blank title wins.
    /// </summary>
    private bool TryGetLoadedAircraftTitle(out string title)
    {
        title = string.Empty;

        // Native bridge path if present.
        if (TryGetAircraftTitleFromObject(native, out title))
            return true;

        // Managed SimConnect path.
        if (TryGetAircraftTitleFromObject(managed, out title))
            return true;

        return false;
    }

    /// <summary>
    /// Finds the title by reflection. For each name in order it tries a public string property,
    /// then a public parameterless string method, then a public string field. The first non-blank
    /// value is trimmed and returned.
    /// </summary>
    private static bool TryGetAircraftTitleFromObject(object? source, out string title)
    {
        title = string.Empty;
        if (source == null)
            return false;

        var t = source.GetType();

        string[] memberNames =
        {
            "AircraftTitle",
            "CurrentAircraftTitle",
            "LoadedAircraftTitle",
            "SimAircraftTitle",
            "Title",
            "GetAircraftTitle",
            "GetCurrentAircraftTitle",
            "GetLoadedAircraftTitle"
        };

        foreach (var memberName in memberNames)
        {
            // Property
            var prop = t.GetProperty(memberName);
            if (prop != null && prop.PropertyType == typeof(string))
            {
                var value = prop.GetValue(source) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    title = value.Trim();
                    return true;
                }
            }

            // Method
            var method = t.GetMethod(memberName, Type.EmptyTypes);
            if (method != null && method.ReturnType == typeof(string))
            {
                var value = method.Invoke(source, null) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    title = value.Trim();
                    return true;
                }
            }

            // Field
            var field = t.GetField(memberName);
            if (field != null && field.FieldType == typeof(string))
            {
                var value = field.GetValue(source) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    title = value.Trim();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The status reads "DOWN" for 1 and "UP" for any other value; the Write helpers below follow
    /// the same pattern.
    /// </summary>
    private void WriteSteerOn(int value)
    {
        TrySetInputEventForAircraft(LVAR_STEER_ON, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Master Reset -> L:{LVAR_STEER_ON}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteManuvRp(int value)
    {
        TrySetInputEventForAircraft(LVAR_MANUV_RP, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: MANUV Roll Pitch -> L:{LVAR_MANUV_RP}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WritePitchSync(int value)
    {
        TrySetInputEventForAircraft(LVAR_PITCH_SYNC, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Pitch Sync -> L:{LVAR_PITCH_SYNC}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteSteerLock(int value)
    {
        TrySetInputEventForAircraft(LVAR_STEER_LOCK, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Steer Lock -> L:{LVAR_STEER_LOCK}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteHalfBank(int value)
    {
        TrySetInputEventForAircraft(LVAR_HALF_BANK, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Half Bank -> L:{LVAR_HALF_BANK}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteAltSelect(int value)
    {
        TrySetInputEventForAircraft(LVAR_ALT_SELECT, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Altitude Select -> L:{LVAR_ALT_SELECT}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteGoAround(int value)
    {
        TrySetInputEventForAircraft(LVAR_GO_AROUND, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Go Around -> L:{LVAR_GO_AROUND}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteApLightTest(int value)
    {
        TrySetInputEventForAircraft(LVAR_AP_LIGHT_TEST, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Autopilot Light Test -> L:{LVAR_AP_LIGHT_TEST}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    private void WriteApModeTest(int value)
    {
        TrySetInputEventForAircraft(LVAR_AP_MODE_TEST, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text = $"Last: Autopilot Mode Test -> L:{LVAR_AP_MODE_TEST}={value} ({(value == 1 ? "DOWN" : "UP")}){gateNote}";
    }

    /// <summary>
    /// Flips between 0 and 1 from the local state and writes the result. The state is not read from
    /// the simulator.
    /// </summary>
    private void ToggleBatt1()
    {
        batt1State = batt1State == 0 ? 1 : 0;
        WriteBatt1(batt1State);
    }

    private void ToggleBatt2()
    {
        batt2State = batt2State == 0 ? 1 : 0;
        WriteBatt2(batt2State);
    }

    // EMER Battery helpers
    private void ToggleEmerBattOn()   // EMER <-> OFF
    {
        // Example: from OFF (2) a press gives EMER (0), and a second press gives OFF again. From
        // STBY (1) it goes straight to EMER.
        emerBattPos = emerBattPos == 0 ? 2 : 0;
        WriteEmerBatt(emerBattPos);
    }

    private void ToggleEmerBattOff()  // STBY <-> OFF
    {
        // Example: from OFF (2) a press gives STBY (1), and a second press gives OFF again. From
        // EMER (0) it goes straight to STBY.
        emerBattPos = emerBattPos == 1 ? 2 : 1;
        WriteEmerBatt(emerBattPos);
    }

    private void WriteBatt1(int value)
    {
        TrySetInputEventForAircraft(LVAR_BATT1, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text =
            $"Last: Battery 1 TOGGLE -> L:{LVAR_BATT1}={value}{gateNote}";
    }

    private void WriteBatt2(int value)
    {
        TrySetInputEventForAircraft(LVAR_BATT2, value, AircraftFamily.Lear35A, out var gateNote);
        lblLast.Text =
            $"Last: Battery 2 TOGGLE -> L:{LVAR_BATT2}={value}{gateNote}";
    }


    // 3-Way Switch 1 (Left Generator / Left Starter)
    private void ToggleThreeWayGenL()
    {
        // Turning the generator on forces the starter half off before the combined value is
        // written. Example: from generator 0 and starter 1 (value 2, STARTER), a generator press
        // gives 1 and 0 and writes 0.
        genLState = genLState == 0 ? 1 : 0;
        if (genLState == 1)
            startLState = 0;

        int value = ComputeThreeWayValue(genLState, startLState);
        WriteStarterL(value, "Left Generator", "Left Starter");
    }

    private void ToggleThreeWayStartL()
    {
        // Mirror of the generator toggle: switching the starter on clears the generator. Example:
        // from generator 1 (value 0), a starter press writes 2; pressing it again leaves both at 0
        // and writes 1 (OFF).
        startLState = startLState == 0 ? 1 : 0;
        if (startLState == 1)
            genLState = 0;

        int value = ComputeThreeWayValue(genLState, startLState);
        WriteStarterL(value, "Left Generator", "Left Starter");
    }

    // 3-Way Switch 2 (Right Generator / Right Starter)
    private void ToggleThreeWayGenR()
    {
        // Same rule, applied to the right switch's fields.
        genRState = genRState == 0 ? 1 : 0;
        if (genRState == 1)
            startRState = 0;

        int value = ComputeThreeWayValue(genRState, startRState);
        WriteStarterR(value, "Right Generator", "Right Starter");
    }

    private void ToggleThreeWayStartR()
    {
        startRState = startRState == 0 ? 1 : 0;
        if (startRState == 1)
            genRState = 0;

        int value = ComputeThreeWayValue(genRState, startRState);
        WriteStarterR(value, "Right Generator", "Right Starter");
    }

    /// <summary>
    /// Generator wins, then starter, else off: (1,0) gives 0, (0,1) gives 2, (0,0) gives 1.
    /// </summary>
    private static int ComputeThreeWayValue(int genStateOn, int startStateOn)
    {
        if (genStateOn == 1) return 0;      // GENERATOR=0
        if (startStateOn == 1) return 2;    // STARTER=2
        return 1;                            // OFF=1
    }

    /// <summary>
    /// Writes the left three-way value; the two names are used only in the status line.
    /// </summary>
    private void WriteStarterL(int value, string genName, string startName)
    {
        TrySetInputEventForAircraft(LVAR_STARTER_L, value, AircraftFamily.Lear35A, out var gateNote);

        var posText = value switch
        {
            0 => "GENERATOR",
            1 => "OFF",
            2 => "STARTER",
            _ => value.ToString()
        };

        lblLast.Text = $"Last: {genName}/{startName} -> L:{LVAR_STARTER_L}={value} ({posText}){gateNote}";
    }

    private void WriteStarterR(int value, string genName, string startName)
    {
        TrySetInputEventForAircraft(LVAR_STARTER_R, value, AircraftFamily.Lear35A, out var gateNote);

        var posText = value switch
        {
            0 => "GENERATOR",
            1 => "OFF",
            2 => "STARTER",
            _ => value.ToString()
        };

        lblLast.Text = $"Last: {genName}/{startName} -> L:{LVAR_STARTER_R}={value} ({posText}){gateNote}";
    }

    // 3-Way Switch 3 (EMER Batt ON / EMER Batt OFF)
    private void WriteEmerBatt(int value)
    {
        // The value comes from emerBattPos, so only 0, 1 or 2 arrive here from this class.
        TrySetInputEventForAircraft(LVAR_EMER_BATT, value, AircraftFamily.Lear35A, out var gateNote);

        var posText = value switch
        {
            0 => "EMER",
            1 => "STBY",
            2 => "OFF",
            _ => value.ToString()
        };

        lblLast.Text = $"Last: Emergency Battery -> L:{LVAR_EMER_BATT}={value} ({posText}){gateNote}";
    }

    // 3-Way Switch 4 (AP Pitch Ref Up / AP Pitch Ref Down)
    private void WriteApPitchRef(int value)
    {
        // Both input paths call this with 1, -1 or 0.
        TrySetInputEventForAircraft(LVAR_AP_PITCH_REF, value, AircraftFamily.Lear35A, out var gateNote);

        var posText = value switch
        {
            -1 => "DOWN",
            0 => "CENTER",
            1 => "UP",
            _ => value.ToString()
        };

        lblLast.Text = $"Last: AP Pitch Ref -> L:{LVAR_AP_PITCH_REF}={value} ({posText}){gateNote}";
    }

    // 3-Way Switch 5 (Gear Horn Test Up / Mute Down)
    private void WriteGearHornTest(int value)
    {
        // Called with -1 for test up, 1 for mute down, or 0 on release.
        TrySetInputEventForAircraft(LVAR_GEAR_HORN_TEST, value, AircraftFamily.Lear35A, out var gateNote);

        var posText = value switch
        {
            -1 => "TEST UP",
            0 => "CENTER",
            1 => "MUTE DOWN",
            _ => value.ToString()
        };

        lblLast.Text = $"Last: Gear Horn Test/Mute -> L:{LVAR_GEAR_HORN_TEST}={value} ({posText}){gateNote}";
    }

    // ---------------------------
    // HID report helpers
    // ---------------------------
    private static bool IsButtonPressed(byte[] report, int button1Based)
    {
        if (button1Based <= 0) return false;

        int idx = button1Based - 1;
        int byteIndex = idx / 8;
        int bitIndex = idx % 8;

        if (byteIndex < 0 || byteIndex >= report.Length) return false;

        return (report[byteIndex] & (1 << bitIndex)) != 0;
    }

    // ---------------------------
    // Marshal helper
    // ---------------------------
    private static T ByteArrayToStruct<T>(byte[] data, int offset) where T : struct
    {
        // Copies size bytes starting at offset into a temporary unmanaged buffer and marshals them
        // into T; the buffer is freed even if marshalling throws. Marshal.Copy throws when the
        // array is too short, which is why the keyboard and HID handlers check lengths first.
        int size = Marshal.SizeOf<T>();
        IntPtr mem = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(data, offset, mem, size);
            return Marshal.PtrToStructure<T>(mem);
        }
        finally
        {
            Marshal.FreeHGlobal(mem);
        }
    }
}
