// Stand-in for SQL Server: serves a SqlDatabase over TDS on 127.0.0.1, with as much of the protocol
// as System.Data.SqlClient needs (pre-login without encryption, login, SQL batches, sp_executesql,
// transactions), a thread for each connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
public class TdsServer : IDisposable
{
    private static readonly byte[]  s_Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime s_BaseDate = new DateTime(1900, 1, 1);
    private const int               PACKET_SIZE = 4096;

    public  SqlDatabase             Database { get; } = new SqlDatabase();
    public  int                     Port { get; }

    protected TcpListener           m_Listener;
    protected List<TcpClient>       m_Clients = new List<TcpClient>();
    protected long                  m_LastTransactionID = 0;

    public TdsServer(int port)
    {
        m_Listener = new TcpListener(IPAddress.Loopback, port);
        m_Listener.Start();
        Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        new Thread(AcceptConnections) { IsBackground = true }.Start();
    }

    public string ConnectionString
    {
        get { return string.Format("Data Source=127.0.0.1,{0};Initial Catalog=WebApp;User ID=sa;Password=standin;Encrypt=false", Port); }
    }

    public void RunScript(string path)
    {
        Database.Execute(new SqlSession(), File.ReadAllText(path), new Dictionary<string, SqlVariable>(), new List<object>());
    }

    public void Dispose()
    {
        m_Listener.Stop();
        lock (m_Clients)
        {
            foreach (TcpClient client in m_Clients) client.Close();
        }
    }

    protected void AcceptConnections()
    {
        try
        {
            while (true)
            {
                TcpClient client = m_Listener.AcceptTcpClient();
                lock (m_Clients) m_Clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        } catch (SocketException)
        {
            // the listener was stopped
        }
    }

    //-------------------------------------------------------------------------------------------------------------------------

    protected void Serve(TcpClient client)
    {
        SqlSession session = new SqlSession();
        try
        {
            NetworkStream stream = client.GetStream();
            while (true)
            {
                byte type, status;
                byte[] message = ReadMessage(stream, out type, out status);
                if (message == null) break;

                // The reset flag comes on the first request after a pooled connection is reopened
                if ((status & 0x08) != 0) Database.EndTransaction(session, false);

                BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                BinaryWriter writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case 0x12: WritePrelogin(writer); break;
                    case 0x10: WriteLogin(writer); break;
                    case 0x01:
                        SkipHeaders(reader);
                        string sql = Encoding.Unicode.GetString(message, (int)reader.BaseStream.Position, message.Length - (int)reader.BaseStream.Position);
                        Execute(writer, session, sql, new Dictionary<string, SqlVariable>(StringComparer.OrdinalIgnoreCase), false);
                        break;
                    case 0x03: Rpc(reader, writer, session); break;
                    case 0x0E: TransactionRequest(reader, writer, session); break;
                    default: throw new NotSupportedException("The stand-in does not take TDS messages of type " + type);
                }
                Send(stream, ((MemoryStream)writer.BaseStream).ToArray());
            }
        } catch (IOException)
        {
            // the client went away
        } catch (ObjectDisposedException)
        {
            // the server was stopped
        } finally
        {
            Database.EndTransaction(session, false);
            lock (m_Clients) m_Clients.Remove(client);
            client.Close();
        }
    }

