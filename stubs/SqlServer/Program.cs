// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on 127.0.0.1
// that accepts one user and password, keeps each database as a SQLite file in a folder
// (no database named: master) and lets SQLite run the SQL it gets.
// Usage: SqlServer <port> <user> <password> <data folder>
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: SqlServer <port> <user> <password> <data folder>");
    return 2;
}

Directory.CreateDirectory(args[3]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, args[1], args[2], args[3]).Run());
}

class Session
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string user, password, folder;
    SqliteConnection db;

    public Session(TcpClient client, string user, string password, string folder)
    {
        this.client = client;
        this.stream = client.GetStream();
        this.user = user;
        this.password = password;
        this.folder = folder;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, message) = this.Read();
                if (type == 0x12)
                {
                    this.Send(PreLoginReply());
                }
                else if (type == 0x10)
                {
                    if (!this.Login(message))
                    {
                        return;
                    }
                }
                else if (type == 0x01)
                {
                    int headers = BitConverter.ToInt32(message, 0);
                    this.Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<(string, object)>());
                }
                else if (type == 0x03)
                {
                    this.Rpc(message);
                }
                else
                {
                    this.Send(new Reply().Error(0, 16, "The stand-in does not take messages of type " + type).Done(0x02, 0).ToArray());
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            this.db?.Dispose();
            this.client.Dispose();
        }
    }

    // A message is one or more packets: an 8-byte header (type, status, big-endian length, ...);
    // status bit 0x01 ends the message.
    (byte, byte[]) Read()
    {
        var data = new MemoryStream();
        byte type, status;
        do
        {
            var header = new byte[8];
            this.stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            this.stream.ReadExactly(body);
            data.Write(body);
        }
        while ((status & 0x01) == 0);
        return (type, data.ToArray());
    }

    void Send(byte[] payload)
    {
        const int size = 4096 - 8;
        int offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(size, payload.Length - offset);
            bool last = offset + length >= payload.Length;
            this.stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            this.stream.Write(payload, offset, length);
            offset += length;
        }
        while (offset < payload.Length);
    }

    // VERSION, ENCRYPTION (not supported: no TLS at all), INSTOPT, THREADID, MARS.
    static byte[] PreLoginReply()
    {
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var head = new List<byte>();
        var data = new List<byte>();
        int offset = options.Length * 5 + 1;
        for (byte i = 0; i < options.Length; i++)
        {
            head.AddRange(new byte[] { i, (byte)((offset + data.Count) >> 8), (byte)(offset + data.Count), 0, (byte)options[i].Length });
            data.AddRange(options[i]);
        }
        head.Add(0xFF);
        head.AddRange(data);
        return head.ToArray();
    }

    bool Login(byte[] m)
    {
        string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        var secret = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < secret.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            secret[i] = (byte)((b << 4) | (b >> 4));
        }

        string loginUser = Field(40);
        if (loginUser != this.user || Encoding.Unicode.GetString(secret) != this.password)
        {
            this.Send(new Reply().Error(18456, 14, "Login failed for user '" + loginUser + "'.").Done(0x02, 0).ToArray());
            return false;
        }

        string database = Field(68);
        if (database.Length == 0)
        {
            database = "master";
        }
        // In this stub any database name opens a SQLite file of that name in the data folder,
        // which Microsoft.Data.Sqlite creates empty when it is missing, so logging in to a
        // database that does not exist succeeds; SQL Server refuses such a login.
        this.db = new SqliteConnection("Data Source=" + Path.Combine(this.folder, Path.GetFileName(database) + ".db"));
        this.db.Open();
        this.Send(new Reply()
            .Token(0xE3, w => { w.Write((byte)1); Reply.BVarChar(w, database); Reply.BVarChar(w, "master"); })
            .Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Reply.Collation); w.Write((byte)0); })
            .Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); Reply.BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 16, 0, 0, 0 }); })
            .Token(0xE3, w => { w.Write((byte)4); Reply.BVarChar(w, "4096"); Reply.BVarChar(w, "4096"); })
            .Done(0x00, 0).ToArray());
        return true;
    }

    // sp_executesql: ALL_HEADERS, 0xFFFF and the procedure id, 2 option bytes, then the
    // parameters: the statement, its declarations and the values, all NVARCHAR here.
    void Rpc(byte[] m)
    {
        var values = new List<(string, object)>();
        try
        {
            int p = BitConverter.ToInt32(m, 0) + 6;
            while (p < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2 + 1;
                if (m[p] != 0xE7)
                {
                    throw new NotSupportedException("The stand-in takes only NVARCHAR parameters.");
                }
                bool plp = BitConverter.ToUInt16(m, p + 1) == 0xFFFF;
                p += 8;
                var value = new MemoryStream();
                if (plp)
                {
                    bool isNull = BitConverter.ToUInt64(m, p) == ulong.MaxValue;
                    for (p += 8; !isNull && BitConverter.ToInt32(m, p) > 0; p += 4 + BitConverter.ToInt32(m, p))
                    {
                        value.Write(m, p + 4, BitConverter.ToInt32(m, p));
                    }
                    p += isNull ? 0 : 4;
                    values.Add((name, isNull ? null : Encoding.Unicode.GetString(value.ToArray())));
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, p);
                    values.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 2, length)));
                    p += 2 + (length == 0xFFFF ? 0 : length);
                }
            }
        }
        catch (Exception ex)
        {
            this.Send(new Reply().Error(8009, 16, ex.Message).Done(0x02, 0).ToArray());
            return;
        }
        this.Execute((string)values[0].Item2, values.Skip(2).ToList());
    }

    void Execute(string sql, List<(string, object)> parameters)
    {
        var reply = new Reply();
        try
        {
            using var command = this.db.CreateCommand();
            // The text goes to SQLite unchanged, so only statements SQLite understands run here;
            // T-SQL that SQLite lacks gives an error reply, where SQL Server would run it.
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    reply.Rows(reader);
                }
            }
            while (reader.NextResult());
            reply.Done(0x10, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception ex)
        {
            reply = new Reply().Error(50000, 16, ex.Message).Done(0x02, 0);
        }
        this.Send(reply.ToArray());
    }
}

