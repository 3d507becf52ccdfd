// Stand-in for SQL Server: serves the site's database over TDS on 127.0.0.1, keeping it in SQLite.
// Started as: SqlServer <port> <database file> [script.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer;

/// <summary>
/// Serves SQL Server clients over TDS. Each accepted connection gets a background thread and a
/// SQLite connection of its own, reads messages, runs their SQL through TSql and sends back the
/// reply that Tds builds. Unlike SQL Server, it accepts any login without checking it. It answers
/// only prelogin, login, SQL batch and RPC messages and sends no reply to any other kind. It runs
/// every RPC as sp_executesql and skips the procedure id unread.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: SqlServer <port> <database file> [script.sql ...]");
            return 2;
        }
        // No pooling, so that every client connection gets a SQLite connection, and temp tables, of its own.
        string connectionString = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(args[1]), Pooling = false }.ToString();
        bool isNew = !File.Exists(args[1]);
        using (var db = new SqliteConnection(connectionString))
        {
            db.Open();
            if (isNew)
            {
                using var schema = db.CreateCommand();
                schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                schema.ExecuteNonQuery();
            }
            foreach (var script in args.Skip(2)) new TSql(db).Execute(File.ReadAllText(script), new());
        }

        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, connectionString)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, string connectionString)
    {
        using var _ = client;
        using var db = new SqliteConnection(connectionString);
        db.Open();
        var stream = client.GetStream();
        try
        {
            while (ReadMessage(stream, out byte type, out byte[] message))
            {
                var reply = new Tds();
                switch (type)
                {
                    case 0x12: reply.PreLogin(); break;
                    case 0x10: reply.LoginAck(); break;
                    case 0x01: Run(reply, db, Encoding.Unicode.GetString(message[AllHeadersLength(message)..]), new(), false); break;
                    case 0x03: Rpc(reply, db, message); break;
                    default: continue;
                }
                reply.Send(stream);
            }
        }
        catch (IOException) { }
    }

    /// <summary>Reads one message, which may span several packets. False when the client has gone.</summary>
    static bool ReadMessage(Stream stream, out byte type, out byte[] message)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(stream, header)) { message = null; return false; }
            type = header[0];
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, payload)) { message = null; return false; }
            data.Write(payload);
        } while ((header[1] & 0x01) == 0);
        message = data.ToArray();
        return true;
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    static int AllHeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

    /// <summary>sp_executesql: the statement, its declarations, then the named values.</summary>
    static void Rpc(Tds reply, SqliteConnection db, byte[] message)
    {
        int pos = AllHeadersLength(message) + 4 + 2;   // FF FF 0A 00, then the option flags
        var values = new List<(string Name, object Value)>();
        while (pos < message.Length)
        {
            string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
            pos += 1 + message[pos] * 2 + 1;
            values.Add((name, ReadValue(message, ref pos)));
        }
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
        Run(reply, db, (string)values[0].Value, parameters, true);
    }

    static object ReadValue(byte[] m, ref int pos)
    {
        byte type = m[pos++];
        if (type == 0xE7)
        {
            int maxLength = BitConverter.ToUInt16(m, pos);
            pos += 2 + 5;
            var text = new MemoryStream();
            if (maxLength == 0xFFFF)
            {
                if (BitConverter.ToUInt64(m, pos) == ulong.MaxValue) { pos += 8; return null; }
                for (pos += 8; ;)
                {
                    int chunk = BitConverter.ToInt32(m, pos);
                    pos += 4;
                    if (chunk == 0) break;
                    text.Write(m, pos, chunk);
                    pos += chunk;
                }
            }
            else
            {
                int length = BitConverter.ToUInt16(m, pos);
                pos += 2;
                if (length == 0xFFFF) return null;
                text.Write(m, pos, length);
                pos += length;
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }
        pos++;   // the maximum length of a fixed type
        int size = m[pos++];
        int start = pos;
        pos += size;
        if (size == 0) return null;
        // Only datetime, uniqueidentifier, int, bigint and nvarchar parameters are read here, and
        // any other type throws, where SQL Server accepts all of its types.
        return type switch
        {
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, start)).AddTicks(BitConverter.ToUInt32(m, start + 4) * 100000L / 3).ToString("yyyy-MM-dd HH:mm:ss.fff"),
            0x24 => new Guid(m.AsSpan(start, 16)).ToString(),
            0x26 => size == 8 ? BitConverter.ToInt64(m, start) : BitConverter.ToInt32(m, start),
            _ => throw new NotSupportedException("parameter type 0x" + type.ToString("X2")),
        };
    }

    static void Run(Tds reply, SqliteConnection db, string sql, Dictionary<string, object> parameters, bool isRpc)
    {
        var batch = new TSql(db);
        string error = null;
        try
        {
            batch.Execute(sql, parameters);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        foreach (var result in batch.Results)
        {
            reply.Result(result);
            reply.Done(isRpc ? (byte)0xFF : (byte)0xFD, 0x0011, result.Rows.Count);
        }
        if (error != null) reply.Error(error);
        int status = error != null ? 0x0002 : 0x0010;
        if (isRpc)
        {
            if (batch.Results.Count == 0) reply.Done(0xFF, status, batch.RowsAffected);
            reply.ReturnStatus();
            reply.Done(0xFE, error != null ? 0x0002 : 0, 0);
        }
        else reply.Done(0xFD, status, batch.RowsAffected);
    }
}

