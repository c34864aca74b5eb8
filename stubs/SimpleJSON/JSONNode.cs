// Stand-in for the SimpleJSON library, which no registry here serves: a small working JSON
// library written from the mods' calls. SimpleJSON.JSON itself stays the project's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[string key] { get { return null; } set { } }
        public virtual JSONNode this[int index] { get { return null; } set { } }
        public virtual int Count { get { return 0; } }
        public virtual string Value { get { return ToString(); } }
        public virtual bool IsString { get { return false; } }
        public virtual bool IsNumber { get { return false; } }
        public virtual bool IsBoolean { get { return false; } }
        public virtual bool IsObject { get { return false; } }
        public virtual bool IsArray { get { return false; } }
        public virtual bool HasKey(string key) { return false; }
        public virtual double AsDouble { get { double d; return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; } }
        public int AsInt { get { return (int)AsDouble; } }
        /// <summary>
        /// Here only the text "true", in any case, gives true. SimpleJSON's AsBool parses true or
        /// false and otherwise gives true for any non-empty value, so values such as "1" or "yes"
        /// differ.
        /// </summary>
        public virtual bool AsBool { get { return string.Equals(Value, "true", StringComparison.OrdinalIgnoreCase); } }
        public JSONArray AsArray { get { return this as JSONArray; } }

        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        internal abstract void Write(StringBuilder sb);

        public static implicit operator JSONNode(string s) { return s == null ? (JSONNode)JSONNull.CreateOrGet() : new JSONString(s); }
        public static implicit operator JSONNode(double n) { return new JSONNumber(n); }
        public static implicit operator JSONNode(float n) { return new JSONNumber(n); }
        public static implicit operator JSONNode(int n) { return new JSONNumber(n); }
        public static implicit operator JSONNode(long n) { return new JSONNumber(n); }
        public static implicit operator JSONNode(bool b) { return new JSONBool(b); }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static JSONNode Parse(string aJSON)
        {
            int pos = 0;
            JSONNode node = ParseValue(aJSON, ref pos);
            SkipSpace(aJSON, ref pos);
            if (pos != aJSON.Length) throw new FormatException("Unexpected text at " + pos);
            return node;
        }

        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        private static void Expect(string s, ref int pos, char c)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length || s[pos] != c) throw new FormatException("Expected '" + c + "' at " + pos);
            pos++;
        }

        private static JSONNode ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new FormatException("Unexpected end of JSON");
            char c = s[pos];
            if (c == '{')
            {
                var obj = new JSONObject();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length || s[pos] != '"') throw new FormatException("Expected a key at " + pos);
                    string key = ParseString(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var arr = new JSONArray();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return arr; }
                while (true)
                {
                    arr.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return arr;
                }
            }
            if (c == '"') return new JSONString(ParseString(s, ref pos));
            if (string.CompareOrdinal(s, pos, "true", 0, 4) == 0) { pos += 4; return new JSONBool(true); }
            if (string.CompareOrdinal(s, pos, "false", 0, 5) == 0) { pos += 5; return new JSONBool(false); }
            if (string.CompareOrdinal(s, pos, "null", 0, 4) == 0) { pos += 4; return JSONNull.CreateOrGet(); }

            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
            double number;
            if (pos == start || !double.TryParse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Unexpected character at " + start);
            return new JSONNumber(number);
        }

        private static string ParseString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) break;
                char e = s[pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > s.Length) throw new FormatException("Bad \\u escape at " + pos);
                        sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("Unterminated string");
        }
    }

    public class JSONObject : JSONNode
    {
        private readonly List<KeyValuePair<string, JSONNode>> _items = new List<KeyValuePair<string, JSONNode>>();

        public override bool IsObject { get { return true; } }
        public override int Count { get { return _items.Count; } }
        public override bool HasKey(string key) { return _items.FindIndex(p => p.Key == key) >= 0; }

        public override JSONNode this[string key]
        {
            // A missing key gives null here. SimpleJSON instead returns a lazy placeholder node
            // that compares equal to null and adds the key when something is assigned to it.
            get { int i = _items.FindIndex(p => p.Key == key); return i >= 0 ? _items[i].Value : null; }
            set
            {
                var item = new KeyValuePair<string, JSONNode>(key, value ?? JSONNull.CreateOrGet());
                int i = _items.FindIndex(p => p.Key == key);
                if (i >= 0) _items[i] = item; else _items.Add(item);
            }
        }

        /// <summary>
        /// There is no setter of its own, so assigning by index on an object does nothing here.
        /// SimpleJSON's JSONObject replaces the value at that position.
        /// </summary>
        public override JSONNode this[int index]
        {
            get { return index >= 0 && index < _items.Count ? _items[index].Value : null; }
        }

        internal override void Write(StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                WriteString(sb, _items[i].Key);
                sb.Append(':');
                _items[i].Value.Write(sb);
            }
            sb.Append('}');
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> _items = new List<JSONNode>();

        public override bool IsArray { get { return true; } }
        public override int Count { get { return _items.Count; } }

        public override JSONNode this[int index]
        {
            // An index out of range gives null here, while SimpleJSON returns a lazy placeholder
            // node that compares equal to null.
            get { return index >= 0 && index < _items.Count ? _items[index] : null; }
            set { _items[index] = value ?? JSONNull.CreateOrGet(); }
        }

        public void Add(JSONNode item) { _items.Add(item ?? JSONNull.CreateOrGet()); }

        internal override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                _items[i].Write(sb);
            }
            sb.Append(']');
        }
    }

    public class JSONString : JSONNode
    {
        private readonly string _value;
        public JSONString(string value) { _value = value; }
        public override bool IsString { get { return true; } }
        public override string Value { get { return _value; } }
        internal override void Write(StringBuilder sb) { WriteString(sb, _value); }
    }

    public class JSONNumber : JSONNode
    {
        private readonly double _value;
        public JSONNumber(double value) { _value = value; }
        public override bool IsNumber { get { return true; } }
        public override double AsDouble { get { return _value; } }
        public override string Value { get { return _value.ToString("R", CultureInfo.InvariantCulture); } }
        internal override void Write(StringBuilder sb)
        {
            if (double.IsNaN(_value) || double.IsInfinity(_value)) sb.Append("null");
            else sb.Append(Value);
        }
    }

    public class JSONBool : JSONNode
    {
        private readonly bool _value;
        public JSONBool(bool value) { _value = value; }
        public override bool IsBoolean { get { return true; } }
        public override bool AsBool { get { return _value; } }
        public override string Value { get { return _value ? "true" : "false"; } }
        internal override void Write(StringBuilder sb) { sb.Append(Value); }
    }

    public class JSONNull : JSONNode
    {
        private static readonly JSONNull Instance = new JSONNull();
        public static JSONNull CreateOrGet() { return Instance; }
        public override string Value { get { return "null"; } }
        internal override void Write(StringBuilder sb) { sb.Append("null"); }
    }
}
