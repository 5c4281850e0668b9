/*
 * Defines the JSON-backed binding model and its loader: each action pairs an input binding, which
 * tests an incoming input event, with an output binding that names a SimConnect event and a data
 * value. BindingConfigLoader reads a file into a BindingConfig. Property names match
 * case-insensitively, JSON comments and trailing commas are allowed, and enums accept camel-case
 * names or integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaltaNo.Universal.Bindings.App
{
    public sealed class BindingConfig
    {
        public string Product { get; set; } = "";
        public int Version { get; set; } = 1;
        public List<ActionBinding> Actions { get; set; } = new();
    }

    public sealed class ActionBinding
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public InputBinding Input { get; set; } = new();
        public OutputBinding Output { get; set; } = new();
    }

    public sealed class InputBinding
    {
        public InputType Type { get; set; }

        // For Keyboard: "F10", "F11", "F12", "ESC", etc.
        public string? Key { get; set; }

        /// <summary>
        /// Only keyboard bindings can match, and only keyboard events. Comparison ignores case, so
        /// a Key of "f10" matches the event value "F10". A null Key never matches, because the
        /// event value is required.
        /// </summary>
        public bool Matches(Input.InputEvent evt)
        {
            if (Type != InputType.Keyboard) return false;
            if (evt.Type != Input.InputEventType.KeyboardKey) return false;

            return string.Equals(Key, evt.Value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public enum InputType
    {
        Keyboard
    }

    public sealed class OutputBinding
    {
        public OutputType Type { get; set; }

        // For SimConnect client events:
        public string? EventName { get; set; }

        public uint Data { get; set; }
    }

    public enum OutputType
    {
        SimConnectEvent
    }

    public static class BindingConfigLoader
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
            }
        };

        /// <summary>
        /// A missing file raises FileNotFoundException, and malformed JSON lets the deserializer's
        /// exception propagate. A document that is the JSON literal null deserializes to null and
        /// raises InvalidOperationException, so callers never receive null.
        /// </summary>
        public static BindingConfig Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"bindings.json not found: {path}");

            var json = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<BindingConfig>(json, Options);
            if (cfg == null)
                throw new InvalidOperationException("Failed to parse bindings.json");

            return cfg;
        }
    }
}
