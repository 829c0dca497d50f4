/*
 * Runs one or more programs named on the command line in sequence, logging each step to a text
 * file, and then exits with a chosen code. Main first scans the arguments for a log path, makes
 * sure the log folder exists, and switches the current directory to the executable's own folder. A
 * second pass resolves each /app argument against that folder into a cLaunchApp record. The
 * records are started one at a time with a shared Process object, waiting on each, and LogAppend,
 * ReadTextToLog and OpenLog all write to or open the same log file.
 */
using System;
using System.IO;
using System.Diagnostics;


namespace CallInst
{
    class Program
    {
        /// <summary>
        /// Returns 1 when there are no arguments, when /app has no value, when more than 32 apps
        /// are given or when an app file cannot be found; otherwise it returns the /ret value, or 0
        /// without one, whatever the launched apps themselves return.
        /// </summary>
        static int Main(string[] args) {
            string softpaqfn = "";
            string logfullpathname = "c:\\system.sav\\logs\\callinst.log";
            string oldpath;
            int exitret = 0;
            bool bLog = true;
            bool viewlog = false;
            bool bHide = false;
         

            if(args.Length == 0)  {
                Console.WriteLine("Pleaes enter paramters");
                Console.WriteLine("Parameters");
                Console.WriteLine("\t/h   : Detail information Guidence");
                Console.WriteLine("\t/app : name and parameter of application, parameter is behind and enclosed with double quotes");
                Console.WriteLine("\t/log : assing full path log file name behind it");
                Console.WriteLine("\t/viewlog : apply notepad to open log file as finished");
                Console.WriteLine("\t/ret : force return code for Softpaq reboot");
                return 1;
            }
            
            int gi = 0;
            // Fixed capacity of 32 launch entries; gi counts how many are filled and is the bound
            // for the launch loop.
            cLaunchApp[] gLaunchApp = new cLaunchApp[32];
            
            //First loop for scaning log file name
            for (int j = 0; j < args.Length; j++ ) {
                // The log path must be known before the first log line is written, so it is pulled
                // out in its own pass ahead of everything else, taking the argument right after
                // /log.
                if (args[j] == "/log") {
                    logfullpathname = args[++j];
                    bLog = true;
                    ParsingFullPathName(logfullpathname);
                }
            }
      
            //log file name was assigned in cmd line, should parsing with absolute path
            //1. force set working directory to current .exe folder, for conforming with /app parsing difference with vs debugging     
            string fullpath = Process.GetCurrentProcess().MainModule.FileName;
            //2. if callinst.exe is owned by support tool for local logging, make sure log folder has been created in target system
            var logdir = new System.IO.DirectoryInfo("c:\\system.sav\\logs");
            // The folder is created before the first LogAppend so the default log file can be
            // opened for appending.
            if (!logdir.Exists) {
                logdir.Create();
                logdir.Attributes = FileAttributes.Hidden;
            }
            //3.  Get information and ready to parsing full path
            string workdir = Directory.GetCurrentDirectory();
            if (bLog) LogAppend(false, logfullpathname, "Get working directory: " + workdir);
            //--------   set call inst this working folder,  main purpose, ensure current directory is excactly same with 
            //--------       exe folder when tried to launch appl(s)
            //4. Set working directory (as current dir.) to callinst.exe folder, a .exe application can be located in path name which user in-different 
            //   comparing to that user cmd line activating this tool
            workdir = Path.GetDirectoryName(fullpath);
            // This must happen before the /app loop, because cLaunchApp.ParsingPathName builds
            // each app path from the current directory, so app names resolve against this
            // executable's folder, not the caller's folder.
            Directory.SetCurrentDirectory(workdir);
            if (bLog) LogAppend(false, logfullpathname, "Set working directory: " + workdir);

            //Second loop for parsing paramter, following comand like /f and /app
            if (bLog) LogAppend(true, logfullpathname, ">>> Parsing parameters ....(" + args.Length + ")");
            for (int i = 0; i < args.Length; i++) {
                //----Log current parameter
                if (bLog) LogAppend(true, logfullpathname, "Parameter:" + args[i]);
            
                // Each case that takes a value advances i itself, so the loop's own increment
                // lands on the next switch.
                switch (args[i]) {
                    case "/viewlog":
                        viewlog = true;
                        break;
                    case "/f":
                        softpaqfn = args[++i];
                        if (bLog) LogAppend(false, logfullpathname, "Get parameter: /f " + softpaqfn);
                        break;
                    case "/hide":
                        if (bLog) LogAppend(false, logfullpathname, "Get parameter:　/hide");
                        bHide = true;
                        break;
                    case "/s":
                        if (bLog) LogAppend(false, logfullpathname, "Get parameter:　/s");
                        break;
                    case "/h":
                        if (bLog) LogAppend(false, logfullpathname, "Get parameter:　/h");
                        break;
                    case "/ret":
                        if (bLog) LogAppend(false, logfullpathname, "Get parameter:　/ret " + args[i + 1]);
                        // The following argument must be integer text for int.Parse, and it
                        // becomes the process exit code at the end.
                        exitret = int.Parse(args[i + 1]);
                        i++;
                        break;
                    case "/app":
                        //if app path has one or more ' ' space in name, it would be not treat as a single parameter!!    
                        //----errorhandling
                        if (i + 1 >= args.Length) {
                            if (bLog) LogAppend(false, logfullpathname, "ERROR: no Prameter assign after /app!");
                            return 1;
                        }
                        if (bLog) LogAppend(false, logfullpathname, "Parsing /app parameter: " + args[i + 1]);
                        //----errorhandling
                        if (gi >= gLaunchApp.Length) {
                            if (bLog) {
                                LogAppend(false, logfullpathname, "Exceed Max. App Launch Number = " + i + "!!");
                                OpenLog(logfullpathname);
                            }
                            return 1;
                        }
                        gLaunchApp[gi] = new cLaunchApp();
                        //-----parsing app full pathname
                        if (!gLaunchApp[gi].ParsingPathName(args[++i])) {
                            if (bLog) LogAppend(false, logfullpathname, "ERROR: Program File Not Exist: " + args[i]);
                            if (bLog) LogAppend(false, logfullpathname, "ERROR: Terminate !! ");
                            OpenLog(logfullpathname);
                            return 1;
                        }
                        // Param starts empty so an app with no following argument is started with
                        // no arguments.
                        gLaunchApp[gi].Param = "";
                        //-----check parameter following to /app and absplute path
                        if (bLog) LogAppend(false, logfullpathname, "File Check Exist: " + gLaunchApp[gi].AppName);
                        //-----parsing parameter
                        if(i + 1 < args.Length) {
                            // The argument after the path is taken as the whole parameter string
                            // unless it is one of the known switches, so for example '/app a.exe
                            // -x /app b.exe' gives a.exe the parameter '-x' and b.exe none.
                            switch (args[i + 1]) {
                                case "/app":
                                case "/h":
                                case "/s":
                                case "/f":
                                case "/log":
                                case "/hide":
                                case "/viewlog":
                                case "/ret":
                                    break;
                                default:
                                    gLaunchApp[gi].Param = args[++i];
                                    break;
                            }
                        }
                        if (bLog) LogAppend(false, logfullpathname, "Execute app" + gLaunchApp[gi].AppName + " " + gLaunchApp[gi].Param);
                        //----Log LaunchApp
                        if (bLog) LogAppend(false, logfullpathname, "Parsing /app list(" + gi + "):  result: " + gLaunchApp[gi].AppName + " " + gLaunchApp[gi].Param);
                        gi++;
                        break;
                    // Unlisted switches, /log among them, also skip the following argument, so
                    // '/log file' is passed over as a pair here after the first loop has already
                    // used it.
                    default:
                        i++;
                        break;
                }
            }//for
            
            //Now launch App(s) one by one
            if (bLog) LogAppend(true, logfullpathname, ">>> Star to Launch App one by one ....");
            // One Process instance is reused for every app, so StartInfo values set for one app,
            // such as the hidden-window flags, stay in place for later apps unless overwritten.
            Process launch = new Process();
            for (int i = 0; i < gi; i++) {
                launch.StartInfo.FileName = gLaunchApp[i].AppName;
                launch.StartInfo.Arguments = gLaunchApp[i].Param;
                // Each app runs with its own folder as its working directory.
                oldpath = Path.GetDirectoryName(gLaunchApp[i].AppName);
                if (bLog) LogAppend(true, logfullpathname, "Set APP(" + i + ") Working folder: " + oldpath);
                launch.StartInfo.WorkingDirectory = oldpath;
                
                if (bHide) {
                    launch.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    // The check matches the text anywhere in the path, not only as the extension;
                    // batch and command scripts need shell execute off and CreateNoWindow to stay
                    // hidden.
                    if (gLaunchApp[i].AppName.Contains(".bat") || gLaunchApp[i].AppName.Contains(".cmd")) {
                        //https://www.codeproject.com/Questions/593193/C-Cconsole-application-batch-process-not-working.aspx
                        launch.StartInfo.UseShellExecute = false;
                        launch.StartInfo.CreateNoWindow = true;
                    }
                }
                
                //----Log current parameter
                if (bLog) LogAppend(true, logfullpathname, "Executing App(" + i + "): " + gLaunchApp[i].AppName + " " + gLaunchApp[i].Param);
                launch.Start();
                // Waiting makes the apps run strictly one after another, and ExitCode can only be
                // read once the process has ended.
                launch.WaitForExit();
                //----capture return code
                //https://msdn.microsoft.com/zh-tw/library/system.diagnostics.process.exitcode(v=vs.110).aspx
                if (bLog) {
                    LogAppend(true, logfullpathname, "Return Code: " + (launch.ExitCode).ToString());
                    // For scripts, the script's own text, not its output, is copied into the log
                    // after it runs.
                    if (gLaunchApp[i].AppName.Contains(".bat")) ReadTextToLog(gLaunchApp[i].AppName, logfullpathname);
                    if (gLaunchApp[i].AppName.Contains(".cmd")) ReadTextToLog(gLaunchApp[i].AppName, logfullpathname);
                }
            }//for
            //exit(return)
            if (bLog) LogAppend(true, logfullpathname, "Force return (" + exitret + ")");
            if (viewlog) OpenLog(logfullpathname);
            return exitret;
        }
        
