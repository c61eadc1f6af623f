/*
 * Runs LPRCore.exe under mono as a child process on a throwaway XML configuration, then checks its
 * exit code and console output. Run writes the configuration and merges stdout and stderr into one
 * locked buffer. It lets a test act on the live process through a callback, then waits up to 30
 * seconds and kills the process if it has not exited. The theory expects a nonzero exit that names
 * the bad module type, pin or plug-in version. The facts expect exit 0 after a module stops the
 * system or after SIGINT.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using LPRCore;
using Xunit;

namespace LPRCoreTests
{
    /// <summary>
    /// Runs LPRCore.exe from the test output folder, where this test assembly is a plug-in.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Declares the test plug-in compatible with version 2.0.0.0. The third start case leaves
        /// it out, and the expected message then names version 1.0.0.0.
        /// </summary>
        private const string Override = "<CompatibilityOverride Plugin='Tests' Version='2.0.0.0' />";

        /// <summary>
        /// Returns the exit code and all output. The callback runs on the test thread after reading
        /// has begun and before the wait, with the process and a function giving the output so far.
        /// </summary>
        private static Tuple<int, string> Run(string body, Action<Process, Func<string>> during = null)
        {
            // A GUID file name keeps concurrent runs apart. The xsi namespace goes on the root so
            // that each Module element can choose its type through xsi:type.
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(config, "<LPRCore xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" + body + "</LPRCore>");
            string exe = new Uri(typeof(Service).Assembly.CodeBase).LocalPath;
            var output = new StringBuilder();
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + config + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = new Process { StartInfo = psi })
            {
                // Both handlers run on pool threads, so appends take the same lock that text()
                // takes when it reads.
                DataReceivedEventHandler add = (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.OutputDataReceived += add;
                p.ErrorDataReceived += add;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Func<string> text = () => { lock (output) return output.ToString(); };
                during?.Invoke(p, text);
                // The timed wait can return before the asynchronous readers finish. The
                // parameterless WaitForExit after it waits for both streams to end, so the
                // returned text is complete.
                if (!p.WaitForExit(30000))
                {
                    p.Kill();
                    Assert.Fail("LPRCore did not exit: " + text());
                }
                p.WaitForExit();
                File.Delete(config);
                return Tuple.Create(p.ExitCode, text());
            }
        }

        [Theory]
        [InlineData(Override + "<Module xsi:type='NoSuchModule' Name='X' />", "NoSuchModule")]
        [InlineData(Override + "<Module xsi:type='Logger' Name='Log' /><Connection From='Log.LogEvent' To='Log.Nope' />", "Log.Nope")]
        [InlineData("<Module xsi:type='Logger' Name='Log' />", "Plug-in Tests is not compatible with LPRCore version 1.0.0.0")]
        public void StartFailsNamingTheCause(string body, string message)
        {
            var result = Run(body);
            Assert.NotEqual(0, result.Item1);
            Assert.Contains(message, result.Item2);
        }

        [Fact]
        public void TransformedModuleStopsTheSystem()
        {
            var result = Run(Override + "<Module xsi:type='LegacyProbe' Name='P' StopSystem='true' />");
            Assert.Equal(0, result.Item1);
            Assert.Contains("P (null) - probe shut down", result.Item2);
        }

        [Fact]
        public void SigintStopsAllModules()
        {
            var result = Run(Override + "<Module xsi:type='ProbeModule' Name='P' />", (p, text) =>
            {
                // The signal is sent only after the service has printed that it started, so it
                // lands on running modules rather than on startup.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => text().Contains("LPRCore started"), 30000), text());
                Process.Start("kill", "-INT " + p.Id).WaitForExit();
            });
            Assert.Equal(0, result.Item1);
            Assert.Contains("P (null) - probe shut down", result.Item2);
        }
    }
}
