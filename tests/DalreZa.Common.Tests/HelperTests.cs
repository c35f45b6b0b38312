/*
 * Tests Helper's formatting, hashing, frame parsing and logging, and then its file, app-data and
 * program-launching helpers. Log output is captured by pointing Serilog's global logger at an
 * in-memory sink.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace DalreZa.Common.Tests
{
    public class HelperTests
    {
        private class Messages : ConcurrentQueue<string>, ILogEventSink
        {
            /// <summary>
            /// Stores each event as its level and rendered message so the assertions can match
            /// exact text.
            /// </summary>
            public void Emit(LogEvent logEvent) => Enqueue($"{logEvent.Level}: {logEvent.RenderMessage()}");
        }

        [Fact]
        public void Helper_FormatsAddressesAndHashes_DecompilesFrames_AndLogs()
        {
            Assert.Equal("00-1A-2B-3C-4D-5E", Helper.FormatMacAddress(PhysicalAddress.Parse("00-1A-2B-3C-4D-5E")));
            // The local MAC can be empty or uppercase hex joined by dashes, depending on the
            // machine.
            Assert.Matches("^$|^[0-9A-F]{2}(-[0-9A-F]{2})+$", Helper.GetMacAddress());
            // The expected value is the uppercase hex SHA-256 of "abc", with no separators.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Helper.GetHashString("abc"));

            // Frame layout: a big-endian 16-bit id of 132, a 32-bit length of 2, then the two
            // payload bytes. ToByteArray must rebuild the same eight bytes.
            byte[] frame = { 0, 132, 0, 0, 0, 2, 7, 8 };
            var message = Helper.DecompileResponse(frame);
            Assert.Equal(new byte[] { 7, 8 }, message.Payload);
            Assert.Equal(frame, message.ToByteArray());

            var messages = new Messages();
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(messages).CreateLogger();
            Helper.WriteByteArrayToConsole(new byte[] { 1, 2, 3 });
            Helper.LogError("broken");
            // Flushing before the asserts makes sure both events have reached the sink.
            Log.CloseAndFlush();
            Assert.Contains("Information: new byte[] { 1, 2, 3}", messages);
            Assert.Contains("Error: broken", messages);
        }

        [Fact]
        public void Helper_AppendsBytes_MakesTheAppDataFolder_AndOpensPathsWithExplorer()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(folder, "video.bin");
            Helper.AppendAllBytes(file, new byte[] { 1, 2 });
            Helper.AppendAllBytes(file, new byte[] { 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));

            // On Unix the application-data folder follows XDG_CONFIG_HOME, so GetAppData is
            // expected to resolve under the temp folder and create its subfolder there.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Assert.Equal(Path.Combine(folder, "DalreZa"), Helper.GetAppData("DalreZa"));
            Assert.True(Directory.Exists(Path.Combine(folder, "DalreZa")));

            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            // The stubs folder is put first on PATH so that any program started by name is found
            // there. The two calls only have to run without throwing.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Helper.OpenWithDefaultProgram(file);
            Helper.OpenUserFolder(folder);
        }
    }
}
