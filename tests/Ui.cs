using System.Diagnostics;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaNo.Universal.Bindings.Tests
{
    /// <summary>
    /// Drives MainForm under Xvfb with the stand-ins that ./test.sh builds and names in the
    /// environment: input lines go to the Raw Input stand-in's FIFO, the simulator is its control
    /// file and log.
    /// </summary>
    internal static class Ui
    {
        public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaltaNo", "UniversalBindings", "settings.json");
        public static string SimControl => Environment.GetEnvironmentVariable("CALTANO_SIM_CONTROL")!;
        public static string SimLog => Environment.GetEnvironmentVariable("CALTANO_SIM_LOG")!;

        /// <summary>
        /// A shown form with no stored settings unless keepSettings.
        /// </summary>
        public static MainForm Open(bool keepSettings = false)
        {
            if (!keepSettings) File.Delete(SettingsFile);
            var form = new MainForm();
            form.Show();
            WaitFor(() => form.IsHandleCreated && form.Visible);
            Pump(300);
            return form;
        }

        public static void Send(string line)
        {
            using var fifo = new FileStream(Environment.GetEnvironmentVariable("CALTANO_INPUT_FIFO")!, FileMode.Open, FileAccess.Write);
            var bytes = Encoding.ASCII.GetBytes(line + "\n");
            fifo.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends the line and pumps messages until the label reads text.
        /// </summary>
        public static void SendUntil(string line, Label label, string text)
        {
            Send(line);
            WaitFor(() => label.Text == text, $"'{label.Text}' never became '{text}'");
        }

        public static void WaitFor(Func<bool> condition, string? what = null, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException(what ?? "condition not met");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

        public static Label Last(MainForm f) => Get<Label>(f, "lblLast");

        public static void SelectC414(MainForm f) => Get<TabControl>(f, "aircraftTabs").SelectedIndex = 1;

        /// <summary>
        /// The Bind and Clear buttons and the binding label of a C414 row, found by its name.
        /// </summary>
        public static (Button bind, Button clear, Label binding) C414Row(MainForm f, string name)
        {
            foreach (Control group in Get<Panel>(f, "c414ContentScroll").Controls)
            {
                var controls = group.Controls.Cast<Control>().ToList();
                int i = controls.FindIndex(c => c is Label && c.Text == name);
                if (i >= 0) return ((Button)controls[i + 1], (Button)controls[i + 2], (Label)controls[i + 3]);
            }
            throw new ArgumentException(name);
        }

        /// <summary>
        /// Binds a Lear switch (its Bind button field) to the key, as a user does.
        /// </summary>
        public static void BindKey(MainForm f, string bindButton, string key)
        {
            Get<Button>(f, bindButton).PerformClick();
            SendUntil($"key {key} down", Last(f), $"Last: Bound Key {key.ToUpperInvariant()}");
            Send($"key {key} up");
            Pump(100);
        }

        /// <summary>
        /// Binds a C414 row to the key, as a user does; the C414 tab must be selected.
        /// </summary>
        public static void BindC414Key(MainForm f, string name, string key)
        {
            var row = C414Row(f, name);
            row.bind.PerformClick();
            SendUntil($"key {key} down", row.binding, $"Bind: Key {key}");
            Send($"key {key} up");
            Pump(100);
        }

        public static void Press(MainForm f, string key, string expectedLast)
        {
            SendUntil($"key {key} down", Last(f), expectedLast);
            Send($"key {key} up");
            Pump(100);
        }

        public static void StartSim(string title) => File.WriteAllText(SimControl, title + "\n");

        public static void StopSim() => File.Delete(SimControl);

        public static string[] SimWrites() => File.Exists(SimLog) ? File.ReadAllLines(SimLog) : new string[0];

        public static void Close(MainForm f)
        {
            f.Close();
            f.Dispose();
            Pump(100);
        }
    }
}
