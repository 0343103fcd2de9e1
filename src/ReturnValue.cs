/*
 * Reports which summary rows already exist for one point. ExistValue counts the hourly rows at the
 * given hour and the daily rows at that date's midnight. ResultDataArr folds the two counts into a
 * code from 1 to 4, or 0, which Check_DailyData uses to choose between INSERT and UPDATE.
 */
using System;
using System.Data.SqlClient;

namespace DataGateWayProject
{
    class ReturnValue
    {
        /// <summary>
        /// Index 0 holds the hourly count and index 1 the daily count. The array lives as long as
        /// the instance and is shared between calls.
        /// </summary>
        int[] counts = new int[2];
        public int ExistValue(String Date, string strcon, int[] Arr)
        {
            int List_Count = 0;
                        
            using (SqlConnection conn = new SqlConnection(strcon))
            {
                String sql = "";
                for(int i = 0; i < 2; i++)
                {
                    switch (i)
                    {
                        case 0:
                            sql = "SELECT COUNT(CurrentValue) FROM BemsMonitoringPointHistoryHourly WHERE CreatedDateTime = @Date";
                            break;
                        case 1:
                            sql = "SELECT Count(DailyValue) FROM BemsMonitoringPointHistoryDaily WHERE CreatedDateTime = @Date";
                            break;                        
                    }
                    sql += " AND SiteId = @SiteId AND FacilityTypeId = @FacilityTypeId AND FacilityCode = @FacilityCode AND PropertyId = @PropertyId";
                    
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    // The hourly lookup matches Date as given, so Date must already be on the
                    // hour. The daily lookup reduces it to midnight, so 14:00 on any day becomes
                    // 00:00 of that same day.
                    if (i == 0) { cmd.Parameters.AddWithValue("@Date", Date); }
                    else { cmd.Parameters.AddWithValue("@Date", Convert.ToDateTime(Date).ToString("yyyy-MM-dd 00:00:00.000")); }
                    cmd.Parameters.AddWithValue("@SiteId", Arr[2]);
                    cmd.Parameters.AddWithValue("@FacilityTypeId", Arr[3]);
                    cmd.Parameters.AddWithValue("@FacilityCode", Arr[4]);
                    cmd.Parameters.AddWithValue("@PropertyId", Arr[5]);
                    conn.Open();
                    counts[i] = Convert.ToInt32(cmd.ExecuteScalar());
                    conn.Close();
                    // This is re-run after each query, so counts[1] still holds a value from an
                    // earlier call until the second pass overwrites it. Only the value after the
                    // last pass is returned.
                    List_Count = ResultDataArr(counts);
                }
                
                return List_Count;
            }
        }

        /// <summary>
        /// Only counts of exactly 0 or 1 map to a code; a count of 2 or more in either slot returns
        /// 0.
        /// </summary>
        public int ResultDataArr(int[] arr)
        {
            int List_Count = 0;            
            if (arr[0] == 0 && arr[1] == 0) { List_Count = 1; }
            else if (arr[0] == 0 && arr[1] == 1) { List_Count = 2; }
            else if (arr[0] == 1 && arr[1] == 0) { List_Count = 3; }
            else if (arr[0] == 1 && arr[1] == 1) { List_Count = 4; }            
            return List_Count;
        }
        
    }
}
