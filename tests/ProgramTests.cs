/*
 * Runs the built launcher under mono with --self-test in an empty temporary working folder and
 * expects exit code 0. Program writes self-test-error.txt into its working folder when the
 * self-test throws, so the test reads that file from the same folder and uses it as the assertion
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Maincrampf.Tests {
    public class ProgramTests {
        [Fact]
        public void SelfTestSwitchExitsZero() {
            // The base directory, not the shadow copy's, holds the built Maincrampf.exe.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Maincrampf.exe");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try {
                using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --self-test") { WorkingDirectory = folder, UseShellExecute = false })) {
                    process.WaitForExit();
                    string error = Path.Combine(folder, "self-test-error.txt");
                    // If the error file is missing, the message falls back to the exit code, for
                    // example "exit 1".
                    Assert.True(process.ExitCode == 0, File.Exists(error) ? File.ReadAllText(error) : "exit " + process.ExitCode);
                }
            } finally { Directory.Delete(folder, true); }
        }
    }
}
