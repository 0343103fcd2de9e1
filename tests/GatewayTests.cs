/*
 * xUnit tests that drive the gateway against the database server shared through the StandIn class
 * fixture. Each test resets tables with Config or direct deletes, writes readings with Device,
 * then runs Form1, Creating_Setting_File, FirstCheck or My_DB_DML and reads rows back with Values.
 * All files are relative paths, so they land in the working directory StandIn sets. Timestamps
 * come from DateTime.Now, so which rows exist depends on the current hour and minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DataGateWayProject.Tests
{
    public class GatewayTests : IClassFixture<StandIn>
    {
        const string Rows15 = "SELECT CurrentValue FROM BemsMonitoringPointHistory15min WHERE PropertyId = @p0 AND CreatedDateTime = @p1";
        const string RowsHour = "SELECT CurrentValue FROM BemsMonitoringPointHistoryHourly WHERE PropertyId = @p0 AND CreatedDateTime = @p1";
        const string RowsDay = "SELECT DailyValue FROM BemsMonitoringPointHistoryDaily WHERE PropertyId = @p0 AND CreatedDateTime = @p1";
        readonly StandIn db;
        /// <summary>
        /// Midnight of the current date, the timestamp that daily rows carry.
        /// </summary>
        readonly string Today = DateTime.Now.ToString("yyyy-MM-dd 00:00:00.000");

        public GatewayTests(StandIn db)
        {
            this.db = db;
        }

        // Property 1 code 1 (average), 2 code 2 (sum), 3 code 3, 4 code 6 (inverse), 5 code 7.
        static readonly string[][] AllCodes = {
            new[] { "False", "True", "AVG", "False" }, new[] { "True", "False", "SUM", "0" },
            new[] { "False", "False", "ACC", "False" }, new[] { "False", "FAlSE", "INV", "True" },
            new[] { "0", "0", "EXP", "7" } };

        /// <summary>
        /// Lets expected values be compared directly with the List&lt;double&gt; that Values
        /// returns.
        /// </summary>
        static List<double> List(params double[] values)
        {
            return new List<double>(values);
        }

        /// <summary>
        /// Timestamp for a minute of the current hour, padded to two digits: At(5) gives
        /// "yyyy-MM-dd HH:05:00.000".
        /// </summary>
        static string At(int minute)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:") + minute.ToString("00") + ":00.000";
        }

        /// <summary>Stores the points, then opens the main window, whose Load starts the gateway.</summary>
        Form1 Start(params string[][] points)
        {
            // Config rows must exist before Show, because Show raises Load, which writes the
            // setting files from them and reads SettingFile.csv straight away.
            db.Config(points);
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        [Fact]
        public void SettingFilesHoldEveryPointWithItsCode()
        {
            // Seven rows with different flag combinations; the assertion below expects, for
            // example, (False, False, T1, False) to get code 3, (True, True, T6, False) code 4 and
            // the row ending in "7" code 7.
            db.Config(new[] { "False", "False", "T1", "False" }, new[] { "FAlSE", "0", "T2", "True" },
                      new[] { "False", "True", "T3", "True" }, new[] { "True", "False", "T4", "0" },
                      new[] { "True", "FAlSE", "T5", "True" }, new[] { "True", "True", "T6", "False" },
                      new[] { "0", "False", "T7", "7" });
            Creating_Setting_File csf = new Creating_Setting_File();
            csf.Create_Setting_Point_File();
            csf.Create_Point_File();

            // Each line is "key,tag,code,Tag<n>,unit"; the key 1.2.10.<property> comes from the
            // config values and is split by Form1_Load into its four numbers.
            Assert.Equal(new[] { "1.2.10.1,T1,3,Tag1,kWh", "1.2.10.2,T2,6,Tag2,kWh", "1.2.10.3,T3,1,Tag3,kWh",
                                 "1.2.10.4,T4,2,Tag4,kWh", "1.2.10.5,T5,5,Tag5,kWh", "1.2.10.6,T6,4,Tag6,kWh",
                                 "1.2.10.7,T7,7,Tag7,kWh" }, File.ReadAllLines("SettingFile.csv"));
            // TagSetFile.csv pairs a zero-based index with each tag, in config order.
            Assert.Equal(new[] { "0,T1", "1,T2", "2,T3", "3,T4", "4,T5", "5,T6", "6,T7" }, File.ReadAllLines("TagSetFile.csv"));
        }

        [Fact]
        public void UnreachableDatabaseIsLoggedAsFileError()
        {
            // Binding to port 0 gets a free port from the system; stopping the listener at once
            // leaves a port where nothing is likely to answer.
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            File.Delete("LogFile.txt");
            // DB.ini is pointed at the dead port, and the finally block points it back so later
            // tests on the shared fixture still reach the server.
            StandIn.WriteIni(port);
            try
            {
                new Creating_Setting_File().Create_Setting_Point_File();
            }
            finally
            {
                StandIn.WriteIni(db.Port);
            }
            // The test passes only if Create_Setting_Point_File handles the connection failure
            // itself and appends this error text to LogFile.txt instead of throwing.
            Assert.Contains("파일 생성 에러", File.ReadAllText("LogFile.txt"));
        }

        [Fact]
        public void StartWritesSettingFileFirstCheckAndCurrentQuarter()
        {
            // Property 1 is tag AVG (code 1) and property 2 tag ACC (code 3), so startup reads 10
            // and 5.5.
            StandIn.Device("AVG,10", "ACC,5.5");
            DateTime now = DateTime.Now;
            using (Start(AllCodes[0], AllCodes[2]))
            {
                Assert.True(File.Exists("SettingFile.csv"));
                // Start of the current quarter, as Form1_Load computes it: minute 37 gives 30, so
                // "HH:30:00.000".
                string quarter = now.ToString("yyyy-MM-dd HH:") + (now.Minute / 15 * 15).ToString("00") + ":00.000";
                foreach (int point in new[] { 1, 2 })
                {
                    Assert.Single(db.Values(RowsDay, point, Today));
                    if (now.Minute >= 15) Assert.Single(db.Values(RowsHour, point, now.ToString("yyyy-MM-dd HH:00:00.000")));
                }
                Assert.Equal(List(10), db.Values(Rows15, 1, quarter));
                Assert.Equal(List(5.5), db.Values(Rows15, 2, quarter));
            }
        }

        [Fact]
        public void FirstCheckUpdatesExistingDailyRowFromStoredQuarters()
        {
            // Point 1 averages and point 2 sums its quarters.
            db.Config(AllCodes[0], AllCodes[1]);
            new Creating_Setting_File().Create_Setting_Point_File();
            // A check in hour 0 counts as the end of the day before (FirstCheck.UpdateDay).
            string day = DateTime.Now.AddDays(DateTime.Now.Hour == 0 ? -1 : 0).ToString("yyyy-MM-dd");
            foreach (int point in new[] { 1, 2 })
            {
                // Each point gets an empty daily row and quarter readings 4 and 8, so the check
                // should give average 6 for code 1, sum 12 for code 2, and max 8, min 4 for both.
                db.Sql("INSERT INTO BemsMonitoringPointHistoryDaily VALUES(1, 2, 10, @p0, @p1, 0, 0, 0)", point, Today);
                db.Sql("INSERT INTO BemsMonitoringPointHistory15min VALUES(1, 2, 10, @p0, @p1, 4)", point, day + " 00:15:00.000");
                db.Sql("INSERT INTO BemsMonitoringPointHistory15min VALUES(1, 2, 10, @p0, @p1, 8)", point, day + " 00:30:00.000");
            }
            // Reads the SettingFile.csv written just above and rewrites each daily row from the
            // stored quarters.
            new FirstCheck().Check_DailyData();
            // The check has let go of SettingFile.csv, so it can be written again.
            File.WriteAllText("SettingFile.csv", "");

            Assert.Equal(List(6), db.Values(RowsDay, 1, Today));
            Assert.Equal(List(12), db.Values(RowsDay, 2, Today));
            Assert.Equal(List(8, 8), db.Values("SELECT MaxValue FROM BemsMonitoringPointHistoryDaily"));
            Assert.Equal(List(4, 4), db.Values("SELECT MinValue FROM BemsMonitoringPointHistoryDaily"));
        }

        [Fact]
        public void QuarterWritesPreviousQuarterFinalRowAndKeepsCode3Rows()
        {
            // Startup reads 1 for every tag; those rows are cleared just after.
            StandIn.Device("AVG,1", "SUM,1", "ACC,1");
            using (Form1 form = Start(AllCodes[0], AllCodes[1], AllCodes[2]))
            {
                db.Sql("DELETE FROM BemsMonitoringPointHistory15min");
                // What DB_Min_Insert_Now writes when the program starts in quarter 15.
                db.Sql("INSERT INTO BemsMonitoringPointHistory15min VALUES(1, 2, 10, 1, @p0, 99)", At(15));
                StandIn.Device("AVG,10", "SUM,-3", "ACC,5.5");
                // For code 1, the reading at quarter 15 (10) is expected in the quarter 0 row, and
                // the reading at quarter 30 (20) replaces the 99 at quarter 15, leaving one row.
                form.Quarter_Insert(15);
                StandIn.Device("AVG,20", "SUM,-3", "ACC,6.5");
                form.Quarter_Insert(30);

                Assert.Equal(List(10), db.Values(Rows15, 1, At(0)));
                Assert.Equal(List(20), db.Values(Rows15, 1, At(15)));
                // Code 2 with reading -3 is expected to store 0 in the quarter 0 row.
                Assert.Equal(List(0), db.Values(Rows15, 2, At(0)));
                // Code 3 rows sit at the quarter they were read in, holding 5.5 and 6.5.
                Assert.Equal(List(5.5), db.Values(Rows15, 3, At(15)));
                Assert.Equal(List(6.5), db.Values(Rows15, 3, At(30)));
            }
        }

        [Fact]
        public void QuarterWritesExpressionPointOnlyThroughExpressionInsert()
        {
            // Property 2 is the code 7 point, read as 7.25.
            StandIn.Device("AVG,1", "EXP,7.25");
            using (Form1 form = Start(AllCodes[0], AllCodes[4]))
            {
                form.Quarter_Insert(15);
                // Exactly one row for property 2 in the whole table shows it is written once, at
                // quarter 15, and not also by the regular quarter insert.
                Assert.Equal(List(7.25), db.Values("SELECT CurrentValue FROM BemsMonitoringPointHistory15min WHERE PropertyId = 2"));
                Assert.Equal(List(7.25), db.Values(Rows15, 2, At(15)));
            }
        }

        [Fact]
        public void QuarterInsertsHourRowAt15AndUpdatesItAt30()
        {
            StandIn.Device("AVG,1", "ACC,1");
            using (Form1 form = Start(AllCodes[0], AllCodes[2]))
            {
                // Only hourly rows are cleared, so the quarters and daily rows from startup stay.
                db.Sql("DELETE FROM BemsMonitoringPointHistoryHourly");
                // Code 3 inserts its row for this hour at minute 0 already; minute 15 leaves one.
                form.Quarter_Insert(0);
                StandIn.Device("AVG,10", "ACC,5");
                form.Quarter_Insert(15);
                Assert.Equal(List(10), db.Values(RowsHour, 1, At(0)));
                // After quarter 15 the hour row holds the latest readings: 10 for code 1, 5 for
                // code 3.
                Assert.Equal(List(5), db.Values(RowsHour, 2, At(0)));
                StandIn.Device("AVG,20");
                form.Quarter_Insert(30);
                // A single row with 20 shows quarter 30 updates the hour row rather than adding
                // one.
                Assert.Equal(List(20), db.Values(RowsHour, 1, At(0)));
            }
        }

        [Fact]
        public void QuarterSetsDailyValueAndWidensMaxAndMin()
        {
            // Four points with codes 1, 2, 3 and 6.
            StandIn.Device("AVG,1", "SUM,1", "ACC,1", "INV,1");
            using (Form1 form = Start(AllCodes[0], AllCodes[1], AllCodes[2], AllCodes[3]))
            {
                db.Sql("DELETE FROM BemsMonitoringPointHistory15min");
                // Max and min start at 10, so readings of 20 and 5 must widen both.
                db.Sql("UPDATE BemsMonitoringPointHistoryDaily SET MaxValue = 10, MinValue = 10");
                StandIn.Device("AVG,20", "SUM,20", "ACC,20", "INV,20");
                form.Quarter_Insert(15);
                StandIn.Device("AVG,5", "SUM,5", "ACC,5", "INV,5");
                form.Quarter_Insert(30);

                // From readings 20 and 5: average 12.5 for code 1, sum 25 for code 2, and 5 for
                // code 6.
                Assert.Equal(List(12.5), db.Values(RowsDay, 1, Today));
                Assert.Equal(List(25), db.Values(RowsDay, 2, Today));
                Assert.Equal(List(5), db.Values(RowsDay, 4, Today));
                Assert.Equal(List(20), db.Values("SELECT MaxValue FROM BemsMonitoringPointHistoryDaily WHERE PropertyId = 1"));
                Assert.Equal(List(5), db.Values("SELECT MinValue FROM BemsMonitoringPointHistoryDaily WHERE PropertyId = 1"));
            }
        }

        [Fact]
        public void DayUpdateGoesOnPastAPointWithNoQuartersToday()
        {
            // With no points, Config only empties the four tables.
            db.Config();
            db.Sql("INSERT INTO BemsMonitoringPointHistoryDaily VALUES(1, 2, 10, 2, @p0, 0, 0, 0)", Today);
            db.Sql("INSERT INTO BemsMonitoringPointHistory15min VALUES(1, 2, 10, 2, @p0, 4)", At(15));
            // Point 1 (code 1) has no 15-minute rows today; point 2 (code 2) after it keeps its sum.
            IDictionary<string, float[]> points = new SortedDictionary<string, float[]>();
            // Arrays follow the Form1 layout: [2]..[5] are 1, 2, 10 and the property, [7] the
            // code; the sorted dictionary puts AVG, with no quarters today, before SUM.
            points["AVG"] = new float[] { 0, 0, 1, 2, 10, 1, 0, 1, 0, 0, 0, 0, 0, 0 };
            points["SUM"] = new float[] { 0, 0, 1, 2, 10, 2, 0, 2, 0, 0, 0, 0, 0, 0 };

            new My_DB_DML().DB_Day_Update(points, 30, DateTime.Now.ToString("yyyy-MM-dd HH:00:00.000"));

            // Point 2's one quarter reading, 4, becomes its daily value, so the empty point before
            // it did not stop the update.
            Assert.Equal(List(4), db.Values(RowsDay, 2, Today));
        }

        [Fact]
        public void UpdateDayAtMidnightSumsOnlyTheDayBefore()
        {
            db.Config();
            // Property 1 has quarters at noon the day before (1), at midnight (2) and at noon the
            // same day (4).
            foreach (string row in new[] { "2024-03-01 12:00:00.000,1", "2024-03-02 00:00:00.000,2", "2024-03-02 12:00:00.000,4" })
                db.Sql("INSERT INTO BemsMonitoringPointHistory15min VALUES(1, 2, 10, 1, @p0, @p1)", row.Split(',')[0], double.Parse(row.Split(',')[1]));

            // At midnight the window is the day before plus the midnight row: sum 1 + 2 = 3, with
            // 1 and 2 as the smallest and largest, and the noon reading 4 left out.
            float[] day = new FirstCheck().UpdateDay("2024-03-02 00:00:00.000", new[] { 0, 0, 1, 2, 10, 1, 0, 2 });

            Assert.Equal(new float[] { 3, 1, 2 }, day);
        }
    }
}
