using System.Diagnostics;
using System.Reflection;
using System.Text;
using static CaltaNo.Universal.Bindings.Tests.Ui;

namespace CaltaNo.Universal.Bindings.Tests
{
    public class MainFormInputTests
    {
        [Fact]
        public void ProgramStartsAndClosesTheSplashWhenTheMainWindowShows()
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "CaltaNo.Universal.Bindings.exe");
            var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // The test's own stand-in input reader keeps the FIFO.
            psi.EnvironmentVariables["CALTANO_INPUT_FIFO"] = "";
            var output = new StringBuilder();
            using var p = Process.Start(psi)!;
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            try
            {
                // The splash close is logged only once the main window has shown, so "MainForm
                // shown" must already be in the output.
                WaitFor(() => { lock (output) return output.ToString().Contains("Closing splash from MainForm.Shown"); }, "no splash close", 30000);
                Assert.Contains("MainForm shown", output.ToString());
            }
            finally
            {
                // The program does not exit by itself; killing it in finally keeps a failed wait
                // from leaving it running.
                p.Kill();
            }
        }

        [Fact]
        public void BindAndClearOnBothTabs()
        {
            var f = Open();
            try
            {
                Assert.Equal(new[] { "Lear 35A 2024", "C414AW Chancellor 2020/2024" }, Get<TabControl>(f, "aircraftTabs").TabPages.Cast<TabPage>().Select(t => t.Text));
                var label = Get<Label>(f, "lblSteerOnBinding");
                BindKey(f, "btnBindSteerOn", "F10");
                Assert.Equal("Bind: Key F10", label.Text);

                Get<Button>(f, "btnBindManuvRp").PerformClick();
                SendUntil("joy 044F:B10A 3", Get<Label>(f, "lblManuvRpBinding"), "Bind: PIDB10A Button 3");
                // An empty report releases button 3, so the still-held button does not act in
                // later steps.
                Send("joy 044F:B10A");

                Get<Button>(f, "btnClearSteerOn").PerformClick();
                Assert.Equal("Bind: Unbound", label.Text);

                SelectC414(f);
                var row = C414Row(f, "Right Fuel Pump High");
                row.bind.PerformClick();
                SendUntil("key H down", row.binding, "Bind: Key H");
                Assert.Equal("Last: Bound Right Fuel Pump High to Key H", Last(f).Text);
                Send("key H up");
                row.clear.PerformClick();
                Assert.Equal("Bind: Unbound", row.binding.Text);

                // A Lear Bind clicked while a C414 Bind waits for input takes the input.
                row.bind.PerformClick();
                Get<TabControl>(f, "aircraftTabs").SelectedIndex = 0;
                BindKey(f, "btnBindSteerOn", "K");
                Assert.Equal("Bind: Key K", label.Text);
                // The C414 row stays unbound because the Lear Bind took the key.
                Assert.Equal("Bind: Unbound", row.binding.Text);
            }
            finally { Close(f); }
        }

        [Fact]
        public void LearSwitchesActOnTheirEdges()
        {
            var f = Open();
            try
            {
                BindKey(f, "btnBindSteerOn", "F10");
                // A momentary switch writes 1 on the down edge and 0 on the up edge.
                SendUntil("key F10 down", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=1 (DOWN)");
                SendUntil("key F10 up", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=0 (UP)");

                BindKey(f, "btnBindBatt1", "B");
                // A toggle flips between 1 and 0 on each press, ignoring the release.
                Press(f, "B", "Last: Battery 1 TOGGLE -> L:GENERIC_LEAR_BATT1=1");
                Press(f, "B", "Last: Battery 1 TOGGLE -> L:GENERIC_LEAR_BATT1=0");

                BindKey(f, "btnBindGenL", "G");
                BindKey(f, "btnBindStartL", "S");
                // G and S drive one three-position variable: G sets 0, S sets 2, and S pressed
                // again returns it to OFF, which is 1 here.
                Press(f, "G", "Last: Left Generator/Left Starter -> L:GENERIC_Momentary_LEAR_STARTER_L=0 (GENERATOR)");
                Press(f, "S", "Last: Left Generator/Left Starter -> L:GENERIC_Momentary_LEAR_STARTER_L=2 (STARTER)");
                Press(f, "S", "Last: Left Generator/Left Starter -> L:GENERIC_Momentary_LEAR_STARTER_L=1 (OFF)");

                BindKey(f, "btnBindEmerBattOn", "E");
                BindKey(f, "btnBindEmerBattOff", "O");
                // Same pattern with other numbers: 0 is EMER, 1 STBY, and a second O press goes to
                // OFF, which is 2 here.
                Press(f, "E", "Last: Emergency Battery -> L:GENERIC_Momentary_LEAR_SW_EMER_BATT=0 (EMER)");
                Press(f, "O", "Last: Emergency Battery -> L:GENERIC_Momentary_LEAR_SW_EMER_BATT=1 (STBY)");
                Press(f, "O", "Last: Emergency Battery -> L:GENERIC_Momentary_LEAR_SW_EMER_BATT=2 (OFF)");

                BindKey(f, "btnBindApPitchDown", "D");
                // A spring-loaded position writes -1 while held and 0 on release.
                SendUntil("key D down", Last(f), "Last: AP Pitch Ref -> L:AP_PITCH_REF=-1 (DOWN)");
                SendUntil("key D up", Last(f), "Last: AP Pitch Ref -> L:AP_PITCH_REF=0 (CENTER)");

                BindKey(f, "btnBindGearHornTestUp", "T");
                SendUntil("key T down", Last(f), "Last: Gear Horn Test/Mute -> L:SWITCH_LEAR_SW_GEAR_TEST=-1 (TEST UP)");
                SendUntil("key T up", Last(f), "Last: Gear Horn Test/Mute -> L:SWITCH_LEAR_SW_GEAR_TEST=0 (CENTER)");
            }
            finally { Close(f); }
        }

        [Fact]
        public void HeldJoystickButtonIsReleasedWhenNoLongerDown()
        {
            var f = Open();
            try
            {
                Get<Button>(f, "btnBindSteerOn").PerformClick();
                SendUntil("joy 1111:2222 3", Get<Label>(f, "lblSteerOnBinding"), "Bind: PID2222 Button 3");
                // The first report after binding holds no buttons, which counts as the release of
                // button 3.
                SendUntil("joy 1111:2222", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=0 (UP)");
                SendUntil("joy 1111:2222 3", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=1 (DOWN)");
                // A report with another ID holds no buttons; button 3 stays held.
                Last(f).Text = "";
                Send("joy 1111:2222 #2");
                Pump(500);
                Assert.Equal("", Last(f).Text);
                // Button 2 is pressed along with 3; it has no binding, so only the raw report is
                // shown.
                SendUntil("joy 1111:2222 2 3", Last(f), "Raw: PID2222 Button 2 DOWN (no match)");
                // Only the lowest released button is reported as an edge; button 3 is released by
                // the held-button check after it.
                Last(f).Text = "";
                SendUntil("joy 1111:2222", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=0 (UP)");
            }
            finally { Close(f); }
        }

        [Fact]
        public void StoredLegacyJoystickBindingMatchesAnyDevice()
        {
            File.Delete(SettingsFile);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            // The stored value has no device ID; it shows as "Button 5" and must match button 5 on
            // any device.
            File.WriteAllText(SettingsFile, "{\"Bindings\":{\"momentary_steer_on\":\"Joystick Button 5\"}}");
            var f = Open(keepSettings: true);
            try
            {
                Assert.Equal("Bind: Button 5", Get<Label>(f, "lblSteerOnBinding").Text);
                // A report with no buttons first, so button 5 arrives as a fresh down edge.
                Send("joy 3333:4444");
                SendUntil("joy 3333:4444 5", Last(f), "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=1 (DOWN)");
                // Another button on the same device does not match the legacy binding.
                SendUntil("joy 3333:4444 5 6", Last(f), "Raw: PID4444 Button 6 DOWN (no match)");
                Send("joy 3333:4444");
            }
            finally { Close(f); }
        }

        [Fact]
        public void OnlyTheSelectedTabsBindingsAct()
        {
            var f = Open();
            try
            {
                BindKey(f, "btnBindSteerOn", "F10");
                SelectC414(f);
                foreach (var (name, key) in new[] { ("Left Engine Starter", "F10"), ("Battery Switch", "B"), ("Left Fuel Pump Low", "L"), ("Left Fuel Pump High", "U") })
                    BindC414Key(f, name, key);

                // F10 is bound on both tabs; the C414 tab is selected, so its starter acts.
                SendUntil("key F10 down", Last(f), "Last: C-414 Left Engine Starter -> L:TOGGLE_STARTER1=1");
                SendUntil("key F10 up", Last(f), "Last: C-414 Left Engine Starter -> L:TOGGLE_STARTER1=0");
                Press(f, "B", "Last: C-414 Battery Switch -> L:GENERIC_ELECTRICAL_Switch_Battery_Master_1=1");
                Press(f, "B", "Last: C-414 Battery Switch -> L:GENERIC_ELECTRICAL_Switch_Battery_Master_1=0");
                Press(f, "L", "Last: C-414 Left Fuel Pump Low -> L:GENERIC_Momentary_AUX_LEFT_PUMP_SWITCH=0 (LOW)");
                Press(f, "U", "Last: C-414 Left Fuel Pump High -> L:GENERIC_Momentary_AUX_LEFT_PUMP_SWITCH=2 (HIGH)");
                Press(f, "U", "Last: C-414 Left Fuel Pump High -> L:GENERIC_Momentary_AUX_LEFT_PUMP_SWITCH=1 (OFF)");

                var starter = C414Row(f, "Right Engine Starter");
                starter.bind.PerformClick();
                SendUntil("joy 044F:B10A 4", starter.binding, "Bind: PIDB10A Button 4");
                // Releasing the button just bound writes 0 before the next press writes 1.
                SendUntil("joy 044F:B10A", Last(f), "Last: C-414 Right Engine Starter -> L:TOGGLE_STARTER2=0");
                SendUntil("joy 044F:B10A 4", Last(f), "Last: C-414 Right Engine Starter -> L:TOGGLE_STARTER2=1");
                SendUntil("joy 044F:B10A", Last(f), "Last: C-414 Right Engine Starter -> L:TOGGLE_STARTER2=0");

                Get<TabControl>(f, "aircraftTabs").SelectedIndex = 0;
                Press(f, "F10", "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=1 (DOWN)");
                // Clearing Last lets the assertion below show that the C414-only key B does
                // nothing with the Lear tab selected.
                Last(f).Text = "";
                Send("key B down");
                Send("key B up");
                Pump(500);
                Assert.Equal("", Last(f).Text);
            }
            finally { Close(f); }
        }

        [Fact]
        public void BindingsAndWindowBoundsAreKeptAcrossStarts()
        {
            var f = Open();
            BindKey(f, "btnBindSteerOn", "F10");
            SelectC414(f);
            var row = C414Row(f, "Cabin Heat");
            row.bind.PerformClick();
            SendUntil("joy 044F:B10A 7", row.binding, "Bind: PIDB10A Button 7");
            Send("joy 044F:B10A");
            f.Bounds = new Rectangle(40, 50, 1000, 500);
            // Pumping lets the form apply the new bounds; the comparison uses the bounds read
            // back, not the ones set.
            Pump(200);
            var bounds = f.Bounds;
            Close(f);

            // The settings file is written when the form closes.
            Assert.Contains("Key F10", File.ReadAllText(SettingsFile));
            f = Open(keepSettings: true);
            try
            {
                Assert.Equal("Bind: Key F10", Get<Label>(f, "lblSteerOnBinding").Text);
                Assert.Equal("Bind: PIDB10A Button 7", C414Row(f, "Cabin Heat").binding.Text);
                Assert.Equal(bounds.Size, f.Size);
                Assert.Equal(bounds.Location, f.Location);
            }
            finally { Close(f); }
        }

        [Fact]
        public void MouseWheelAnywhereScrollsTheSelectedTabsPanel()
        {
            var f = Open();
            try
            {
                var panel = Get<Panel>(f, "contentScroll");
                int top = panel.AutoScrollPosition.Y;
                // OnMouseWheel is protected and is invoked on child labels to act as a wheel over
                // them; a negative delta scrolls down, making AutoScrollPosition.Y smaller.
                var onWheel = typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)!;
                onWheel.Invoke(Get<Label>(f, "lblSimStatus"), new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -120) });
                Assert.True(panel.AutoScrollPosition.Y < top);
                onWheel.Invoke(Get<Label>(f, "lblSteerOnBinding"), new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, 120) });
                Assert.Equal(top, panel.AutoScrollPosition.Y);

                SelectC414(f);
                var c414Panel = Get<Panel>(f, "c414ContentScroll");
                top = c414Panel.AutoScrollPosition.Y;
                onWheel.Invoke(C414Row(f, "Battery Switch").binding, new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -120) });
                Assert.True(c414Panel.AutoScrollPosition.Y < top);
            }
            finally { Close(f); }
        }
    }
}
