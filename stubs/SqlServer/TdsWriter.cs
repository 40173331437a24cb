// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example: builds TDS response tokens.
using System;
using System.IO;
using System.Text;

namespace Ixrovik.SqlServer
{
    /// <summary>Accumulates one TDS response message and sends it split into packets.</summary>
    internal sealed class TdsWriter
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with case/accent/kana/width flags, sort id 52.
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        internal const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        internal const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        private readonly MemoryStream _buffer = new MemoryStream();

        public bool IsEmpty => _buffer.Length == 0;

        public void Byte(byte value) => _buffer.WriteByte(value);
        public void Bytes(byte[] value) => _buffer.Write(value, 0, value.Length);
        public void UShort(int value) { Byte((byte)value); Byte((byte)(value >> 8)); }
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        /// <summary>B_VARCHAR: one-byte character count, then UCS-2.</summary>
        public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>US_VARCHAR: two-byte character count, then UCS-2.</summary>
        public void UsVarChar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>Writes a token whose body is preceded by its two-byte length.</summary>
        public void Sized(byte token, Action body)
        {
            Byte(token);
            var lengthAt = _buffer.Position;
            UShort(0);
            body();
            var end = _buffer.Position;
            _buffer.Position = lengthAt;
            UShort((int)(end - lengthAt - 2));
            _buffer.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue) =>
            Sized(0xE3, () => { Byte(type); BVarChar(newValue); BVarChar(oldValue); });

        public void DoneToken(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void Error(int number, string message, byte severity = 16) =>
            Sized(0xAA, () =>
            {
                Int(number);
                // State is always 1 in this stub, whereas SQL Server reports the raised error's
                // own state.
                Byte(1); // state
                Byte(severity);
                UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
                BVarChar("IXROVIK");
                BVarChar("");
                // Line number is always 1 in this stub; SQL Server reports the line of the batch
                // or procedure that raised the error.
                Int(1); // line number
            });

        public void ColumnMetadata(ColumnInfo[] columns)
        {
            Byte(0x81);
            UShort(columns.Length);
            foreach (var column in columns)
            {
                Int(0);        // user type
                // Every column is flagged nullable in this stub, whatever its data; SQL Server
                // sets the nullable flag from the column's real definition.
                UShort(0x0001); // flags: nullable
                switch (column.Kind)
                {
                    case ColumnKind.Guid: Byte(0x24); Byte(16); break;
                    case ColumnKind.Int: Byte(0x26); Byte(4); break;
                    case ColumnKind.BigInt: Byte(0x26); Byte(8); break;
                    case ColumnKind.Bit: Byte(0x68); Byte(1); break;
                    case ColumnKind.DateTime2: Byte(0x2A); Byte(7); break;
                    case ColumnKind.Decimal: Byte(0x6A); Byte(DecimalLength(column.Precision)); Byte(column.Precision); Byte(column.Scale); break;
                    case ColumnKind.Float: Byte(0x6D); Byte(8); break;
                    case ColumnKind.RowVersion: Byte(0xAD); UShort(8); break;
                    default: Byte(0xE7); UShort(column.Size < 0 ? 0xFFFF : column.Size * 2); Bytes(Collation); break;
                }
                BVarChar(column.Name);
            }
        }

        /// <summary>Writes one ROW token; values are already converted to the column's .NET type (or null).</summary>
        public void Row(ColumnInfo[] columns, object[] values)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Length; i++)
            {
                var column = columns[i];
                var value = values[i];
                if (value == null)
                {
                    if (column.Kind == ColumnKind.NVarChar && column.Size < 0) Long(-1);
                    else if (column.Kind == ColumnKind.NVarChar || column.Kind == ColumnKind.RowVersion) UShort(0xFFFF);
                    else Byte(0);
                    continue;
                }

                switch (column.Kind)
                {
                    case ColumnKind.Guid: Byte(16); Bytes(((Guid)value).ToByteArray()); break;
                    case ColumnKind.Int: Byte(4); Int((int)value); break;
                    case ColumnKind.BigInt: Byte(8); Long((long)value); break;
                    case ColumnKind.Bit: Byte(1); Byte((bool)value ? (byte)1 : (byte)0); break;
                    case ColumnKind.Float: Byte(8); Bytes(BitConverter.GetBytes((double)value)); break;
                    case ColumnKind.DateTime2:
                        var date = (DateTime)value;
                        Byte(8);
                        var time = date.TimeOfDay.Ticks;
                        for (var b = 0; b < 5; b++) Byte((byte)(time >> (8 * b)));
                        var days = (int)(date.Date.Ticks / TimeSpan.TicksPerDay);
                        for (var b = 0; b < 3; b++) Byte((byte)(days >> (8 * b)));
                        break;
                    case ColumnKind.Decimal: DecimalValue((decimal)value, column); break;
                    case ColumnKind.RowVersion:
                        UShort(8);
                        var version = (long)value;
                        for (var b = 7; b >= 0; b--) Byte((byte)(version >> (8 * b)));
                        break;
                    default:
                        var text = Encoding.Unicode.GetBytes((string)value);
                        if (column.Size >= 0) { UShort(text.Length); Bytes(text); break; }
                        Long(text.Length);
                        if (text.Length > 0) { Int(text.Length); Bytes(text); }
                        Int(0);
                        break;
                }
            }
        }

        private static byte DecimalLength(byte precision) =>
            precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

        private void DecimalValue(decimal value, ColumnInfo column)
        {
            var scaled = decimal.Truncate(Math.Round(value, column.Scale, MidpointRounding.AwayFromZero) * Pow10(column.Scale));
            var bits = decimal.GetBits(scaled);
            var length = DecimalLength(column.Precision);
            Byte(length);
            Byte(scaled < 0 ? (byte)0 : (byte)1);
            for (var i = 0; i < (length - 1) / 4; i++) Int(i < 3 ? bits[i] : 0);
        }

        private static decimal Pow10(int n)
        {
            var result = 1m;
            for (var i = 0; i < n; i++) result *= 10;
            return result;
        }

        /// <summary>Sends the accumulated message as packets of at most packetSize bytes, the last marked EOM.</summary>
        public void Send(Stream stream, int packetSize, byte type = 0x04)
        {
            var payload = _buffer.ToArray();
            _buffer.SetLength(0);
            var chunkSize = packetSize - 8;
            var offset = 0;
            byte packetId = 1;
            do
            {
                var length = Math.Min(chunkSize, payload.Length - offset);
                var last = offset + length >= payload.Length;
                // The SPID bytes of this header are a fixed value in this stub, where SQL Server
                // writes the session's own process id.
                var header = new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
            stream.Flush();
        }
    }
}
