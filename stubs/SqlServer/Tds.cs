// Part of the SQL Server stand-in (development and tests): TDS packets, tokens and value encodings.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
  public enum CT { Int, Bit, Money, Decimal, DateTime, Date, DateTime2, Guid, NVarChar, VarBinary, Float }

  /// <summary>A column or parameter type as sent on the wire.</summary>
  public class ColType
  {
    public CT Kind;
    public int Len;          // Int: 1/2/4/8; Float: 4/8
    public byte Prec = 18, Scale;
    public bool Max;         // NVarChar: PLP

    public static ColType Of(CT k, int len = 0) => new ColType { Kind = k, Len = len };

    /// <summary>Maps a declared SQL Server type ("int", "decimal(18,4)", "nvarchar(max)") to a wire type.</summary>
    public static ColType FromDeclared(string decl)
    {
      if (string.IsNullOrEmpty(decl)) return null;
      string d = decl.Trim().ToLowerInvariant();
      string baseName = d; string args = null;
      int p = d.IndexOf('(');
      if (p >= 0) { baseName = d.Substring(0, p).Trim(); args = d.Substring(p + 1).TrimEnd(')').Trim(); }
      switch (baseName) {
        case "int": return Of(CT.Int, 4);
        case "bigint": return Of(CT.Int, 8);
        case "smallint": return Of(CT.Int, 2);
        case "tinyint": return Of(CT.Int, 1);
        case "bit": return Of(CT.Bit, 1);
        // Smallmoney is sent here as the 8-byte money form. SQL Server sends a smallmoney column
        // as 4-byte money.
        case "money": case "smallmoney": return Of(CT.Money, 8);
        case "decimal": case "numeric": {
          var c = Of(CT.Decimal); c.Prec = 18; c.Scale = 0;
          if (args != null) {
            var parts = args.Split(',');
            c.Prec = byte.Parse(parts[0].Trim());
            if (parts.Length > 1) c.Scale = byte.Parse(parts[1].Trim());
          }
          return c;
        }
        // Smalldatetime is sent here as the 8-byte datetime form. SQL Server sends it in the
        // 4-byte form of days and minutes.
        case "datetime": case "smalldatetime": return Of(CT.DateTime, 8);
        case "date": return Of(CT.Date);
        // Datetimeoffset is sent as datetime2, so the offset is dropped. SQL Server sends it as
        // its own type, which carries the offset.
        case "datetime2": case "datetimeoffset": return Of(CT.DateTime2);
        case "uniqueidentifier": return Of(CT.Guid, 16);
        case "float": return Of(CT.Float, 8);
        case "real": return Of(CT.Float, 4);
        case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": return new ColType { Kind = CT.VarBinary, Max = true };
        // Char and varchar are sent as nvarchar, and xml as nvarchar(max). SQL Server sends
        // varchar as a single-byte type with the column's collation, and xml as its own xml type.
        case "char": case "varchar": case "nchar": case "nvarchar": case "sysname": case "xml":
          return new ColType { Kind = CT.NVarChar, Max = args == "max" || baseName == "xml" };
        case "text": case "ntext": return new ColType { Kind = CT.NVarChar, Max = true };
      }
      return null;
    }

    public void WriteTypeInfo(TdsWriter w)
    {
      switch (Kind) {
        case CT.Int: w.B(0x26); w.B((byte)Len); break;
        case CT.Bit: w.B(0x68); w.B(1); break;
        case CT.Money: w.B(0x6E); w.B(8); break;
        case CT.Decimal: w.B(0x6A); w.B((byte)DecLen(Prec)); w.B(Prec); w.B(Scale); break;
        case CT.DateTime: w.B(0x6F); w.B(8); break;
        case CT.Date: w.B(0x28); break;
        // The scale is always 7 here. SQL Server sends the column's declared scale.
        case CT.DateTime2: w.B(0x2A); w.B(7); break;
        case CT.Guid: w.B(0x24); w.B(16); break;
        case CT.Float: w.B(0x6D); w.B((byte)Len); break;
        // A non-max column always reports 8000 bytes here. SQL Server reports the column's
        // declared length.
        case CT.NVarChar: w.B(0xE7); w.U16(Max ? (ushort)0xFFFF : (ushort)8000); w.Bytes(Collation); break;
        case CT.VarBinary: w.B(0xA5); w.U16(0xFFFF); break;
      }
    }

    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static int DecLen(int prec) => prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17;

    /// <summary>Writes a value (SQLite raw value or .NET value) in this type's ROW encoding.</summary>
    public void WriteValue(TdsWriter w, object v)
    {
      bool isNull = v == null || v is DBNull;
      switch (Kind) {
        case CT.Int: {
          if (isNull) { w.B(0); break; }
          long l = Values.ToLong(v);
          w.B((byte)Len);
          if (Len == 1) w.B((byte)l); else if (Len == 2) w.U16((ushort)(short)l); else if (Len == 4) w.I32((int)l); else w.I64(l);
          break;
        }
        case CT.Bit: if (isNull) w.B(0); else { w.B(1); w.B(Values.ToBool(v) ? (byte)1 : (byte)0); } break;
        case CT.Money: {
          if (isNull) { w.B(0); break; }
          long m = (long)Math.Round(Values.ToDecimal(v) * 10000m);
          w.B(8); w.I32((int)(m >> 32)); w.I32((int)(m & 0xFFFFFFFF));
          break;
        }
        case CT.Decimal: {
          if (isNull) { w.B(0); break; }
          decimal d = Math.Round(Values.ToDecimal(v), Scale, MidpointRounding.AwayFromZero);
          int[] bits = decimal.GetBits(d);
          int sc = (bits[3] >> 16) & 0xFF;
          bool neg = bits[3] < 0;
          var mag = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | new BigInteger((uint)bits[0]);
          if (sc < Scale) mag *= BigInteger.Pow(10, Scale - sc);
          else if (sc > Scale) mag /= BigInteger.Pow(10, sc - Scale);
          int len = DecLen(Prec);
          var bytes = mag.ToByteArray();
          w.B((byte)len); w.B(neg ? (byte)0 : (byte)1);
          for (int i = 0; i < len - 1; i++) w.B(i < bytes.Length ? bytes[i] : (byte)0);
          break;
        }
        case CT.DateTime: {
          if (isNull) { w.B(0); break; }
          var dt = Values.ToDateTime(v);
          int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
          long t300 = (long)Math.Round(dt.TimeOfDay.Ticks / 10000.0 * 0.3);
          // A time past 23:59:59.997 is clamped to 25919999 (24 × 3600 × 300 − 1) on the same day.
          // SQL Server instead rounds such a time up to midnight of the next day.
          if (t300 >= 25920000) t300 = 25919999;
          w.B(8); w.I32(days); w.I32((int)t300);
          break;
        }
        case CT.Date: {
          if (isNull) { w.B(0); break; }
          var dt = Values.ToDateTime(v);
          int days = (dt.Date - DateTime.MinValue).Days;
          w.B(3); w.B((byte)days); w.B((byte)(days >> 8)); w.B((byte)(days >> 16));
          break;
        }
        case CT.DateTime2: {
          if (isNull) { w.B(0); break; }
          var dt = Values.ToDateTime(v);
          long t = dt.TimeOfDay.Ticks;
          int days = (dt.Date - DateTime.MinValue).Days;
          w.B(8);
          for (int i = 0; i < 5; i++) w.B((byte)(t >> (8 * i)));
          w.B((byte)days); w.B((byte)(days >> 8)); w.B((byte)(days >> 16));
          break;
        }
        case CT.Guid: if (isNull) w.B(0); else { w.B(16); w.Bytes(Values.ToGuid(v).ToByteArray()); } break;
        case CT.Float: {
          if (isNull) { w.B(0); break; }
          double d = Values.ToDouble(v);
          if (Len == 4) { w.B(4); w.Bytes(BitConverter.GetBytes((float)d)); } else { w.B(8); w.Bytes(BitConverter.GetBytes(d)); }
          break;
        }
        case CT.NVarChar: {
          if (isNull) { if (Max) w.I64(-1); else w.U16(0xFFFF); break; }
          var b = Encoding.Unicode.GetBytes(Values.ToStr(v));
          if (Max) w.Plp(b); else { w.U16((ushort)b.Length); w.Bytes(b); }
          break;
        }
        case CT.VarBinary: {
          if (isNull) { w.I64(-1); break; }
          w.Plp(Values.ToBytes(v));
          break;
        }
      }
    }
  }

  /// <summary>Conversions between SQLite's storage values and .NET values.</summary>
  public static class Values
  {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static long ToLong(object v)
    {
      switch (v) {
        case long l: return l;
        case int i: return i;
        case double d: return (long)d;
        case decimal m: return (long)m;
        case bool b: return b ? 1 : 0;
        case string s: return s.Contains('.') ? (long)decimal.Parse(s, Inv) : long.Parse(s, Inv);
        default: return Convert.ToInt64(v, Inv);
      }
    }

    public static bool ToBool(object v)
    {
      switch (v) {
        case long l: return l != 0;
        case bool b: return b;
        case double d: return d != 0;
        case string s: return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        default: return Convert.ToBoolean(v, Inv);
      }
    }

    public static decimal ToDecimal(object v)
    {
      switch (v) {
        case long l: return l;
        case double d: return Convert.ToDecimal(d);
        case decimal m: return m;
        case string s: return decimal.Parse(s, NumberStyles.Float, Inv);
        default: return Convert.ToDecimal(v, Inv);
      }
    }

    public static double ToDouble(object v) => v is string s ? double.Parse(s, Inv) : Convert.ToDouble(v, Inv);

    static readonly string[] DateFormats = {
      "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
      "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss"
    };

    public static DateTime ToDateTime(object v)
    {
      switch (v) {
        case DateTime dt: return dt;
        case string s:
          if (DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.None, out var r)) return r;
          return DateTime.Parse(s, Inv);
        case double d: return DateTime.FromOADate(d);
        default: return Convert.ToDateTime(v, Inv);
      }
    }

    public static Guid ToGuid(object v)
    {
      switch (v) {
        case Guid g: return g;
        case byte[] b when b.Length == 16: return new Guid(b);
        default: return Guid.Parse(v.ToString());
      }
    }

    public static string ToStr(object v)
    {
      switch (v) {
        case string s: return s;
        case double d: return d.ToString("R", Inv);
        case byte[] b: return Encoding.UTF8.GetString(b);
        default: return Convert.ToString(v, Inv);
      }
    }

    public static byte[] ToBytes(object v)
    {
      switch (v) {
        case byte[] b: return b;
        case string s: return Encoding.UTF8.GetBytes(s);
        case long l: return BitConverter.GetBytes(l);
        default: return Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
      }
    }

    public static string DateText(DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
    public static string DateOnlyText(DateTime dt) => dt.ToString("yyyy-MM-dd", Inv);
  }

  public class TdsWriter
  {
    public MemoryStream S = new MemoryStream();
    public void B(byte b) => S.WriteByte(b);
    public void Bytes(byte[] b) => S.Write(b, 0, b.Length);
    public void U16(ushort v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) { for (int i = 0; i < 4; i++) B((byte)(v >> (8 * i))); }
    public void I64(long v) { for (int i = 0; i < 8; i++) B((byte)(v >> (8 * i))); }
    public void BVarChar(string s) { s = s ?? ""; B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { s = s ?? ""; U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void Plp(byte[] b)
    {
      I64(b.Length);
      int pos = 0;
      while (pos < b.Length) {
        int n = Math.Min(8000, b.Length - pos);
        I32(n); S.Write(b, pos, n); pos += n;
      }
      I32(0);
    }

    public void Done(byte token, ushort status, ushort curCmd, long rows)
    {
      B(token); U16(status); U16(curCmd); I64(rows);
    }

    public void EnvChange(byte type, byte[] newVal, byte[] oldVal)
    {
      B(0xE3); U16((ushort)(1 + 1 + newVal.Length + 1 + oldVal.Length));
      B(type); B((byte)newVal.Length); Bytes(newVal); B((byte)oldVal.Length); Bytes(oldVal);
    }

    public void EnvChangeString(byte type, string newVal, string oldVal)
    {
      var n = Encoding.Unicode.GetBytes(newVal); var o = Encoding.Unicode.GetBytes(oldVal);
      B(0xE3); U16((ushort)(1 + 1 + n.Length + 1 + o.Length));
      B(type); B((byte)newVal.Length); Bytes(n); B((byte)oldVal.Length); Bytes(o);
    }

    public void Message(bool error, int number, byte state, byte cls, string text, string server, int line)
    {
      var body = new TdsWriter();
      body.I32(number); body.B(state); body.B(cls); body.UsVarChar(text); body.BVarChar(server); body.BVarChar(""); body.I32(line);
      var b = body.S.ToArray();
      B(error ? (byte)0xAA : (byte)0xAB); U16((ushort)b.Length); Bytes(b);
    }

    public byte[] ToArray() => S.ToArray();
  }

  /// <summary>Reads client values out of a message payload.</summary>
  public class TdsReader
  {
    public byte[] D; public int P;
    public TdsReader(byte[] d, int p = 0) { D = d; P = p; }
    public bool More => P < D.Length;
    public byte B() => D[P++];
    public ushort U16() { var v = (ushort)(D[P] | (D[P + 1] << 8)); P += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(D, P); P += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(D, P); P += 8; return v; }
    public byte[] Take(int n) { var r = new byte[n]; Array.Copy(D, P, r, 0, n); P += n; return r; }
    public string UcsChars(int n) { var s = Encoding.Unicode.GetString(D, P, n * 2); P += n * 2; return s; }
    public string BVarChar() { int n = B(); return UcsChars(n); }

    public byte[] ReadPlp()
    {
      long total = I64();
      if (total == -1) return null;
      var ms = new MemoryStream();
      while (true) {
        int n = I32();
        if (n == 0) break;
        ms.Write(D, P, n); P += n;
      }
      return ms.ToArray();
    }

    public void SkipAllHeaders()
    {
      int total = BitConverter.ToInt32(D, P);
      P += total;
    }
  }

  /// <summary>An RPC parameter as received: its name, type, value and whether it is output.</summary>
  public class RpcParam
  {
    public string Name;
    public bool Output;
    public ColType Type;
    public bool IsDateOnly;
    public bool Default;     // status 0x02: the client sent no value (a C# null), so the server's default applies
    public object Value;     // .NET value: long, bool, decimal, double, DateTime, Guid, string, byte[], or null

    public static RpcParam Read(TdsReader r)
    {
      var p = new RpcParam();
      p.Name = r.BVarChar();
      byte status = r.B();
      p.Output = (status & 0x01) != 0;
      p.Default = (status & 0x02) != 0;
      byte type = r.B();
      switch (type) {
        case 0x30: p.Type = ColType.Of(CT.Int, 1); p.Value = (long)r.B(); break;
        case 0x34: p.Type = ColType.Of(CT.Int, 2); p.Value = (long)(short)r.U16(); break;
        case 0x38: p.Type = ColType.Of(CT.Int, 4); p.Value = (long)r.I32(); break;
        case 0x7F: p.Type = ColType.Of(CT.Int, 8); p.Value = r.I64(); break;
        case 0x32: p.Type = ColType.Of(CT.Bit, 1); p.Value = r.B() != 0; break;
        case 0x3E: p.Type = ColType.Of(CT.Float, 8); p.Value = BitConverter.ToDouble(r.Take(8), 0); break;
        case 0x3B: p.Type = ColType.Of(CT.Float, 4); p.Value = (double)BitConverter.ToSingle(r.Take(4), 0); break;
        case 0x1F: p.Type = ColType.Of(CT.Int, 4); p.Value = null; break;
        case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: {
          int maxLen = r.B();
          int len = r.B();
          if (type == 0x26) { p.Type = ColType.Of(CT.Int, maxLen); if (len > 0) p.Value = len == 1 ? r.B() : len == 2 ? (short)r.U16() : len == 4 ? r.I32() : r.I64(); }
          else if (type == 0x68) { p.Type = ColType.Of(CT.Bit, 1); if (len > 0) p.Value = r.B() != 0; }
          else if (type == 0x6D) { p.Type = ColType.Of(CT.Float, maxLen); if (len == 8) p.Value = BitConverter.ToDouble(r.Take(8), 0); else if (len == 4) p.Value = (double)BitConverter.ToSingle(r.Take(4), 0); }
          else if (type == 0x6E) {
            p.Type = ColType.Of(CT.Money, 8);
            if (len == 8) { long hi = r.I32(); long lo = (uint)r.I32(); p.Value = (decimal)((hi << 32) | lo) / 10000m; }
            else if (len == 4) p.Value = (decimal)r.I32() / 10000m;
          }
          else if (type == 0x6F) {
            p.Type = ColType.Of(CT.DateTime, 8);
            if (len == 8) { int days = r.I32(); uint t = (uint)r.I32(); p.Value = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(t * 10000000.0 / 300.0 / 10000.0) * 10000); }
            else if (len == 4) { int days = r.U16(); int mins = r.U16(); p.Value = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); }
          }
          else if (type == 0x24) { p.Type = ColType.Of(CT.Guid, 16); if (len == 16) p.Value = new Guid(r.Take(16)); }
          if (p.Value is int || p.Value is short || p.Value is byte) p.Value = Convert.ToInt64(p.Value);
          break;
        }
        case 0x6A: case 0x6C: {
          r.B(); byte prec = r.B(); byte scale = r.B();
          p.Type = ColType.Of(CT.Decimal); p.Type.Prec = prec; p.Type.Scale = scale;
          int len = r.B();
          if (len > 0) {
            byte sign = r.B();
            var mag = new BigInteger(r.Take(len - 1), isUnsigned: true);
            decimal d = (decimal)mag;
            for (int i = 0; i < scale; i++) d /= 10m;
            p.Value = sign == 1 ? d : -d;
          }
          break;
        }
        case 0x28: {
          p.Type = ColType.Of(CT.Date); p.IsDateOnly = true;
          int len = r.B();
          if (len == 3) { var b = r.Take(3); p.Value = DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16)); }
          break;
        }
        case 0x29: case 0x2A: case 0x2B: {
          byte scale = r.B();
          p.Type = ColType.Of(CT.DateTime2);
          int len = r.B();
          if (len > 0) {
            int tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
            var tb = r.Take(tlen); long t = 0;
            for (int i = tlen - 1; i >= 0; i--) t = (t << 8) | tb[i];
            for (int i = scale; i < 7; i++) t *= 10;
            if (type == 0x29) { p.Value = new DateTime(1900, 1, 1).AddTicks(t); break; }
            var db = r.Take(3);
            var dt = DateTime.MinValue.AddDays(db[0] | (db[1] << 8) | (db[2] << 16)).AddTicks(t);
            if (type == 0x2B) { short off = (short)r.U16(); dt = dt.AddMinutes(off); }
            p.Value = dt;
          }
          break;
        }
        case 0xE7: case 0xEF: case 0xA7: case 0xAF: {
          ushort maxLen = r.U16(); r.Take(5);
          bool unicode = type == 0xE7 || type == 0xEF;
          p.Type = new ColType { Kind = CT.NVarChar, Max = maxLen == 0xFFFF };
          byte[] b;
          if (maxLen == 0xFFFF) b = r.ReadPlp();
          else { ushort len = r.U16(); b = len == 0xFFFF ? null : r.Take(len); }
          if (b != null) p.Value = unicode ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
          break;
        }
        case 0xA5: case 0xAD: {
          ushort maxLen = r.U16();
          p.Type = new ColType { Kind = CT.VarBinary, Max = true };
          if (maxLen == 0xFFFF) p.Value = r.ReadPlp();
          else { ushort len = r.U16(); p.Value = len == 0xFFFF ? null : r.Take(len); }
          break;
        }
        case 0xF1: {
          byte schema = r.B();
          if (schema == 1) { r.BVarChar(); r.BVarChar(); int n = r.U16(); r.UcsChars(n); }
          p.Type = new ColType { Kind = CT.NVarChar, Max = true };
          var b = r.ReadPlp();
          if (b != null) { var s = Encoding.Unicode.GetString(b); p.Value = s.TrimStart('\uFEFF'); }
          break;
        }
        case 0x23: case 0x63: case 0x22: {
          r.I32();
          if (type != 0x22) r.Take(5);
          // TEXT/NTEXT/IMAGE parameters: table name parts
          int parts = r.B(); for (int i = 0; i < parts; i++) { int n = r.U16(); r.UcsChars(n); }
          p.Type = type == 0x22 ? new ColType { Kind = CT.VarBinary, Max = true } : new ColType { Kind = CT.NVarChar, Max = true };
          int ptrLen = r.B();
          if (ptrLen > 0) {
            r.Take(ptrLen); r.Take(8); int len = r.I32(); var b = r.Take(len);
            p.Value = type == 0x22 ? (object)b : type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
          }
          break;
        }
        default:
          throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
      }
      return p;
    }

    /// <summary>The value as bound to SQLite: dates as ISO text, guids as lower-case text, decimals as double.</summary>
    public object SqliteValue()
    {
      switch (Value) {
        case null: return DBNull.Value;
        case DateTime dt: return IsDateOnly ? Values.DateOnlyText(dt) : Values.DateText(dt);
        case Guid g: return g.ToString();
        case decimal m: return (double)m;
        case bool b: return b ? 1L : 0L;
        default: return Value;
      }
    }
  }
}
