/*
 * Command-line lookup: args[0] is the source file, args[1] the mode and args[2] the output file,
 * to which the cached .mes and/or .mom path is appended as UTF-16 text.
 */
using System;
using System.IO;
using System.Text;

namespace MESManager
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args[1] == "mes")
            {
                File.AppendAllText(args[2], MESManager.GetMESFileName(args[0]), Encoding.Unicode);
            }
            if (args[1] == "mom")
            {
                File.AppendAllText(args[2], MESManager.GetMOMFileName(args[0]), Encoding.Unicode);
            }
            // Combined modes write two entries, separated by a newline, in the order their name
            // gives; an unknown mode writes nothing.
            if (args[1] == "mesmom")
            {
                File.AppendAllText(args[2], MESManager.GetMESFileName(args[0]) + "\n", Encoding.Unicode);
                File.AppendAllText(args[2], MESManager.GetMOMFileName(args[0]), Encoding.Unicode);
            }
            if (args[1] == "mommes")
            {
                File.AppendAllText(args[2], MESManager.GetMOMFileName(args[0]) + "\n", Encoding.Unicode);
                File.AppendAllText(args[2], MESManager.GetMESFileName(args[0]), Encoding.Unicode);
            }
        }
    }
}
