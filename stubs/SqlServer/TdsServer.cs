// Stand-in for SQL Server with the DexAudit database: the part of TDS that SqlClient uses
// (pre-login without encryption, any login, RPC requests, result sets, return status, errors),
// on 127.0.0.1. The procedures themselves are in DexAuditDatabase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.SqlServer
{
    public class TdsServer
    {
        private const Int32 _packetSize = 4096;
        private static readonly Byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime _baseDate = new DateTime(1900, 1, 1);

        private readonly DexAuditDatabase _database;
        private TcpListener _listener;

        public TdsServer(DexAuditDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Usage: SqlServer PORT AGENT_CHECK_IN_FREQUENCY_SECONDS STALE_AGENT_TIME_SECONDS
        /// </summary>
        public static void Main(String[] args)
        {
            Int32 port = new TdsServer(new DexAuditDatabase(Int32.Parse(args[1]), Int32.Parse(args[2]))).Start(Int32.Parse(args[0]));
            Console.WriteLine("Listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves each connection on a thread of its own. Port 0 takes a
        /// free port; the port taken is returned.
        /// </summary>
        public Int32 Start(Int32 port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => _serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        private void _serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Byte type;
                    // Pre-login: VERSION, then ENCRYPTION = not supported, so nothing is encrypted.
                    _readMessage(stream, out type);
                    // The client's own encryption request is ignored. A connection string that
                    // requires encryption therefore fails here, although SQL Server could
                    // negotiate it.
                    _send(stream, new Byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                    // Login7: any login is accepted.
                    _readMessage(stream, out type);
                    _send(stream, _tokens(w =>
                    {
                        _token(w, 0xAD, t => { t.Write((Byte)1); t.Write(new Byte[] { 0x74, 0, 0, 0x04 }); _bVarChar(t, "SqlServer"); t.Write(new Byte[] { 16, 0, 0, 0 }); });
                        _token(w, 0xE3, t => { t.Write((Byte)1); _bVarChar(t, "DexAudit"); _bVarChar(t, ""); });
                        _token(w, 0xE3, t => { t.Write((Byte)7); t.Write((Byte)5); t.Write(_collation); t.Write((Byte)0); });
                        _done(w, 0xFD, 0, 0);
                    }));

                    Byte[] message;
                    while ((message = _readMessage(stream, out type)) != null)
                        _send(stream, _tokens(w => _respond(w, type, message)));
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null at the end
        /// of the stream.
        /// </summary>
        private static Byte[] _readMessage(Stream stream, out Byte type)
        {
            MemoryStream message = new MemoryStream();
            Byte[] header = new Byte[8];
            type = 0;
            do
            {
                if (!_readFully(stream, header))
                    return null;
                type = header[0];
                Byte[] body = new Byte[((header[2] << 8) | header[3]) - 8];
                if (!_readFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static Boolean _readFully(Stream stream, Byte[] buffer)
        {
            for (Int32 offset = 0, read; offset < buffer.Length; offset += read)
                if ((read = stream.Read(buffer, offset, buffer.Length - offset)) == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Sends a tabular result in packets of at most _packetSize bytes.
        /// </summary>
        private static void _send(Stream stream, Byte[] message)
        {
            Int32 offset = 0;
            Byte packetId = 1;
            do
            {
                Int32 length = Math.Min(_packetSize - 8, message.Length - offset);
                Boolean last = offset + length == message.Length;
                Int32 total = length + 8;
                stream.Write(new Byte[] { 0x04, (Byte)(last ? 1 : 0), (Byte)(total >> 8), (Byte)total, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        private void _respond(BinaryWriter w, Byte type, Byte[] message)
        {
            try
            {
                // SQL batch messages, which SqlClient sends for text commands without parameters,
                // get error 50000 here, while SQL Server would run them. Only stored procedure
                // calls and parameterised sp_executesql requests reach the database.
                if (type != 0x03)
                    throw new SqlError(50000, "Only RPC requests are supported.");
                BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                UInt16 nameLength = r.ReadUInt16();
                // Of the procedure IDs, only 10 is mapped, to sp_executesql. Any other ID leaves
                // an empty name, which Execute rejects with error 2812, while SQL Server runs
                // those special procedures.
                String procedure = (nameLength == 0xFFFF) ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new String(r.ReadChars(nameLength));
                r.ReadUInt16(); // option flags

                List<Object> positional = new List<Object>();
                Dictionary<String, Object> parameters = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    String name = new String(r.ReadChars(r.ReadByte()));
                    // Because the status flags are discarded, output parameters are treated as
                    // inputs and never returned in RETURNVALUE tokens as SQL Server does.
                    r.ReadByte(); // status flags
                    Object value = _readValue(r);
                    positional.Add(value);
                    parameters[name] = value;
                }

                ResultSet result = procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                    ? _database.ExecuteBatch((String)positional[0], parameters)
                    : _database.Execute(procedure, parameters);
                if (result != null)
                {
                    _writeResultSet(w, result);
                    _done(w, 0xFF, 0x10, result.Rows.Count);
                }
                // The return status is always 0, whereas SQL Server sends the value the procedure
                // actually returned.
                w.Write((Byte)0x79);
                w.Write(0);
                _done(w, 0xFE, 0, 0);
            }
            catch (SqlError e)
            {
                _token(w, 0xAA, t =>
                {
                    t.Write(e.Number);
                    t.Write((Byte)1);
                    t.Write((Byte)16);
                    t.Write((UInt16)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    _bVarChar(t, "SqlServer");
                    _bVarChar(t, "");
                    // The line number is fixed at 1, whereas SQL Server reports the line of the
                    // batch or procedure where the error was raised.
                    t.Write(1);
                });
                _done(w, 0xFE, 0x02, 0);
            }
        }

        /// <summary>
        /// Reads one parameter's TYPE_INFO and value: INTN, BITN, DATETIMEN and NVARCHAR, the
        /// last also as nvarchar(max) in chunks. NULL gives null.
        /// </summary>
        private static Object _readValue(BinaryReader r)
        {
            Byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6F:
                    r.ReadByte();
                    Byte[] data = r.ReadBytes(r.ReadByte());
                    if (data.Length == 0)
                        return null;
                    if (type == 0x68)
                        return data[0] != 0;
                    if (type == 0x6F)
                        return _baseDate.AddDays(BitConverter.ToInt32(data, 0)).AddTicks(BitConverter.ToUInt32(data, 4) * 100000L / 3);
                    return BitConverter.ToInt32(data, 0);
                case 0xE7:
                    UInt16 maxLength = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    if (maxLength != 0xFFFF)
                    {
                        UInt16 length = r.ReadUInt16();
                        return (length == 0xFFFF) ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == UInt64.MaxValue)
                        return null;
                    MemoryStream chunks = new MemoryStream();
                    for (UInt32 chunk; (chunk = r.ReadUInt32()) != 0; )
                        chunks.Write(r.ReadBytes((Int32)chunk), 0, (Int32)chunk);
                    return Encoding.Unicode.GetString(chunks.ToArray());
                default:
                    throw new SqlError(8016, "Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>
        /// Column metadata and rows. Each column's type is that of its first non-null value:
        /// int, bit, datetime, else nvarchar(max).
        /// </summary>
        private static void _writeResultSet(BinaryWriter w, ResultSet result)
        {
            // Column types are guessed from the data rather than declared. A column that is all
            // NULL, or belongs to an empty result, is therefore sent as nvarchar(max), while SQL
            // Server would send the column's declared type.
            Type[] types = result.Columns.Select((column, i) => result.Rows.Select(row => row[i]).FirstOrDefault(value => value != null)?.GetType() ?? typeof(String)).ToArray();

            w.Write((Byte)0x81);
            w.Write((UInt16)types.Length);
            for (Int32 i = 0; i < types.Length; i++)
            {
                w.Write(0);            // user type
                w.Write((UInt16)0x01); // nullable
                if (types[i] == typeof(Int32))
                    w.Write(new Byte[] { 0x26, 4 });
                else if (types[i] == typeof(Boolean))
                    w.Write(new Byte[] { 0x68, 1 });
                else if (types[i] == typeof(DateTime))
                    w.Write(new Byte[] { 0x6F, 8 });
                else
                {
                    w.Write(new Byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(_collation);
                }
                _bVarChar(w, result.Columns[i]);
            }

            foreach (Object[] row in result.Rows)
            {
                w.Write((Byte)0xD1);
                for (Int32 i = 0; i < types.Length; i++)
                {
                    Object value = row[i];
                    if (types[i] == typeof(String))
                    {
                        Byte[] text = (value == null) ? null : Encoding.Unicode.GetBytes(value.ToString());
                        w.Write((text == null) ? UInt64.MaxValue : (UInt64)text.Length);
                        if (text == null)
                            continue;
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                    else if (value == null)
                        w.Write((Byte)0);
                    else if (value is Int32)
                    {
                        w.Write((Byte)4);
                        w.Write((Int32)value);
                    }
                    else if (value is Boolean)
                    {
                        w.Write((Byte)1);
                        w.Write((Boolean)value);
                    }
                    else
                    {
                        DateTime time = (DateTime)value;
                        w.Write((Byte)8);
                        w.Write((time.Date - _baseDate).Days);
                        w.Write((UInt32)(time.TimeOfDay.Ticks * 3 / 100000));
                    }
                }
            }
        }

        private static Byte[] _tokens(Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        /// <summary>
        /// A token whose body follows its two-byte length.
        /// </summary>
        private static void _token(BinaryWriter w, Byte token, Action<BinaryWriter> body)
        {
            Byte[] bytes = _tokens(body);
            w.Write(token);
            w.Write((UInt16)bytes.Length);
            w.Write(bytes);
        }

        private static void _done(BinaryWriter w, Byte token, UInt16 status, Int64 rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write((UInt16)0);
            w.Write(rowCount);
        }

        private static void _bVarChar(BinaryWriter w, String text)
        {
            w.Write((Byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }

    /// <summary>
    /// An error that the stand-in answers with an ERROR token, as SQL Server does.
    /// </summary>
    public class SqlError : Exception
    {
        public SqlError(Int32 number, String message) : base(message)
        {
            Number = number;
        }

        public Int32 Number { get; }
    }

    /// <summary>
    /// One result set: column names and rows of Int32, Boolean, DateTime or String values, null
    /// for NULL.
    /// </summary>
    public class ResultSet
    {
        public ResultSet(params String[] columns)
        {
            Columns = columns;
        }

        public String[] Columns { get; }
        public List<Object[]> Rows { get; } = new List<Object[]>();

        public void Add(params Object[] values)
        {
            Rows.Add(values);
        }
    }
}
