/*
 * Runs the built watcher as a real dotnet process next to a stub Origin process, then checks its
 * exit, whether the stub is still alive, and the watcher's log. Each test starts its processes in
 * fresh temp directories, paces them with sleeps and timed waits, and kills any survivor in a
 * finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace OriginWatcher.Tests
{
    // One class, so no two tests run at once: the watcher kills every process named Origin.
    public class OriginWatcherTests
    {
        /// <summary>
        /// The path is rooted, so Path.Combine with any directory returns it unchanged, and both
        /// tests read this one fixed file.
        /// </summary>
        private const string WatcherLog = @"C:\ProgramData\NVIDIA Corporation\nvstreamsvc\origin_watcher.log";

        private static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static Process Start(string directory, string fileName, params string[] arguments)
        {
            // Standard input is redirected so a test can feed the stub lines, as the download test
            // does.
            var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, RedirectStandardInput = true };
            return Process.Start(info);
        }

        private static Process StartWatcher(string directory)
        {
            return Start(directory, "dotnet", Path.Combine(AppContext.BaseDirectory, "OriginWatcher.dll"));
        }

        // Started directly, stubs/Origin runs as a process named Origin.
        private static Process StartOrigin(string directory)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output directory until it reaches an ancestor that holds
            // stubs/Origin.
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "Origin")))
                root = root.Parent;
            return Start(directory, Path.Combine(root.FullName, "stubs", "Origin"));
        }

        private static void End(Process process)
        {
            // Kill(true) also ends the process's descendants, such as anything dotnet launched.
            if (process != null && !process.HasExited)
                process.Kill(true);
        }

        [Fact]
        public void WatcherWaitsForOriginThenTerminatesItWhenADownloadBegins()
        {
            var directory = NewDirectory();
            var watcher = StartWatcher(directory);
            Process origin = null;
            try
            {
                // Checks that the watcher keeps running while no Origin process exists, and again
                // after the stub has run for six seconds.
                Thread.Sleep(2000);
                Assert.False(watcher.HasExited);
                origin = StartOrigin(directory);
                Thread.Sleep(6000);
                Assert.False(watcher.HasExited);
                Assert.False(origin.HasExited);

                // A line with an id and a game name stands for a download starting, and the log
                // asserts expect the two split into Id and Game.
                origin.StandardInput.WriteLine("OFB-EAST:109552153 Battlefield 4");
                origin.StandardInput.Flush();

                Assert.True(watcher.WaitForExit(15000));
                Assert.Equal(0, watcher.ExitCode);
                Assert.True(origin.WaitForExit(1000));
                var log = File.ReadAllText(Path.Combine(directory, WatcherLog));
                Assert.Contains("Game: Battlefield 4", log);
                Assert.Contains("Id: OFB-EAST:109552153", log);
                Assert.Contains("Successfully terminated Origin process!", log);
            }
            finally
            {
                End(watcher);
                End(origin);
            }
        }

        [Fact]
        public void WatcherEndsAndLeavesOriginRunningWhenTheClientLogIsMissing()
        {
            var directory = NewDirectory();
            // The stub runs in a different fresh directory from the watcher, which must exit by
            // itself, log the missing-log exception and leave the stub alive.
            var origin = StartOrigin(NewDirectory());
            var watcher = StartWatcher(directory);
            try
            {
                Assert.True(watcher.WaitForExit(15000));
                Assert.Contains("Caught Exception: Origin Log not found!", File.ReadAllText(Path.Combine(directory, WatcherLog)));
                Assert.False(origin.HasExited);
            }
            finally
            {
                End(watcher);
                End(origin);
            }
        }
    }
}