    protected static byte[] ReadMessage(Stream stream, out byte type, out byte status)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return null;
            type = header[0];
            status |= header[1];
            byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    protected static void Send(Stream stream, byte[] reply)
    {
        byte packetID = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PACKET_SIZE - 8, reply.Length - offset);
            bool bLast = (offset + length == reply.Length);
            byte[] header = { 0x04, (byte)(bLast ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetID++, 0 };
            stream.Write(header);
            stream.Write(reply, offset, length);
            offset += length;
        } while (offset < reply.Length);
    }

    protected static void SkipHeaders(BinaryReader reader)
    {
        reader.BaseStream.Position = reader.ReadUInt32();
    }

    //-------------------------------------------------------------------------------------------------------------------------

    protected static void WritePrelogin(BinaryWriter writer)
    {
        // Options: version (6 bytes), encryption 02 = not supported, instance, empty thread ID, MARS off
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        writer.Write((byte)0xFF);
        foreach (byte[] option in options) writer.Write(option);
    }

    protected static void WriteLogin(BinaryWriter writer)
    {
        const string sPROGRAM = "SqlServerStandIn";
        writer.Write((byte)0xAD);                       // LOGINACK
        writer.Write((ushort)(1 + 4 + 1 + sPROGRAM.Length * 2 + 4));
        writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(writer, sPROGRAM);
        writer.Write(new byte[] { 16, 0, 0, 0 });

        writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });  // ENVCHANGE: SQL collation
        writer.Write(s_Collation);
        writer.Write((byte)0);
        WriteDone(writer, 0xFD, 0, 0);
    }

    protected void TransactionRequest(BinaryReader reader, BinaryWriter writer, SqlSession session)
    {
        SkipHeaders(reader);
        ushort request = reader.ReadUInt16();
        byte[] descriptor = BitConverter.GetBytes(Interlocked.Increment(ref m_LastTransactionID));

        writer.Write((byte)0xE3);                       // ENVCHANGE
        writer.Write((ushort)11);
        if (request == 5)
        {
            Database.BeginTransaction(session);
            writer.Write(new byte[] { 8, 8 });          // begin: the new descriptor
            writer.Write(descriptor);
            writer.Write((byte)0);
        } else
        {
            if (request != 7 && request != 8) throw new NotSupportedException("The stand-in does not take transaction requests of type " + request);
            Database.EndTransaction(session, request == 7);
            writer.Write(new byte[] { (byte)(request == 7 ? 9 : 10), 0, 8 });   // commit or rollback: the old descriptor
            writer.Write(descriptor);
        }
        WriteDone(writer, 0xFD, 0, 0);
    }

    /// <summary>sp_executesql: the statement, the declarations, then the typed parameters; output
    /// parameters go back by name after the results.</summary>
    protected void Rpc(BinaryReader reader, BinaryWriter writer, SqlSession session)
    {
        SkipHeaders(reader);
        // Only sp_executesql is taken; any other procedure call throws.
        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10) throw new NotSupportedException("The stand-in runs sp_executesql only");
        reader.ReadUInt16();                            // option flags

        Dictionary<string, SqlVariable> variables = new Dictionary<string, SqlVariable>(StringComparer.OrdinalIgnoreCase);
        string sql = null;
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            byte status = reader.ReadByte();
            SqlVariable variable = ReadValue(reader);
            variable.bOutput = (status & 0x01) != 0;
            if (sql == null) sql = (string)variable.Value;
            else if (name.Length > 0) variables[name] = variable;
        }
        Execute(writer, session, sql, variables, true);
    }

    protected void Execute(BinaryWriter writer, SqlSession session, string sql, Dictionary<string, SqlVariable> variables, bool bRpc)
    {
        List<object> output = new List<object>();
        Exception error = null;
        try
        {
            Database.Execute(session, sql, variables, output);
        } catch (Exception exc)
        {
            error = exc;
        }

        foreach (object item in output)
        {
            if (item is SqlResult result) WriteResult(writer, result, bRpc);
            else WriteMessage(writer, 0xAB, 0, 0, (string)item);
        }

        if (error != null)
        {
            // Every error goes out as number 50000, severity 16, so a client cannot tell errors
            // apart by number as it can with SQL Server.
            WriteMessage(writer, 0xAA, 50000, 16, error.Message);
        } else if (bRpc)
        {
            ushort ordinal = 2;
            foreach (KeyValuePair<string, SqlVariable> parameter in variables.Where(p => p.Value.bOutput))
            {
                writer.Write((byte)0xAC);               // RETURNVALUE
                writer.Write(ordinal++);
                WriteBVarChar(writer, parameter.Key);
                writer.Write(new byte[] { 0x01, 0, 0, 0, 0, 0, 0 });
                WriteTypeInfo(writer, parameter.Value.Type);
                WriteValue(writer, parameter.Value.Type, parameter.Value.Value);
            }
        }
        WriteDone(writer, (byte)(bRpc ? 0xFE : 0xFD), (ushort)(error != null ? 0x02 : 0), 0);
    }

    protected static void WriteResult(BinaryWriter writer, SqlResult result, bool bRpc)
    {
        // A column's type is that of its first value that is not NULL
        Type[] types = result.Names.Select((name, i) => result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string)).ToArray();

        writer.Write((byte)0x81);                       // COLMETADATA
        writer.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            writer.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00 });
            WriteTypeInfo(writer, types[i]);
            WriteBVarChar(writer, result.Names[i]);
        }
        foreach (object[] row in result.Rows)
        {
            writer.Write((byte)0xD1);                   // ROW
            for (int i = 0; i < types.Length; i++) WriteValue(writer, types[i], row[i]);
        }
        WriteDone(writer, (byte)(bRpc ? 0xFF : 0xFD), 0x11, result.Rows.Count);
    }

    protected static void WriteDone(BinaryWriter writer, byte token, ushort status, long rowCount)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write((ushort)0);
        writer.Write(rowCount);
    }

    /// <summary>INFO (0xAB) or ERROR (0xAA).</summary>
    protected static void WriteMessage(BinaryWriter writer, byte token, int number, byte severity, string text)
    {
        const string sSERVER = "standin";
        writer.Write(token);
        writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + sSERVER.Length * 2 + 1 + 4));
        writer.Write(number);
        writer.Write((byte)1);
        writer.Write(severity);
        writer.Write((ushort)text.Length);
        writer.Write(text.ToCharArray());
        WriteBVarChar(writer, sSERVER);
        WriteBVarChar(writer, "");
        writer.Write(1);
    }

    protected static void WriteBVarChar(BinaryWriter writer, string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(text.ToCharArray());
    }

    //-------------------------------------------------------------------------------------------------------------------------

    /// <summary>Reads a TYPE_INFO and the value after it; these are the types that SqlClient sends.</summary>
    protected static SqlVariable ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        if (type == 0xE7)                               // NVARCHAR, (MAX) as PLP chunks
        {
            ushort maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            SqlVariable text = new SqlVariable() { Type = typeof(string) };
            if (maxLength != 0xFFFF)
            {
                ushort length = reader.ReadUInt16();
                if (length != 0xFFFF) text.Value = Encoding.Unicode.GetString(reader.ReadBytes(length));
            } else if (reader.ReadUInt64() != ulong.MaxValue)
            {
                MemoryStream chunks = new MemoryStream();
                for (uint length = reader.ReadUInt32(); length != 0; length = reader.ReadUInt32()) chunks.Write(reader.ReadBytes((int)length));
                text.Value = Encoding.Unicode.GetString(chunks.ToArray());
            }
            return text;
        }

        byte size = reader.ReadByte();
        byte[] data = reader.ReadBytes(reader.ReadByte());
        switch (type)
        {
            case 0x26:                                  // INTN
                if (size == 8) return new SqlVariable() { Type = typeof(long), Value = (data.Length == 0) ? null : (object)BitConverter.ToInt64(data) };
                return new SqlVariable() { Type = typeof(int), Value = (data.Length == 0) ? null : (object)BitConverter.ToInt32(data) };
            case 0x24:                                  // UNIQUEIDENTIFIER
                return new SqlVariable() { Type = typeof(Guid), Value = (data.Length == 0) ? null : (object)new Guid(data) };
            case 0x6F:                                  // DATETIMEN: days since 1900 and 1/300 seconds
                return new SqlVariable() { Type = typeof(DateTime), Value = (data.Length == 0) ? null : (object)s_BaseDate.AddDays(BitConverter.ToInt32(data)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * 1e7 / 300)) };
        }
        // A parameter of any other type, such as bit or decimal, throws here, though SQL Server
        // accepts it.
        throw new NotSupportedException("The stand-in does not take parameters of TDS type " + type);
    }

    protected static void WriteTypeInfo(BinaryWriter writer, Type type)
    {
        if (type == typeof(long)) writer.Write(new byte[] { 0x26, 8 });
        else if (type == typeof(int)) writer.Write(new byte[] { 0x26, 4 });
        else if (type == typeof(Guid)) writer.Write(new byte[] { 0x24, 16 });
        else if (type == typeof(DateTime)) writer.Write(new byte[] { 0x6F, 8 });
        else
        {
            // XML values go out as NVARCHAR(MAX) text, so a client reads a string where SQL Server
            // would send the xml type.
            writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });  // NVARCHAR(MAX), for text and XML
            writer.Write(s_Collation);
        }
    }

    protected static void WriteValue(BinaryWriter writer, Type type, object value)
    {
        if (value == null)
        {
            if (IsText(type)) writer.Write(ulong.MaxValue);
            else writer.Write((byte)0);
        } else if (value is long longValue)
        {
            writer.Write((byte)8);
            writer.Write(longValue);
        } else if (value is int intValue)
        {
            writer.Write((byte)4);
            writer.Write(intValue);
        } else if (value is Guid guidValue)
        {
            writer.Write((byte)16);
            writer.Write(guidValue.ToByteArray());
        } else if (value is DateTime dateValue)
        {
            long ticks = (long)Math.Round((dateValue - dateValue.Date).Ticks * 300 / 1e7);
            writer.Write((byte)8);
            writer.Write((dateValue.Date - s_BaseDate).Days + (int)(ticks / (300 * 86400)));
            writer.Write((uint)(ticks % (300 * 86400)));
        } else
        {
            byte[] text = Encoding.Unicode.GetBytes((string)SqlDatabase.Coerce(value, typeof(string)));
            writer.Write((ulong)text.Length);
            if (text.Length > 0)
            {
                writer.Write((uint)text.Length);
                writer.Write(text);
            }
            writer.Write((uint)0);
        }
    }

    protected static bool IsText(Type type)
    {
        return type != typeof(long) && type != typeof(int) && type != typeof(Guid) && type != typeof(DateTime);
    }
}
}
