using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

namespace DataGateWayProject
{
    class Creating_Setting_File
    {
        string Dir = "";
        LogFileCreate LFC = new LogFileCreate();


        public void Create_Setting_Point_File()
        {
            // 초기 설정 File의 경로를 설정하고 폴더의 존재 여부를 확인한다.
            // DirectoryInfo 클래스는 디렉토리를 조작하는데 사용.
          
            Dir = System.Environment.CurrentDirectory;   // 현재 실행 위치
            DirectoryInfo directoryInfo = new DirectoryInfo(Dir);
            if (directoryInfo.Exists)
            {
                My_DB_DML MyDBdml = new My_DB_DML();
                string connection = MyDBdml.ConnDBInfo();

                DataSet ds = new DataSet();

                using (SqlConnection cn = new SqlConnection(connection))
                {
                    SqlCommand cmd = new SqlCommand("SELECT * FROM BemsMonitoringPointConfig", cn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 120;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    try
                    {
                        cn.Open();
                        //데이터 확인하기 
                        da.Fill(ds);
                        cn.Close();
                    }
                    catch (Exception ex)
                    {
                        LFC.Log("DB 조회 에러 = " + ex);
                        cn.Close();
                    }


                }

                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream("SettingFile.csv", FileMode.Create), Encoding.UTF8))
                        WriteToStream(sw, ds.Tables[0], false, false);

                }
                catch (Exception ex)
                {
                    LFC.Log("파일 생성 에러 = " + ex);
                }
            }
        }

        public static void WriteToStream(TextWriter stream, DataTable table, bool header, bool quoteall)
        {

            int Tcnt = table.Rows.Count;
            int cnt1 = 0;
            int Tag_Cnt = 0;
            foreach (DataRow row in table.Rows)
            {
                string[] Yes_or_No = new string[3];
                string Th = "";
                cnt1 = 0;
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    string cellValue = row[i].ToString();
                    cellValue = cellValue.Trim();
                    cnt1 = cnt1 + 1;

                    if (row[i] == null)
                    {
                        return;
                    }
                    if (cnt1 == 7)
                    {
                        Th = cellValue;
                    }
                    else
                    {
                        if (cnt1 == 5 || cnt1 == 6 || cnt1 == 9)
                        {
                            switch (cnt1)
                            {
                                case 5:
                                    Yes_or_No[0] = cellValue;
                                    break;
                                case 6:
                                    Yes_or_No[1] = cellValue;
                                    break;
                                case 9:
                                    Yes_or_No[2] = cellValue;
                                    break;
                            }
                            if (cnt1 != 9)
                                continue;
                            if (Yes_or_No[0] == "False" || Yes_or_No[0] == "FAlSE" || Yes_or_No[0] == "0")
                            {
                                if (Yes_or_No[1] == "False" || Yes_or_No[1] == "FAlSE" || Yes_or_No[1] == "0")
                                {
                                    if (Yes_or_No[2] == "False" || Yes_or_No[2] == "FAlSE" || Yes_or_No[2] == "0")
                                    {
                                        cellValue = "3";
                                    }
                                    else if (Yes_or_No[2] == "True")
                                    {
                                        cellValue = "6";
                                    }
                                }
                                else if (Yes_or_No[1] == "True")
                                {
                                    cellValue = "1";
                                }
                            }
                            else if (Yes_or_No[0] == "True")
                            {
                                if (Yes_or_No[1] == "False" || Yes_or_No[1] == "FAlSE" || Yes_or_No[1] == "0")
                                {
                                    if (Yes_or_No[2] == "False" || Yes_or_No[2] == "FAlSE" || Yes_or_No[2] == "0")
                                    {
                                        cellValue = "2";
                                    }
                                    else if (Yes_or_No[2] == "True")
                                    {
                                        cellValue = "5";
                                    }
                                }
                                else if (Yes_or_No[1] == "True")
                                {
                                    cellValue = "4";
                                }
                            }
                            Tag_Cnt++;
                            stream.Write(cellValue);
                            stream.Write(',');
                            stream.Write("Tag" + Tag_Cnt);
                            stream.Write(',');
                            stream.Write(Th);
                            stream.Flush();
                        }
                        else
                        {
                            stream.Write(cellValue);
                            stream.Flush();
                        }

                        if (i >= 0 && i < 3)
                        {
                            stream.Write('.');
                        }
                        else if (i >= 3 && i < table.Columns.Count - 1)
                        {
                            stream.Write(',');
                        }
                        else
                        {
                            if (Tcnt != Tag_Cnt)
                                stream.Write(Environment.NewLine);
                        }
                    }
                }
            }

            stream.Flush();
            stream.Close();
        }
        public void Create_Point_File()
        {
            // 초기 설정 File의 경로를 설정하고 폴더의 존재 여부를 확인한다.
            // DirectoryInfo 클래스는 디렉토리를 조작하는데 사용.

            Dir = System.Environment.CurrentDirectory;   // 현재 실행 위치
            DirectoryInfo directoryInfo = new DirectoryInfo(Dir);
            if (directoryInfo.Exists)
            {
                My_DB_DML MyDBdml = new My_DB_DML();
                string connection = MyDBdml.ConnDBInfo();

                DataSet ds = new DataSet();

                using (SqlConnection cn = new SqlConnection(connection))
                {
                    SqlCommand cmd = new SqlCommand("SELECT * FROM BemsMonitoringPointConfig", cn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 120;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    try
                    {
                        cn.Open();
                        //데이터 확인하기 
                        da.Fill(ds);
                        cn.Close();
                    }
                    catch (Exception ex)
                    {
                        LFC.Log("DB 조회 에러 = " + ex);
                        cn.Close();
                    }


                }

                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream("TagSetFile.csv", FileMode.Create), Encoding.UTF8))
                        WriteToStream_TagSetFile(sw, ds.Tables[0], false, false);

                }
                catch (Exception ex)
                {
                    LFC.Log("파일생성 에러 = " + ex);
                }
            }
        }
        public static void WriteToStream_TagSetFile(TextWriter stream, DataTable table, bool header, bool quoteall)
        {

            int Tcnt = table.Rows.Count;

            int cnt1 = 0;
            int cnt2 = 0;
            foreach (DataRow row in table.Rows)
            {
                cnt2 = cnt2 + 1;
                cnt1 = 0;
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    cnt1 = cnt1 + 1;

                    string cellValue = row[i].ToString();
                    cellValue = cellValue.Trim();
                    if (row[i] == null)
                    {
                        return;
                    }
                    if (cnt1 == 8)
                    {
                        stream.Write(cnt2 - 1);
                        stream.Write(',');
                        stream.Write(cellValue);
                        stream.Flush();
                        
                    }
                   
                }

                {
                    if (Tcnt != cnt2)
                        stream.Write(Environment.NewLine);
                }
            }

            stream.Flush();
            stream.Close();
        }
    }
}
