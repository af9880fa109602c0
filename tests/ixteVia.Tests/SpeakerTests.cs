/*
 * Tests for the speaker jobs (issue 3): DevialetController's calls against the stand-in speakers,
 * each checked by a second, plain read of the speaker's state, its error paths, and discovery.
 * The speakers' state is shared by all tests, so each test reads it first and puts back what it
 * changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ixteVia.Models;
using ixteVia.Services;
using Xunit;

namespace ixteVia.Tests
{
    public class SpeakerTests
    {
        /// <summary>
        /// Every controller call in the first four tests happens only after InitializeAsync has
        /// completed here.
        /// </summary>
        private static async Task<DevialetController> Connect(string ip)
        {
            var controller = new DevialetController(ip);
            await controller.InitializeAsync();
            return controller;
        }

        /// <summary>
        /// Reads a string field of the current group's current source with a direct GET, bypassing
        /// the controller; for example "playingState" gives "playing" or "paused".
        /// </summary>
        private static string State(string ip, string key) => (string)Speaker.Get(ip, "groups/current/sources/current")[key];

        /// <summary>
        /// The source id sits one level deeper, under "source", so it cannot go through State.
        /// </summary>
        private static string SourceId(string ip) => (string)Speaker.Get(ip, "groups/current/sources/current")["source"]["sourceId"];

        [Fact]
        public async Task Playback_SourcePauseNextPlay_ChangeTheSpeaker()
        {
            var ip = Speaker.LivingRoom;
            var before = SourceId(ip);
            // Recorded so the finally block pauses again only when the speaker was not playing at
            // the start.
            var wasPlaying = State(ip, "playingState") == "playing";
            var c = await Connect(ip);
            var sources = await c.GetSourcesAsync();
            // Assert.Equal on two sequences compares count and order, so the controller must list
            // sources in the speaker's own order.
            Assert.Equal(Speaker.Get(ip, "devices/current/sources")["sources"].Select(s => (string)s["sourceId"]), sources.Select(s => s.SourceId));
            // First throws if no spotifyconnect source exists, failing the test before anything is
            // changed, so the finally block has nothing to undo.
            var spotify = sources.First(s => s.Type == "spotifyconnect").SourceId;
            try
            {
                await c.SetSourceAsync(spotify);
                Assert.Equal(spotify, SourceId(ip));
                Assert.Equal(spotify, await c.GetCurrentSourceIdAsync());

                await c.PauseAsync();
                Assert.Equal("paused", State(ip, "playingState"));
                await c.PlayAsync();
                Assert.Equal("playing", State(ip, "playingState"));

                // The title is read before NextTrackAsync, so PreviousTrackAsync must bring back
                // exactly this track.
                var title = (string)Speaker.Get(ip, "groups/current/sources/current")["metadata"]["title"];
                await c.NextTrackAsync();
                Assert.NotEqual(title, (string)Speaker.Get(ip, "groups/current/sources/current")["metadata"]["title"]);
                await c.PreviousTrackAsync();
                Assert.Equal(title, (string)Speaker.Get(ip, "groups/current/sources/current")["metadata"]["title"]);
            }
            finally
            {
                await c.SetSourceAsync(before);
                if (!wasPlaying)
                    await c.PauseAsync();
            }
        }

        [Fact]
        public async Task Volume_SetStepsAndMute_ChangeTheSpeaker()
        {
            var ip = Speaker.Kitchen;
            // Volume lives under the systems path, not the groups path the mute and playing states
            // come from.
            var volume = (int)Speaker.Get(ip, "systems/current/sources/current/soundControl/volume")["volume"];
            var muted = State(ip, "muteState");
            var c = await Connect(ip);
            try
            {
                Assert.Equal(volume, await c.GetVolumeAsync());
                // Picks a target that differs from the current volume, so the set shows up as a
                // change: 40 becomes 45, any other value becomes 40. With a target of 40, one step
                // up reads 45 and two steps down read 35.
                var target = volume == 40 ? 45 : 40;
                await c.SetVolumeAsync(target);
                Assert.Equal(target, (int)Speaker.Get(ip, "systems/current/sources/current/soundControl/volume")["volume"]);
                await c.VolumeUpAsync();
                Assert.Equal(target + 5, await c.GetVolumeAsync());
                await c.VolumeDownAsync();
                await c.VolumeDownAsync();
                Assert.Equal(target - 5, (int)Speaker.Get(ip, "systems/current/sources/current/soundControl/volume")["volume"]);

                await c.MuteAsync();
                Assert.Equal("muted", State(ip, "muteState"));
                // Toggling twice from muted checks that the toggle flips the state in both
                // directions.
                await c.ToggleMuteAsync();
                Assert.Equal("unmuted", State(ip, "muteState"));
                await c.ToggleMuteAsync();
                Assert.Equal("muted", State(ip, "muteState"));
            }
            finally
            {
                await c.SetVolumeAsync(volume);
                // Mute or unmute is chosen explicitly, since a toggle would depend on whatever
                // state the assertions left behind.
                await (muted == "muted" ? c.MuteAsync() : c.UnmuteAsync());
            }
        }

        [Fact]
        public async Task Settings_NightModeBluetoothPowerAndDeviceInfo()
        {
            var ip = Speaker.Kitchen;
            var c = await Connect(ip);
            var info = await c.GetDeviceInfoAsync();
            // The same name the discovery test expects for the Kitchen address.
            Assert.Equal("Kitchen", info.DeviceName);
            Assert.Equal((string)Speaker.Get(ip, "devices/current")["deviceId"], info.DeviceId);

            var night = (string)Speaker.Get(ip, "systems/current/settings/audio/nightMode")["nightMode"] == "on";
            Assert.Equal(night, await c.GetNightModeAsync());
            await c.SetNightModeAsync(!night);
            Assert.Equal(night ? "off" : "on", (string)Speaker.Get(ip, "systems/current/settings/audio/nightMode")["nightMode"]);
            await c.SetNightModeAsync(night);

            // Captured before the power-off, because the finally block reapplies them after a
            // restart.
            var wasPlaying = State(ip, "playingState") == "playing";
            var muted = State(ip, "muteState") == "muted";
            try
            {
                Assert.True(await c.StartBluetoothAdvertisingAsync());
                Assert.True((bool)Speaker.Get(ip, "systems/current/bluetooth")["advertising"]);

                await c.PowerOffAsync();
                Assert.Equal("standby", (string)Speaker.Get(ip, "devices/current")["powerState"]);
                await c.RestartAsync();
                Assert.Equal("on", (string)Speaker.Get(ip, "devices/current")["powerState"]);
                // A restart is expected to clear Bluetooth advertising, so advertising needs no
                // separate restore.
                Assert.False((bool)Speaker.Get(ip, "systems/current/bluetooth")["advertising"]);
            }
            finally
            {
                // Brings the speaker back to "on" with a direct POST to the restart path; playback
                // and mute are then reapplied only if they were on before.
                Speaker.Post(ip, "devices/current/restart");
                if (wasPlaying)
                    await c.PlayAsync();
                if (muted)
                    await c.MuteAsync();
            }
        }

        [Fact]
        public async Task Errors_ApiErrorGivesCode_AndSilentAddressFailsInitialize()
        {
            var c = await Connect(Speaker.LivingRoom);
            // The speaker rejects 150 with the code "InvalidValue", and the controller must
            // surface that code through DevialetApiException.ErrorCode.
            var ex = await Assert.ThrowsAsync<DevialetApiException>(() => c.SetVolumeAsync(150));
            Assert.Equal("InvalidValue", ex.ErrorCode);
            ex = await Assert.ThrowsAsync<DevialetApiException>(() => c.SetSourceAsync("no-such-source"));
            Assert.Equal("InvalidValue", ex.ErrorCode);

            await Assert.ThrowsAsync<InvalidOperationException>(() => new DevialetController("127.0.0.9").InitializeAsync());
        }

        [Fact]
        public async Task Discovery_FindsBothSpeakersWithTheirNames()
        {
            // Discovery listens for two seconds and returns (address, name) pairs; each speaker
            // must appear with its display name.
            var found = await DeviceDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(2));
            Assert.Contains((Speaker.LivingRoom, "Living Room"), found);
            Assert.Contains((Speaker.Kitchen, "Kitchen"), found);
        }
    }
}