        /// <summary>
        /// Checks whether Origin, taken relative to the current directory, names an existing file;
        /// a leading backslash is added when missing, so 'a.log' with current directory 'C:\t'
        /// becomes 'C:\t\a.log'.
        /// </summary>
        public static bool ParsingFullPathName(string Origin) {
            if(Origin.IndexOf('\\') != 0)
                Origin = "\\" + Origin;
            string path = Directory.GetCurrentDirectory() + Origin;
            if (System.IO.File.Exists(path) != true) 
                return false;
            return true;
        }
        /// <summary>
        /// Opens, appends and closes the log on each call, so every entry is written out before the
        /// call returns. With bTime the message gets a timestamp prefix; without it the message is
        /// followed by an extra newline. Both forms end with a blank line.
        /// </summary>
        public static void LogAppend(bool bTime, string filename, string logMessage) {
            StreamWriter w = File.AppendText(filename);
            if (bTime) {
                w.WriteLine("{0:MM/dd/yy H:mm:ss}\t: {1}", DateTime.Now.ToString(), logMessage);
                w.WriteLine("");
            }
            else {
                w.WriteLine("{0}\n", logMessage);
                w.WriteLine("");
            }
            w.Close();
        }
        /// <summary>
        /// Starts Notepad on the log without waiting for it, and does nothing if the file is
        /// missing.
        /// </summary>
        public static void OpenLog(string logfullpathname) {
            if (System.IO.File.Exists(logfullpathname))
                System.Diagnostics.Process.Start("notepad.exe", logfullpathname);
        }
        /// <summary>
        /// Copies every line of TextFile into the log between a header naming the file and an end
        /// marker, each padded with blank lines.
        /// </summary>
        public static void ReadTextToLog(string TextFile, string logfullpathname) {
            string line;
            // Read the file and append it to the log line by line.
            StreamReader filelog = new StreamReader(TextFile);
            StreamWriter mainlog = File.AppendText(logfullpathname);
            mainlog.WriteLine("");
            mainlog.WriteLine("");
            mainlog.WriteLine("<<<\t" + TextFile + "\t>>>");
            mainlog.WriteLine("");
            mainlog.WriteLine("");
            while ((line = filelog.ReadLine()) != null) {
                mainlog.WriteLine(line);
            }
            filelog.Close();
            mainlog.WriteLine("");
            mainlog.WriteLine("");
            mainlog.WriteLine("<<<\t End \t>>>");
            mainlog.WriteLine("");
            mainlog.WriteLine("");

            mainlog.Close();
        }
    }
}
