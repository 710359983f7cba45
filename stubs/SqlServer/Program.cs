// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on 127.0.0.1 for the module's
// database backup. Start: SqlServer.exe PORT DATA_FOLDER. Its databases are the files DATA_FOLDER/<name>.mdf.
// It answers PRELOGIN (no encryption), LOGIN7, SQL batches and sp_executesql with nvarchar parameters:
// "select db_name()" and "backup database <@var or name> To DISK=<@var or 'path'>", which copies the database's
// file to the path. Any other statement answers an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Unlike SQL Server, which checks the login's user name and password, Login here reads only
    /// the database name and never looks at any credentials. An empty name fails as well, because
    /// ".mdf" alone is not a file, whereas SQL Server would use the login's default database.
    /// </summary>
    class Program
    {
        static string dataFolder;

        static void Main(string[] args)
        {
            dataFolder = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static string DatabaseFile(string name)
        {
            return Path.Combine(dataFolder, name + ".mdf");
        }

        static void Serve(TcpClient client)
        {
            string database = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        Reply reply = new Reply();
                        if (type == 0x12)
                            reply.PreLogin();
                        else if (type == 0x10)
                            database = Login(message, reply);
                        else if (type == 0x01)
                            Execute(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new Dictionary<string, string>(), database, reply, 0xFD);
                        else if (type == 0x03)
                            Rpc(message, database, reply);
                        else if (type == 0x06)
                            reply.Done(0xFD, 0x20, 0);
                        else
                            reply.Error(0xFD, 40517, "Message type " + type + " is not supported by this SQL Server stand-in.");
                        reply.Send(stream);
                        if (database == null && type == 0x10)
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        // One request: its packets up to the one marked end of message.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0, count;
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += count;
            return read == buffer.Length;
        }

        // LOGIN7: the database named at offset 68; a database without a file can't be opened.
        static string Login(byte[] message, Reply reply)
        {
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            if (!File.Exists(DatabaseFile(database)))
            {
                reply.Error(0xFD, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                return null;
            }
            reply.LoginAck(database);
            return database;
        }

        // RPC: sp_executesql (procedure id 10) with its statement, declarations and nvarchar parameters.
        static void Rpc(byte[] message, string database, Reply reply)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32();
            int nameLength = reader.ReadUInt16();
            // Of the procedure ids that SQL Server accepts in an RPC request, only 10 is handled
            // here. Any other id becomes the empty name and gets the "Could not find stored
            // procedure" error.
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                byte dataType = reader.ReadByte();
                if (dataType != 0xE7)
                {
                    reply.Error(0xFE, 40517, "Parameter type " + dataType + " is not supported by this SQL Server stand-in.");
                    return;
                }
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                parameters.Add(new KeyValuePair<string, string>(name, maxLength == 0xFFFF ? ReadPlp(reader) : ReadNVarChar(reader)));
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count < 1)
            {
                reply.Error(0xFE, 2812, "Could not find stored procedure '" + procedure + "'.");
                return;
            }
            Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < parameters.Count; i++)
                variables[parameters[i].Key] = parameters[i].Value;
            Execute(parameters[0].Value, variables, database, reply, 0xFE);
        }

        static string ReadNVarChar(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        // A partially length-prefixed value: its chunks up to one of length 0.
        static string ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = reader.ReadInt32()) > 0)
                value.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(value.ToArray());
        }

        static void Execute(string sql, Dictionary<string, string> variables, string database, Reply reply, byte doneToken)
        {
            Match backup = Regex.Match(sql, @"^\s*backup\s+database\s+(\S+)\s+to\s+disk\s*=\s*(.+?)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(sql, @"^\s*select\s+db_name\s*\(\s*\)\s*;?\s*$", RegexOptions.IgnoreCase))
            {
                reply.Row(database);
                reply.Done(doneToken, 0x10, 1);
            }
            else if (backup.Success)
            {
                string name = Value(backup.Groups[1].Value, variables), path = Value(backup.Groups[2].Value, variables);
                if (name == null || path == null)
                    reply.Error(doneToken, 137, "Must declare the scalar variable \"" + (name == null ? backup.Groups[1].Value : backup.Groups[2].Value) + "\".");
                else if (!File.Exists(DatabaseFile(name)))
                    reply.Error(doneToken, 911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                else
                {
                    try
                    {
                        // SQL Server writes a backup set that only RESTORE can read, and by
                        // default appends to an existing backup file. This stub instead copies the
                        // .mdf file byte for byte to the path, with backslashes turned into
                        // slashes, and overwrites any file already there.
                        File.Copy(DatabaseFile(name), path.Replace('\\', '/'), true);
                        reply.Done(doneToken, 0, 0);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        reply.Error(doneToken, 3201, "Cannot open backup device '" + path + "'. Operating system error: " + ex.Message);
                    }
                }
            }
            else
                reply.Error(doneToken, 40517, "This SQL Server stand-in does not run: " + sql);
        }

        // A name, [name], 'text', N'text' or @variable; null for an unknown variable.
        static string Value(string token, Dictionary<string, string> variables)
        {
            string value;
            if (token.StartsWith("@"))
                return variables.TryGetValue(token, out value) ? value : null;
            Match quoted = Regex.Match(token, @"^N?'(.*)'$|^\[(.*)\]$", RegexOptions.Singleline);
            if (!quoted.Success)
                return token;
            return quoted.Groups[1].Success ? quoted.Groups[1].Value.Replace("''", "'") : quoted.Groups[2].Value;
        }
    }

    // The tokens of one answer, sent as tabular result packets.
    class Reply
    {
        readonly MemoryStream tokens = new MemoryStream();
        readonly BinaryWriter writer;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        public Reply()
        {
            writer = new BinaryWriter(tokens, Encoding.Unicode);
        }

        public void PreLogin()
        {
            // Options VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17: not supported), then their data.
            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
        }

        public void LoginAck(string database)
        {
            Token(0xAD, body =>
            {
                body.Write((byte)1);
                body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                BVarChar(body, "SQL Server stand-in");
                body.Write(new byte[] { 16, 0, 0, 0 });
            });
            Token(0xE3, body =>
            {
                body.Write((byte)1);
                BVarChar(body, database);
                BVarChar(body, "");
            });
            Token(0xE3, body =>
            {
                body.Write((byte)7);
                body.Write((byte)Collation.Length);
                body.Write(Collation);
                body.Write((byte)0);
            });
            Done(0xFD, 0, 0);
        }

        // One nvarchar(128) column without a name, and one row.
        public void Row(string value)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write(0);
            writer.Write((ushort)1);
            writer.Write((byte)0xE7);
            writer.Write((ushort)256);
            writer.Write(Collation);
            writer.Write((byte)0);
            writer.Write((byte)0xD1);
            writer.Write((ushort)(value.Length * 2));
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        public void Error(byte doneToken, int number, string message)
        {
            Token(0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write((byte)(number == 4060 ? 11 : 16));
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, "SQL Server stand-in");
                BVarChar(body, "");
                body.Write(1);
            });
            Done(doneToken, 0x02, 0);
        }

        public void Done(byte doneToken, ushort status, long rowCount)
        {
            writer.Write(doneToken);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        void Token(byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body, Encoding.Unicode));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            body.WriteTo(tokens);
        }

        static void BVarChar(BinaryWriter body, string text)
        {
            body.Write((byte)text.Length);
            body.Write(Encoding.Unicode.GetBytes(text));
        }

        // Packets of at most 4096 bytes, the last one marked end of message.
        public void Send(Stream stream)
        {
            byte[] data = tokens.ToArray();
            byte packet = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
