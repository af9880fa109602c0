/*
 * Tests for the one-shot command mode (C1-C4) and the interactive console (L1-L15), run as Program
 * runs them: CommandLineHandler.ProcessCommandLineArgs for switches, and a CliMode session reading
 * scripted lines from standard input until it ends, against the two stand-in speakers. Each test
 * reads what the program printed and, where a command changes a speaker, the speaker's own state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ixteVia.CLI;
using ixteVia.Models;
using ixteVia.Services;
using Xunit;

namespace ixteVia.Tests
{
    /// <summary>
    /// Console.SetOut and Console.SetIn act on the whole process, so any output written by another
    /// thread while a capture is running lands in the same writer as the command's own output.
    /// </summary>
    public class ConsoleTests
    {
        /// <summary>Runs the action with the given lines as standard input and returns what it printed.</summary>
        private static async Task<string> Capture(string input, Func<Task> action)
        {
            // The old streams are kept so that the finally block can put them back even when the
            // action throws or an assertion inside it fails. Without that, every later test would
            // go on writing into this test's StringWriter and reading its used-up reader.
            var (oldOut, oldIn) = (Console.Out, Console.In);
            var output = new StringWriter();
            Console.SetOut(output);
            // After the last scripted line, StringReader.ReadLine returns null. A session whose
            // script has no exit command relies on that end of input to return from RunAsync.
            Console.SetIn(new StringReader(input));
            try
            {
                await action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            // The text is read only after the streams are restored, so it holds everything the
            // action printed. That includes prompts, which are written with no trailing newline.
            return output.ToString();
        }

        /// <summary>
        /// Each call builds a new CliMode, so no connection, source list or chosen namespace
        /// carries over from one session to the next.
        /// </summary>
        private static Task<string> Session(string script) => Session(new CliMode(), script);

        /// <summary>
        /// Semicolons become newlines, one console line per command, so a command in a script can
        /// never contain a semicolon itself. For example "connect 1;disconnect" feeds the two lines
        /// connect 1 and disconnect. RunAsync is passed as a method group, so it runs inside
        /// Capture's redirected streams.
        /// </summary>
        private static Task<string> Session(CliMode cli, string script) => Capture(script.Replace(';', '\n'), cli.RunAsync);

        /// <summary>
        /// Switches feeds empty input and requires ProcessCommandLineArgs to return true, which
        /// these tests get for switches that finish the program on their own. The window switches
        /// tested further down return false instead.
        /// </summary>
        private static Task<string> Switches(params string[] args) =>
            Capture("", async () => Assert.True(await CommandLineHandler.ProcessCommandLineArgs(args)));

        [Fact]
        public async Task Help_PrintsUsageAndEnds()
        {
            var text = await Switches("-help");
            // The bracketed form in the usage text shows that the address part of the status
            // switch is optional.
            Assert.Contains("-status[:<ip>]", text);
            Assert.Contains("uimode:cli", text);
        }

        [Fact]
        public async Task Status_PrintsTheSpeakersState()
        {
            // The expected volume and playing state are read from the speaker itself before the
            // switch runs. The assertions therefore hold whatever state earlier tests left behind.
            var volume = (int)Speaker.Get(Speaker.LivingRoom, "systems/current/sources/current/soundControl/volume")["volume"];
            var state = (string)Speaker.Get(Speaker.LivingRoom, "devices/current/sources/current")["playingState"];
            // A slash prefix is used here and a dash prefix in the next test, so both switch
            // styles are run.
            var text = await Switches("/status:" + Speaker.LivingRoom);
            Assert.Contains($"IP: {Speaker.LivingRoom}", text);
            Assert.Contains($"Volume: {volume}%", text);
            Assert.Contains($"State: {state}", text);
        }

        [Fact]
        public async Task Status_OfSilentSpeaker_PrintsErrorAndSetsExitCode1()
        {
            try
            {
                Environment.ExitCode = 0;
                var text = await Switches("-status:127.0.0.9");
                Assert.Contains("Error: Failed to get device status: 127.0.0.9 is not responding", text);
                Assert.Equal(1, Environment.ExitCode);
            }
            finally
            {
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public async Task WindowSwitches_OpenTheWindow_AndConnectSwitchNamesTheSpeaker()
        {
            // DetermineUIMode is private and static on Program, so it is reached by reflection.
            // Its result is compared through ToString, which gives mode names such as GUI and CMD.
            var mode = typeof(CommandLineHandler).Assembly.GetType("ixteVia.Program")
                .GetMethod("DetermineUIMode", BindingFlags.Static | BindingFlags.NonPublic);
            Func<string[], string> modeOf = args => mode.Invoke(null, new object[] { args }).ToString();
            Assert.Equal("GUI", modeOf(new[] { "-connect:" + Speaker.Kitchen }));
            Assert.Equal("GUI", modeOf(new[] { "/minimized" }));
            Assert.Equal("CMD", modeOf(new[] { "-status" }));
            try
            {
                // False means the switch leaves the program running so the window can open. The
                // connect switch also stores its address in CommandLineArgs.ConnectToIp, which the
                // finally block clears so that a later window does not connect on its own.
                Assert.False(await CommandLineHandler.ProcessCommandLineArgs(new[] { "-minimized" }));
                Assert.False(await CommandLineHandler.ProcessCommandLineArgs(new[] { "-connect:" + Speaker.Kitchen }));
                Assert.Equal(Speaker.Kitchen, CommandLineArgs.ConnectToIp);
            }
            finally
            {
                CommandLineArgs.ConnectToIp = null;
            }
        }

        [Fact]
        public async Task Cli_HelpAliasVersion()
        {
            var text = await Session("help;alias;version");
            Assert.Contains("=== ixteVia CLI Commands ===", text);
            Assert.Contains("=== Command Aliases & Examples ===", text);
            Assert.Contains("Version: 1.0.0.813", text);
        }

        [Fact]
        public async Task Cli_UnknownCommandAndNoConnection_GiveTheirMessages()
        {
            // Order matters here: disconnect with nothing connected, an unknown word, status and
            // play while unconnected, connect by index before any scan, and rename last.
            var text = await Session("disconnect;bogus;status;play;connect 3;rename X");
            Assert.Contains("Unrecognized command: bogus", text);
            // Exactly two full messages are expected from these six commands. The rename's line
            // stops after "device", so it is not counted.
            Assert.Equal(2, Regex.Matches(text, "Not connected to any device. Use 'connect <IP>' first.").Count);
            // The tail pins the exact prompts printed around the rename's short message, plus the
            // final prompt written before input ran out. Any change to the prompt text or to the
            // newlines between commands breaks this check.
            Assert.EndsWith("sala>sala>=> Not connected to any device" + Environment.NewLine + "sala>", text);
            Assert.Contains("No devices discovered. Run 'discover' first.", text);
        }

        [Fact]
        public async Task Cli_ScanThenConnectByIndexIpAndName_AndDisconnect()
        {
            var cli = new CliMode();
            // The scan lists two speakers, so connect 2 is out of range (valid indexes are 0 and
            // 1) and connect 1 succeeds. The later connects go by address and then by quoted name.
            var text = await Session(cli, $"scan;connect 2;connect 1;disconnect;connect {Speaker.LivingRoom};connect \"Kitchen\"");
            Assert.Contains("Found 2 device(s):", text);
            Assert.Contains("Invalid index. Choose between 0 and 1", text);
            // The address shown as entry [1] is taken from the scan output, so the test does not
            // depend on which speaker the scan lists second.
            var listed = Regex.Match(text, @"\[1\] .*? (127\.0\.0\.\d)").Groups[1].Value;
            Assert.Contains($"Connecting to device [1] at {listed}...", text);
            // The prompt carries @address while connected and loses it after disconnect; this
            // exact text pins both prompts together with the disconnect reply.
            Assert.Contains($"sala@{listed}>sala>=> Disconnected", text);
            Assert.Contains($"Connected to: {ConfigManager.Config.GetDeviceFriendlyName(Speaker.LivingRoom)}", text);
            // Connecting by the quoted name must leave the session on Kitchen's address, which is
            // read from the CliMode the test keeps.
            Assert.Equal(Speaker.Kitchen, cli.CurrentDeviceIp);
        }

        [Fact]
        public async Task Cli_StatusAndPlayback()
        {
            // Choosing the spotifyconnect source first gives a track list, so next and prev have
            // titles to move between. Pause is followed at once by status, which is where "State:
            // paused" comes from.
            var text = await Session($"connect {Speaker.Kitchen};source spotifyconnect;pause;status;play;next;status;prev;status");
            // Each status prints one "Playing:" line: the first after pause, the second after next
            // and the third after prev. Prev must therefore return to the first title.
            var titles = Regex.Matches(text, "Playing: (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
            Assert.Contains("State: paused", text);
            Assert.Equal(3, titles.Length);
            Assert.NotEqual(titles[0], titles[1]);
            Assert.Equal(titles[0], titles[2]);
            // The speaker ends up playing because play was sent after pause.
            Assert.Equal("playing", (string)Speaker.Get(Speaker.Kitchen, "devices/current/sources/current")["playingState"]);
        }

        [Fact]
        public async Task Cli_VolumeAndMute()
        {
            var before = Speaker.Get(Speaker.LivingRoom, "devices/current/sources/current");
            // The target is 60 when the speaker already sits at 40, and 40 otherwise, so setting
            // it always changes the volume.
            int level = (int)Speaker.Get(Speaker.LivingRoom, "systems/current/sources/current/soundControl/volume")["volume"] == 40 ? 60 : 40;
            int step = ConfigManager.Config.VolumeStepSize;
            // vol 150 is out of range and rejected; vol with a level sets it; vol alone prints it;
            // volup raises it by the configured step; voldown lowers it back; mute flips mute.
            var text = await Session($"connect {Speaker.LivingRoom};vol 150;vol {level};vol;volup;voldown;mute");
            Assert.Contains("Volume must be between 0 and 100", text);
            Assert.Contains($"Volume: {level}% ", text);
            // For example, a level of 40 with a step of 5 expects "Volume: 45%" after volup.
            Assert.Contains($"Volume: {level + step}%", text);
            // Because voldown follows volup, the speaker ends back at the level that was set.
            Assert.Equal(level, (int)Speaker.Get(Speaker.LivingRoom, "systems/current/sources/current/soundControl/volume")["volume"]);
            // Mute is checked as a change from the state read before the session, not as a fixed
            // value.
            Assert.NotEqual((string)before["muteState"], (string)Speaker.Get(Speaker.LivingRoom, "devices/current/sources/current")["muteState"]);
        }

        [Fact]
        public async Task Cli_SourcesAndPlaySourceByIndexIdName()
        {
            // The speaker's own source list is read so that expected indexes and ids match it. A
            // list of 5 entries, for example, must show "[4] " as its last index.
            var sources = Speaker.Get(Speaker.Kitchen, "devices/current/sources")["sources"];
            Func<string> current = () => (string)Speaker.Get(Speaker.Kitchen, "devices/current/sources/current")["source"]["sourceId"];
            // 99 matches no entry, while source 1 picks the second entry by its index.
            var text = await Session($"connect {Speaker.Kitchen};sources;source 99;source 1");
            Assert.Contains($"[{sources.Count() - 1}] ", text);
            Assert.Contains("Source not found: 99", text);
            Assert.Equal((string)sources[1]["sourceId"], current());
            // A new session starts unconnected, so each one connects again. This one picks a
            // source by its id, and the next picks one by its type name.
            await Session($"connect {Speaker.Kitchen};source {sources[2]["sourceId"]}");
            Assert.Equal((string)sources[2]["sourceId"], current());
            await Session($"connect {Speaker.Kitchen};source optical");
            Assert.Equal("optical", (string)Speaker.Get(Speaker.Kitchen, "devices/current/sources/current")["source"]["type"]);
        }

        [Fact]
        public async Task Cli_RenameAndStar_ShowInDeviceMap()
        {
            var config = ConfigManager.Config;
            // The earlier name, whether it was a customised name, and the favourites are all kept
            // so that the finally block can put the shared config back for later tests.
            bool named = config.DeviceNames.TryGetValue(Speaker.Kitchen, out var name), custom = config.CustomizedDeviceNames.Contains(Speaker.Kitchen);
            var favourites = config.FavoriteDevices.ToList();
            try
            {
                var text = await Session($"connect {Speaker.Kitchen};rename Test Kitchen;star;devices");
                Assert.Equal("Test Kitchen", config.GetDeviceFriendlyName(Speaker.Kitchen));
                // star toggles, so Kitchen's favourite state must end up opposite to what it was
                // before.
                Assert.Equal(!favourites.Contains(Speaker.Kitchen), config.FavoriteDevices.Contains(Speaker.Kitchen));
                // The devices listing shows the address, an arrow and the name, followed by " *"
                // only when the speaker is now a favourite. Regex.Escape stops the dots in the
                // address from matching any character.
                Assert.Matches($@"{Regex.Escape(Speaker.Kitchen)}\s+=> Test Kitchen{(favourites.Contains(Speaker.Kitchen) ? "" : " \\*")}", text);
            }
            finally
            {
                config.SetDeviceFriendlyName(Speaker.Kitchen, name, custom);
                // When Kitchen had no saved name before, the entry left after the reset is
                // removed, so DeviceNames is as it was.
                if (!named)
                    config.DeviceNames.Remove(Speaker.Kitchen);
                // Clearing and refilling keeps the same list object and restores its old order.
                config.FavoriteDevices.Clear();
                favourites.ForEach(config.FavoriteDevices.Add);
            }
        }

        [Fact]
        public async Task Cli_NamespaceNightModeAndBluetooth()
        {
            var night = (string)Speaker.Get(Speaker.LivingRoom, "systems/current/settings/audio/nightMode")["nightMode"];
            var cli = new CliMode();
            // ns with no argument, an invalid x, then s; after that, nm toggles night mode and bt
            // starts pairing.
            var text = await Session(cli, $"connect {Speaker.LivingRoom};ns;ns x;ns s;nm;bt");
            Assert.Contains("Invalid namespace.", text);
            // The last valid choice, s, is the namespace left on the controller.
            Assert.Equal(DevialetNamespace.Systems, cli.Controller.Namespace);
            Assert.NotEqual(night, (string)Speaker.Get(Speaker.LivingRoom, "systems/current/settings/audio/nightMode")["nightMode"]);
            Assert.Contains("Bluetooth pairing activated", text);
            Assert.True((bool)Speaker.Get(Speaker.LivingRoom, "systems/current/bluetooth")["advertising"]);
        }

        [Fact]
        public async Task Cli_ChosenNamespace_IsTheOneAConnectUses()
        {
            // The namespace is chosen before connect, so the connect has to carry it over. The
            // last POST the speaker received, sent by play, must use the groups path.
            await Session($"ns g;connect {Speaker.Kitchen};play");
            Assert.StartsWith("POST /ipcontrol/v1/groups/current/", Speaker.Requests(Speaker.Kitchen).Last(r => r.StartsWith("POST")));
        }

        [Fact]
        public async Task Cli_SourceListBelongsToTheSpeakerNowConnected()
        {
            // Listing the living room's sources replaces the session's list. After reconnecting to
            // Kitchen, "source optical" must still reach Kitchen, as its state afterwards shows.
            await Session($"connect {Speaker.Kitchen};source spotify;connect {Speaker.LivingRoom};sources;connect {Speaker.Kitchen};source optical");
            Assert.Equal("optical", (string)Speaker.Get(Speaker.Kitchen, "devices/current/sources/current")["source"]["type"]);
        }

        [Fact]
        public async Task Cli_DumpAllAndCurrent_AndTestEndpoints()
        {
            // dump with nothing connected prints every saved speaker; once connected, it prints
            // only the current one with its source count. test then probes a speaker that answers
            // and an address that does not.
            var text = await Session($"disconnect;dump;connect {Speaker.Kitchen};dump;test {Speaker.LivingRoom};test 127.0.0.9");
            Assert.Contains($"=== Device: {Speaker.LivingRoom} ===", text);
            Assert.Contains($"=== Device: {Speaker.Kitchen} ===", text);
            Assert.Contains($"=== Device Dump: {Speaker.Kitchen} ===", text);
            Assert.Contains($"Sources ({Speaker.Get(Speaker.Kitchen, "devices/current/sources")["sources"].Count()}):", text);
            // The speaker that answers shows groups as available, and the silent address shows
            // them as not available, so both marks must appear.
            Assert.Matches(@"Groups\s+: ✓ Available", text);
            Assert.Matches(@"Groups\s+: ✗ Not available", text);
            // The probe's requests are among the last eight the living room received. They must
            // include a GET of the current source under each of the three namespaces.
            var tested = Speaker.Requests(Speaker.LivingRoom).Reverse().Take(8).ToArray();
            foreach (var ns in new[] { "devices", "systems", "groups" })
                Assert.Contains($"GET /ipcontrol/v1/{ns}/current/sources/current", tested);
        }

        [Fact]
        public async Task Cli_ClearCfgLogs_AndExitEndsTheSession()
        {
            // The log entry written before the session gives logs something known to print, in the
            // time-stamped form checked below.
            LoggingService.Info("CLI", "L15 entry");
            // exit ends the session, so bogus is never read. cfg may open the config file or
            // report that it could not, and either message is accepted.
            var text = await Session("clear;logs;cfg;exit;bogus");
            Assert.DoesNotContain("Error:", text);
            Assert.Matches(@"\d\d:\d\d:\d\d \[Info\] L15 entry", text);
            Assert.Matches("Opened: |Failed to open config: ", text);
            Assert.DoesNotContain("bogus", text);
        }
    }
}
