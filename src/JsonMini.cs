using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>申请/许可证/台账格式错误（调用方一律视为拒绝）。</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message) { }
    }

    /// <summary>
    /// 最小 JSON 读写：只解析单个扁平对象（值为字符串/整数/小数/true/false/null），
    /// 重复键、尾随内容、嵌套值一律硬失败。整数为 long，小数为 double。
    /// </summary>
    public static class JsonMini
    {
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (text == null) throw new JsonException("JSON 文本为 null");
            int pos = 0;
            var obj = new Dictionary<string, object>(StringComparer.Ordinal);
            SkipWs(text, ref pos);
            Expect(text, ref pos, '{');
            SkipWs(text, ref pos);
            if (Peek(text, pos) == '}') pos++;
            else
            {
                while (true)
                {
                    SkipWs(text, ref pos);
                    string key = ReadString(text, ref pos);
                    SkipWs(text, ref pos);
                    Expect(text, ref pos, ':');
                    SkipWs(text, ref pos);
                    object value = ReadValue(text, ref pos);
                    if (obj.ContainsKey(key)) throw new JsonException("JSON 键重复: " + key);
                    obj.Add(key, value);
                    SkipWs(text, ref pos);
                    char c = Peek(text, pos);
                    pos++;
                    if (c == '}') break;
                    if (c != ',') throw Error("缺少 , 或 }", pos - 1);
                }
            }
            SkipWs(text, ref pos);
            if (pos != text.Length) throw Error("对象之后存在多余内容", pos);
            return obj;
        }

        public static string RequireString(Dictionary<string, object> obj, string key, string what)
        {
            object v;
            if (!obj.TryGetValue(key, out v)) throw new JsonException(what + "缺少字段: " + key);
            var s = v as string;
            if (s == null) throw new JsonException(what + "字段 " + key + " 必须是字符串");
            return s;
        }

        public static long RequireInteger(Dictionary<string, object> obj, string key, string what)
        {
            object v;
            if (!obj.TryGetValue(key, out v)) throw new JsonException(what + "缺少字段: " + key);
            if (!(v is long)) throw new JsonException(what + "字段 " + key + " 必须是整数");
            return (long)v;
        }

        /// <summary>写出 JSON 字符串字面量（含引号与转义）；null 写作 null。</summary>
        public static string Quote(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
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
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        private static object ReadValue(string t, ref int pos)
        {
            char c = Peek(t, pos);
            if (c == '"') return ReadString(t, ref pos);
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(t, ref pos);
            if (ReadWord(t, ref pos, "true")) return true;
            if (ReadWord(t, ref pos, "false")) return false;
            if (ReadWord(t, ref pos, "null")) return null;
            throw Error("值非法（只允许字符串、数字、true/false、null）", pos);
        }

        private static string ReadString(string t, ref int pos)
        {
            Expect(t, ref pos, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (pos >= t.Length) throw Error("字符串未闭合", pos);
                char c = t[pos++];
                if (c == '"') return sb.ToString();
                if (c < 0x20) throw Error("字符串含未转义的控制字符", pos - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= t.Length) throw Error("转义不完整", pos);
                char e = t[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > t.Length || !int.TryParse(t.Substring(pos, 4), NumberStyles.AllowHexSpecifier,
                                                               CultureInfo.InvariantCulture, out code))
                            throw Error("\\u 转义非法", pos);
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw Error("未知转义 \\" + e, pos - 1);
                }
            }
        }

        private static object ReadNumber(string t, ref int pos)
        {
            int start = pos;
            if (Peek(t, pos) == '-') pos++;
            if (Peek(t, pos) == '0') pos++;
            else if (!Digits(t, ref pos)) throw Error("数字非法", start);
            bool integer = true;
            if (Peek(t, pos) == '.')
            {
                pos++;
                integer = false;
                if (!Digits(t, ref pos)) throw Error("数字非法", start);
            }
            if (Peek(t, pos) == 'e' || Peek(t, pos) == 'E')
            {
                pos++;
                integer = false;
                if (Peek(t, pos) == '+' || Peek(t, pos) == '-') pos++;
                if (!Digits(t, ref pos)) throw Error("数字非法", start);
            }
            string s = t.Substring(start, pos - start);
            if (!integer) return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            long n;
            if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                throw Error("整数超出范围", start);
            return n;
        }

        private static bool Digits(string t, ref int pos)
        {
            int start = pos;
            while (pos < t.Length && t[pos] >= '0' && t[pos] <= '9') pos++;
            return pos > start;
        }

        private static bool ReadWord(string t, ref int pos, string word)
        {
            if (string.CompareOrdinal(t, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void SkipWs(string t, ref int pos)
        {
            while (pos < t.Length && (t[pos] == ' ' || t[pos] == '\t' || t[pos] == '\n' || t[pos] == '\r')) pos++;
        }

        private static void Expect(string t, ref int pos, char c)
        {
            if (Peek(t, pos) != c) throw Error("此处应为 " + c, pos);
            pos++;
        }

        /// <summary>越界时返回 '\0'，由调用方按非法字符处理。</summary>
        private static char Peek(string t, int pos) { return pos < t.Length ? t[pos] : '\0'; }

        private static JsonException Error(string what, int pos)
        {
            return new JsonException("JSON 格式错误（位置 " + pos + "）：" + what);
        }
    }
}
