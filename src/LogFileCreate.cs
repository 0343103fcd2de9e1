using System;
using System.IO;
using System.Text;

namespace DataGateWayProject
{
    class LogFileCreate
    {
        /// <summary>
        /// Appends one time-stamped line to LogFile.txt in the working directory.
        /// </summary>
        public void Log(string message)
        {
            File.AppendAllText("LogFile.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
        }
    }
}
