using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CaltaNo.Universal.Bindings.App;
using CaltaNo.Universal.Bindings.App.Input;
using CaltaNo.Universal.Bindings.Settings;

namespace CaltaNo.Universal.Bindings.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// A fresh GUID name per store keeps each test's settings file apart from every other
        /// run's.
        /// </summary>
        private static SettingsStore NewStore() => new SettingsStore("CaltaNoTest", Guid.NewGuid().ToString("N"));

        [Fact]
        public void SettingsStoreSavesLoadsAndFallsBackToDefaults()
        {
            var store = NewStore();
            // With no file yet, the store returns empty bindings and the "no previous settings"
            // message instead of failing.
            Assert.Empty(store.LoadOrDefault(out var message).Bindings);
            Assert.Equal("No previous settings found. Using defaults.", message);

            var saved = new UserSettings { WindowX = 10, WindowY = 20, WindowW = 900, WindowH = 500, WindowMaximized = true };
            saved.Bindings["momentary_steer_on"] = "Key F10";
            Assert.True(store.Save(saved, out _));
            var loaded = store.LoadOrDefault(out message);
            Assert.Equal("Loaded previous settings.", message);
            Assert.Equal("Key F10", loaded.Bindings["momentary_steer_on"]);
            Assert.Equal((10, 20, 900, 500, true), (loaded.WindowX, loaded.WindowY, loaded.WindowW, loaded.WindowH, loaded.WindowMaximized));

            // A corrupt file also falls back to empty defaults rather than throwing; only the
            // message prefix tells it apart from a missing file.
            File.WriteAllText(store.FilePath, "{ not json");
            Assert.Empty(store.LoadOrDefault(out message).Bindings);
            Assert.StartsWith("Failed to load settings.", message);
        }

        [Fact]
        public void BindingConfigLoaderReadsEnumsCommentsAndTrailingCommas()
        {
            // The file mixes a comment, trailing commas and a "type" given once by name and once
            // as the number 0; both forms must read as Keyboard.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, @"{
  // comment
  ""actions"": [
    { ""input"": { ""type"": ""keyboard"", ""key"": ""F10"" }, ""output"": { ""type"": ""simConnectEvent"", ""eventName"": ""A"", ""data"": 2 } },
    { ""input"": { ""type"": 0, ""key"": ""F11"" }, ""output"": { ""type"": 0, ""eventName"": ""B"" } },
  ],
}");
            var cfg = BindingConfigLoader.Load(path);
            Assert.Equal(new[] { "F10", "F11" }, cfg.Actions.Select(a => a.Input.Key));
            Assert.All(cfg.Actions, a => Assert.Equal(InputType.Keyboard, a.Input.Type));
            Assert.Equal(2u, cfg.Actions[0].Output.Data);

            // A literal null document, an unknown input type name and a deleted file each throw
            // their own exception type.
            File.WriteAllText(path, "null");
            Assert.Throws<InvalidOperationException>(() => BindingConfigLoader.Load(path));
            File.WriteAllText(path, "{ \"actions\": [ { \"input\": { \"type\": \"mouse\" } } ] }");
            Assert.Throws<JsonException>(() => BindingConfigLoader.Load(path));
            File.Delete(path);
            Assert.Throws<FileNotFoundException>(() => BindingConfigLoader.Load(path));
        }

        [Fact]
        public void InputBindingMatchesKeysIgnoringCase()
        {
            var evt = new InputEvent { Type = InputEventType.KeyboardKey, Value = "F10" };
            Assert.True(new InputBinding { Key = "f10" }.Matches(evt));
            Assert.False(new InputBinding { Key = "F11" }.Matches(evt));
            // A binding with no key never matches, even though the event has a value.
            Assert.False(new InputBinding { Key = null }.Matches(evt));
        }

        [Fact]
        public void SimpleLogWritesItsFileOnlyWhileTheFlagFileExists()
        {
            var flag = Path.Combine(AppContext.BaseDirectory, "FSWDebugOn.txt");
            var log = Path.Combine(AppContext.BaseDirectory, "Logs", "bindings_debug.txt");
            // Any log left by an earlier run is removed, so the file existing afterwards proves
            // this run wrote it.
            File.Delete(log);
            SimpleLog.Info("not written");
            Assert.False(File.Exists(log));

            File.WriteAllText(flag, "");
            try
            {
                SimpleLog.Info("written");
                // Single(): only the message logged while the flag existed is in the file, ending
                // two spaces after its prefix.
                Assert.EndsWith("  written", File.ReadAllLines(log).Single());
            }
            finally
            {
                File.Delete(flag);
            }
        }

        [Fact]
        public void ConsoleProgramSendsBoundKeysOnly()
        {
            var output = RunConsole(Path.Combine(AppContext.BaseDirectory, "bindings.json"), "xgb");
            Assert.Contains("[SimConnect] STUB send: GEAR_TOGGLE data=0", output);
            Assert.Contains("[SimConnect] STUB send: TOGGLE_MASTER_BATTERY data=1", output);
            // Three keys are typed but only two sends appear, so a key with no binding sends
            // nothing.
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("STUB send")));

            output = RunConsole("missing.json", "");
            Assert.Contains("bindings.json not found: missing.json", output);

            // With no file named, the work folder's copy in the user's documents is read.
            output = RunConsole(null, "");
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Assert.Contains("bindings.json not found: " + Path.Combine(documents, "CALTANO APP", "UNIVERSAL BINDINGS WORK FOLDER", "Config", "bindings.json"), output);
        }

        /// <summary>
        /// Runs the console program in a pseudo-terminal, types keys once it is ready, and returns
        /// what it printed.
        /// </summary>
        private static string RunConsole(string? bindings, string keys)
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "CaltaNo.Universal.Bindings.App.exe");
            // Single quotes, because the whole mono command is itself inside the double-quoted
            // argument to script.
            var args = bindings == null ? "" : $" '{bindings}'";
            // script runs the command in a pseudo-terminal: -q drops its banners, -f flushes
            // output at once, -e passes on the exit status, and the typescript goes to /dev/null.
            var psi = new ProcessStartInfo("script", $"-qfec \"mono '{exe}'{args}\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            var output = new StringBuilder();
            using var p = Process.Start(psi)!;
            // Read as raw bytes: the terminal query below ends no line.
            var reader = new Thread(() =>
            {
                int b;
                // ReadByte returns -1 at end of stream, which ends the reader once the process is
                // gone.
                while ((b = p.StandardOutput.BaseStream.ReadByte()) >= 0)
                    lock (output) output.Append((char)b);
            });
            reader.Start();
            string Text() { lock (output) return output.ToString(); }

            if (keys.Length > 0)
            {
                // Keys are typed one at a time, as a person types; Mono's console reports only the
                // first of several keys that arrive in one read until more input comes.
                Ui.WaitFor(() => Text().Contains("\u001b[6n"), "console program not ready", 20000);
                foreach (var key in keys)
                {
                    p.StandardInput.BaseStream.WriteByte((byte)key);
                    p.StandardInput.BaseStream.Flush();
                    Thread.Sleep(500);
                }
                // The program never exits while reading keys, so it is killed after the last key's
                // output has had time to arrive.
                Thread.Sleep(500);
                p.Kill();
            }
            else
            {
                // With no keys the program is expected to stop by itself, here after reporting the
                // missing file.
                Assert.True(p.WaitForExit(20000));
            }
            // Joining the reader after the exit makes sure every byte is in the output before it
            // is returned.
            reader.Join();
            p.WaitForExit();
            return Text();
        }
    }
}