/// <summary>Builds a reply from TDS tokens and sends it in packets of at most 4096 bytes.</summary>
class Tds
{
    readonly MemoryStream data = new();
    readonly BinaryWriter w;

    public Tds() => w = new BinaryWriter(data, Encoding.Unicode);

    public void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS: offsets from the payload start, big-endian.
        byte[] options = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF };
        w.Write(options);
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
    }

    public void LoginAck()
    {
        EnvChange(1, BVarchar("Skyline"), BVarchar("master"));
        EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        EnvChange(4, BVarchar("4096"), BVarchar("4096"));
        var ack = new MemoryStream();
        ack.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarchar("SqlServer"));
        ack.Write(new byte[] { 16, 0, 0, 0 });
        w.Write((byte)0xAD);
        w.Write((ushort)ack.Length);
        w.Write(ack.ToArray());
        Done(0xFD, 0, 0);
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static byte[] BVarchar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

    /// <summary>Columns are typed uniqueidentifier, int or nvarchar, by their declared type or else their value.</summary>
    public void Result(ResultSet result)
    {
        // Unlike SQL Server, which describes each column by its own type, only three types go out
        // here. Integers, bigint included, always go as 4-byte int, and dates and other SQLite
        // text go as nvarchar.
        var types = result.Types.Select((t, i) => t.Contains("UNIQUEIDENTIFIER") ? 0x24
            : t.Contains("INT") || t == "BIT" ? 0x26 : 0xE7).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0);                     // user type
            w.Write((ushort)0x0001);        // nullable
            if (types[i] == 0x24) w.Write(new byte[] { 0x24, 16 });
            else if (types[i] == 0x26) w.Write(new byte[] { 0x26, 4 });
            else w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            w.Write(BVarchar(result.Names[i]));
        }
        foreach (var row in result.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == 0x24) w.Write(row[i] == null ? new byte[] { 0 } : new[] { (byte)16 }.Concat(Guid.Parse(row[i].ToString()).ToByteArray()).ToArray());
                else if (types[i] == 0x26)
                {
                    w.Write((byte)(row[i] == null ? 0 : 4));
                    if (row[i] != null) w.Write(Convert.ToInt32(row[i]));
                }
                else if (row[i] == null) w.Write((ushort)0xFFFF);
                else
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
    }

    public void Error(string message)
    {
        var body = new MemoryStream();
        var b = new BinaryWriter(body, Encoding.Unicode);
        // Every error here is sent as number 50000, state 1, class 16 with SQLite's message, where
        // SQL Server gives each error its own number and severity.
        b.Write(50000);                      // number
        b.Write((byte)1);                    // state
        b.Write((byte)16);                   // class: an error, not a message
        b.Write((ushort)message.Length);
        b.Write(Encoding.Unicode.GetBytes(message));
        b.Write(BVarchar("SqlServer"));
        b.Write((byte)0);                    // procedure name
        b.Write(1);                          // line
        w.Write((byte)0xAA);
        w.Write((ushort)body.Length);
        w.Write(body.ToArray());
    }

    public void ReturnStatus()
    {
        w.Write((byte)0x79);
        w.Write(0);
    }

    public void Done(byte token, int status, long rowCount)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(rowCount);
    }

    public void Send(Stream stream)
    {
        var payload = data.ToArray();
        byte packetId = 1;
        int offset = 0;
        do
        {
            int size = Math.Min(4096 - 8, payload.Length - offset);
            bool last = offset + size == payload.Length;
            var packet = new byte[8 + size];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = packetId++;
            Array.Copy(payload, offset, packet, 8, size);
            stream.Write(packet);
            offset += size;
        } while (offset < payload.Length);
    }
}
