// Stand-in for SQL Server: TDS over loopback, statements run by SQLite.
// This file is the protocol side (MS-TDS 7.4, no TLS): one TdsSession serves one client
// connection. It answers PRELOGIN and LOGIN7 (any login is accepted), takes SQL batches and
// sp_executesql RPC requests, hands the statements to the Engine and writes what they produced
// back as COLMETADATA/ROW/DONE tokens, typing the columns from their declared types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    sealed class TdsSession
    {
        // Packet types
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        // Tokens
        const byte ColMetadata = 0x81, ReturnStatus = 0x79, Error = 0xAA, LoginAck = 0xAD, Row = 0xD1,
                   EnvChange = 0xE3, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        // DONE status bits
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        // Data types
        const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F, GuidType = 0x24, NumericN = 0x6C,
                   NVarChar = 0xE7, VarBinary = 0xA5;

        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        readonly Stream stream;
        readonly Engine engine;
        int packetSize = 4096;
        byte packetId;

        public TdsSession(Stream stream, Engine engine)
        {
            this.stream = stream;
            this.engine = engine;
        }

        public void Run()
        {
            while (ReadMessage(out byte type, out byte[] message))
            {
                var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                try
                {
                    switch (type)
                    {
                        case PreLogin: WritePreLogin(reply); break;
                        case Login7: Login(message, reply); break;
                        case SqlBatch:
                            int headers = BitConverter.ToInt32(message, 0); // ALL_HEADERS, skipped
                            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                            WriteResults(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false, reply);
                            break;
                        case Rpc: ExecuteRpc(message, reply); break;
                        case Attention: WriteDone(reply, Done, DoneAttn, 0, 0); break;
                        default: throw new SqlFailure(40000, 16, "TDS packet type " + type + " is not supported.");
                    }
                }
                catch (SqlFailure failure) // a request that could not be read
                {
                    reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    WriteError(reply, failure);
                    WriteDone(reply, Done, DoneError, 0, 0);
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
            }
        }

        bool ReadMessage(out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
                    return false;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                body.Write(payload);
            } while ((header[1] & 0x01) == 0); // status bit 1: end of message; reset-connection bits ignored
            message = body.ToArray();
            return true;
        }

        /// <summary>Sends a reply in packets no larger than the negotiated packet size.</summary>
        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // SQL Server gives each connection its own SPID; in this stub every packet of
                // every session carries 51.
                packet[5] = 51; // SPID
                packet[6] = ++packetId;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
            stream.Flush();
        }

        static void WritePreLogin(BinaryWriter w)
        {
            // Option tokens with big-endian offset and length, then their data.
            byte[][] data =
            {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, // VERSION 16.0.1000
                new byte[] { 2 },                       // ENCRYPTION: not supported, so no TLS
                new byte[] { 0 },                       // INSTOPT: instance name matches
                new byte[0],                            // THREADID
                new byte[] { 0 },                       // MARS off
            };
            int offset = data.Length * 5 + 1;
            for (byte option = 0; option < data.Length; option++)
            {
                w.Write(option);
                w.Write((byte)(offset >> 8));
                w.Write((byte)offset);
                w.Write((byte)0);
                w.Write((byte)data[option].Length);
                offset += data[option].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] d in data)
                w.Write(d);
        }

        /// <summary>Accepts any LOGIN7 and takes the packet size the client asks for.</summary>
        void Login(byte[] message, BinaryWriter w)
        {
            int requested = BitConverter.ToInt32(message, 8);
            int size = requested >= 512 && requested <= 32767 ? requested : 4096;

            // The database is reported as master whatever database the LOGIN7 names. SQL Server
            // switches to the requested or default database, and fails the login if it cannot open
            // it.
            WriteEnvChange(w, 1, Encoding.Unicode.GetBytes("master"), Encoding.Unicode.GetBytes("master"), true);
            WriteEnvChange(w, 7, Collation, new byte[0], false);

            const string program = "Microsoft SQL Server";
            w.Write(LoginAck);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);                              // interface: SQL_TSQL
            // TDS 7.4 is acknowledged whatever version the client's LOGIN7 asks for. SQL Server
            // answers with the version it agrees on with the client.
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            WriteBVarChar(w, program);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });      // server version 16.0.1000

            string old = packetSize.ToString(CultureInfo.InvariantCulture);
            WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(size.ToString(CultureInfo.InvariantCulture)), Encoding.Unicode.GetBytes(old), true);
            WriteDone(w, Done, 0, 0, 0);
            packetSize = size; // the login reply is small enough for either size
        }

        /// <summary>ENVCHANGE with new and old value as B_VARCHAR (text) or B_VARBYTE.</summary>
        static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue, bool text)
        {
            int unit = text ? 2 : 1;
            w.Write(EnvChange);
            w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
            w.Write(type);
            w.Write((byte)(newValue.Length / unit));
            w.Write(newValue);
            w.Write((byte)(oldValue.Length / unit));
            w.Write(oldValue);
        }

        /// <summary>An RPC request: only sp_executesql (statement, declarations, parameters).</summary>
        void ExecuteRpc(byte[] message, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32(); // skip ALL_HEADERS
            ushort nameLength = r.ReadUInt16();
            // Of the well-known procedure IDs, only 10 (sp_executesql) is taken. Any other ID,
            // which SQL Server runs as a system procedure such as sp_prepare or sp_execute, fails
            // here with error 2812 naming #proc.
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#proc")
                                                    : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16(); // option flags
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlFailure(2812, 16, "Could not find stored procedure '" + procedure + "'.");

            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length && message[r.BaseStream.Position] != 0xFF)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                // The status flags are dropped, so output parameters get no RETURNVALUE token
                // back, unlike in SQL Server.
                r.ReadByte(); // status flags
                try
                {
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                }
                catch (EndOfStreamException)
                {
                    throw new SqlFailure(8016, 16, "The RPC request ends inside parameter '" + name + "'.");
                }
            }
            if (values.Count == 0 || !(values[0].Value is string statement))
                throw new SqlFailure(214, 16, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The second parameter, the @params declaration list, is skipped. Parameter types come
            // only from the values sent, and undeclared or mismatched names raise no error, unlike
            // in SQL Server, which checks the values against that list.
            foreach (var p in values.Skip(2))
                parameters[p.Key] = p.Value;
            WriteResults(statement, parameters, true, w);
        }

        /// <summary>Reads one parameter's TYPE_INFO and value; null stands for NULL.</summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case IntN:
                case BitN:
                case FltN:
                case DateTimeN:
                case GuidType:
                {
                    r.ReadByte(); // maximum length
                    int length = r.ReadByte();
                    if (length == 0)
                        return null;
                    if (type == GuidType)
                        return new Guid(r.ReadBytes(16));
                    if (type == DateTimeN)
                        return ReadDateTime(r, length);
                    if (type == FltN)
                        return length == 4 ? r.ReadSingle() : r.ReadDouble();
                    long value = length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
                    return type == BitN ? (object)(value != 0) : value;
                }
                case NVarChar:
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                {
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    byte[] bytes = max == 0xFFFF ? ReadPlp(r) : ReadShortLengthBytes(r);
                    if (bytes == null)
                        return null;
                    return type == NVarChar || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case VarBinary:
                case 0xAD: // BIGBINARY
                    return r.ReadUInt16() == 0xFFFF ? ReadPlp(r) : ReadShortLengthBytes(r);
                case 0x22: // IMAGE
                case 0x23: // TEXT
                case 0x63: // NTEXT
                {
                    r.ReadInt32(); // maximum length
                    if (type != 0x22)
                        r.ReadBytes(5); // collation
                    int length = r.ReadInt32();
                    if (length == -1)
                        return null;
                    byte[] bytes = r.ReadBytes(length);
                    return type == 0x22 ? bytes : type == 0x63 ? Encoding.Unicode.GetString(bytes) : (object)Encoding.Latin1.GetString(bytes);
                }
                // Parameters of other types, such as decimal, money, date, time, datetime2 or
                // datetimeoffset, are refused here, while SQL Server accepts them.
                default:
                    throw new SqlFailure(8016, 16, "The stand-in does not take parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static byte[] ReadShortLengthBytes(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        /// <summary>PLP: total length (all ones for NULL), then chunks each with its length, then 0.</summary>
        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                bytes.Write(r.ReadBytes(chunk));
            return bytes.ToArray();
        }

        static DateTime ReadDateTime(BinaryReader r, int length)
        {
            if (length == 4) // smalldatetime: days, minutes
                return Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
            int days = r.ReadInt32();
            uint ticks300 = r.ReadUInt32(); // 1/300 seconds since midnight
            return Epoch.AddDays(days).AddTicks((long)Math.Round(ticks300 * (TimeSpan.TicksPerSecond / 300.0)));
        }

        /// <summary>
        /// Runs a batch and writes per statement its result set and a DONE (DONEINPROC inside
        /// sp_executesql, followed by RETURNSTATUS and DONEPROC), an ERROR token on failure.
        /// </summary>
        void WriteResults(string sql, Dictionary<string, object> parameters, bool inProc, BinaryWriter w)
        {
            List<StatementResult> results = engine.Execute(sql, parameters, out SqlFailure failure);
            byte doneToken = inProc ? DoneInProc : Done;
            long lastDone = -1;
            foreach (StatementResult result in results)
            {
                if (result.Names != null)
                {
                    var set = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    try
                    {
                        WriteResultSet(set, result);
                    }
                    catch (SqlFailure f) // a value that does not convert to its column's type
                    {
                        failure = f;
                        break;
                    }
                    w.Write(((MemoryStream)set.BaseStream).ToArray());
                }
                lastDone = w.BaseStream.Position;
                ushort curCmd = result.Verb == "SELECT" ? (ushort)0xC1 : result.Verb == "INSERT" ? (ushort)0xC3
                              : result.Verb == "DELETE" ? (ushort)0xC4 : result.Verb == "UPDATE" ? (ushort)0xC5 : (ushort)0;
                WriteDone(w, doneToken, (ushort)(DoneMore | (result.RowsAffected >= 0 ? DoneCount : 0)), curCmd, result.RowsAffected);
            }
            if (failure != null)
            {
                WriteError(w, failure);
                lastDone = w.BaseStream.Position;
                WriteDone(w, doneToken, (ushort)(DoneMore | DoneError), 0, 0);
            }
            if (inProc)
            {
                w.Write(ReturnStatus);
                w.Write(failure == null ? 0 : failure.Number);
                WriteDone(w, DoneProc, failure == null ? (ushort)0 : DoneError, 0xE0, 0);
            }
            else if (lastDone < 0)
                WriteDone(w, Done, 0, 0, 0); // an empty batch
            else
            {
                // the last DONE of a batch ends the reply: clear its "more" bit
                byte[] buffer = ((MemoryStream)w.BaseStream).GetBuffer();
                buffer[lastDone + 1] &= unchecked((byte)~DoneMore);
            }
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort curCmd, long rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write(curCmd);
            w.Write(rowCount < 0 ? 0L : rowCount);
        }

        /// <summary>
        /// State and line number are always 1 in this stub, where SQL Server reports the line of
        /// the batch at which the statement failed.
        /// </summary>
        static void WriteError(BinaryWriter w, SqlFailure failure)
        {
            const string server = "SqlServerStandIn";
            w.Write(Error);
            w.Write((ushort)(4 + 1 + 1 + 2 + failure.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(failure.Number);
            w.Write((byte)1); // state
            w.Write(failure.Class);
            w.Write((ushort)failure.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(failure.Message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, "");
            w.Write(1); // line number
        }

        static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        // ---- result sets ----

        enum Kind { Int, BigInt, Bit, Float, DateTime, Guid, Numeric, Text, Binary }

        static void WriteResultSet(BinaryWriter w, StatementResult result)
        {
            int count = result.Names.Length;
            var kinds = new Kind[count];
            var plp = new bool[count];
            w.Write(ColMetadata);
            w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                kinds[c] = ColumnKind(result, c, out plp[c]);
                w.Write(0);              // user type
                // Every column is declared nullable here, while SQL Server marks NOT NULL columns
                // as such.
                w.Write((ushort)0x0001); // flags: nullable
                switch (kinds[c])
                {
                    case Kind.Int: w.Write(IntN); w.Write((byte)4); break;
                    case Kind.BigInt: w.Write(IntN); w.Write((byte)8); break;
                    case Kind.Bit: w.Write(BitN); w.Write((byte)1); break;
                    case Kind.Float: w.Write(FltN); w.Write((byte)8); break;
                    case Kind.DateTime: w.Write(DateTimeN); w.Write((byte)8); break;
                    case Kind.Guid: w.Write(GuidType); w.Write((byte)16); break;
                    case Kind.Numeric: w.Write(NumericN); w.Write(new byte[] { 17, 38, 0 }); break;
                    case Kind.Text: w.Write(NVarChar); w.Write(plp[c] ? (ushort)0xFFFF : (ushort)8000); w.Write(Collation); break;
                    case Kind.Binary: w.Write(VarBinary); w.Write(plp[c] ? (ushort)0xFFFF : (ushort)8000); break;
                }
                WriteBVarChar(w, result.Names[c] ?? "");
            }
            foreach (object[] row in result.Rows)
            {
                w.Write(Row);
                for (int c = 0; c < count; c++)
                    WriteValue(w, kinds[c], plp[c], row[c]);
            }
        }

        /// <summary>
        /// The TDS type of a column: from its declared type, or for an expression from its
        /// values (an integer as numeric(38,0), as SQL Server types SCOPE_IDENTITY()).
        /// nvarchar(max)/varbinary(max), and values too long for 8000 bytes, travel as PLP.
        /// </summary>
        static Kind ColumnKind(StatementResult result, int c, out bool plp)
        {
            string declared = (result.DeclTypes[c] ?? "").ToLowerInvariant();
            string word = declared.Split(' ', '(')[0];
            plp = declared.Contains(" max") || word == "text" || word == "ntext" || word == "image" || word == "blob";
            Kind kind;
            switch (word)
            {
                // smallint and tinyint columns go out as 4-byte int, where SQL Server sends them
                // with INTN lengths 2 and 1.
                case "int": case "integer": case "smallint": case "tinyint": kind = Kind.Int; break;
                case "bigint": kind = Kind.BigInt; break;
                case "bit": kind = Kind.Bit; break;
                // real columns go out as 8-byte float, where SQL Server sends real as a 4-byte
                // FLTN.
                case "float": case "real": case "double": kind = Kind.Float; break;
                // date, datetime2 and smalldatetime columns are all sent as 8-byte datetime with
                // 1/300-second precision. SQL Server sends date and datetime2 in their own TDS
                // types, and smalldatetime as a 4-byte DATETIMN.
                case "datetime": case "smalldatetime": case "datetime2": case "date": kind = Kind.DateTime; break;
                case "uniqueidentifier": kind = Kind.Guid; break;
                default:
                    if (word.Contains("char") || word.Contains("text"))
                        kind = Kind.Text;
                    else if (word.Contains("binary") || word == "image" || word == "blob")
                        kind = Kind.Binary;
                    else
                    {
                        object sample = result.Rows.Select(row => row[c]).FirstOrDefault(v => v != null);
                        kind = sample is long ? Kind.Numeric : sample is double ? Kind.Float
                             : sample is string ? Kind.Text : sample is byte[] ? Kind.Binary : Kind.Int;
                        plp = kind == Kind.Text || kind == Kind.Binary;
                    }
                    break;
            }
            if (kind == Kind.Text && !plp)
                plp = result.Rows.Any(row => row[c] != null && ToText(row[c]).Length > 4000);
            if (kind == Kind.Binary && !plp)
                plp = result.Rows.Any(row => row[c] != null && ToBytes(row[c]).Length > 8000);
            return kind;
        }

        static void WriteValue(BinaryWriter w, Kind kind, bool plp, object value)
        {
            if (kind == Kind.Text || kind == Kind.Binary)
            {
                byte[] bytes = value == null ? null : kind == Kind.Text ? Encoding.Unicode.GetBytes(ToText(value)) : ToBytes(value);
                if (!plp)
                {
                    w.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                }
                else
                {
                    w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                    if (bytes == null)
                        return;
                    if (bytes.Length > 0)
                        w.Write(bytes.Length); // one chunk
                }
                if (bytes != null)
                    w.Write(bytes);
                if (plp)
                    w.Write(0); // chunk terminator
                return;
            }
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int:
                    long l = ToLong(value, "int");
                    if (l < int.MinValue || l > int.MaxValue)
                        throw new SqlFailure(8115, 16, "Arithmetic overflow error converting expression to data type int.");
                    w.Write((byte)4); w.Write((int)l); break;
                case Kind.BigInt: w.Write((byte)8); w.Write(ToLong(value, "bigint")); break;
                case Kind.Bit: w.Write((byte)1); w.Write((byte)(ToLong(value, "bit") != 0 ? 1 : 0)); break;
                case Kind.Float: w.Write((byte)8); w.Write(ToDouble(value)); break;
                case Kind.Guid: w.Write((byte)16); w.Write(ToGuid(value)); break;
                case Kind.DateTime:
                {
                    DateTime t = ToDateTime(value);
                    int days = (t.Date - Epoch).Days;
                    long ticks300 = (long)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    if (ticks300 >= 300L * 86400)
                    {
                        days++;
                        ticks300 = 0;
                    }
                    w.Write((byte)8); w.Write(days); w.Write((uint)ticks300); break;
                }
                case Kind.Numeric:
                {
                    BigInteger n = value is double d ? new BigInteger(Math.Round(d)) : new BigInteger(ToLong(value, "numeric"));
                    var magnitude = new byte[16];
                    BigInteger.Abs(n).ToByteArray(isUnsigned: true).CopyTo(magnitude, 0);
                    w.Write((byte)17); w.Write((byte)(n.Sign < 0 ? 0 : 1)); w.Write(magnitude); break;
                }
            }
        }

        // ---- conversions of the values SQLite holds (long, double, string, byte[]) ----

        static long ToLong(object value, string type)
        {
            if (value is long l)
                return l;
            if (value is double d)
                return (long)d;
            if (value is string s && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return l;
            throw new SqlFailure(245, 16, "Conversion failed when converting the value '" + ToText(value) + "' to data type " + type + ".");
        }

        static double ToDouble(object value)
        {
            if (value is long l)
                return l;
            if (value is double d)
                return d;
            if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            throw new SqlFailure(8114, 16, "Error converting data type to float.");
        }

        static DateTime ToDateTime(object value)
        {
            if (value is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime t))
                return t;
            throw new SqlFailure(241, 16, "Conversion failed when converting date and/or time from character string.");
        }

        static byte[] ToGuid(object value)
        {
            if (value is byte[] b && b.Length == 16)
                return b;
            if (value is string s && Guid.TryParse(s, out Guid g))
                return g.ToByteArray();
            throw new SqlFailure(8169, 16, "Conversion failed when converting from a character string to uniqueidentifier.");
        }

        static string ToText(object value)
        {
            switch (value)
            {
                case string s: return s;
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case byte[] b: return Encoding.Unicode.GetString(b); // as SQL Server converts varbinary to nvarchar
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        static byte[] ToBytes(object value)
        {
            if (value is byte[] b)
                return b;
            if (value is string s)
                return Encoding.Unicode.GetBytes(s);
            throw new SqlFailure(257, 16, "Implicit conversion to varbinary is not allowed.");
        }
    }
}
