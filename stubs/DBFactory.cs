// Stand-in for the host's connection factory (InovarDal.IdentDataConnection.DBFactory): an open SQLite
// connection to the file named by GESTAO_RECURSOS_DB (default gestao-recursos.db in the working folder);
// a new file gets schema.sql (the module's tables) and host.sql (the stand-ins' tables) first.
using System;
using System.Data;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace InovarDal.IdentDataConnection
{
    public static class DBFactory
    {
        private static readonly object CreateLock = new object();

        public static IDbConnection OpenDbConnection()
        {
            string path = Environment.GetEnvironmentVariable("GESTAO_RECURSOS_DB");
            if (string.IsNullOrWhiteSpace(path))
            {
                path = "gestao-recursos.db";
            }
            lock (CreateLock)
            {
                bool create = !File.Exists(path);
                var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
                connection.Open();
                if (create)
                {
                    connection.Execute("PRAGMA journal_mode = WAL;"
                        + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))
                        + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host.sql")));
                }
                return connection;
            }
        }
    }
}
