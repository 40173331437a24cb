// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example: reads RPC parameter values.
using System;
using System.IO;
using System.Text;

namespace Ixrovik.SqlServer
{
    /// <summary>Reads the parameters of an RPC request: TYPE_INFO followed by the value, for the types SqlClient's AddWithValue sends.</summary>
    internal sealed class RpcReader
    {
        /// <summary>
        /// Decodes RPC parameter values from a request buffer by advancing an offset. Unlike SQL
        /// Server, it accepts only the integer, bit, GUID, float, datetime, decimal, Unicode text
        /// and varbinary types, and any other type byte throws.
        /// </summary>
        private readonly byte[] _data;
        private int _at;

        public RpcReader(byte[] data, int at)
        {
            _data = data;
            _at = at;
        }

        public bool AtEnd => _at >= _data.Length;
        public byte Peek => _data[_at];

        public byte Byte() => _data[_at++];
        public int UShort() { var v = BitConverter.ToUInt16(_data, _at); _at += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(_data, _at); _at += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(_data, _at); _at += 8; return v; }

        public byte[] Bytes(int count)
        {
            if (count < 0 || _at + count > _data.Length) throw new InvalidDataException("truncated RPC parameter");
            var result = new byte[count];
            Array.Copy(_data, _at, result, 0, count);
            _at += count;
            return result;
        }

        public string Ucs2(int byteCount) => Encoding.Unicode.GetString(Bytes(byteCount));

        /// <summary>Reads TYPE_INFO and the value; returns null for SQL NULL.</summary>
        public object Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    Byte();
                    var length = Byte();
                    return length switch { 0 => null, 1 => (long)Byte(), 2 => (long)(short)UShort(), 4 => (long)Int(), _ => Long() };
                }
                case 0x68: // BITN
                {
                    Byte();
                    return Byte() == 0 ? null : Byte() != 0;
                }
                case 0x24: // GUIDN
                {
                    Byte();
                    var length = Byte();
                    return length == 0 ? null : new Guid(Bytes(16));
                }
                case 0x6D: // FLTN
                {
                    Byte();
                    var length = Byte();
                    return length == 0 ? null : length == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                }
                case 0x6F: // DATETIMN: days since 1900-01-01 and 1/300 seconds since midnight
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return null;
                    if (length == 4) return new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort());
                    var days = Int();
                    var ticks = (uint)Int();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((int)(ticks / 0.3 + 0.5));
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    Byte();
                    Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return null;
                    var positive = Byte() == 1;
                    var magnitude = new int[4];
                    for (var i = 0; i < (length - 1) / 4; i++) magnitude[i] = Int();
                    // A decimal whose magnitude needs the fourth 32-bit word is rejected here,
                    // whereas SQL Server accepts decimals of up to 38 digits.
                    if (magnitude[3] != 0) throw new OverflowException("decimal parameter out of range");
                    return new decimal(magnitude[0], magnitude[1], magnitude[2], !positive, scale);
                }
                case 0xE7: // NVARCHAR, PLP when declared max
                case 0xEF: // NCHAR
                {
                    var maxLength = UShort();
                    Bytes(5); // collation
                    if (maxLength == 0xFFFF) return ReadPlp() is { } plp ? Encoding.Unicode.GetString(plp) : null;
                    var length = UShort();
                    return length == 0xFFFF ? null : Ucs2(length);
                }
                case 0x63: // NTEXT
                {
                    Int();
                    Bytes(5); // collation
                    var length = Int();
                    return length < 0 ? null : Ucs2(length);
                }
                case 0xA5: // BIGVARBINARY
                {
                    var maxLength = UShort();
                    if (maxLength == 0xFFFF) return ReadPlp();
                    var length = UShort();
                    return length == 0xFFFF ? null : Bytes(length);
                }
                default:
                    throw new NotSupportedException($"parameter type 0x{type:X2} is not supported");
            }
        }

        private byte[] ReadPlp()
        {
            var total = Long();
            if (total == -1) return null;
            var result = new MemoryStream();
            for (var chunk = Int(); chunk != 0; chunk = Int())
            {
                var bytes = Bytes(chunk);
                result.Write(bytes, 0, bytes.Length);
            }
            return result.ToArray();
        }
    }
}
