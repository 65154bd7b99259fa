/*
 * Extension methods for reading JSON whose property names and value types vary, used by the device
 * parser to look up fields case-insensitively and to read strings and integers from whatever kind
 * of value is present.
 */
using System.Text.Json;

namespace WelbeTia.Services
{
    internal static class JsonExt
    {
        /// <summary>
        /// Linear scan where the first matching name in document order wins; a non-object always
        /// gives false.
        /// </summary>
        public static bool TryGetPropertyIgnoreCase(this JsonElement el, string name, out JsonElement value)
        {
            if (el.ValueKind != JsonValueKind.Object) { value = default; return false; }
            foreach (var p in el.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                { value = p.Value; return true; }
            value = default; return false;
        }
        public static string? GetStringSafe(this JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                // Whole numbers that fit in a long are printed as integers; other numbers keep
                // their raw JSON text.
                case JsonValueKind.Number: return el.TryGetInt64(out var l) ? l.ToString() : el.ToString();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                default: return el.ToString();
            }
        }
        /// <summary>
        /// Accepts an int-sized number or a string that parses as an int, e.g. 80 or "80"; "12.5"
        /// or an out-of-range value gives null.
        /// </summary>
        public static int? GetIntSafe(this JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var j)) return j;
            return null;
        }
    }
}
