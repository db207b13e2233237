/*
 * Starts the built Liebiao.exe under mono as a separate process. It runs in a new temp folder
 * holding copies of Liebiao.ini and house.png, with its HTTP routed through the test server by the
 * http_proxy variable. The test then checks the console output and the listings the server
 * recorded.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace HouseClient.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartReadsSettingsAndPostsEachListing()
        {
            // A random folder name keeps each run's copied files apart.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy("Liebiao.ini", Path.Combine(folder, "Liebiao.ini"));
            File.Copy("house.png", Path.Combine(folder, "house.png"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.GetFullPath("Liebiao.exe") + "\"")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // Reading Sites.Port runs the Sites static constructor, so the server is listening
            // before the process starts.
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Sites.Port;
            string output;
            using (Process program = Process.Start(start))
            {
                // Closing stdin at once means any console read in the program gets end of input
                // instead of blocking the test.
                program.StandardInput.Close();
                // All output is read before WaitForExit. Waiting first could deadlock once the
                // redirected output pipe fills.
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }
            Assert.Contains("登录成功", output);
            Assert.Matches(@"RentHouse 发布成功：http://www\.wlmq\.com/\d+\.htm \d+", output);
            Assert.Matches(@"SaleHouse 发布成功：http://www\.wlmq\.com/\d+\.htm \d+", output);
            lock (Sites.Server)
            {
                // The lock keeps the server from changing Listings while this query enumerates it.
                Assert.Contains(Sites.Server.Listings, l => l.Kind == "house" && l.Fields["title"] == "新市区三室两厅出售" && l.Images.Any());
            }
        }
    }
}
