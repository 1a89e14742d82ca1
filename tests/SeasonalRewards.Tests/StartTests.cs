/*
 * Runs the start program as separate processes: each Instance copies the plug-in and its libraries
 * into a new game folder, starts Valheim.dll there with dotnet and collects standard output under
 * a lock, since lines arrive on another thread. The test starts a server and writes the reward
 * list. It then connects clients one at a time and checks the inventories they print on quitting,
 * the received marks in the list and the refusal of a client without the plug-in.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace SeasonalRewards.Tests;

/// <summary>
/// Runs the start as a user does: a server and clients on loopback, each in a game folder.
/// </summary>
public class StartTests
{
    private sealed class Instance : IDisposable
    {
        private readonly StringBuilder _output = new();
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Process;

        public Instance(string arguments, bool withPlugin = true)
        {
            // Without the plug-in the client has no ConfigSync and sends no version.
            foreach (string dll in withPlugin ? new[] { "SeasonalRewards", "YamlDotNet", "0Harmony", "JetBrains.Annotations" } : [])
            {
                File.Copy(AppContext.BaseDirectory + dll + ".dll", Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins")) + "/" + dll + ".dll");
            }
            Process = Process.Start(new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}Valheim.dll {arguments}") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true })!;
            Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString().TrimEnd(); }
        }

        /// <summary>
        /// Waits for at least count occurrences: "x A y A" split on "A" gives 3 parts, which passes
        /// for count 2.
        /// </summary>
        public void WaitFor(string text, int count = 1) => Assert.True(SpinWait.SpinUntil(() => Output.Split(text).Length > count, 60000), Output);

        public string Quit()
        {
            Process.StandardInput.WriteLine("quit");
            Process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            Process.Kill();
            Directory.Delete(Folder, true);
        }
    }

    [Fact]
    public void ListedPlayerGetsItemsOnceOthersNothingAndClientWithoutPluginIsRefused()
    {
        using Instance server = new("server 0");
        server.WaitFor("listening on ");
        string address = server.Output.Split("listening on ")[1];
        string yaml = Path.Combine(server.Folder, "BepInEx", "config", "renberex_seasonalrewards.yaml");
        File.WriteAllText(yaml, "alice:\n  prefabs: Wood,Stone\nbob: {}\n");

        using Instance alice = new($"client {address} alice");
        alice.WaitFor("CLIENT RPC_REQUESTSEASONAL INVOKED");
        alice.WaitFor("OnValChanged called", 2);
        // Spawning again asks a second time, and the inventory below must still hold each item
        // once.
        alice.Process.StandardInput.WriteLine("spawn");
        alice.WaitFor("CLIENT RPC_REQUESTSEASONAL INVOKED", 2);
        Assert.EndsWith("Inventory: Wood x1 (quality 1), Stone x1 (quality 1)", alice.Quit());
        foreach (string player in new[] { "bob", "carol" })
        {
            using Instance other = new($"client {address} {player}");
            other.WaitFor("CLIENT RPC_REQUESTSEASONAL INVOKED");
            Assert.EndsWith("Inventory:", other.Quit());
        }
        // Three parts means exactly two received marks.
        Assert.Equal(3, File.ReadAllText(yaml).Split("received: true").Length);

        using Instance without = new($"client {address} mallory", false);
        without.Process.WaitForExit(60000);
        // The server names the client by the player ID it sent, and finds no version from it.
        server.WaitFor("peer mallory has version none");
    }
}
