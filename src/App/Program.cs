using System;
using System.Threading;
using CaltaNo.Universal.Bindings.App.Input;

namespace CaltaNo.Universal.Bindings.App
{
    internal static class Program
    {
        /// <summary>
        /// Loads bindings.json (the first argument, else the work folder's copy) and sends the
        /// bound event for every matching key until Ctrl+C ends the process.
        /// </summary>
        private static int Main(string[] args)
        {
            string path;
            if (args.Length > 0)
            {
                path = args[0];
            }
            else
            {
                Paths.EnsureFolders();
                path = Paths.BindingsJsonPath;
            }

            BindingConfig config;
            try
            {
                config = BindingConfigLoader.Load(path);
            }
            catch (Exception ex)
            {
                // A missing or malformed file ends the program with the loader's message.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            IInputProvider input = new KeyboardInputProvider();
            using var sim = new SimConnectClient();
            Console.WriteLine($"Loaded {config.Actions.Count} action(s) from {path}. Press Ctrl+C to quit.");

            while (true)
            {
                var evt = input.Poll();
                if (evt == null)
                {
                    Thread.Sleep(10);
                    continue;
                }

                foreach (var action in config.Actions)
                {
                    if (action.Input.Matches(evt))
                        sim.SendEvent(action.Output.EventName ?? string.Empty, action.Output.Data);
                }
            }
        }
    }
}
