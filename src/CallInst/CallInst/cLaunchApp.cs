/*
 * Holds one program to launch and its argument string, resolving the program path against the
 * current directory.
 */
using System;


namespace CallInst
{
    public class cLaunchApp
    {
        public string AppName;
        public string Param;
        public bool ParsingPathName(string Origin) {
            // A leading backslash is added if absent, so 'x\run.exe' under 'C:\t' gives
            // 'C:\t\x\run.exe'.
            if (Origin.IndexOf('\\') != 0)
                Origin = "\\" + Origin;
            AppName = System.IO.Directory.GetCurrentDirectory() + Origin;
            if (System.IO.File.Exists(AppName) != true) {
                Console.WriteLine("Please check parameter /app. The corrected path name is {0}", AppName);
                Console.WriteLine("Application {0} cannot be found!", AppName);
                return false;
            }
            return true;
        }
    }
}
