/*
 * Builds JSON text in one StringBuilder through chained calls: BeginObject, then Key or Prop
 * calls, then EndObject, with ToString returning the text. The _needComma flag is the only state
 * shared between calls. Writing a value or closing an object sets it, so the next Key starts with
 * a comma. BeginObject and Key clear it. A nested object is written by calling Key and then
 * BeginObject.
 */
using System.Globalization;
using System.Text;

namespace WebhookButtonMod
{
    /// <summary>Minimal JSON serializer — no additional dependency for one object. Structure only, without validation.</summary>
    internal class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder(512);
        private bool _needComma;

        public JsonWriter BeginObject() { _sb.Append('{'); _needComma = false; return this; }
        public JsonWriter EndObject() { _sb.Append('}'); _needComma = true; return this; }

        public JsonWriter Key(string key)
        {
            if (_needComma) _sb.Append(',');
            WriteString(key);
            _sb.Append(':');
            _needComma = false;
            return this;
        }

        /// <summary>
        /// A null value is written as an empty JSON string.
        /// </summary>
        public JsonWriter Prop(string key, string value) { Key(key); WriteString(value ?? ""); _needComma = true; return this; }
        public JsonWriter Prop(string key, long value) { Key(key); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); _needComma = true; return this; }
        public JsonWriter Prop(string key, float value)
        {
            Key(key);
            // JSON has no literal for NaN or infinity, so those become 0. "0.###" keeps at most
            // three decimals, so 12.34567f gives "12.346" and 5f gives "5".
            _sb.Append(float.IsNaN(value) || float.IsInfinity(value) ? "0" : value.ToString("0.###", CultureInfo.InvariantCulture));
            _needComma = true;
            return this;
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }

        public override string ToString() => _sb.ToString();
    }
}
