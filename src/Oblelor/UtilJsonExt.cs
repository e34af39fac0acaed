using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System.IO;

namespace Oblelor
{
    /// <summary>
    /// Picks Windows-1252 or UTF-8 for reading text files.
    /// </summary>
    public class StreamReaderAutoDetect
    {
        public static System.Text.Encoding DefaultEncoding => System.Text.Encoding.GetEncoding("Windows-1252");

        /// <summary>
        /// ce code existe car certains fichiers sont souvent en UTF8! (on ajuste si ca ressemble a du UTF8)
        /// </summary>
        public static StreamReader GetReader(Stream stream)
        {
            // Byte order mark detection is on, so a BOM still overrides the Windows-1252 default.
            var re = new StreamReader(stream, DefaultEncoding, true);
            // A non-seekable stream cannot be sampled and rewound, so it keeps the default reader.
            if (!stream.CanSeek) return re;

            // On mesure le stream de 32 000 byte pour savoir si il y a du utf8.
            var buffer = new byte[32000];
            stream.Seek(0, SeekOrigin.Begin);
            var length = stream.Read(buffer, 0, 32000);
            // Rewinds so the returned reader starts at the first byte after sampling.
            stream.Seek(0, SeekOrigin.Begin);

            //On it has bom header, leave as is
            bool isUtf8 = false;
            if (IsStartingWithUtf8(buffer))
                return re;

            for (int i = 0; i < length; i++)
            {
                // Byte 195 (0xC3) leads the UTF-8 encoding of many accented Latin letters (é is C3
                // A9). In Windows-1252 it is Ã, which is rare in text, so finding it anywhere in
                // the first 32000 bytes switches to UTF-8.
                if (buffer[i] == 195)
                {
                    isUtf8 = true;
                    break;
                }
            }
            if (isUtf8)
            {
                re = new StreamReader(stream, System.Text.Encoding.UTF8);
            }

            return re;
        }
        /// <summary>
        /// The buffer is always 32000 bytes, so indexing the preamble is in range even for short
        /// streams. Unread bytes stay zero.
        /// </summary>
        private static bool IsStartingWithUtf8(byte[] buffer)
        {
            var preamble = System.Text.Encoding.UTF8.GetPreamble();
            for (var i = 0; i < preamble.Length; i++)
            {
                if (buffer[i] != preamble[i])
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// For information on extensions: http://stackoverflow.com/questions/20781528/writing-extension-methods-for-json-net
    /// </summary> 
    public static class UtilJsonExt
    {
        public static JToken ToJToken(this Stream stream)
        {
            using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                using (new JsonTextReader(sr))
                {
                    var content = sr.ReadToEnd();
                    // A blank body or the literal "null" gives an empty JObject, so callers can
                    // index it without a null check.
                    return (string.IsNullOrWhiteSpace(content) || content == "null") ? new JObject() : JToken.Parse(content);
                }
            }
        }

        /// <summary>
        /// Essentiel car .Net ne peut pas deserialize vers un Type de Nullable&lt;Int32&gt; pour un string vide en version 4.0; la version 4.5 ok.
        /// </summary>
        public static void AddNameValueWithAutoSplit(this JToken token, NameValueCollection nv)
        {
            foreach (string key in nv)
            {
                // Blank keys are skipped.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    var value = nv[key];
                    // Values starting with "[" are parsed as JSON arrays and throw if they are
                    // malformed. Everything else is stored as a string.
                    if (value.StartsWith("["))
                    {
                        token[key] = JArray.Parse(value);
                    }
                    else
                    {
                        token[key] = value;
                    }
                }
            }
        }

        public static void AddNameValue(this JToken token, NameValueCollection nv)
        {
            foreach (string key in nv)
            {
                // Unlike AddNameValueWithAutoSplit, every value stays a string.
                token[key] = nv[key];
            }
        }
    }
}
