/*
 * Waits for a process named Origin to appear, then every five seconds scans Origin's client log
 * for a line recording the start of a download, and on the first such line kills every Origin
 * process together with all its descendants. Main runs a single pass of
 * TerminateIfNotProperLaunch. That method drives the polling and hands off to TerminateLauncher,
 * which retries KillProcessByName. KillProcessByName kills each tree through TerminateProcessTree
 * and KillProcess. Every step writes a timestamped line to one append-only log file, and the file
 * is the only state the methods share.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace OriginWatcher
{
    internal class OriginWatcher
    {
        /// <summary>
        /// Directory for origin_watcher.log; Log appends a file name to it on every call.
        /// </summary>
        private const string LogPath = @"C:\ProgramData\NVIDIA Corporation\nvstreamsvc";

        // general launcher watcher for Origin games
        private const string LauncherName = "Origin";
        private const string UserName = "kiosk";

        // various constants
        private const string AppName = "Origin Watcher";
        private const string AppVersion = "0.01";

        private static void Main()
        {
            Log($"{AppName} (v{AppVersion})");
            Log($"Running as: {Environment.UserName}");

            // Exceptions from the watch are caught and logged inside this call, so Main always
            // returns normally.
            TerminateIfNotProperLaunch(LauncherName);
        }

        public static void TerminateIfNotProperLaunch(string launcher_process)
        {
            try
            {
                // Tells me shit
                Log("Waiting until launcher process starts...");

                // This loop runs while acknowledging the proc has not run
                while (!IsProcessRunning(launcher_process))
                {
                    // burn a little time 
                    Thread.Sleep(1000);
                    // while the proc isn't spawned, hang tight
                }
                // If the launcher exits between the wait loop and this check, nothing further
                // happens and the program ends.
                if (IsProcessRunning(launcher_process))
                {
                    Log("The game process has been spawned! Now watching...");
                    var downloading = false;
                    do
                    {
                        Thread.Sleep(5000);
                        // A missing log file makes this call throw, which leaves the loop and
                        // reaches the catch below without killing anything.
                        downloading = AppDownloadStarted();
                    } while (downloading == false);

                    TerminateLauncher(launcher_process);
                    Log("Done");
                }

            }
            catch (Exception e)
            {
                Log("Caught Exception: " + e.Message);
                Log("Stack trace: " + e.StackTrace);
                Log("Source: " + e.Source);
            }
        }

        public static bool AppDownloadStarted()
        {
            // FileShare.ReadWrite on the next open lets this file be read while Origin still has
            // it open for writing.
            string filename = "C:\\Users\\kiosk\\AppData\\Local\\Origin\\Logs\\Client_Log.txt";

            if (!File.Exists(filename))
            {
                throw new Exception("Origin Log not found!");
            }

            try
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    // Greedy groups: "Begin Download X, ctid: 123 with Job ID: abc" gives game "X"
                    // and ctid "123"; the job ID group is not used.
                    var pattern = new Regex(@"Begin Download (.*), ctid: (.*) with Job ID: (.*)");

                    // The file is read from its first line on every poll, so a matching line
                    // already in the log returns true on the first poll.
                    while ((line = sr.ReadLine()) != null)
                    {
                        var match = pattern.Match(line);
                        if (match.Success)
                        {
                            var game_name = match.Groups[1].Value;
                            var ctid = match.Groups[2].Value;

                            Log($"Unauthorized game downloading detected.");
                            Log($"    Game: { game_name}");
                            Log($"      Id: {ctid}");
                            Log("Terminating session.");

                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Error loading log file: " + e.Message);
            }

            return false;
        }

        public static int TerminateLauncher(string launcher_process)
        {
            var iteration = 1;
            var success = false;
            // iteration counts 1..5 and is bumped after each attempt, so there are at most five
            // attempts; the one-second pause follows successful attempts too.
            do
            {
                Log($"Terminating {launcher_process} process... (attempt {iteration}/5)");
                success = KillProcessByName(launcher_process);
                iteration++;
                Thread.Sleep(1000);
            } while (success == false && iteration <= 5);

            if (!success)
            {
                Log($"Failed to terminate {launcher_process} process!");
                // Returns 1 on failure and 0 on success; TerminateIfNotProperLaunch ignores the
                // value.
                return 1;
            }
            else
            {
                Log($"Successfully terminated {launcher_process} process!");
                return 0;
            }
        }

        /// <summary>
        /// Receives ProcessBasicInformation from NtQueryInformationProcess; TerminateProcessTree
        /// reads only UniqueProcessId and InheritedFromUniqueProcessId (the parent's id), and the
        /// marshaled length passed comes from Marshal.SizeOf.
        /// </summary>
        public struct PROCESS_BASIC_INFORMATION
        {
            public int ExitStatus;
            public int PebBaseAddress;
            public int AffinityMask;
            public int BasePriority;
            public int UniqueProcessId;
            public int InheritedFromUniqueProcessId;

            public uint Size => 24; // 24 bytes on x86 machine
        }

        private enum PROCESSINFOCLASS
        {
            /// <summary>
            /// Only this class is passed in this code.
            /// </summary>
            ProcessBasicInformation = 0,
            ProcessQuotaLimits,
            ProcessIoCounters,
            ProcessVmCounters
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, PROCESSINFOCLASS processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, uint processInformationLength, out int returnLength);

        public static bool IsProcessRunning(string pname)
        {
            // GetProcessesByName matches the name without the .exe extension.
            if (Process.GetProcessesByName(pname).Length <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kills a process via name. Also kills the process' subprocesses.
        /// </summary>
        /// <param name="processName">Name of the process</param>
        public static bool KillProcessByName(string processName)
        {
            try
            {
                // If no process matches, the loop does nothing and the method still returns true.
                foreach (Process proc in Process.GetProcessesByName(processName))
                {
                    // only necessary for processes that create subprocesses
                    TerminateProcessTree(proc.Id);
                }
                return true;
            }
            catch (Win32Exception e)
            {
                Log("Caught Win32Exception: " + e.Message);
                Log("NativeErrorCode: " + e.NativeErrorCode);
                Log("Stack trace: " + e.StackTrace);
                Log("Source: " + e.Source);
            }
            return false;
        }

        /// <summary>
        /// Logs actions and exceptions to app log
        /// </summary>
        /// <param name="log_string">The string being logged</param>

        public static void Log(string log_string)
        {
            var logFilePath = $"{LogPath}\\origin_watcher.log";

            try
            {
                // Each call opens, appends one line and closes the file, e.g. "date (time) -
                // Done".
                using (var sw = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    sw.WriteLine($"{DateTime.Now.ToShortDateString()} ({DateTime.Now.ToLongTimeString()}) - {log_string}");
            }
            catch (IOException)
            {
                // Only IOException is caught, and the entry that failed is not written again.
                if (!File.Exists(logFilePath))
                    File.Create(logFilePath);
            }
        }

        /// <summary>
        /// Kills all subprocess of the provided processes
        /// </summary>
        /// <param name="processID">The process to kill</param>
        public static void TerminateProcessTree(int processID)
        {
            // Each process's parent id is compared with processID, and matching children are
            // handled first, depth-first. For example, 100 with child 200 and grandchild 300 is
            // killed in the order 300, 200, 100.
            foreach (var process in Process.GetProcesses())
            {
                var processBasicInformation = default(PROCESS_BASIC_INFORMATION);

                try
                {
                    // Reading Handle can throw for an exited process or one this account cannot
                    // open; the empty catch just skips that process.
                    NtQueryInformationProcess(process.Handle, PROCESSINFOCLASS.ProcessBasicInformation, ref processBasicInformation, (uint)Marshal.SizeOf(processBasicInformation), out _);

                    if (processBasicInformation.InheritedFromUniqueProcessId == processID)
                        TerminateProcessTree(processBasicInformation.UniqueProcessId);
                }
                catch (Exception) {}
            }

            KillProcess(processID);
        }

        /// <summary>
        /// Kills the given process id
        /// </summary>
        /// <param name="pid">process id to kill</param>
        public static void KillProcess(int pid)
        {
            // A pid that is no longer present is silently ignored; a Win32Exception from Kill goes
            // up to KillProcessByName.
            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.Id == pid)
                {
                    proc.Kill();
                    Log($"{proc.ProcessName}[{proc.Id}] has been terminated");
                    return;
                }
            }
        }
    }

}
