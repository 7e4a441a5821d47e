// Stand-in for SQL Server: serves an in-memory database over TDS on 127.0.0.1 until stopped.
// Usage: SqlServerStandIn <port> <script.sql>...
using System;
using System.Threading;

namespace SqlServerStandIn
{
public static class Program
{
    public static void Main(string[] args)
    {
        TdsServer server = new TdsServer(int.Parse(args[0]));
        for (int i = 1; i < args.Length; i++) server.RunScript(args[i]);

        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}: {1}", server.Port, server.ConnectionString);
        Thread.Sleep(Timeout.Infinite);
    }
}
}
