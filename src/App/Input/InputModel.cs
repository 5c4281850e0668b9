/*
 * Provides polled, non-blocking input. Each Poll returns at most one event, or null when nothing
 * is waiting. The keyboard provider turns a console key into a canonical upper-case string, which
 * is the value binding keys are compared against.
 */
using System;

namespace CaltaNo.Universal.Bindings.App.Input
{
    public interface IInputProvider
    {
        InputEvent? Poll();
    }

    public enum InputEventType
    {
        KeyboardKey
    }

    public sealed class InputEvent
    {
        public required InputEventType Type { get; init; }

        /// <summary>
        /// Canonical key value (ex: "F10").
        /// </summary>
        public required string Value { get; init; }
    }

    public sealed class KeyboardInputProvider : IInputProvider
    {
        /// <summary>
        /// Returns null immediately when no key is buffered, so callers can poll in a loop without
        /// blocking. The key is intercepted so it is not echoed. Only the ConsoleKey is used, so
        /// modifier state is dropped.
        /// </summary>
        public InputEvent? Poll()
        {
            if (!Console.KeyAvailable) return null;

            var key = Console.ReadKey(intercept: true).Key;

            // F1 to F12 and Escape get fixed names. Any other key falls back to its enum name
            // upper-cased, for example ConsoleKey.A gives "A" and ConsoleKey.Enter gives "ENTER".
            static string Canon(ConsoleKey k) => k switch
            {
                ConsoleKey.F1 => "F1",
                ConsoleKey.F2 => "F2",
                ConsoleKey.F3 => "F3",
                ConsoleKey.F4 => "F4",
                ConsoleKey.F5 => "F5",
                ConsoleKey.F6 => "F6",
                ConsoleKey.F7 => "F7",
                ConsoleKey.F8 => "F8",
                ConsoleKey.F9 => "F9",
                ConsoleKey.F10 => "F10",
                ConsoleKey.F11 => "F11",
                ConsoleKey.F12 => "F12",
                ConsoleKey.Escape => "ESC",
                _ => k.ToString().ToUpperInvariant()
            };

            return new InputEvent
            {
                Type = InputEventType.KeyboardKey,
                Value = Canon(key)
            };
        }
    }
}
