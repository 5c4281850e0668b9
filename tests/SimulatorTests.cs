using static CaltaNo.Universal.Bindings.Tests.Ui;

namespace CaltaNo.Universal.Bindings.Tests
{
    public class SimulatorTests
    {
        private const string Lear = "LEARJET 35A Caltano";
        private const string C414 = "Cessna C414AW Chancellor";
        /// <summary>
        /// WM_USER is 0x0400; SimConnect posts its messages to the window with this id.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0400 + 2;

        private static string LoadedTitle(MainForm f)
        {
            // The native bridge is a private field of the form and is read by reflection.
            var native = Get<object>(f, "native");
            return (string)native.GetType().GetProperty("AircraftTitle")!.GetValue(native)!;
        }

        private static MainForm OpenWithSim(string title)
        {
            // The simulator's write log starts empty, so only this test's writes are counted.
            File.Delete(SimLog);
            StartSim(title);
            var f = Open();
            WaitFor(() => LoadedTitle(f) == title, "title not received");
            return f;
        }

        [Fact]
        public void ConnectsWhenTheSimulatorRunsAndNotesWhenItStops()
        {
            StopSim();
            var f = Open();
            try
            {
                var status = Get<Label>(f, "lblSimStatus");
                var connect = Get<Button>(f, "btnConnectSim");
                Assert.Equal("SimConnect: Not connected", status.Text);
                Assert.True(connect.Enabled);

                StartSim(Lear);
                connect.PerformClick();
                // Connecting happens within the click, so the status can be read right after it.
                Assert.Equal("SimConnect: Connected", status.Text);
                Assert.Equal("Connected", connect.Text);
                Assert.False(connect.Enabled);

                StopSim();
                // The lost connection is noticed without any click.
                WaitFor(() => status.Text == "SimConnect: Not connected", "still connected after the simulator stopped");
                Assert.Equal("Connect to Sim", connect.Text);
            }
            finally { Close(f); StopSim(); }
        }

        [Fact]
        public void SwitchWritesReachTheSimulator()
        {
            var f = OpenWithSim(Lear);
            try
            {
                BindKey(f, "btnBindSteerOn", "F10");
                BindKey(f, "btnBindGenL", "G");
                Press(f, "F10", "Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=1 (DOWN)");
                Press(f, "G", "Last: Left Generator/Left Starter -> L:GENERIC_Momentary_LEAR_STARTER_L=0 (GENERATOR)");
                Press(f, "G", "Last: Left Generator/Left Starter -> L:GENERIC_Momentary_LEAR_STARTER_L=1 (OFF)");

                StartSim(C414);
                WaitFor(() => LoadedTitle(f) == C414, "title change not received");
                SelectC414(f);
                BindC414Key(f, "Battery Switch", "B");
                Press(f, "B", "Last: C-414 Battery Switch -> L:GENERIC_ELECTRICAL_Switch_Battery_Master_1=1");

                // The count is awaited first; the order is then checked in full.
                WaitFor(() => SimWrites().Length == 6, "writes missing: " + string.Join(", ", SimWrites()));
                Assert.Equal(new[]
                {
                    "L:GENERIC_LEAR_STEER_ON_PILOT_1=0",   // the release of the key that bound it
                    "L:GENERIC_LEAR_STEER_ON_PILOT_1=1",
                    "L:GENERIC_LEAR_STEER_ON_PILOT_1=0",
                    "L:GENERIC_Momentary_LEAR_STARTER_L=0",
                    "L:GENERIC_Momentary_LEAR_STARTER_L=1",
                    "L:GENERIC_ELECTRICAL_Switch_Battery_Master_1=1",
                }, SimWrites());
            }
            finally { Close(f); StopSim(); }
        }

        [Fact]
        public void WritesAreBlockedForAnotherLoadedAircraft()
        {
            var f = OpenWithSim(C414);
            try
            {
                Get<Button>(f, "btnBindSteerOn").PerformClick();
                SendUntil("key F10 down", Last(f), "Last: Bound Key F10");
                // With the C414 loaded, a Lear write is shown as blocked and nothing reaches the
                // simulator.
                SendUntil("key F10 up", Last(f), $"Last: Master Reset -> L:GENERIC_LEAR_STEER_ON_PILOT_1=0 (UP) (blocked: loaded '{C414}', expected 'LEARJET 35A')");
                Assert.Empty(SimWrites());

                SelectC414(f);
                BindC414Key(f, "Prop Sync Switch", "P");
                Press(f, "P", "Last: C-414 Prop Sync Switch -> L:PHASE_SWITCH=1");
                // A C414 binding passes the same check while the C414 is loaded.
                WaitFor(() => SimWrites().Contains("L:PHASE_SWITCH=1"));
            }
            finally { Close(f); StopSim(); }
        }

        [Fact]
        public void ManagedBridgeConnectsAndAQuitDisconnectsTheNativeBridge()
        {
            StartSim(Lear);
            var f = Open();
            try
            {
                var managed = new SimConnectManagedBridge();
                managed.Connect(f.Handle, WM_USER_SIMCONNECT);
                Assert.True(managed.IsConnected);
                // The managed assembly is loaded from the lib folder beside the program.
                Assert.EndsWith(Path.Combine("lib", "Microsoft.FlightSimulator.SimConnect.dll"), managed.LoadedAssemblyPath);

                var native = new SimConnectBridge(f.Handle, WM_USER_SIMCONNECT);
                native.Connect("test");
                native.ReceiveMessage();
                Assert.Equal(Lear, native.AircraftTitle);

                StopSim();
                // The pause lets the quit arrive before each bridge receives and drops its
                // connection.
                Thread.Sleep(1500);
                native.ReceiveMessage();
                Assert.False(native.IsConnected);
                managed.ReceiveMessage();
                Assert.False(managed.IsConnected);
            }
            finally { Close(f); StopSim(); }
        }
    }
}
