// Stand-in for the building's field device, which can't be had here: Read(tag) returns the
// number written for that tag in FieldDevice.csv ("tag,value" a line) in the working directory,
// read afresh at each call.
using System;
using System.Globalization;
using System.IO;

namespace DataGateWayProject
{
    static class FieldDevice
    {
        public static float Read(string tag)
        {
            foreach (string line in File.ReadAllLines("FieldDevice.csv"))
            {
                string[] cell = line.Split(',');
                if (cell.Length > 1 && cell[0].Trim() == tag)
                    return float.Parse(cell[1].Trim(), CultureInfo.InvariantCulture);
            }
            return 0;
        }
    }
}
