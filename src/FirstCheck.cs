/*
 * Refreshes hourly and daily summary rows for every point listed in SettingFile.csv.
 * Check_DailyData reads each line into an id array and asks ReturnValue.ExistValue which of two
 * rows already exist: the current hour's hourly row and today's daily row. UpdateDay supplies the
 * daily value, minimum and maximum by aggregating the 15-minute history. A matching mix of INSERT
 * and UPDATE statements is then run for that point. A progress bar runs for the whole pass and is
 * stopped in the finally block.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace DataGateWayProject
{
    class FirstCheck
    {
        /// <summary>
        /// Supplies the connection string that UpdateDay and Check_DailyData both use.
        /// </summary>
        My_DB_DML MDD = new My_DB_DML();
        
        /// <summary>
        /// Returns {daily value, minimum, maximum} for one point over the day containing date.
        /// Array carries the ids at indexes 2 to 5 and the aggregation type at index 7. Any value
        /// with no history rows stays 0.
        /// </summary>
        public float[] UpdateDay(string date, int[] Array)
        {
            float[] result = new float[3];
            string strcon = MDD.ConnDBInfo();
            
            // temp holds SUM at [0] and COUNT at [1]; they only feed result[0] and are not
            // returned.
            float[] temp = new float[2];
            string Date = "";
            object obj = 0;
            
            DateTime D = Convert.ToDateTime(date);
            // A time of exactly midnight closes the previous day, so that day is summarised
            // instead. Check_DailyData passes the start of the current hour, so any run between
            // 00:00 and 00:59 selects yesterday.
            if(D.Hour == 0 && D.Minute == 0)
            {
                DateTime date_modified = D.AddDays(-1);
                Date = date_modified.ToString("yyyy-MM-dd 00:00:00");
            }
            else { Date = D.ToString("yyyy-MM-dd 00:00:00"); }            
            // Each function is queried in turn, and its index i decides below where the scalar is
            // stored.
            string[] func = new string[4] { "SUM", "COUNT", "MIN", "MAX" };
            using (SqlConnection conn = new SqlConnection(strcon))
            {
                for(int i = 0; i < func.Length; i++)
                {
                    string sql = "SELECT " + func[i] + "(CurrentValue) FROM BemsMonitoringPointHistory15min " +
                                 "WHERE CreatedDateTime BETWEEN @StartDate AND @EndDate"
                                 + " AND SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode"
                                 + " AND PropertyId = @PropertyId ";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@StartDate", Convert.ToDateTime(Date).ToString("yyyy-MM-dd 00:15:00"));
                    // The end is the midnight after Date. For 2024-03-02 00:00 the window runs
                    // from 03-01 00:15 to 03-02 00:00.
                    cmd.Parameters.AddWithValue("@EndDate", Convert.ToDateTime(Date).AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
                    cmd.Parameters.AddWithValue("@SiteId", Array[2]);
                    cmd.Parameters.AddWithValue("@FacilityTypeId", Array[3]);
                    cmd.Parameters.AddWithValue("@FacilityCode", Array[4]);
                    cmd.Parameters.AddWithValue("@PropertyId", Array[5]);
                    // The shared connection is opened per query and closed at the end of each
                    // pass, because opening it again while it is still open would throw.
                    conn.Open();
                    obj = cmd.ExecuteScalar();                
                    // SUM, MIN and MAX yield DBNull when no row matches, which leaves that slot at
                    // 0; COUNT returns 0 instead.
                    if (obj.GetType() != typeof(DBNull))
                    {
                        switch (i)
                        {
                            case 0:
                                temp[0] = (float)Convert.ToDouble(obj);
                                break;
                            case 1:
                                temp[1] = (float)Convert.ToDouble(obj);
                                break;
                            case 2:
                                result[1] = (float)Convert.ToDouble(obj);
                                break;
                            case 3:
                                result[2] = (float)Convert.ToDouble(obj);
                                break;
                        }
                    
                    }
                    conn.Close();
                }

                // Type 1 averages (SUM 12 over COUNT 4 gives 3). Types 2, 4 and 5 keep the sum,
                // type 6 becomes 1 or 0 by whether the sum is positive, and any other type leaves
                // result[0] at 0.
                int PType = Array[7];
                switch (PType)
                {
                    case 1:
                        // With no rows the sum is also 0, so dividing by 1 yields 0 where 0/0
                        // would give NaN.
                        if(temp[1] == 0) { temp[1] = 1; }
                        result[0] = temp[0] / temp[1];
                        break;
                    case 2:
                        result[0] = temp[0];
                        break;
                    case 6:                    
                        if (temp[0] > 0) { result[0] = 1; }
                        else { result[0] = 0; }
                        break;
                    case 4:
                        result[0] = temp[0];
                        break;
                    case 5:
                        result[0] = temp[0];
                        break;
                }
                
            }
            return result;
        }
        /// <summary>
        /// Builds a SQL Server connection string from the values Readini loads; the methods here
        /// take theirs from My_DB_DML instead.
        /// </summary>
        public string ConnDBInfo()
        {
            Readini readini = new Readini();
            readini.ReadData();
            return "Data Source = " + readini.UserIP + "," + readini.UserPort +
                                    "; Initial Catalog =" + readini.UserDB +
                                    "; Persist Security Info=True; User ID =" + readini.UserID +
                                    "; Password =" + readini.UserPW;
        }
        /// <summary>
        /// Processes the settings file line by line, writing one point per line through its own
        /// connection.
        /// </summary>
        public void Check_DailyData()
        {
            FirstCheck_Progressbar FP = new FirstCheck_Progressbar();
            ReturnValue rv = new ReturnValue();
            
            int Result = 0;            
            string[] line;
            string sql = "";
            // The clock is read once, so every line of one pass uses the same hour and date keys,
            // even if the pass crosses an hour boundary.
            DateTime dt = DateTime.Now;
            int nowMin = dt.Minute;
            string nowHour = dt.ToString("yyyy-MM-dd HH:00:00.000");
            string nowDate = dt.ToString("yyyy-MM-dd 00:00:00.000");
            string strCon = MDD.ConnDBInfo();

            FP.Start_progressBar();

            StreamReader sr = new StreamReader("SettingFile.csv", Encoding.GetEncoding("euc-kr"));
            try
            {
            while (sr.EndOfStream == false)
            {
                // Each line holds a dotted code of four integers, a second column that is trimmed
                // but not used here, and the aggregation type. A malformed line throws and ends
                // the pass through the finally block.
                line = sr.ReadLine().Split(',');
                line[1] = line[1].Trim();
                
                string[] Code = line[0].Split('.');
                // Only indexes 2 to 5 and 7 are filled, which matches what UpdateDay and
                // ExistValue read.
                int[] Arr = new int[8];
                Arr[2] = int.Parse(Code[0]);
                Arr[3] = int.Parse(Code[1]);
                Arr[4] = int.Parse(Code[2]);
                Arr[5] = int.Parse(Code[3]);
                Arr[7] = Convert.ToInt32(line[2]);
               
                
                Result = rv.ExistValue(nowHour, strCon, Arr);

                float[] DR = UpdateDay(nowHour, Arr);
                string UPDATE_Daily_Where = "WHERE SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode AND PropertyId = @PropertyId ";
                string Update_Daily = " UPDATE BemsMonitoringPointHistoryDaily";
                Update_Daily += " SET DailyValue = @DailyValue"
                    + ", MaxValue = @MaxValue"
                    + ", MinValue = @MinValue ";
                Update_Daily += UPDATE_Daily_Where + "AND CreatedDateTime = @NowDate";
            
                string Insert_Hour = "";
                // Before minute 15 no hourly insert is added, so at 10:07 case 1 writes only the
                // daily row and case 2 only updates it.
                if (15 <= nowMin && nowMin < 60)
                {
                    Insert_Hour += " INSERT INTO BemsMonitoringPointHistoryHourly(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(";
                    Insert_Hour += "@SiteId,@FacilityTypeId,@FacilityCode,@PropertyId,@NowHour," + 0 + ") ";
                }
                string Insert_Daily = " INSERT INTO BemsMonitoringPointHistoryDaily(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,DailyValue,MaxValue,MinValue) VALUES(";
                Insert_Daily += "@SiteId,@FacilityTypeId,@FacilityCode,@PropertyId,@NowDate,@DailyValue,@MaxValue,@MinValue) ";

                // Result 1 means neither row exists, 2 only the daily row, 3 only the hourly row,
                // and 4 both. Any other value, such as 0, matches no case and leaves sql as it
                // was.
                switch (Result)
                {
                    case 1:
                        // Both statements run as one batch and share the same parameters.
                        sql = Insert_Hour + Insert_Daily;
                        break;
                    case 2:
                        sql = Insert_Hour + Update_Daily;
                        break;
                    case 3:
                        sql = Insert_Daily;
                        break;
                    case 4:
                        sql = Update_Daily;
                        break;
                }
            
                using (SqlConnection conn = new SqlConnection(strCon))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@SiteId", Arr[2]);
                    cmd.Parameters.AddWithValue("@FacilityTypeId", Arr[3]);
                    cmd.Parameters.AddWithValue("@FacilityCode", Arr[4]);
                    cmd.Parameters.AddWithValue("@PropertyId", Arr[5]);
                    cmd.Parameters.AddWithValue("@NowHour", nowHour);
                    cmd.Parameters.AddWithValue("@NowDate", nowDate);
                    // Each value is rounded to four places with halves away from zero, so 1.23456
                    // becomes 1.2346. DR[1] is the minimum and DR[2] the maximum.
                    cmd.Parameters.AddWithValue("@DailyValue", Math.Round(DR[0], 4, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@MaxValue", Math.Round(DR[2], 4, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@MinValue", Math.Round(DR[1], 4, MidpointRounding.AwayFromZero));
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }

            }
            }
            finally
            {
                // Also when a line throws, the file is released and the progress bar closed.
                sr.Close();
                FP.Stop_progressBar();
            }
        }
        
    }
}
