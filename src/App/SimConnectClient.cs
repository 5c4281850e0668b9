/*
 * Console-only SimConnect client that logs each send, skipping blank event names, and holds no
 * resources to dispose.
 */
using System;

namespace CaltaNo.Universal.Bindings.App
{
    public sealed class SimConnectClient : IDisposable
    {
        public SimConnectClient()
        {
            Console.WriteLine("[SimConnect] (stub) ready. (Real SimConnect not yet wired)");
        }

        public void SendEvent(string eventName, uint data)
        {
            // Null, empty or whitespace-only names are reported and dropped instead of logged as
            // sends.
            if (string.IsNullOrWhiteSpace(eventName))
            {
                Console.WriteLine("[SimConnect] Ignored empty eventName");
                return;
            }

            Console.WriteLine($"[SimConnect] STUB send: {eventName} data={data}");
        }

        public void Dispose() { }
    }
}
