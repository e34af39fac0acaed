// Stand-in for the PHP serialize() reader that src/Oblelor/Admin/Import/ProductAttribWooCommerce.cs calls
// (library unknown, not served): reads PHP-serialized values (a:, s:, i:, d:, b:, N;) such as the
// WooCommerce "_product_attributes" meta value.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Core.Tools
{
    public class PhpArraySerializer
    {
        private byte[] _data;
        private int _pos;

        /// <summary>
        /// Reads a serialized PHP array into a Hashtable: integer keys stay int, string keys string;
        /// values are string, int (long beyond int), double, bool, null or a nested Hashtable for an array.
        /// Returns null for null text, text that is not well formed, or a value that is not an array.
        /// </summary>
        public Hashtable Deserialize(string text)
        {
            if (text == null)
                return null;
            // PHP counts string lengths in bytes; WordPress stores UTF-8.
            _data = Encoding.UTF8.GetBytes(text);
            _pos = 0;
            try
            {
                return ReadValue() as Hashtable;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private object ReadValue()
        {
            if (_pos >= _data.Length)
                throw new FormatException("Unexpected end of the serialized text");
            char type = (char)_data[_pos];
            switch (type)
            {
                case 'N':
                    Expect('N');
                    Expect(';');
                    return null;
                case 'b':
                    Expect('b');
                    Expect(':');
                    string b = ReadUntil(';');
                    if (b != "0" && b != "1")
                        throw new FormatException("Invalid boolean: " + b);
                    return b == "1";
                case 'i':
                    Expect('i');
                    Expect(':');
                    string i = ReadUntil(';');
                    if (!long.TryParse(i, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                        throw new FormatException("Invalid integer: " + i);
                    if (l >= int.MinValue && l <= int.MaxValue)
                        return (int)l;
                    return l;
                case 'd':
                    Expect('d');
                    Expect(':');
                    string d = ReadUntil(';');
                    switch (d)
                    {
                        case "INF": return double.PositiveInfinity;
                        case "-INF": return double.NegativeInfinity;
                        case "NAN": return double.NaN;
                    }
                    if (!double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl))
                        throw new FormatException("Invalid double: " + d);
                    return dbl;
                case 's':
                    Expect('s');
                    Expect(':');
                    int length = ReadLength(':');
                    Expect('"');
                    if (_pos + length > _data.Length)
                        throw new FormatException("String longer than the serialized text");
                    string s = Encoding.UTF8.GetString(_data, _pos, length);
                    _pos += length;
                    Expect('"');
                    Expect(';');
                    return s;
                case 'a':
                    Expect('a');
                    Expect(':');
                    int count = ReadLength(':');
                    Expect('{');
                    var table = new Hashtable(count);
                    for (int n = 0; n < count; n++)
                    {
                        object key = ReadValue();
                        if (!(key is int) && !(key is long) && !(key is string))
                            throw new FormatException("Array keys are integers or strings");
                        table[key] = ReadValue();
                    }
                    Expect('}');
                    return table;
                default:
                    throw new FormatException("Unsupported serialized type '" + type + "'");
            }
        }

        private void Expect(char c)
        {
            if (_pos >= _data.Length || _data[_pos] != c)
                throw new FormatException("Expected '" + c + "' at " + _pos);
            _pos++;
        }

        private string ReadUntil(char end)
        {
            int start = _pos;
            while (_pos < _data.Length && _data[_pos] != end)
                _pos++;
            if (_pos >= _data.Length)
                throw new FormatException("Expected '" + end + "'");
            string value = Encoding.ASCII.GetString(_data, start, _pos - start);
            _pos++;
            return value;
        }

        private int ReadLength(char end)
        {
            string value = ReadUntil(end);
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int length))
                throw new FormatException("Invalid length: " + value);
            return length;
        }
    }
}
