using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Xunit;

namespace Communication.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// One child process. Its output lines are collected on the reader thread and read on the
        /// test thread, so every access to Lines takes a lock on it.
        /// </summary>
        class Copy
        {
            public readonly Process Process;
            public readonly List<string> Lines = new List<string>();

            public Copy(string address)
            {
                var info = new ProcessStartInfo("mono", System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Communication.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                info.EnvironmentVariables["STUB_BT_ADDRESS"] = address;
                // Both copies use the same air port, which is what lets each one print the other
                // as found.
                info.EnvironmentVariables["STUB_BT_AIR_PORT"] = "47312";
                Process = Process.Start(info);
                // e.Data is null when the output stream ends, so Printed skips null lines.
                Process.OutputDataReceived += (s, e) => { lock (Lines) Lines.Add(e.Data); };
                Process.BeginOutputReadLine();
            }

            /// <summary>
            /// Polls until any collected line contains the text, or 10 s by default.
            /// </summary>
            public bool Printed(string text, int ms = 10000)
            {
                return TestApp.WaitFor(() => { lock (Lines) return Lines.Any(l => l != null && l.Contains(text)); }, ms);
            }

            public void Say(string line)
            {
                Process.StandardInput.WriteLine(line);
                Process.StandardInput.Flush();
            }
        }

        [Fact]
        public void TwoCopiesFindEachOtherConnectExchangeInfoAndQuit()
        {
            var first = new Copy("0000A1B2C3E0");
            var second = new Copy("0000A1B2C3E8");
            try
            {
                Assert.True(first.Printed("bluetooth open"));
                Assert.True(first.Printed("file server port "));
                Assert.True(first.Printed("found 0000A1B2C3E8 Pc"));
                Assert.True(second.Printed("found 0000A1B2C3E0 Pc"));
                // C3F0 belongs to neither copy, so the program has no end for that address.
                first.Say("send 0000A1B2C3F0 nothing.txt");
                Assert.True(first.Printed("unknown end"));
                first.Say("connect 0000A1B2C3E8");
                Assert.True(first.Printed("ConnectConfirmation"));
                Assert.True(second.Printed("\"type\":11"));
                Assert.True(first.Printed("获取服务基础信息"));
                first.Say("quit");
                // The second copy is stopped by closing its input instead of "quit"; both ways
                // must give exit code 0.
                second.Process.StandardInput.Close();
                Assert.True(first.Process.WaitForExit(10000) && second.Process.WaitForExit(10000));
                Assert.Equal(0, first.Process.ExitCode);
                Assert.Equal(0, second.Process.ExitCode);
            }
            finally
            {
                // Kills any copy still running, so a failed assertion does not leave mono
                // processes behind.
                foreach (var copy in new[] { first, second }.Where(c => !c.Process.HasExited))
                {
                    copy.Process.Kill();
                }
            }
        }
    }
}
