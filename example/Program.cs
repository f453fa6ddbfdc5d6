/*
 * Command-line demo that searches the lines of a source file for a word through two containers: a
 * MemFile backed by a cache file, then a Memory with its own update thread. Both fill their list
 * through OnReload, which reads the source file. The MemFile also needs the two string converters,
 * and each of these is an identity function here because the items are already strings. Any error
 * from the MemFile search comes back through the out argument, and an empty string means none.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorroVio.Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments it prints the usage line and exits with code 1.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: SOURCE CACHE WORD [Cycle|SetTime] [HHmmss]");
                return 1;
            }
            string sSource = args[0];
            string sCache = args[1];
            string sWord = args[2];
            // Enum.Parse is case-sensitive here and throws for any name that is not a member, such
            // as "cycle"; Cycle is the default.
            MemResetTypes type = args.Length > 3 ? Enum.Parse<MemResetTypes>(args[3]) : MemResetTypes.Cycle;
            // The usage line gives the time as HHmmss, so 08:30:00 is passed as 083000 and parses
            // to 83000; text that is not a number throws.
            int iResetTime = args.Length > 4 ? Convert.ToInt32(args[4]) : 10000;

            MemFile<string> mem = new MemFile<string>(type, iResetTime, sCache, 0);
            mem.OnReload += delegate (List<string> Data)
            {
                Data.AddRange(File.ReadAllLines(sSource));
                Console.WriteLine("reloaded {0} lines from {1}", Data.Count, sSource);
            };
            mem.OnClassToString += delegate (string ClsData) { return ClsData; };
            mem.OnStringToClass += delegate (string StrData) { return StrData; };

            string ErrMessage;
            // FindAll scans every line, so every line containing the word is printed in source
            // order.
            foreach (string sLine in mem.FindAll(s => s.Contains(sWord), out ErrMessage))
            {
                Console.WriteLine(sLine);
            }
            if (ErrMessage != "")
            {
                Console.WriteLine("error: {0}", ErrMessage);
            }

            Memory<string> memory = new Memory<string>(type, iResetTime);
            memory.OnReload += delegate (List<string> Data)
            {
                Data.AddRange(File.ReadAllLines(sSource));
            };
            // ReloadNow fills the data at once, so the Find below does not depend on when the
            // update thread first runs.
            memory.Start();
            memory.ReloadNow();
            Console.WriteLine("memory: {0}", memory.Find(s => s.Contains(sWord)));
            memory.Stop();
            return 0;
        }
    }
}
