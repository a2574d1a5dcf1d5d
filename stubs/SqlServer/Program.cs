// Stand-in for SQL Server, which cannot be had here: a TDS server on 127.0.0.1 that runs the project's T-SQL on SQLite
// (a database file, created from Schema.sql on first start). Start it with: mono SqlServer.exe <port> <database.s3db>
// (defaults 1433 and mimerex.db) and connect with "Data Source=127.0.0.1,<port>;User ID=sa;Password=x;".
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dbPath = args.Length > 1 ? args[1] : "mimerex.db";
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 1433, dbPath);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", database " + Path.GetFullPath(dbPath));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
