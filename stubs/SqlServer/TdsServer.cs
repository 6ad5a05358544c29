// Stand-in for Microsoft SQL Server, for development and tests only, not a product: a small TDS 7.4
// endpoint on 127.0.0.1 that hands every statement to SQLite (Session.cs). It speaks only as much
// TDS as System.Data.SqlClient sends for the program: PRELOGIN without TLS, LOGIN7 (any login),
// SQL batch, RPC, transaction-manager requests and attention.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpListener listener;
        readonly string dbFile;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// dotnet run --project stubs/SqlServer -- PORT DBFILE
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + server.Port + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public TdsServer(int port, string dbFile)
        {
            this.dbFile = dbFile;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// A new data file gets seed.sql, batch by batch (split at GO lines) through the same
        /// statement handling as a client's batch. Then each connection is served on its own thread.
        /// </summary>
        public void Start()
        {
            bool isNew = !File.Exists(dbFile);
            using (var session = new Session(dbFile))
            {
                string seed = isNew ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")) : "";
                foreach (string batch in Regex.Split(seed, @"^\s*GO\s*$", RegexOptions.Multiline))
                    if (batch.Trim().Length > 0)
                        session.Run(batch, new Dictionary<string, object>(), new BinaryWriter(new MemoryStream()), 0xFD);
            }
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            client.NoDelay = true;
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var session = new Session(dbFile))
            {
                try
                {
                    while (true)
                    {
                        int status;
                        byte type = ReadMessage(stream, out status, out byte[] message);
                        var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if ((status & 0x08) != 0)
                        {
                            // RESETCONNECTION: a pooled connection is reused; its open transaction ends.
                            session.Rollback();
                            w.Write((byte)0xE3); w.Write((ushort)3); w.Write((byte)18); w.Write((short)0);
                        }
                        switch (type)
                        {
                            case 0x12: Prelogin(w); break;
                            // Any user and password get a successful login and are never checked,
                            // unlike SQL Server, which rejects a wrong login with an error.
                            case 0x10: Login(w); break;
                            case 0x01: Request(session, r, w, false); break;
                            case 0x03: Request(session, r, w, true); break;
                            case 0x0E: Request(session, r, w, false, true); break;
                            // An attention is acknowledged with DONE's attention bit. Each request
                            // has already run to completion before the next message is read, so
                            // there is nothing left to cancel.
                            case 0x06: Done(w, 0xFD, 0x20, 0, 0); break;
                            default: Error(w, "TDS message type " + type + " is not supported"); Done(w, 0xFD, 2, 0, 0); break;
                        }
                        Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the end-of-message bit; status is the first
        /// packet's.
        /// </summary>
        static byte ReadMessage(Stream s, out int status, out byte[] message)
        {
            var body = new MemoryStream();
            byte[] header = new byte[8];
            byte type = 0;
            status = -1;
            int last;
            do
            {
                s.ReadExactly(header);
                if (status < 0) { type = header[0]; status = header[1]; }
                last = header[1] & 1;
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                s.ReadExactly(data);
                body.Write(data);
            } while (last == 0);
            message = body.ToArray();
            return type;
        }

        static void Send(Stream s, byte[] tokens)
        {
            int offset = 0, id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, tokens.Length - offset);
                bool last = offset + n == tokens.Length;
                s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                s.Write(tokens, offset, n);
                offset += n;
            } while (offset < tokens.Length);
        }

        /// <summary>
        /// VERSION and ENCRYPTION = ENCRYPT_NOT_SUP, so neither login nor data is encrypted.
        /// </summary>
        static void Prelogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        static void Login(BinaryWriter w)
        {
            // The database is always reported as master, whatever Initial Catalog the client asked
            // for. Every session opens the same data file, so the catalog in the connection string
            // has no effect here.
            EnvChange(w, 1, "master", "master");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            EnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            string name = "SqlServer stand-in";
            w.Write((byte)0xAD); w.Write((ushort)(10 + name.Length * 2)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 0x04 });
            BVarChar(w, name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length))); w.Write(type);
            BVarChar(w, newValue);
            BVarChar(w, oldValue);
        }

        /// <summary>
        /// SQL batch, RPC or transaction-manager request. Any failure discards what the request
        /// wrote so far and answers an ERROR token with DONE's error bit, as SQL Server does for a
        /// severity 16 error.
        /// </summary>
        static void Request(Session session, BinaryReader r, BinaryWriter w, bool rpc, bool transaction = false)
        {
            byte done = rpc ? (byte)0xFE : (byte)0xFD;
            try
            {
                r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                if (transaction)
                    Transaction(session, r.ReadUInt16(), w);
                else if (!rpc)
                    session.Run(new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2)), new Dictionary<string, object>(), w, 0xFD);
                else
                    Rpc(session, r, w);
                Done(w, done, 0, 0, 0);
            }
            catch (Exception ex)
            {
                // Result sets written before the failure are thrown away too, whereas SQL Server
                // still delivers the results of statements that ran before the error.
                w.BaseStream.SetLength(0);
                Error(w, ex.Message);
                Done(w, done, 2, 0, 0);
            }
        }

        static void Transaction(Session session, ushort request, BinaryWriter w)
        {
            // Only begin (5), commit (7) and rollback (8) requests are handled. Save points and
            // the other transaction-manager requests that SQL Server accepts throw
            // NotSupportedException.
            byte envType = request == 5 ? (byte)8 : request == 7 ? (byte)9 : request == 8 ? (byte)10 : (byte)0;
            if (envType == 0) throw new NotSupportedException("transaction request " + request + " is not supported");
            long descriptor = envType == 8 ? session.Begin() : session.End(envType == 9);
            w.Write((byte)0xE3); w.Write((ushort)11); w.Write(envType);
            if (envType != 8) w.Write((byte)0);
            w.Write((byte)8); w.Write(descriptor);
            if (envType == 8) w.Write((byte)0);
        }

        /// <summary>
        /// sp_executesql (proc id 10): the statement, its declarations, then the parameters bound
        /// by name. Any other name is a stored procedure of the Session.
        /// </summary>
        static void Rpc(Session session, BinaryReader r, BinaryWriter w)
        {
            ushort length = r.ReadUInt16();
            string name = null;
            if (length == 0xFFFF)
            {
                ushort id = r.ReadUInt16();
                // Of the numbered system procedures only sp_executesql is served; sp_prepare,
                // sp_execute and the others throw.
                if (id != 10) throw new NotSupportedException("procedure id " + id + " is not supported");
            }
            else name = new string(r.ReadChars(length));
            r.ReadUInt16(); // option flags
            var values = new List<object>();
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte(); // status flags
                object value = ReadValue(r);
                values.Add(value);
                if (parameter.Length > 0) parameters[parameter] = value;
            }
            if (name == null) session.Run((string)values[0], parameters, w, 0xFF);
            else session.Call(name, parameters, w, 0xFF);
        }

        /// <summary>
        /// TYPE_INFO and value of one RPC parameter, for the types that SqlClient sends for
        /// nvarchar, varchar, int, bigint, bit, decimal, float and datetime.
        /// </summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xA7)
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var chunks = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0;) chunks.Write(r.ReadBytes((int)chunk));
                    bytes = chunks.ToArray();
                }
                else
                {
                    ushort length = r.ReadUInt16();
                    if (length == 0xFFFF) return null;
                    bytes = r.ReadBytes(length);
                }
                return (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            }
            if (type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6F)
            {
                r.ReadByte();
                int length = r.ReadByte();
                if (length == 0) return null;
                if (type == 0x68) return r.ReadByte() != 0;
                if (type == 0x6D) return length == 4 ? r.ReadSingle() : r.ReadDouble();
                if (type == 0x6F)
                    return length == 4 ? new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16())
                        : new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
                return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            }
            if (type == 0x6A || type == 0x6C)
            {
                r.ReadByte();
                byte precision = r.ReadByte(), scale = r.ReadByte();
                int length = r.ReadByte();
                if (length == 0) return null;
                bool positive = r.ReadByte() == 1;
                byte[] magnitude = new byte[16];
                r.Read(magnitude, 0, length - 1);
                return new SqlDecimal(precision, scale, positive, BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                    BitConverter.ToInt32(magnitude, 8), BitConverter.ToInt32(magnitude, 12)).Value;
            }
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
        }

        /// <summary>
        /// COLMETADATA, one ROW a row and DONE for one result; type codes as Session.TypeOf gives
        /// (the TDS codes, with 0x38 for an int sent as INTN of 4 bytes).
        /// Strings go as nvarchar(max), decimals with the largest scale of the column's values.
        /// </summary>
        public static void Result(BinaryWriter w, string[] names, byte[] types, List<object[]> rows, byte done)
        {
            var scales = new byte[names.Length];
            foreach (object[] row in rows)
                for (int i = 0; i < names.Length; i++)
                    if (types[i] == 0x6A && row[i] != DBNull.Value)
                        scales[i] = Math.Max(scales[i], Dec(row[i]).Scale);
            w.Write((byte)0x81); w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0); w.Write((ushort)1); w.Write(types[i] == 0x38 ? (byte)0x26 : types[i]);
                switch (types[i])
                {
                    case 0x26: w.Write((byte)8); break;
                    case 0x38: w.Write((byte)4); break;
                    case 0x68: w.Write((byte)1); break;
                    case 0x6A: w.Write((byte)17); w.Write((byte)38); w.Write(scales[i]); break;
                    case 0x6D: case 0x6F: w.Write((byte)8); break;
                    // Every column not mapped to a numeric, bit or datetime type is sent as
                    // nvarchar(max). A varchar or char column therefore comes back as a Unicode
                    // string of unlimited length, not as its declared type and size.
                    default: w.Write((ushort)0xFFFF); w.Write(Collation); break;
                }
                BVarChar(w, names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++) WriteValue(w, types[i], scales[i], row[i]);
            }
            Done(w, done, 0x11, 0xC1, rows.Count);
        }

        static SqlDecimal Dec(object value)
        {
            return new SqlDecimal(Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        static void WriteValue(BinaryWriter w, byte type, byte scale, object value)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            bool isNull = value == DBNull.Value;
            switch (type)
            {
                case 0x26: w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToInt64(value, culture)); break;
                case 0x38: w.Write((byte)(isNull ? 0 : 4)); if (!isNull) w.Write(Convert.ToInt32(value, culture)); break;
                case 0x68: w.Write((byte)(isNull ? 0 : 1)); if (!isNull) w.Write(Convert.ToBoolean(value, culture)); break;
                case 0x6D: w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToDouble(value, culture)); break;
                case 0x6A:
                    w.Write((byte)(isNull ? 0 : 17));
                    if (isNull) break;
                    SqlDecimal d = SqlDecimal.ConvertToPrecScale(Dec(value), 38, scale);
                    w.Write((byte)(d.IsPositive ? 1 : 0));
                    foreach (int part in d.Data) w.Write(part);
                    break;
                case 0x6F:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (isNull) break;
                    DateTime t = Convert.ToDateTime(value, culture);
                    w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                    // The time is clamped to the last 1/300-second tick of the day. SQL Server
                    // instead rounds a value such as 23:59:59.999 up to midnight of the next day.
                    w.Write((uint)Math.Min(25919999, Math.Round(t.TimeOfDay.Ticks * 3 / 100000.0)));
                    break;
                default:
                    if (isNull) { w.Write(ulong.MaxValue); break; }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, culture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                    w.Write(0);
                    break;
            }
        }

        public static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token); w.Write(status); w.Write(command); w.Write(count);
        }

        static void Error(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            // Every error carries number 50000, state 1 and severity 16, whereas SQL Server sends
            // the number and severity of the actual error.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0); w.Write((byte)0); w.Write(1);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
