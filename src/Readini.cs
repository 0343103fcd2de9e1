/*
 * Parses an INI file by hand into five public string fields holding database connection settings;
 * each field stays empty until ReadData finds its key.
 */
using System;
using System.IO;
using System.Text;

namespace DataGateWayProject
{
    class Readini
    {
        public string UserIP = "";
        public string UserPort = "";
        public string UserDB = "";
        public string UserID = "";
        public string UserPW = "";

        /// <summary>
        /// Reads the [DB] section of DB.ini in the working directory. The file is parsed here,
        /// since GetPrivateProfileString exists only on Windows.
        /// </summary>
        public void ReadData()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines("DB.ini", Encoding.UTF8))
            {
                string line = raw.Trim();
                // A header line switches the current section, and only keys under the section
                // named DB are kept; lines without '=' are skipped.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section != "DB" || eq < 0) continue;
                // Key and value are both trimmed, so "UserPort = 1433" sets UserPort to "1433".
                string value = line.Substring(eq + 1).Trim();
                // Unknown keys are ignored, and a repeated key keeps its last value.
                switch (line.Substring(0, eq).Trim())
                {
                    case "UserIP": UserIP = value; break;
                    case "UserPort": UserPort = value; break;
                    case "UserDB": UserDB = value; break;
                    case "UserID": UserID = value; break;
                    case "UserPW": UserPW = value; break;
                }
            }
        }
    }
}
