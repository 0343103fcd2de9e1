/*
 * Writes readings held in a dictionary of float arrays into the BemsMonitoringPointHistory15min,
 * Hourly and Daily tables by building SQL text for each item and running it on a SqlConnection
 * whose string comes from ConnDBInfo. Each writing method walks the dictionary and reads the array
 * by position: indexes 2 to 5 fill SiteId, FacilityTypeId, FacilityCode and PropertyId, index 7 is
 * a code the methods branch on, and indexes 8 to 13 hold values. NowMin, the minute of the quarter
 * (0, 15, 30 or 45), picks which of indexes 8 to 11 is read and which timestamp a row gets.
 * DB_Min_Delete and DB_Min_Insert derive the same previous-quarter timestamp, while DB_Hour_Update
 * and DB_Day_Update take the hour as a caller string. The StringBuilder fields are scratch buffers
 * shared by all calls on one instance, and every method except Expression_Insert writes nothing
 * for an item whose code is 7.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataGateWayProject
{
    class My_DB_DML
    {
        /// <summary>
        /// Scratch buffer for each DELETE in DB_Min_Delete; it is cleared once the command text has
        /// been taken, so the next item starts empty.
        /// </summary>
        StringBuilder sb_delete = new StringBuilder();

        /// <summary>
        /// The buffers named Up_* hold the SELECT aggregate that DB_Day_Update runs for one code,
        /// and the Tmp1 to Tmp5 buffers hold the matching "UPDATE ... SET DailyValue = x WHERE "
        /// head, which is completed later with Tmp7's key clause.
        /// </summary>
        StringBuilder Up_Avg_sb = new StringBuilder();
        StringBuilder Tmp1_sb = new StringBuilder();

        StringBuilder Up_Sum_sb = new StringBuilder();
        StringBuilder Tmp2_sb = new StringBuilder();

        StringBuilder Up_Sum2_sb = new StringBuilder();
        StringBuilder Tmp3_sb = new StringBuilder();

        StringBuilder Up_On_sb = new StringBuilder();
        StringBuilder Tmp4_sb = new StringBuilder();

        /// <summary>
        /// Builds the DailyValue update head for code 6, which takes the current reading and does
        /// not read the 15-minute table.
        /// </summary>
        StringBuilder Tmp5_sb = new StringBuilder();

        StringBuilder Tmp6_sb = new StringBuilder();

        /// <summary>
        /// Holds the key and date clause that finishes the WHERE of the Tmp1 to Tmp6 heads.
        /// </summary>
        StringBuilder Tmp7_sb = new StringBuilder();

        /// <summary>
        /// Tmp8 and Tmp9 build the MaxValue and MinValue updates appended to every DB_Day_Update
        /// batch; unlike the others they are cleared only after the batch has run.
        /// </summary>
        StringBuilder Tmp8_sb = new StringBuilder();
        StringBuilder Tmp9_sb = new StringBuilder();

        /// <summary>
        /// Used only by Expression_Insert: TmpEx1 for the 15-minute row and TmpEx2 for the daily
        /// row written at 00:15.
        /// </summary>
        StringBuilder TmpEx1_sb = new StringBuilder();
        StringBuilder TmpEx2_sb = new StringBuilder();

        /// <summary>
        /// Calls ReadData on a new Readini before its UserIP, UserPort, UserDB, UserID and UserPW
        /// properties are read, so every call reads the settings again.
        /// </summary>
        public string ConnDBInfo()
        {
            Readini DB_readini = new Readini();
            DB_readini.ReadData();
            // SqlClient reads "Data Source = host,port" as a server plus TCP port, so the port is
            // joined to the address with a comma.
            string ConStr = "Data Source = " + DB_readini.UserIP + "," + DB_readini.UserPort + 
                            "; Initial Catalog =" + DB_readini.UserDB + "; Persist Security Info=True" +
                            "; User ID =" + DB_readini.UserID + "; Password =" + DB_readini.UserPW;
            return ConStr;
        }

        /// <summary>
        /// Deletes the previous quarter's BemsMonitoringPointHistory15min row for each item whose
        /// code is neither 7 nor 3. The timestamp is derived exactly as in DB_Min_Insert, so these
        /// are the rows that method writes for the same codes; one connection stays open for the
        /// whole loop.
        /// </summary>
        public void DB_Min_Delete(IDictionary<string, float[]> MyDic, int NowMin)
        {
            int minute = 0;
            string yes_time = "";

            // At minute 0 the previous quarter falls in the previous hour: a call at 10:00 gives
            // "yyyy-MM-dd 09:45:00.000". For NowMin 30 it gives 10:15; for NowMin 15 the minute is
            // 0 and the text is "HH:0:00.000".
            if (NowMin == 0)
            {
                minute = 45;
                System.DateTime today = System.DateTime.Now;
                today = today.AddHours(-1);
                // The minute number goes into the custom format as literal digits, and HH, yyyy,
                // MM and dd are filled from the clock.
                yes_time = today.ToString("yyyy-MM-dd HH:" + minute + ":00.000");
            }else
            {
                minute = NowMin - 15;

                System.DateTime today = System.DateTime.Now;
                yes_time = today.ToString("yyyy-MM-dd HH:" + minute + ":00.000");
            }

            using (SqlConnection Conn = new SqlConnection(ConnDBInfo()))
            {
                Conn.Open();
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    float[] item_list = item.Value;

                    // Code 3 rows are stamped with the current quarter in DB_Min_Insert and not
                    // with yes_time, so deleting them here by yes_time would not match those rows.
                    if(item_list[7] != 7 && item_list[7] != 3) { 
                    sb_delete.Append("DELETE FROM ");
                    sb_delete.Append("BemsMonitoringPointHistory15min");
                    sb_delete.Append(" WHERE SiteId = ");
                    sb_delete.Append(item_list[2]);
                    sb_delete.Append(" AND FacilityTypeId = ");
                    sb_delete.Append(item_list[3]);
                    sb_delete.Append(" AND FacilityCode = ");
                    sb_delete.Append(item_list[4]);
                    sb_delete.Append(" AND PropertyId = ");
                    sb_delete.Append(item_list[5]);
                    sb_delete.Append(" AND CreatedDateTime = '" + yes_time + "'");

                    // The text is taken before Clear, which must happen before the next item
                    // appends, because the builder is a field.
                    SqlCommand cmd = new SqlCommand(sb_delete.ToString(), Conn);
                    sb_delete.Clear();

                    cmd.ExecuteNonQuery();
                    }
                }
                Conn.Close();
            }
        }

        /// <summary>
        /// Writes one 15-minute row per item whose code is not 7, taking the value from the slot
        /// that matches NowMin. Code 3 rows get the current quarter's timestamp and every other
        /// code gets the previous quarter's. At 00:15 items whose code is not 3 also get a fresh
        /// daily row. The connection is opened and closed again for each item.
        /// </summary>
        public void DB_Min_Insert(IDictionary<string, float[]> MyDic, int NowMin)
        {
            LogFileCreate log = new LogFileCreate();
            int minute = 0;
            string yes_time = "";
            if (NowMin == 0)
            {
                minute = 45;
                System.DateTime today = System.DateTime.Now;
                today = today.AddHours(-1);
                yes_time = today.ToString("yyyy-MM-dd HH:" + minute + ":00.000");
            }
            else
            {
                minute = NowMin - 15;

                System.DateTime today = System.DateTime.Now;
                yes_time = today.ToString("yyyy-MM-dd HH:" + minute + ":00.000");
            }

            string t = "";
            // With NowMin 30 at 14:3x this gives "yyyy-MM-dd 14:30:00.000"; with NowMin 0 it gives
            // "HH:0:00.000", with a single zero digit.
            string now_time = DateTime.Now.ToString("yyyy-MM-dd HH:" + NowMin + ":00.000");

            string ConStr = ConnDBInfo();

            float PropertyValue = 0;

            using (SqlConnection Conn = new SqlConnection(ConStr))
            {
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    float[] item_list = item.Value;

                    // Each written item opens the connection and closes it at the end of its
                    // block, so one SqlConnection object is reopened for every item.
                    if (item_list[7] != 7)
                    {
                        Conn.Open();
                        // Slots 8 to 11 line up with minutes 15, 30, 45 and 0. Any other NowMin
                        // leaves PropertyValue at the previous item's value, or 0 for the first
                        // item.
                        switch (NowMin)
                        {
                            case 15: PropertyValue = item_list[8]; break;
                            case 30: PropertyValue = item_list[9]; break;
                            case 45: PropertyValue = item_list[10]; break;
                            case 0: PropertyValue = item_list[11]; break;
                        }
                        // Code 2 values below zero are stored as 0, so a reading of -0.3 is
                        // written as 0.
                        if (item_list[7] == 2 && PropertyValue < 0) PropertyValue = 0;

                        // Rounded to 4 places with ties away from zero before being joined into
                        // the SQL text: 1.23456 becomes 1.2346.
                        if (item_list[7] == 3)
                        {
                            t = "INSERT INTO BemsMonitoringPointHistory15min(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(" + 
                                item_list[2] + "," + item_list[3] + "," + item_list[4] + "," + item_list[5] + 
                                ",'" + now_time + "'," + Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + ")";
                        }
                        else
                        {
                            t = "INSERT INTO BemsMonitoringPointHistory15min(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(" + 
                                item_list[2] + "," + item_list[3] + "," + item_list[4] + "," + item_list[5] + 
                                ",'" + yes_time + "'," + Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + ")";
                        }

                        // The string matches only when NowMin is 15 and the clock hour is 00,
                        // because now_time is then identical to today's 00:15 text.
                        if (now_time == DateTime.Now.ToString("yyyy-MM-dd 00:15:00.000"))
                        {
                            if (item_list[7] != 3)
                            {
                                // A daily row that the start's first check wrote before 00:15 is
                                // deleted first, so the day keeps one row.
                                t = t + " DELETE FROM BemsMonitoringPointHistoryDaily WHERE SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode AND PropertyId = @PropertyId AND CreatedDateTime = @NowDate ";
                                // The daily row is stamped at midnight of now_time's day, and
                                // DailyValue, MaxValue and MinValue all start at this one value,
                                // which DB_Day_Update then revises through the day.
                                t = t +
                                    "INSERT INTO BemsMonitoringPointHistoryDaily(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,DailyValue,MaxValue,MinValue) VALUES(" +
                                    item_list[2] + "," + item_list[3] + "," + item_list[4] + "," + item_list[5] + ",'" + Convert.ToDateTime(now_time).ToString("yyyy-MM-dd 00:00:00.000") + "'," +
                                    Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + "," + Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + "," + 
                                    Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + ")";
                            }
                        }
                        // Only the item with FacilityCode 4863 and PropertyId 1 has its inserted
                        // value written to the log.
                        if (item_list[4] == 4863 && item_list[5] == 1)
                        {
                            log.Log(Convert.ToString(item_list[4]) + "." + Convert.ToString(item_list[5]) + "." + now_time + " = Insert Data = " + Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        }
                        // The parameters are read only by the daily DELETE; when the text holds
                        // the INSERT alone, they are passed but go unused.
                        SqlCommand cmd = new SqlCommand(t, Conn);
                        cmd.Parameters.AddWithValue("@SiteId", item_list[2]);
                        cmd.Parameters.AddWithValue("@FacilityTypeId", item_list[3]);
                        cmd.Parameters.AddWithValue("@FacilityCode", item_list[4]);
                        cmd.Parameters.AddWithValue("@PropertyId", item_list[5]);
                        cmd.Parameters.AddWithValue("@NowDate", Convert.ToDateTime(now_time).ToString("yyyy-MM-dd 00:00:00.000"));

                        cmd.ExecuteNonQuery();

                        Conn.Close();
                    }
                }
                
            }
        }

        /// <summary>
        /// Writes a 15-minute row stamped with the current quarter for each item whose code is not
        /// 7, using the value at index 13 instead of a slot picked by NowMin. Codes 2 and 5 store
        /// 0, code 6 stores 1 or 0, and the other codes store the value unchanged.
        /// </summary>
        public void DB_Min_Insert_Now(IDictionary<string, float[]> MyDic, int NowMin)
        {
            string now_time = DateTime.Now.ToString("yyyy-MM-dd HH:" + NowMin + ":00.000");

            string ConStr = ConnDBInfo();

            float PropertyValue = 0;

            using (SqlConnection Conn = new SqlConnection(ConStr))
            {
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    float[] item_list = item.Value;

                    if (item_list[7] != 7)
                    {
                        // Example: for code 6, a value of 0.2 at index 13 writes 1, and 0 or any
                        // negative value writes 0.
                        if (item_list[7] == 2 || item_list[7] == 5)
                        {
                            PropertyValue = 0;
                        }
                        else if (item_list[7] == 6)
                        {
                            if (item_list[13] > 0) PropertyValue = 1;
                            else PropertyValue = 0;
                        }
                        else
                        {
                            PropertyValue = item_list[13];
                        }
                        Conn.Open();

                        // The timestamp uses NowMin directly, so NowMin 45 at 09:4x gives
                        // "yyyy-MM-dd 09:45:00.000".
                        string t = "INSERT INTO BemsMonitoringPointHistory15min(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(" +
                                item_list[2] + "," + item_list[3] + "," + item_list[4] + "," + item_list[5] + ",'" + now_time + "'," + Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero) + ")";

                        SqlCommand cmd = new SqlCommand(t, Conn);

                        cmd.ExecuteNonQuery();

                        Conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the hourly value at index 12 for each item whose code is not 7. At NowMin 15 it
        /// inserts the row for the hour in Hour. At minute 0 it inserts the new hour's row for code
        /// 3 items and updates the ending hour's row for other codes. At 30 and 45 it updates the
        /// row for Hour.
        /// </summary>
        public void DB_Hour_Update(IDictionary<string, float[]> MyDic, int NowMin, string Hour)
        {
            string t = "";
            string ConStr = ConnDBInfo();
            string now_time = "";
            string new_date = "";

            // At minute 0 the row being finished belongs to the hour before: Hour "yyyy-MM-dd
            // 10:00" gives now_time "yyyy-MM-dd 09:00:00.000". Otherwise Hour is used as given, so
            // its text must match the stored CreatedDateTime.
            if (NowMin == 0)
            {
                DateTime dt = Convert.ToDateTime(Hour);
                dt = dt.AddHours(-1);
                now_time = dt.ToString("yyyy-MM-dd HH:00:00.000");
            }
            else
            {
                now_time = Hour;
            }

            using (SqlConnection Conn = new SqlConnection(ConStr))
            {
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    float[] item_list = item.Value;

                    if (item_list[7] != 7)
                    {
                        Conn.Open();
                        // This writes 0 into the caller's own array, so the clamped value at index
                        // 12 stays in the dictionary after the call.
                        if (item_list[7] == 2 && item_list[12] < 0) item_list[12] = 0;
                        // At :15 each hour's row is created, and the :30, :45 and following :00
                        // calls then update it in place.
                        if (NowMin == 15)
                        {
                            t = "INSERT INTO BemsMonitoringPointHistoryHourly(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(" +
                                item_list[2] + ", " + item_list[3] + ", " + item_list[4] + ", " + item_list[5] + ", '" + now_time + "', " + Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) + ")";
                            // A code 3 row for this hour may stand already from the minute 0 call, so
                            // it is deleted first and the hour keeps one row.
                            if (item_list[7] == 3)
                                t = "DELETE FROM BemsMonitoringPointHistoryHourly WHERE SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode AND PropertyId = @PropertyId AND CreatedDateTime = @NowHour " + t;
                        }
                        else
                        {
                            // For code 3, minute 0 writes a row for the new hour: Hour 10:00
                            // inserts at 10:00:00.000 instead of updating 09:00. The :15 call then
                            // deletes that row and inserts again, as the comment above describes.
                            if (item_list[7] == 3 && NowMin == 0)
                            {
                                DateTime dt = Convert.ToDateTime(Hour);
                                new_date = dt.ToString("yyyy-MM-dd HH:00:00.000");

                                t = "INSERT INTO BemsMonitoringPointHistoryHourly(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) VALUES(" +
                                 item_list[2] + ", " + item_list[3] + ", " + item_list[4] + ", " + item_list[5] + ", '" + new_date + "', " + Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) + ")";
                            }else
                            { 
                                // An UPDATE that finds no row for this key and hour changes
                                // nothing and raises no error.
                                t = "UPDATE BemsMonitoringPointHistoryHourly SET CurrentValue = " + Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) +
                                " WHERE SiteId = " + item_list[2] + " AND FacilityTypeId = " + item_list[3] + " AND FacilityCode = " + item_list[4] + " AND PropertyId = " + item_list[5] + " AND CreatedDateTime = '" + now_time + "'";
                            }
                    }

                        SqlCommand cmd = new SqlCommand(t, Conn);
                        cmd.Parameters.AddWithValue("@SiteId", item_list[2]);
                        cmd.Parameters.AddWithValue("@FacilityTypeId", item_list[3]);
                        cmd.Parameters.AddWithValue("@FacilityCode", item_list[4]);
                        cmd.Parameters.AddWithValue("@PropertyId", item_list[5]);
                        // @NowHour and the other parameters are used only by the DELETE that code
                        // 3 runs at :15; at that minute now_time equals Hour.
                        cmd.Parameters.AddWithValue("@NowHour", now_time);

                        cmd.ExecuteNonQuery();

                        Conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Updates each item's daily row. For codes 1, 2, 4 and 5 it sets DailyValue from an
        /// aggregate over the day's 15-minute rows, for code 6 it uses the current reading, and for
        /// code 3 at midnight it inserts the next day's row. After that it lowers or raises
        /// MinValue and MaxValue using the current reading. All the text for one item is joined
        /// into one batch, run with a single ExecuteNonQuery.
        /// </summary>
        public void DB_Day_Update(IDictionary<string, float[]> MyDic, int NowMin, string Hour)
        {
            string ConStr = ConnDBInfo();
            string day_time = "";
            string now_date = "";
            string new_date = "";
            
            // All three dates end up as the same midnight. Normally it is Hour's day, but when
            // minute 0 falls on hour 00 the finished day is the previous one: Hour "yyyy-MM-dd
            // 00:00" gives the previous date at 00:00:00.000.
            if (NowMin == 0)
            {
                DateTime dt = Convert.ToDateTime(Hour);

                if(dt.ToString("HH") == "00")
                { 
                    dt = Convert.ToDateTime(Hour);
                    dt = dt.AddDays(-1);
                    day_time = dt.ToString("yyyy-MM-dd 00:00:00.000");

                    // Logs the day chosen for the midnight case.
                    LogFileCreate lfc = new LogFileCreate();
                    lfc.Log("00시00분 일때의 DailyDate = " + day_time);

                    dt = Convert.ToDateTime(Hour);
                    dt = dt.AddDays(-1);
                    new_date = dt.ToString("yyyy-MM-dd 00:00:00.000");

                    dt = Convert.ToDateTime(Hour);
                    dt = dt.AddDays(-1);
                    now_date = dt.ToString("yyyy-MM-dd 00:00:00.000");
                }
                else
                {
                    dt = Convert.ToDateTime(Hour);
                    day_time = dt.ToString("yyyy-MM-dd 00:00:00.000");

                    dt = Convert.ToDateTime(Hour);
                    new_date = dt.ToString("yyyy-MM-dd 00:00:00.000");

                    dt = Convert.ToDateTime(Hour);
                    now_date = dt.ToString("yyyy-MM-dd 00:00:00.000");
                }
            }
            else
            {
                DateTime dt = Convert.ToDateTime(Hour);
                day_time = dt.ToString("yyyy-MM-dd 00:00:00.000");

                dt = Convert.ToDateTime(Hour);
                new_date = dt.ToString("yyyy-MM-dd 00:00:00.000");

                dt = Convert.ToDateTime(Hour);
                now_date = dt.ToString("yyyy-MM-dd 00:00:00.000");
            }

            using (SqlConnection Conn = new SqlConnection(ConStr))
            {
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    // Declared inside the loop so that each item starts from 0 and an empty query.
                    object result0 = 0;
                    object result1 = 0;
                    object result2 = 0;
                    object result3 = 0;

                    string query = "";

                    float PropertyValue = 0;

                    float result_d = 0;
                    float result_m = 0;
                    float result_c = 0;
                    float result_e = 0;


                    float[] item_list = item.Value;

                    // Code 3 reads index 12, the same hourly value DB_Hour_Update writes; every
                    // other code reads the slot for NowMin, as in DB_Min_Insert.
                    if (item_list[7] != 3)
                    {
                        switch (NowMin)
                        {
                            case 15: PropertyValue = item_list[8]; break;
                            case 30: PropertyValue = item_list[9]; break;
                            case 45: PropertyValue = item_list[10]; break;
                            case 0: PropertyValue = item_list[11]; break;
                        }
                    }
                    else
                    {
                        PropertyValue = item_list[12];
                    }

                        // Negative code 2 readings count as 0 for the max and min comparisons,
                        // matching what DB_Min_Insert stores.
                        if (item_list[7] == 2 && PropertyValue < 0) PropertyValue = 0;

                    // The connection is opened for every item, including codes that run nothing,
                    // and every path that continues to the next item closes it first.
                    Conn.Open();


                    // A return inside this switch leaves the whole method, so items after the
                    // current one get no daily update in that call. An item whose day has no
                    // 15-minute rows is only skipped.
                    switch (Convert.ToInt32(item_list[7])) 
                    {
                        case 0:
                            return;
                        // Averages every 15-minute value of the day for this key, so readings at
                        // 00:00, 00:15 … 23:45 all count.
                        case 1://avg
                            Up_Avg_sb.Append("SELECT AVG(CurrentValue) FROM BemsMonitoringPointHistory15min ");
                            // BETWEEN includes both ends, and 23:45 is the last quarter that can
                            // carry this day's date.
                            Up_Avg_sb.Append("WHERE CreatedDateTime BETWEEN '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 00:00:00") + "'");
                            Up_Avg_sb.Append("AND '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 23:45:00") + "' ");
                            Up_Avg_sb.Append("AND SiteId = " + item_list[2] + " ");
                            Up_Avg_sb.Append("AND FacilityTypeId = " + item_list[3] + " ");
                            Up_Avg_sb.Append("AND FacilityCode = " + item_list[4] + " ");
                            Up_Avg_sb.Append("AND PropertyId = " + item_list[5] + " ");

                            result0 = new SqlCommand(Up_Avg_sb.ToString(), Conn).ExecuteScalar();
                            Up_Avg_sb.Clear();

                            // If the day has no 15-minute rows, the aggregate returns DBNull and
                            // this item is skipped without updating.
                            if (result0.GetType() != typeof(System.DBNull))
                                result_d = (float)Convert.ToDouble(result0);
                            else { Conn.Close(); continue; }

                            // The head stops at " WHERE " because the key and day clause is added
                            // after the switch, from Tmp7.
                            Tmp1_sb.Append("UPDATE ");
                            Tmp1_sb.Append("BemsMonitoringPointHistoryDaily");
                            Tmp1_sb.Append(" SET DailyValue  = ");
                            Tmp1_sb.Append(Math.Round(result_d, 4, MidpointRounding.AwayFromZero));
                            Tmp1_sb.Append(" WHERE ");
                            query = Tmp1_sb.ToString();
                            Tmp1_sb.Clear();
                            break;
                        // Sums the day's 15-minute values; four rows of 2.5 give DailyValue 10.
                        case 2://sum
                            Up_Sum_sb.Append("SELECT SUM(CurrentValue) FROM BemsMonitoringPointHistory15min ");
                            Up_Sum_sb.Append("WHERE CreatedDateTime BETWEEN '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 00:00:00") + "'");
                            Up_Sum_sb.Append("AND '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 23:45:00") + "' ");
                            Up_Sum_sb.Append("AND SiteId = " + item_list[2] + " ");
                            Up_Sum_sb.Append("AND FacilityTypeId = " + item_list[3] + " ");
                            Up_Sum_sb.Append("AND FacilityCode = " + item_list[4] + " ");
                            Up_Sum_sb.Append("AND PropertyId = " + item_list[5] + " ");

                            result1 = new SqlCommand(Up_Sum_sb.ToString(), Conn).ExecuteScalar();
                            Up_Sum_sb.Clear();
                            if (result1.GetType() != typeof(System.DBNull))
                                result_m = (float)Convert.ToDouble(result1);
                            else { Conn.Close(); continue; }

                            Tmp2_sb.Append("UPDATE ");
                            Tmp2_sb.Append("BemsMonitoringPointHistoryDaily");
                            Tmp2_sb.Append(" SET DailyValue = ");
                            Tmp2_sb.Append(Math.Round(result_m, 4, MidpointRounding.AwayFromZero));
                            Tmp2_sb.Append(" WHERE ");
                            query = Tmp2_sb.ToString();
                            Tmp2_sb.Clear();
                            break;
                        // Code 3 gets no DailyValue aggregate. Outside minute 0 of hour 00 the
                        // query stays empty, so only the max and min updates appended below run
                        // for it.
                        case 3://accum
                            if (NowMin == 0)
                            {
                                DateTime dt = Convert.ToDateTime(Hour);
                                // At midnight the closing day's row is left as it stands, and a
                                // row for the new day is opened with index 12 as its daily, max
                                // and min value. The max and min updates that follow still target
                                // the previous day through new_date and now_date.
                                if(dt.ToString("HH") == "00")
                                { 
                                    dt = Convert.ToDateTime(Hour);
                                    string new_time = dt.ToString("yyyy-MM-dd 00:00:00.000");

                                    Tmp3_sb.Append("INSERT INTO ");
                                    Tmp3_sb.Append("BemsMonitoringPointHistoryDaily");
                                    Tmp3_sb.Append("(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,DailyValue,MaxValue,MinValue)");
                                    Tmp3_sb.Append(" VALUES(" + item_list[2] + ", " + item_list[3] + ", " + item_list[4] + ", " + item_list[5] + ", '" + new_time + "', " +
                                                                        Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) + ", " +
                                                                        Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) + ", " +
                                                                        Math.Round(item_list[12], 4, MidpointRounding.AwayFromZero) + ")");
                                    query = Tmp3_sb.ToString();
                                    Tmp3_sb.Clear();
                                }
                                break;
                            }
                            break;
                        // Built the same way as code 2: a SUM over the day's 15-minute rows,
                        // written as DailyValue.
                        case 4://on
                            Up_On_sb.Append("SELECT SUM(CurrentValue) FROM BemsMonitoringPointHistory15min ");
                            Up_On_sb.Append("WHERE CreatedDateTime BETWEEN '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 00:00:00") + "'");
                            Up_On_sb.Append("AND '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 23:45:00") + "' ");
                            Up_On_sb.Append("AND SiteId = " + item_list[2] + " ");
                            Up_On_sb.Append("AND FacilityTypeId = " + item_list[3] + " ");
                            Up_On_sb.Append("AND FacilityCode = " + item_list[4] + " ");
                            Up_On_sb.Append("AND PropertyId = " + item_list[5] + " ");
                            result2 = new SqlCommand(Up_On_sb.ToString(), Conn).ExecuteScalar();
                            Up_On_sb.Clear();
                            if (result2.GetType() != typeof(System.DBNull))
                                result_e = (float)Convert.ToDouble(result2);
                            else { Conn.Close(); continue; }

                            Tmp4_sb.Append("UPDATE ");
                            Tmp4_sb.Append("BemsMonitoringPointHistoryDaily");
                            Tmp4_sb.Append(" SET DailyValue  = ");
                            Tmp4_sb.Append(Math.Round(result_e, 4, MidpointRounding.AwayFromZero));
                            Tmp4_sb.Append(" WHERE ");
                            query = Tmp4_sb.ToString();
                            Tmp4_sb.Clear();
                            break;
                        // Another SUM over the day's 15-minute rows; it differs from code 2 only
                        // in which buffers it uses.
                        case 5://Sum2
                            Up_Sum2_sb.Append("SELECT SUM(CurrentValue) FROM BemsMonitoringPointHistory15min ");
                            Up_Sum2_sb.Append("WHERE CreatedDateTime BETWEEN '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 00:00:00") + "'");
                            Up_Sum2_sb.Append("AND '" + Convert.ToDateTime(now_date).ToString("yyyy-MM-dd 23:45:00") + "' ");
                            Up_Sum2_sb.Append("AND SiteId = " + item_list[2] + " ");
                            Up_Sum2_sb.Append("AND FacilityTypeId = " + item_list[3] + " ");
                            Up_Sum2_sb.Append("AND FacilityCode = " + item_list[4] + " ");
                            Up_Sum2_sb.Append("AND PropertyId = " + item_list[5] + " ");
                            result3 = new SqlCommand(Up_Sum2_sb.ToString(), Conn).ExecuteScalar();
                            Up_Sum2_sb.Clear();
                            if (result3.GetType() != typeof(System.DBNull))
                                result_c = (float)Convert.ToDouble(result3);
                            else { Conn.Close(); continue; }

                            Tmp5_sb.Append("UPDATE ");
                            Tmp5_sb.Append("BemsMonitoringPointHistoryDaily");
                            Tmp5_sb.Append(" SET DailyValue  = ");
                            Tmp5_sb.Append(Math.Round(result_c, 4, MidpointRounding.AwayFromZero));
                            Tmp5_sb.Append(" WHERE ");
                            query = Tmp5_sb.ToString();
                            Tmp5_sb.Clear();
                            break;
                        // DailyValue becomes the reading for this quarter, so each call overwrites
                        // the one before and the last call of the day sets the value that stays.
                        case 6://inverse
                            Tmp6_sb.Append("UPDATE ");
                            Tmp6_sb.Append("BemsMonitoringPointHistoryDaily");
                            Tmp6_sb.Append(" SET DailyValue  = ");
                            Tmp6_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                            Tmp6_sb.Append(" WHERE ");
                            query = Tmp6_sb.ToString();
                            Tmp6_sb.Clear();
                            break;
                        case 7:
                            break;
                        case 8:
                            break;
                    }

                    // Code 7 reaches here with an empty query and runs nothing; every other code
                    // gets its batch completed and executed.
                    if (item_list[7] != 7)
                    {
                        // For code 3 the query is either empty or a complete INSERT, so the WHERE
                        // clause that finishes the update heads is added only for other codes.
                        if (item_list[7] != 3)
                        { 
                            Tmp7_sb.Append("SiteId = ");
                            Tmp7_sb.Append(item_list[2]);
                            Tmp7_sb.Append(" AND FacilityTypeId = ");
                            Tmp7_sb.Append(item_list[3]);
                            Tmp7_sb.Append(" AND FacilityCode = ");
                            Tmp7_sb.Append(item_list[4]);
                            Tmp7_sb.Append(" AND PropertyId = ");
                            Tmp7_sb.Append(item_list[5]);
                            Tmp7_sb.Append(" AND CreatedDateTime = '" + day_time + "'");
                            query += Tmp7_sb.ToString();
                            Tmp7_sb.Clear();
                        }

                        // MaxValue moves up only: if it is 12.5 and the reading is 13, it becomes
                        // 13; if the reading is 11, the second branch keeps 12.5.
                        Tmp8_sb.Append(" UPDATE ");
                        Tmp8_sb.Append("BemsMonitoringPointHistoryDaily");
                        Tmp8_sb.Append(" SET MaxValue = CASE WHEN MaxValue <= ");
                        Tmp8_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp8_sb.Append(" THEN ");
                        Tmp8_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp8_sb.Append(" WHEN MaxValue >= ");
                        Tmp8_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp8_sb.Append(" THEN MaxValue END ");
                        Tmp8_sb.Append("WHERE SiteId = ");
                        Tmp8_sb.Append(item_list[2]);
                        Tmp8_sb.Append(" AND FacilityTypeId = ");
                        Tmp8_sb.Append(item_list[3]);
                        Tmp8_sb.Append(" AND FacilityCode = ");
                        Tmp8_sb.Append(item_list[4]);
                        Tmp8_sb.Append(" AND PropertyId = ");
                        Tmp8_sb.Append(item_list[5]);
                        Tmp8_sb.Append(" AND CreatedDateTime = '");
                        Tmp8_sb.Append(new_date);
                        Tmp8_sb.Append("'");
                        query += Tmp8_sb.ToString();

                        // MinValue moves down only: if it is 4 and the reading is 3.5, it becomes
                        // 3.5; if the reading is 6, it stays 4.
                        Tmp9_sb.Append(" UPDATE ");
                        Tmp9_sb.Append("BemsMonitoringPointHistoryDaily");
                        Tmp9_sb.Append(" SET MinValue = CASE WHEN MinValue >= ");
                        Tmp9_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp9_sb.Append(" THEN ");
                        Tmp9_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp9_sb.Append(" WHEN MinValue <= ");
                        Tmp9_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        Tmp9_sb.Append(" THEN MinValue END ");
                        Tmp9_sb.Append("WHERE SiteId = ");
                        Tmp9_sb.Append(item_list[2]);
                        Tmp9_sb.Append(" AND FacilityTypeId = ");
                        Tmp9_sb.Append(item_list[3]);
                        Tmp9_sb.Append(" AND FacilityCode = ");
                        Tmp9_sb.Append(item_list[4]);
                        Tmp9_sb.Append(" AND PropertyId = ");
                        Tmp9_sb.Append(item_list[5]);
                        Tmp9_sb.Append(" AND CreatedDateTime = '");
                        Tmp9_sb.Append(now_date);
                        Tmp9_sb.Append("'");
                        query += Tmp9_sb.ToString();

                        // The DailyValue statement and both CASE updates go to the server as one
                        // batch of statements separated by spaces.
                        SqlCommand cmd_5 = new SqlCommand(query, Conn);
                        cmd_5.ExecuteNonQuery();

                        // These two buffers are emptied only after execution, so the text from
                        // each item is gone before the next item appends.
                        Tmp8_sb.Clear();
                        Tmp9_sb.Clear();
                    }

                    Conn.Close();
                }
            }
        }

        /// <summary>
        /// Writes a 15-minute row for every item in the dictionary, with no code test and no clamp
        /// of negative values, using the slot for NowMin and the current quarter's timestamp. At
        /// 00:15 it also replaces each item's daily row for today.
        /// </summary>
        public void Expression_Insert(IDictionary<string, float[]> MyDic, int NowMin)
        {
            string query = "";
            string now_time = DateTime.Now.ToString("yyyy-MM-dd HH:" + NowMin + ":00.000");

            float PropertyValue = 0;

            using (SqlConnection Conn = new SqlConnection(ConnDBInfo()))
            {
                foreach (KeyValuePair<string, float[]> item in MyDic)
                {
                    float[] item_list = item.Value;

                    // The connection is opened and closed around every item, as in the other
                    // per-item writers.
                    Conn.Open();

                    // Any NowMin other than 0, 15, 30 or 45 keeps the previous item's value, or 0
                    // for the first item.
                    switch (NowMin)
                    {
                        case 15: PropertyValue = item_list[8]; break;
                        case 30: PropertyValue = item_list[9]; break;
                        case 45: PropertyValue = item_list[10]; break;
                        case 0: PropertyValue = item_list[11]; break;
                    }

                        string INSERT_15Min = "";
                        string INSERT_Daily = "";

                        TmpEx1_sb.Append("INSERT INTO ");
                        TmpEx1_sb.Append("BemsMonitoringPointHistory15min");
                        TmpEx1_sb.Append("(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,CurrentValue) ");
                        TmpEx1_sb.Append("VALUES(");
                        TmpEx1_sb.Append(item_list[2]);
                        TmpEx1_sb.Append(",");
                        TmpEx1_sb.Append(item_list[3]);
                        TmpEx1_sb.Append(",");
                        TmpEx1_sb.Append(item_list[4]);
                        TmpEx1_sb.Append(",");
                        TmpEx1_sb.Append(item_list[5]);
                        TmpEx1_sb.Append(",'");
                        TmpEx1_sb.Append(now_time);
                        TmpEx1_sb.Append("',");
                        TmpEx1_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                        TmpEx1_sb.Append(")");
                        INSERT_15Min = TmpEx1_sb.ToString();
                        TmpEx1_sb.Clear();
                        // This is true only for the NowMin 15 call while the clock hour is 00; at
                        // any other time INSERT_Daily stays empty.
                        if (now_time == DateTime.Now.ToString("yyyy-MM-dd 00:15:00.000"))
                        {
                            TmpEx2_sb.Append("INSERT INTO ");
                            TmpEx2_sb.Append("BemsMonitoringPointHistoryDaily");
                            TmpEx2_sb.Append("(SiteId,FacilityTypeId,FacilityCode,PropertyId,CreatedDateTime,DailyValue,MaxValue,MinValue) ");
                            TmpEx2_sb.Append("VALUES(");
                            TmpEx2_sb.Append(item_list[2]);
                            TmpEx2_sb.Append(",");
                            TmpEx2_sb.Append(item_list[3]);
                            TmpEx2_sb.Append(",");
                            TmpEx2_sb.Append(item_list[4]);
                            TmpEx2_sb.Append(",");
                            TmpEx2_sb.Append(item_list[5]);
                            TmpEx2_sb.Append(",'");
                            TmpEx2_sb.Append(Convert.ToDateTime(now_time).ToString("yyyy-MM-dd 00:00:00.000"));
                            TmpEx2_sb.Append("',");
                            TmpEx2_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                            TmpEx2_sb.Append(",");
                            TmpEx2_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                            TmpEx2_sb.Append(",");
                            TmpEx2_sb.Append(Math.Round(PropertyValue, 4, MidpointRounding.AwayFromZero));
                            TmpEx2_sb.Append(")");
                            // As in DB_Min_Insert, a daily row from the start's first check is replaced.
                            INSERT_Daily = " DELETE FROM BemsMonitoringPointHistoryDaily WHERE SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode AND PropertyId = @PropertyId AND CreatedDateTime = @NowDate " + TmpEx2_sb.ToString();
                            TmpEx2_sb.Clear();
                        }
                    // The 15-minute INSERT comes first, and the daily DELETE and INSERT follow in
                    // the same batch only at 00:15.
                    query = INSERT_15Min + INSERT_Daily;
                    SqlCommand cmd = new SqlCommand(query, Conn);
                    cmd.Parameters.AddWithValue("@SiteId", item_list[2]);
                    cmd.Parameters.AddWithValue("@FacilityTypeId", item_list[3]);
                    cmd.Parameters.AddWithValue("@FacilityCode", item_list[4]);
                    cmd.Parameters.AddWithValue("@PropertyId", item_list[5]);
                    // @NowDate is midnight of now_time's day, the same timestamp written into the
                    // daily INSERT, so the DELETE matches the row it replaces.
                    cmd.Parameters.AddWithValue("@NowDate", Convert.ToDateTime(now_time).ToString("yyyy-MM-dd 00:00:00.000"));

                    cmd.ExecuteNonQuery();

                    Conn.Close();
                }
            }
        }
    }
}
