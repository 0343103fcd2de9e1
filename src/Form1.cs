using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DataGateWayProject
{
    class Form1 : Form
    {
        // Point dictionary keyed by tag: [2]..[5] the point key, [7] the point code, [8]..[11]
        // the readings at minutes 15, 30, 45 and 0, [12] the hourly value, [13] the live value.
        IDictionary<string, float[]> MyDic = new Dictionary<string, float[]>();
        Timer QuarterTimer = new Timer();
        string DoneQuarter = "";

        public Form1()
        {
            Text = "DataGateWay";
            Load += Form1_Load;
            QuarterTimer.Interval = 5000;
            QuarterTimer.Tick += QuarterTimer_Tick;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Creating_Setting_File CSF = new Creating_Setting_File();
            CSF.Create_Setting_Point_File();
            CSF.Create_Point_File();

            new FirstCheck().Check_DailyData();

            // SettingFile.csv is read as Check_DailyData reads it.
            StreamReader sr = new StreamReader("SettingFile.csv", Encoding.GetEncoding("euc-kr"));
            while (sr.EndOfStream == false)
            {
                string[] line = sr.ReadLine().Split(',');
                string[] Code = line[0].Split('.');
                float[] Arr = new float[14];
                Arr[2] = int.Parse(Code[0]);
                Arr[3] = int.Parse(Code[1]);
                Arr[4] = int.Parse(Code[2]);
                Arr[5] = int.Parse(Code[3]);
                Arr[7] = Convert.ToInt32(line[2]);
                MyDic[line[1].Trim()] = Arr;
            }
            sr.Close();

            // The quarter in which the program starts is written now, from the live values.
            DateTime now = DateTime.Now;
            int NowMin = now.Minute / 15 * 15;
            foreach (KeyValuePair<string, float[]> item in MyDic)
            {
                item.Value[13] = FieldDevice.Read(item.Key);
            }
            new My_DB_DML().DB_Min_Insert_Now(MyDic, NowMin);
            DoneQuarter = now.ToString("yyyy-MM-dd HH:") + NowMin;
            QuarterTimer.Start();
        }

        private void QuarterTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            string quarter = now.ToString("yyyy-MM-dd HH:") + now.Minute;
            if (now.Minute % 15 != 0 || quarter == DoneQuarter) return;
            DoneQuarter = quarter;
            Quarter_Insert(now.Minute);
        }

        /// <summary>
        /// The work of one quarter mark (NowMin 0, 15, 30 or 45): reads every point and keeps the
        /// 15-minute, hourly and daily history.
        /// </summary>
        public void Quarter_Insert(int NowMin)
        {
            IDictionary<string, float[]> ExDic = new Dictionary<string, float[]>();
            // 15, 30 and 45 go to [8], [9] and [10], minute 0 to [11].
            int slot = NowMin == 0 ? 11 : 7 + NowMin / 15;
            foreach (KeyValuePair<string, float[]> item in MyDic)
            {
                float value = FieldDevice.Read(item.Key);
                item.Value[slot] = value;
                item.Value[12] = value;
                item.Value[13] = value;
                if (item.Value[7] == 7) ExDic.Add(item.Key, item.Value);
            }
            string Hour = DateTime.Now.ToString("yyyy-MM-dd HH:00:00.000");

            My_DB_DML MDD = new My_DB_DML();
            MDD.DB_Min_Delete(MyDic, NowMin);
            MDD.DB_Min_Insert(MyDic, NowMin);
            MDD.Expression_Insert(ExDic, NowMin);
            MDD.DB_Hour_Update(MyDic, NowMin, Hour);
            MDD.DB_Day_Update(MyDic, NowMin, Hour);
        }
    }
}
