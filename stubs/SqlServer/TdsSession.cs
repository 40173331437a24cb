// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example: one client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Ixrovik.SqlServer
{
    /// <summary>Reads TDS requests from one client and answers them; enough of TDS 7.4 for SqlClient.</summary>
    internal sealed class TdsSession
    {
        /// <summary>
        /// Serves one client connection by reading whole TDS messages and answering each in turn.
        /// Unlike SQL Server, it offers no encryption, checks no login credentials, runs only
        /// sp_executesql over RPC and answers an attention with a bare done token.
        /// </summary>
        private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

        private readonly TcpClient _client;
        private readonly Database _database;
        private readonly TdsWriter _out = new TdsWriter();
        private Stream _stream;
        private int _packetSize = 4096;

        public TdsSession(TcpClient client, Database database)
        {
            _client = client;
            _database = database;
        }

        public void Run()
        {
            try
            {
                using (_client)
                using (_stream = _client.GetStream())
                {
                    while (ReadMessage() is { } message)
                    {
                        Handle(message.Type, message.Data);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // The client went away.
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("session failed: " + e);
            }
        }

        private void Handle(byte type, byte[] data)
        {
            switch (type)
            {
                case PreLogin:
                    WritePreLogin();
                    _out.Send(_stream, _packetSize);
                    return;
                case Login7:
                    var packetSize = WriteLogin(data);
                    _out.Send(_stream, _packetSize);
                    _packetSize = packetSize; // the negotiated size applies from the next response on
                    return;
                case Attention:
                    _out.DoneToken(TdsWriter.Done, TdsWriter.DoneAttention, 0, 0);
                    break;
                case SqlBatch:
                case Rpc:
                    try
                    {
                        if (type == SqlBatch) ExecuteBatch(data);
                        else ExecuteRpc(data);
                    }
                    catch (Exception e)
                    {
                        _out.Error(50000, "Stand-in could not process the request: " + e.Message);
                        _out.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
                    }
                    break;
                default:
                    _out.Error(50000, $"Request type 0x{type:X2} is not supported by the SQL Server stand-in.");
                    _out.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
                    break;
            }

            _out.Send(_stream, _packetSize);
        }

        /// <summary>Reads packets up to the one marked end-of-message; an attention packet wins over a partial message.</summary>
        private (byte Type, byte[] Data)? ReadMessage()
        {
            var data = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header)) return null;
                var length = (header[2] << 8) | header[3];
                if (length < 8) throw new IOException("bad packet length");
                var body = new byte[length - 8];
                if (!ReadExactly(body)) return null;
                if (header[0] == Attention) return (Attention, body);
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return (header[0], data.ToArray());
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = _stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Encryption is reported as not supported, so, unlike SQL Server, the session never
        /// switches to TLS.
        /// </summary>
        private void WritePreLogin()
        {
            // Option table (token, offset, length) for VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, then the values.
            var values = new[]
            {
                new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, // 15.0.2000
                new byte[] { 0x02 },                               // encryption not supported
                new byte[] { 0x00 },
                new byte[] { 0x00, 0x00, 0x00, 0x01 },
                new byte[] { 0x00 },
            };
            var offset = values.Length * 5 + 1;
            for (var i = 0; i < values.Length; i++)
            {
                _out.Byte((byte)i);
                _out.Byte((byte)(offset >> 8));
                _out.Byte((byte)offset);
                _out.Byte(0);
                _out.Byte((byte)values[i].Length);
                offset += values[i].Length;
            }
            _out.Byte(0xFF);
            foreach (var value in values) _out.Bytes(value);
        }

        /// <summary>
        /// Login7 is accepted without checking the user name or password, whereas SQL Server
        /// rejects bad credentials; only the database name and the packet size are read.
        /// </summary>
        private int WriteLogin(byte[] login)
        {
            var database = "Ixrovik";
            if (login.Length >= 72)
            {
                int at = BitConverter.ToUInt16(login, 68), chars = BitConverter.ToUInt16(login, 70);
                if (chars > 0 && at + chars * 2 <= login.Length) database = Encoding.Unicode.GetString(login, at, chars * 2);
            }
            var requested = login.Length >= 12 ? BitConverter.ToInt32(login, 8) : 0;
            var packetSize = requested <= 0 ? 4096 : Math.Clamp(requested, 512, 32767);

            _out.EnvChange(1, database, "master");
            _out.Sized(0xE3, () => { _out.Byte(7); _out.Byte(5); _out.Bytes(TdsWriter.Collation); _out.Byte(0); });
            _out.EnvChange(2, "us_english", "");
            _out.EnvChange(4, packetSize.ToString(), "4096");
            _out.Sized(0xAD, () =>
            {
                _out.Byte(1); // SQL_TSQL
                _out.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                _out.BVarChar("Microsoft SQL Server");
                _out.Bytes(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            });
            _out.DoneToken(TdsWriter.Done, 0, 0, 0);
            return packetSize;
        }

        private void ExecuteBatch(byte[] data)
        {
            var headers = BitConverter.ToInt32(data, 0);
            var sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
            WriteResults(_database.Execute(sql, new Dictionary<string, object>()), inProc: false);
        }

        private void ExecuteRpc(byte[] data)
        {
            var reader = new RpcReader(data, BitConverter.ToInt32(data, 0));
            var nameLength = reader.UShort();
            var name = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Ucs2(nameLength * 2);
            // Any procedure other than sp_executesql is refused here, whereas SQL Server also runs
            // stored procedures and other system procedures by RPC.
            if (!string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"only sp_executesql is supported, not '{name}'");
            }

            reader.UShort(); // option flags
            string sql = null;
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; !reader.AtEnd && reader.Peek != 0x80 && reader.Peek != 0xFF; index++)
            {
                var parameterName = reader.Ucs2(reader.Byte() * 2);
                reader.Byte(); // status flags
                var value = reader.Value();
                if (index == 0) sql = value as string;
                else if (index > 1) parameters[parameterName] = value;
            }

            WriteResults(_database.Execute(sql ?? "", parameters), inProc: true);
        }

        private void WriteResults(List<StatementResult> results, bool inProc)
        {
            var failed = false;
            for (var i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.Error != null)
                {
                    _out.Error(result.ErrorNumber, result.Error);
                    failed = true;
                    break;
                }

                if (result.Columns != null)
                {
                    _out.ColumnMetadata(result.Columns);
                    foreach (var row in result.Rows) _out.Row(result.Columns, row);
                }

                var last = !inProc && i == results.Count - 1;
                var status = (ushort)((last ? 0 : TdsWriter.DoneMore) | (result.HasCount ? TdsWriter.DoneCount : 0));
                _out.DoneToken(inProc ? TdsWriter.DoneInProc : TdsWriter.Done, status, result.Command, result.Count);
            }

            if (inProc)
            {
                _out.Byte(0x79); // RETURNSTATUS
                _out.Int(failed ? 1 : 0);
                _out.DoneToken(TdsWriter.DoneProc, failed ? TdsWriter.DoneError : (ushort)0, 0, 0);
            }
            else if (failed || results.Count == 0)
            {
                _out.DoneToken(TdsWriter.Done, failed ? TdsWriter.DoneError : (ushort)0, 0, 0);
            }
        }
    }
}