class Reply
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream data = new MemoryStream();
    readonly BinaryWriter writer;

    public Reply()
    {
        this.writer = new BinaryWriter(this.data);
    }

    public byte[] ToArray() => this.data.ToArray();

    public static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    public Reply Token(byte type, Action<BinaryWriter> body)
    {
        var inner = new MemoryStream();
        body(new BinaryWriter(inner));
        this.writer.Write(type);
        this.writer.Write((ushort)inner.Length);
        this.writer.Write(inner.ToArray());
        return this;
    }

    public Reply Error(int number, byte severity, string message)
    {
        return this.Token(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "stand-in");
            BVarChar(w, "");
            w.Write(1);
        });
    }

    public Reply Done(ushort status, long count)
    {
        this.writer.Write((byte)0xFD);
        this.writer.Write(status);
        this.writer.Write((ushort)0);
        this.writer.Write(count);
        return this;
    }

    // COLMETADATA with NVARCHAR columns, a ROW a row, then DONE with the count.
    public void Rows(SqliteDataReader reader)
    {
        // Every column is described as NVARCHAR and every value is sent as its invariant-culture
        // text, unlike SQL Server, which sends each column with its own type, so a reader
        // expecting a number gets a string here.
        this.writer.Write((byte)0x81);
        this.writer.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            this.writer.Write(0u);
            this.writer.Write((ushort)0x0001);
            this.writer.Write((byte)0xE7);
            this.writer.Write((ushort)8000);
            this.writer.Write(Collation);
            BVarChar(this.writer, reader.GetName(i));
        }
        long count = 0;
        for (; reader.Read(); count++)
        {
            this.writer.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var bytes = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                this.writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                this.writer.Write(bytes ?? new byte[0]);
            }
        }
        this.Done(0x11, count);
    }
}
