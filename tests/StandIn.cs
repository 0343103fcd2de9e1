/*
 * One server process and one temporary working directory are shared by every test in GatewayTests
 * as an xUnit class fixture. Values opens a new SqlConnection per call, using the connection
 * string My_DB_DML builds from DB.ini, so WriteIni changes which server later queries reach.
 * Dispose kills the server process.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace DataGateWayProject.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (free port, temp db, src/Schema.sql) and makes a fresh
    /// working directory holding DB.ini for that port.
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly Process server;
        public readonly int Port;

        public StandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "tds_server.py"))) root = Path.GetDirectoryName(root);
            string dir = Path.Combine(Path.GetTempPath(), "gateway-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // With --port 0 the server picks its own port, which it reports on its first output
            // line.
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port 0 --db \"{1}\" \"{2}\"",
                Path.Combine(root, "stubs", "tds_server.py"), Path.Combine(dir, "bems.db"), Path.Combine(root, "src", "Schema.sql")))
            { UseShellExecute = false, RedirectStandardOutput = true });
            string line = server.StandardOutput.ReadLine();
            // The port is the text after the last colon, so a line ending ":51234" gives 51234.
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            // Every relative path used by the program and tests, such as DB.ini, the setting
            // files, LogFile.txt and FieldDevice.csv, now resolves inside the temporary directory.
            Environment.CurrentDirectory = dir;
            WriteIni(Port);
        }

        public static void WriteIni(int port)
        {
            // Writes the keys Readini.ReadData looks for under [DB].
            File.WriteAllText("DB.ini", "[DB]\nUserIP=127.0.0.1\nUserPort=" + port + "\nUserDB=BEMS\nUserID=bems\nUserPW=bems\n");
        }

        public void Dispose()
        {
            server.Kill();
        }

        public void Sql(string sql, params object[] values)
        {
            // Statements with no result set go through Values too; the reader simply yields no
            // rows.
            Values(sql, values);
        }

        /// <summary>The first column of every row that the query returns.</summary>
        public List<double> Values(string sql, params object[] values)
        {
            List<double> result = new List<double>();
            using (SqlConnection conn = new SqlConnection(new My_DB_DML().ConnDBInfo()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                // Values are bound as @p0, @p1 and so on, in argument order.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) result.Add(Convert.ToDouble(reader[0]));
                }
            }
            return result;
        }

        /// <summary>Empties every table, then stores one config row a point.</summary>
        public void Config(params string[][] points)
        {
            foreach (string table in new[] { "Config", "History15min", "HistoryHourly", "HistoryDaily" })
                Sql("DELETE FROM BemsMonitoringPoint" + table);
            // Properties are numbered from 1 in argument order, each with unit kWh.
            for (int i = 0; i < points.Length; i++)
                Sql("INSERT INTO BemsMonitoringPointConfig VALUES(1, 2, 10, @p0, @p1, @p2, @p3, @p4, @p5)",
                    i + 1, points[i][0], points[i][1], "kWh", points[i][2], points[i][3]);
        }

        public static void Device(params string[] lines)
        {
            // Each call replaces the whole file, so a tag not listed reads as 0.
            File.WriteAllLines("FieldDevice.csv", lines);
        }
    }
}
