// Stand-in for Microsoft SQL Server, which can't be had on this machine. It speaks the part of TDS 7.4
// that Mono's SqlClient uses (prelogin without TLS, SQL or integrated login, SQL batches, sp_executesql
// RPCs with nvarchar parameters, begin/commit/rollback requests) and executes no SQL: it journals what
// each connection sends and answers done. A batch starting with RAISERROR fails with its text; a SELECT
// returns the rows of a tab-separated file (first line: column names), which stand for the database, or
// without one an empty result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SqlServer
    {
        private const int PacketSize = 4096;

        private readonly int _port;
        private readonly string _journalFile;
        private readonly string _rowsFile;
        private readonly object _journalLock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private int _connectionCount;
        private long _transactionCount;

        /// <param name="port">port on 127.0.0.1</param>
        /// <param name="journalFile">file the journal is appended to besides standard output, or null</param>
        /// <param name="rowsFile">tab-separated rows a SELECT returns, or null for an empty result</param>
        public SqlServer(int port, string journalFile, string rowsFile)
        {
            _port = port;
            _journalFile = journalFile;
            _rowsFile = rowsFile;
        }

        /// <summary>
        /// SqlServer.exe [port] [--journal FILE] [--rows FILE]
        /// </summary>
        static void Main(string[] args)
        {
            int port = 1433;
            string journalFile = null;
            string rowsFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--journal")
                {
                    journalFile = args[++i];
                }
                else if (args[i] == "--rows")
                {
                    rowsFile = args[++i];
                }
                else
                {
                    port = int.Parse(args[i]);
                }
            }

            new SqlServer(port, journalFile, rowsFile).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            Thread acceptThread = new Thread(AcceptClients);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    int connection = Interlocked.Increment(ref _connectionCount);
                    Thread serveThread = new Thread(delegate() { Serve(client, connection); });
                    serveThread.IsBackground = true;
                    serveThread.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client, int connection)
        {
            long transaction = 0;
            try
            {
                NetworkStream stream = client.GetStream();
                int type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    WriteMessage(stream, Answer(connection, type, message, ref transaction));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }

        private byte[] Answer(int connection, int type, byte[] message, ref long transaction)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            switch (type)
            {
                case 0x12:
                    WritePreloginAnswer(writer);
                    break;
                case 0x10:
                    Login(connection, message, writer);
                    break;
                case 0x01:
                    Batch(connection, message, writer);
                    break;
                case 0x03:
                    Rpc(connection, message, writer);
                    break;
                case 0x0E:
                    TransactionRequest(connection, message, writer, ref transaction);
                    break;
                case 0x06:
                    // Attention: the client cancels the running request
                    WriteDone(writer, 0xFD, 0x20, 0);
                    break;
                default:
                    Journal(connection, "unknown message type " + type);
                    WriteError(writer, "The SQL Server stand-in does not serve message type " + type + ".");
                    break;
            }
            writer.Flush();
            return reply.ToArray();
        }

        private static void WritePreloginAnswer(BinaryWriter writer)
        {
            // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID, MARS
            byte[] tokens = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04 };
            byte[][] data = new byte[][] { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                writer.Write(tokens[i]);
                WriteBigEndian(writer, offset);
                WriteBigEndian(writer, data[i].Length);
                offset += data[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (byte[] value in data)
            {
                writer.Write(value);
            }
        }

        private void Login(int connection, byte[] message, BinaryWriter writer)
        {
            bool integrated = (message[25] & 0x80) != 0;
            string database = ReadLoginString(message, 68);
            string attachedFile = ReadLoginString(message, 82);
            if (integrated)
            {
                Journal(connection, string.Format("LOGIN integrated database={0} file={1}", database, attachedFile));
            }
            else
            {
                // The client obfuscates the password: each byte's nibbles swapped, then XOR 0xA5
                int offset = BitConverter.ToUInt16(message, 44);
                byte[] password = new byte[BitConverter.ToUInt16(message, 46) * 2];
                for (int i = 0; i < password.Length; i++)
                {
                    int value = message[offset + i] ^ 0xA5;
                    password[i] = (byte)(((value << 4) & 0xF0) | (value >> 4));
                }
                Journal(connection, string.Format("LOGIN user={0} password={1} database={2} file={3}",
                    ReadLoginString(message, 40), Encoding.Unicode.GetString(password), database, attachedFile));
            }

            // An empty database name becomes master here, whereas SQL Server uses the login's
            // default database. Any user, password or attached file is accepted without a check.
            if (database.Length == 0)
            {
                database = "master";
            }
            // LOGINACK: SQL interface, TDS 7.4, program name and version
            string program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarchar(writer, program);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            WriteEnvChange(writer, 1, database, "master");
            WriteEnvChange(writer, 4, PacketSize.ToString(), PacketSize.ToString());
            // SQL collation: Latin1_General_CI_AS
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            WriteDone(writer, 0xFD, 0, 0);
        }

        private static string ReadLoginString(byte[] message, int position)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), BitConverter.ToUInt16(message, position + 2) * 2);
        }

        private void Batch(int connection, byte[] message, BinaryWriter writer)
        {
            int start = BitConverter.ToInt32(message, 0);
            string text = Encoding.Unicode.GetString(message, start, message.Length - start);
            Journal(connection, "BATCH " + text);

            string command = text.TrimStart();
            if (command.StartsWith("RAISERROR", StringComparison.OrdinalIgnoreCase))
            {
                // The error message is the whole trimmed batch text, unlike SQL Server, which
                // formats the message given to RAISERROR.
                WriteError(writer, text.Trim());
            }
            else if (command.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                WriteRows(writer);
            }
            else
            {
                // Any other batch reports zero rows affected, whereas SQL Server reports the real
                // count.
                WriteDone(writer, 0xFD, 0x10, 0);
            }
        }

        private void Rpc(int connection, byte[] message, BinaryWriter writer)
        {
            int position = BitConverter.ToInt32(message, 0);
            // sp_executesql comes as procedure id 10; then the option flags
            position += BitConverter.ToUInt16(message, position) == 0xFFFF ? 4 : 2 + BitConverter.ToUInt16(message, position) * 2;
            position += 2;

            List<string> names = new List<string>();
            List<string> values = new List<string>();
            while (position < message.Length)
            {
                int nameLength = message[position++];
                names.Add(Encoding.Unicode.GetString(message, position, nameLength * 2));
                position += nameLength * 2 + 1;
                if (message[position] != 0xE7)
                {
                    Journal(connection, "RPC with a parameter of type " + message[position]);
                    WriteError(writer, "The SQL Server stand-in only takes nvarchar parameters.");
                    return;
                }
                int maxLength = BitConverter.ToUInt16(message, position + 1);
                position += 1 + 2 + 5;
                values.Add(ReadNVarchar(message, ref position, maxLength == 0xFFFF));
            }

            StringBuilder entry = new StringBuilder("RPC " + values[0]);
            for (int i = 2; i < values.Count; i++)
            {
                entry.AppendFormat("{0}{1}={2}", i == 2 ? " | " : "; ", names[i], values[i] ?? "NULL");
            }
            Journal(connection, entry.ToString());

            // The procedure is not run: the reply is always return status 0 and zero rows.
            writer.Write((byte)0x79);
            writer.Write(0);
            WriteDone(writer, 0xFE, 0x10, 0);
        }

        private static string ReadNVarchar(byte[] message, ref int position, bool partlyLengthPrefixed)
        {
            if (!partlyLengthPrefixed)
            {
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                if (length == 0xFFFF)
                {
                    return null;
                }
                position += length;
                return Encoding.Unicode.GetString(message, position - length, length);
            }

            ulong totalLength = BitConverter.ToUInt64(message, position);
            position += 8;
            if (totalLength == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            int chunkLength;
            while ((chunkLength = BitConverter.ToInt32(message, position)) != 0)
            {
                value.Write(message, position + 4, chunkLength);
                position += 4 + chunkLength;
            }
            position += 4;
            return Encoding.Unicode.GetString(value.ToArray());
        }

        private void TransactionRequest(int connection, byte[] message, BinaryWriter writer, ref long transaction)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            byte[] descriptor = BitConverter.GetBytes(transaction);
            switch (request)
            {
                case 5:
                    transaction = Interlocked.Increment(ref _transactionCount);
                    Journal(connection, "BEGIN TRANSACTION");
                    writer.Write(new byte[] { 0xE3, 11, 0, 8, 8 });
                    writer.Write(transaction);
                    writer.Write((byte)0);
                    break;
                case 7:
                case 8:
                    Journal(connection, request == 7 ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION");
                    writer.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 7 ? 9 : 10), 0, 8 });
                    writer.Write(descriptor);
                    transaction = 0;
                    break;
                default:
                    // Requests other than begin, commit and rollback are only journaled and
                    // answered as done.
                    Journal(connection, "transaction request " + request);
                    break;
            }
            WriteDone(writer, 0xFD, 0, 0);
        }

        private void WriteRows(BinaryWriter writer)
        {
            List<string[]> rows = new List<string[]>();
            if (_rowsFile != null && File.Exists(_rowsFile))
            {
                foreach (string line in File.ReadAllLines(_rowsFile))
                {
                    if (line.Length > 0)
                    {
                        rows.Add(line.Split('\t'));
                    }
                }
            }
            if (rows.Count == 0)
            {
                WriteDone(writer, 0xFD, 0x10, 0);
                return;
            }

            string[] columns = rows[0];
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Length);
            // Every column is sent as nullable NVARCHAR(4000), whatever the real table's types
            // would be.
            foreach (string column in columns)
            {
                // user type, flags (nullable), NVARCHAR(4000), collation, name
                writer.Write(0);
                writer.Write((ushort)1);
                writer.Write((byte)0xE7);
                writer.Write((ushort)8000);
                writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteBVarchar(writer, column);
            }
            for (int i = 1; i < rows.Count; i++)
            {
                writer.Write((byte)0xD1);
                for (int j = 0; j < columns.Length; j++)
                {
                    // A missing cell is sent as an empty string and never as NULL.
                    byte[] value = Encoding.Unicode.GetBytes(j < rows[i].Length ? rows[i][j] : string.Empty);
                    writer.Write((ushort)value.Length);
                    writer.Write(value);
                }
            }
            WriteDone(writer, 0xFD, 0x10, rows.Count - 1);
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            string server = "localhost";
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // The error number is always 50000 and the severity always 16, whatever severity or
            // state the statement gives.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarchar(writer, server);
            WriteBVarchar(writer, string.Empty);
            writer.Write(1);
            WriteDone(writer, 0xFD, 0x02, 0);
        }

        private static void WriteEnvChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            writer.Write(type);
            WriteBVarchar(writer, newValue);
            WriteBVarchar(writer, oldValue);
        }

        private static void WriteDone(BinaryWriter writer, byte token, int status, long rowCount)
        {
            writer.Write(token);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        private static void WriteBVarchar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteBigEndian(BinaryWriter writer, int value)
        {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        private void Journal(int connection, string entry)
        {
            string line = string.Format("[{0}] {1}", connection, entry.Trim().Replace("\r\n", "\\n").Replace("\n", "\\n"));
            lock (_journalLock)
            {
                Console.WriteLine(line);
                if (_journalFile != null)
                {
                    File.AppendAllText(_journalFile, line + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// One message, which may span several packets; null when the client has gone
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - header.Length];
                if (!ReadFully(stream, data))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        /// <summary>
        /// A tabular result, split into packets of the negotiated size
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // The session id bytes of the header stay zero, whereas SQL Server puts the
                // connection's session id there.
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < message.Length);
        }
    }
}
