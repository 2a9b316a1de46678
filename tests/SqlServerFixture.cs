using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using DatabaseHandler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer, built with the solution) on a free
    /// loopback port and connects DBController to it.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process server;

        public string ConnectionString { get; }

        public SqlServerFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string configuration = Path.GetFileName(Path.GetDirectoryName(bin));
            string program = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/SqlServer/bin", configuration, "net10.0/SqlServer.dll"));
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            string line = server.StandardOutput.ReadLine();
            ConnectionString = "Server=127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1) + ";User ID=station;Password=station;Pooling=false";
            DBController.Instance.Connect(ConnectionString);
        }

        /// <summary>
        /// Runs one parameterized statement on a connection of the test's own and returns the
        /// first column of the first row.
        /// </summary>
        public object Scalar(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            DBController.Instance.Disconnect();
            server.Kill();
            server.WaitForExit();
        }
    }

    [CollectionDefinition("Station")]
    public class StationCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
