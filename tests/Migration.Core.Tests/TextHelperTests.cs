/*
 * Checks the bracket-extraction and line-break helpers on small samples, and checks that a wizard
 * prints a started process's redirected output to the console.
 */
using System.Diagnostics;
using Migration.Core.Utilities;
using Xunit;

namespace Migration.Core.Tests
{
    public class TextHelperTests
    {
        [Fact]
        public void GetStringInBetweenKeepsTheRestAfterTheEndMarker()
        {
            // With the last flag true, the first element keeps the closing "]" ("b]"); the second
            // element is everything after the end marker.
            Assert.Equal(["b]", "cdef"], StringHelper.GetStringInBetween("[", "]", "a[b]cdef", false, true));
            Assert.Equal(["b", "cdef"], StringHelper.GetStringInBetween("[", "]", "a[b]cdef", false, false));
            // The bracketed "[b]" is dropped, but the newline before it survives.
            Assert.Equal("a\nc", StringHelper.RemoveStringInBetween("[", "]", "a\n[b]c", true, true));
            Assert.Equal("ac", "a\r\nc".RemoveBreaks());
        }

        [Fact]
        public async Task ToConsoleWritesTheProcessOutput()
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("echo", "migrated") { RedirectStandardOutput = true, RedirectStandardError = true }
            };
            // The process must already be running with redirected streams before ToConsole reads
            // its output.
            process.Start();

            var output = await TestHost.CaptureConsole(() =>
            {
                new Wizard().ToConsole(process);
                return Task.CompletedTask;
            });

            // Output lines are expected to carry the "Process.StandardOutput: " prefix.
            Assert.Contains("Process.StandardOutput: migrated", output);
        }
    }
}
