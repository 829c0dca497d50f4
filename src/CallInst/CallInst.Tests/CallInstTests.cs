/*
 * Runs the built CallInst.exe through wine with chosen arguments and checks its exit code, its
 * standard output, files written by batch scripts it launches, and its log files. Folder writes
 * those scripts into a fresh folder beside the exe, and the tests pass their paths relative to
 * that folder. NewLog deletes an old log under the wine prefix's C:\system.sav\logs and returns
 * its Windows path for /log, and Log reads the file back once the run has ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CallInst.Tests
{
    // Starts the built CallInst.exe under wine, as a Softpaq starts it on Windows
    public class CallInstTests
    {
        static readonly char sep = Path.DirectorySeparatorChar;
        /// <summary>
        /// Swaps the test project's bin folder for CallInst's in the same path, so
        /// ".../CallInst.Tests/bin/Debug/" becomes ".../CallInst/bin/Debug/".
        /// </summary>
        static readonly string exeDir = AppContext.BaseDirectory.Replace("CallInst.Tests" + sep + "bin", "CallInst" + sep + "bin");
        /// <summary>
        /// Uses WINEPREFIX when it is set, else $HOME/.wine, and maps C: to its drive_c folder.
        /// </summary>
        static readonly string driveC = Path.Combine(Environment.GetEnvironmentVariable("WINEPREFIX") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".wine"), "drive_c");
        static readonly string logDir = Path.Combine(driveC, "system.sav", "logs");

        static (int code, string output) Run(params string[] args) {
            return RunOn(null, args);
        }
        // only the display given here reaches the run
        static (int code, string output) RunOn(string display, params string[] args) {
            var psi = new ProcessStartInfo("wine") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(exeDir, "CallInst.exe"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            // Drops any inherited DISPLAY, so wine has no display unless RunOn is given one.
            psi.Environment.Remove("DISPLAY");
            if (display != null) psi.Environment["DISPLAY"] = display;
            using var p = Process.Start(psi);
            // Reads stdout asynchronously before waiting, so a full pipe cannot block the child
            // while the test waits for it to exit.
            var output = p.StandardOutput.ReadToEndAsync();
            // Fails the test if the run takes longer than 120000 ms (two minutes).
            Assert.True(p.WaitForExit(120000), "CallInst.exe did not end");
            // Gives up on the output after five more seconds and returns an empty string instead.
            return (p.ExitCode, output.Wait(5000) ? output.Result : "");
        }
        // a fresh folder beside CallInst.exe, with files given as name, text
        static string Folder(string name, params string[] files) {
            string dir = Path.Combine(exeDir, name);
            // Deletes the folder first, so files left by an earlier run cannot satisfy a check.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The files come as pairs: files[i] is a relative name and files[i + 1] is its text.
            for (int i = 0; i < files.Length; i += 2) {
                // Turns backslashes into the local separator, so "sub\\b.cmd" becomes sub/b.cmd on
                // Linux.
                string path = Path.Combine(dir, files[i].Replace('\\', sep));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes CRLF line ends, which the log patterns in TwoApps_RunInOrder expect to
                // see copied into the log.
                File.WriteAllText(path, files[i + 1].Replace("\n", "\r\n"));
            }
            return dir;
        }
        // removes an old log of that name under C:\system.sav\logs and gives its Windows path
        static string NewLog(string name) {
            if (File.Exists(Path.Combine(logDir, name))) File.Delete(Path.Combine(logDir, name));
            // Returns the path as the program sees it under wine; Log reads the same file through
            // logDir.
            return "C:\\system.sav\\logs\\" + name;
        }
        static string Log(string name) {
            return File.ReadAllText(Path.Combine(logDir, name));
        }
        static string Text(string dir, params string[] path) {
            // Trims the text because echo leaves a trailing space and CRLF, so "-x -y " compares
            // equal to "-x -y".
            return File.ReadAllText(Path.Combine(dir, Path.Combine(path))).Trim();
        }

        [Fact]
        public void NoParameters_PrintsParameterList_Exits1() {
            var (code, output) = Run();
            Assert.Equal(1, code);
            Assert.Contains("/app : name and parameter of application", output);
            Assert.Contains("/ret : force return code", output);
        }

        [Fact]
        public void TwoApps_RunInOrder_EachInItsFolder_AndAreLogged() {
            string dir = Folder("t_apps",
                "a.bat", "@echo off\necho %* > args.txt\ncd > cd.txt\nexit /b 4\n",
                "sub\\b.cmd", "@echo off\ncd > cd.txt\nexit 7\n");
            // The text after an /app path is passed to that app as its parameters.
            var (code, _) = Run("/log", NewLog("apps.log"), "/app", "t_apps\\a.bat", "-x -y", "/app", "t_apps\\sub\\b.cmd");
            Assert.Equal(0, code);
            Assert.Equal("-x -y", Text(dir, "args.txt"));
            // Each script writes cd into cd.txt, which shows it ran with its own folder as the
            // working directory.
            Assert.EndsWith("\\t_apps", Text(dir, "cd.txt"));
            Assert.EndsWith("\\t_apps\\sub", Text(dir, "sub", "cd.txt"));
            string log = Log("apps.log");
            // Splits the log at App(1), so each return code is matched to the app that produced
            // it.
            int app0 = log.IndexOf("Executing App(0)"), app1 = log.IndexOf("Executing App(1)");
            Assert.True(app0 >= 0 && app1 > app0);
            string first = log.Substring(app0, app1 - app0), second = log.Substring(app1);
            Assert.Contains("Return Code: 4", first);
            Assert.Contains("Return Code: 7", second);
            // The log is expected to copy the script's text between the "<<<" markers.
            Assert.Matches(@"<<<\t\S+\\a\.bat\t>>>\s+@echo off\r\necho %\* > args.txt\r\ncd > cd.txt\r\nexit /b 4\s+<<<\t End", first);
            Assert.Matches(@"<<<\t\S+\\sub\\b\.cmd\t>>>\s+@echo off\r\ncd > cd.txt\r\nexit 7\s+<<<\t End", second);
        }

        [Fact]
        public void Log_GoesToGivenPath_ElseToDefaultInCreatedFolder() {
            Folder("t_log", "a.bat", "@echo off\n");
            string given = Path.Combine(driveC, "given.log");
            if (File.Exists(given)) File.Delete(given);
            Run("/log", "C:\\given.log", "/app", "t_log\\a.bat");
            Assert.Contains("Executing App(0)", File.ReadAllText(given));
            // Removes the whole logs folder, so the default log proves the folder gets created
            // again.
            if (Directory.Exists(logDir)) Directory.Delete(logDir, true);
            Run("/app", "t_log\\a.bat");
            Assert.Contains("Executing App(0)", Log("callinst.log"));
        }

        [Fact]
        public void Ret_IsTheExitCode() {
            Folder("t_ret", "a.bat", "@echo off\nexit /b 1\n");
            // Passes /ret 3 while the script exits with 1, and expects 3 as the exit code.
            var (code, _) = Run("/log", NewLog("ret.log"), "/ret", "3", "/app", "t_ret\\a.bat");
            Assert.Equal(3, code);
        }

        [Fact]
        public void Ret_AfterApp_IsNotItsParameter() {
            string dir = Folder("t_retapp", "a.bat", "@echo off\necho [%*] > a.txt\n", "b.bat", "@echo off\necho ran > b.txt\n");
            var (code, _) = Run("/log", NewLog("retapp.log"), "/app", "t_retapp\\a.bat", "/ret", "30", "/app", "t_retapp\\b.bat");
            Assert.Equal(30, code);
            // "[]" shows that /ret and 30 were not passed to a.bat as its parameters.
            Assert.Equal("[]", Text(dir, "a.txt"));
            Assert.Equal("ran", Text(dir, "b.txt"));
        }

        [Fact]
        public void Hide_StillRunsBat_AndLogsItsReturnCode() {
            string dir = Folder("t_hide", "a.bat", "@echo off\necho ran > ran.txt\nexit /b 5\n");
            Run("/log", NewLog("hide.log"), "/hide", "/app", "t_hide\\a.bat");
            Assert.Equal("ran", Text(dir, "ran.txt"));
            Assert.Contains("Return Code: 5", Log("hide.log"));
        }

        [Fact]
        public void F_NameIsLogged() {
            // Passes /f with no /app and checks only that the name appears in the log.
            Run("/log", NewLog("f.log"), "/f", "sp99999.exe");
            Assert.Contains("Get parameter: /f sp99999.exe", Log("f.log"));
        }

        [Fact]
        public void ViewLog_OpensLogInNotepad() {
            Folder("t_view", "a.bat", "@echo off\n");
            // With -displayfd 1, Xvfb writes its display number as the first line on its stdout.
            using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true });
            try {
                string display = ":" + xvfb.StandardOutput.ReadLine(), log = NewLog("view.log");
                // a wine session started without a display opens no window: wait for it to end
                Process.Start("wineserver", "-w").WaitForExit();
                RunOn(display, "/log", log, "/viewlog", "/app", "t_view\\a.bat");
                int notepad = 0;
                // Polls up to 300 times at 100 ms (30 s), scanning /proc for a process whose
                // command line holds both notepad and the log path.
                for (int t = 0; t < 300 && notepad == 0; t++, Thread.Sleep(100)) {
                    notepad = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Select(int.Parse)
                        .FirstOrDefault(pid => { try { string c = File.ReadAllText("/proc/" + pid + "/cmdline"); return c.Contains("notepad") && c.Contains(log); } catch (IOException) { return false; } });
                }
                Assert.NotEqual(0, notepad);
                // Kills notepad so it does not stay running after the test.
                Process.GetProcessById(notepad).Kill();
            }
            finally {
                // Kills Xvfb in finally, even when the assertions fail.
                xvfb.Kill();
            }
        }

        [Fact]
        public void Errors_AppLast_AppMissing_TooManyApps_Exit1() {
            Folder("t_err", "a.bat", "@echo off\n");
            // Puts /app as the last argument, with no path after it.
            var (code, output) = Run("/log", NewLog("err1.log"), "/app");
            Assert.Equal(1, code);
            Assert.Contains("ERROR: no Prameter assign after /app!", Log("err1.log"));
            (code, output) = Run("/log", NewLog("err2.log"), "/app", "t_err\\none.bat");
            Assert.Equal(1, code);
            Assert.Contains("cannot be found!", output);
            Assert.Contains("ERROR: Program File Not Exist", Log("err2.log"));
            var args = new List<string> { "/log", NewLog("err3.log") };
            // Builds 33 /app entries, a count that must trigger the launch-limit error.
            for (int i = 0; i < 33; i++) args.AddRange(new[] { "/app", "t_err\\a.bat" });
            (code, output) = Run(args.ToArray());
            Assert.Equal(1, code);
            Assert.Contains("Exceed Max. App Launch Number", Log("err3.log"));
        }
    }
}
