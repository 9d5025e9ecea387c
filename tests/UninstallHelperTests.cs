/*
 * Checks that the UninstallHelper tool, run through dotnet, ends an adb process started from a
 * folder under its own base directory. An identically named adb started from a temp folder must
 * keep running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class UninstallHelperTests
    {
        private static Process StartAdb(string folder)
        {
            Directory.CreateDirectory(folder);
            string adb = Path.Combine(folder, "adb");
            // Copying sleep under the name adb gives a process named adb without needing the real
            // tool.
            System.IO.File.Copy("/bin/sleep", adb, true);
            System.IO.File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Sixty seconds outlasts both waits in the test.
            return Process.Start(adb, "60");
        }

        [Fact]
        public void EndsOnlyTheAdbStartedFromItsOwnFolder()
        {
            string toolDir = AppContext.BaseDirectory;
            string outside = Path.Combine(Path.GetTempPath(), "adb-" + Guid.NewGuid().ToString("N"));
            Process mine = StartAdb(Path.Combine(toolDir, "platform-tools-" + Guid.NewGuid().ToString("N")));
            Process other = StartAdb(outside);
            try
            {
                var tool = Process.Start("dotnet", "\"" + Path.Combine(toolDir, "UninstallHelper.dll") + "\"");
                Assert.True(tool.WaitForExit(30000));

                Assert.True(mine.WaitForExit(10000));
                Assert.False(other.HasExited);
            }
            finally
            {
                // Killing survivors keeps a failed assert from leaving sleep processes running.
                if (!mine.HasExited) mine.Kill();
                if (!other.HasExited) other.Kill();
                Directory.Delete(outside, true);
            }
        }
    }
}
