/*
 * Tests the service model through a host view model, so every command travels over the pipes as it
 * does between the two programs, and every notification arrives through the host's events. Each
 * test gets a new folder and a host already listening. The service starts only when a test asks,
 * after a Supports.xml is written unless null is passed. Dispose closes the host, which also tells
 * the service to quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using InGameCommonLibrary;
using InGameHostLibrary;
using InGameService;
using Xunit;

namespace InGame.Tests
{
    /// <summary>
    /// The service's model, driven through the host's view model over the channel, as the two
    /// programs join.
    /// </summary>
    [Collection("Pipes")]
    public class InGameServiceModelTests : IDisposable
    {
        /// <summary>
        /// One supported game is listed: sleep.exe with DirectX 11. It is found when the injection
        /// test starts a sleep process.
        /// </summary>
        private const string Supports = "<Supports><Game name=\"Sleep\" process=\"sleep.exe\" directx=\"11\" /></Supports>";

        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Entries are kept as "kind number", the same form the service sends, so tests compare
        /// them with the service's own strings.
        /// </summary>
        private readonly List<string> notifications = new List<string>();
        private readonly InGameHostViewModel host;
        private InGameServiceModel service;

        public InGameServiceModelTests()
        {
            this.host = new InGameHostViewModel(this.directory, this.directory);
            // The host passes each notification's number as the sender.
            this.host.OnEnvironmentNotifyFromService += (sender, e) => this.notifications.Add("environment " + sender);
            this.host.OnAppUpdateStateChangedFromService += (sender, e) => this.notifications.Add("appupdate " + sender);
            // The host listens before any service starts, because StartAsync sends its environment
            // and update notifications during start-up.
            this.host.ListenForService(new InlineContext());
        }

        public void Dispose()
        {
            // Tells the service to quit and stops the host's listener.
            this.host.OnClosing();
        }

        /// <summary>
        /// A null supports argument leaves the folder without Supports.xml, which the last test
        /// relies on.
        /// </summary>
        private Task StartServiceAsync(string supports = Supports, string updateVersionUri = null)
        {
            if (supports != null)
            {
                File.WriteAllText(Path.Combine(this.directory, "Supports.xml"), supports);
            }
            // App updates are off. A null update address makes updateFiles return at once, so only
            // tests that pass an address reach the updater.
            this.service = new InGameServiceModel(this.directory, false, updateVersionUri, new Version(11, 0));
            // The task ends after the checks, the update, the timer and the listener start.
            // Awaiting it means the service pipe is ready.
            return this.service.StartAsync();
        }

        [Fact]
        public async Task HostCommandsDriveTheOverlay()
        {
            await this.StartServiceAsync();

            // start sets the video address, enables the overlay and the service, and checks the
            // games before answering ok.
            Assert.True(await this.host.SendServiceStartAsync(new LiveStream("https://live.example.test/a")));
            Assert.True(await this.host.SendOverlaySettingsAsync("size", 2));
            // 101 is above alpha's maximum of 100, so setOverlayNumber answers fail and the
            // overlay's alpha stays at 0.
            Assert.False(await this.host.SendOverlaySettingsAsync("alpha", 101));

            Assert.True(this.service.Overlay.Enabled);
            Assert.Equal("https://live.example.test/a", this.service.Overlay.VideoUrl);
            Assert.Equal(2, this.service.Overlay.Size);
            Assert.Equal(0, this.service.Overlay.Alpha);
            Assert.True(await this.host.SendServiceStopAsync());
            Assert.False(this.service.Overlay.Enabled);
            // Supports.xml was written, so the games list loaded and no environment 3 was sent.
            Assert.DoesNotContain("environment 3", this.notifications);
        }

        [Fact]
        public async Task HotkeyThatAnotherUsesIsRefused()
        {
            await this.StartServiceAsync();

            // Ctrl with 0x74 is accepted for visibility and shown as "Ctrl + F5".
            Assert.Equal("Ctrl + F5", await this.host.SendHotkeySettingsAsync(HotkeySettingTypes.OverlayVisibility, ModifierKeys.Control, 0x74));
            // setHotkey refuses keys already held by another type, and the host keeps the old text
            // for alpha-decrease.
            Assert.Null(await this.host.SendHotkeySettingsAsync(HotkeySettingTypes.OverlayAlphaDecrease, ModifierKeys.Control, 0x74));
            Assert.Equal("Ctrl + Shift + F3", this.host.OverlayAlphaDecreaseHotkeyText);
        }

        [Fact]
        public async Task InGameHotkeyTellsTheHostTheNewAlpha()
        {
            await this.StartServiceAsync();
            var alpha = new TaskCompletionSource<object>();
            this.host.OnOverlayTransparencyChangedFromService += (sender, e) => alpha.TrySetResult(sender);
            // The service's hotkey table starts empty, so the alpha-decrease keys are sent here
            // before the overlay can match them.
            await this.host.SendOverlaySettingsAsync("alpha", 80);
            await this.host.SendHotkeySettingsAsync(HotkeySettingTypes.OverlayAlphaDecrease, ModifierKeys.Control | ModifierKeys.Shift, 0x72);

            // The match calls onOverlayHotkeyPressed. It lowers alpha by AlphaStep, from 80 to 70
            // (floored at 0), and sends "alpha 70" to the host.
            this.service.Overlay.PressKeys(ModifierKeys.Control | ModifierKeys.Shift, 0x72);

            Assert.Same(alpha.Task, await Task.WhenAny(alpha.Task, Task.Delay(5000)));
            Assert.Equal(70, await alpha.Task);
            Assert.Equal(70, this.service.Overlay.Alpha);
        }

        [Fact]
        public async Task RunningSupportedGameIsInjectedWhileTheServiceIsOn()
        {
            // Started before the service, so the first game check finds it.
            var game = Process.Start("sleep", "30");
            try
            {
                await this.StartServiceAsync();
                // Called directly rather than waiting for the timer, so the assertions do not
                // depend on its timing.
                this.service.CheckGames();
                Assert.Equal(game.Id, this.service.Games.Single().ProcId);
                Assert.True(this.service.Games.Single().IsExisted);
                // The service is not on yet, so CheckGames records the game but does not inject
                // it.
                Assert.False(this.service.Games.Single().IsInjected);

                await this.host.SendServiceStartAsync(new LiveStream("https://live.example.test/a"));
                // The start command runs CheckGames before answering ok, so injection has happened
                // by the time the await returns.
                Assert.True(this.service.Games.Single().IsInjected);

                game.Kill();
                // Waiting for the exit makes the next check find no process by that name.
                game.WaitForExit();
                this.service.CheckGames();
                // An entry whose process ended is replaced by a fresh status, so IsExisted is
                // false and ProcId is back to 0.
                Assert.False(this.service.Games.Single().IsExisted);
                Assert.Equal(0, this.service.Games.Single().ProcId);
            }
            finally
            {
                // Kills the game here if an assertion failed before the test's own Kill.
                if (!game.HasExited)
                {
                    game.Kill();
                }
            }
        }

        /// <summary>
        /// Each CRC gives the notification that updateFiles sends: 16 when ApplyPatches succeeds,
        /// 14 when it fails.
        /// </summary>
        [Theory]
        [InlineData("E78F55D3", "appupdate 16")]
        [InlineData("12345678", "appupdate 14")]
        public async Task FileUpdateAtStartIsToldToTheHost(string crc, string notification)
        {
            var server = Directory.CreateDirectory(Path.Combine(this.directory, "server")).FullName;
            // The local manifest lists no files, while the server lists overlay at 1.0.0.1. The
            // app versions are equal, with no installer, so only the patch step runs.
            File.WriteAllText(Path.Combine(this.directory, InGameServiceModel.LocalVersionFileName),
                "<Update><App name=\"InGameService\" arch=\"x86\" version=\"1.0.0.0\" /></Update>");
            File.WriteAllText(Path.Combine(server, "UpdateVersion.xml"),
                "<Update><App name=\"InGameService\" arch=\"x86\" version=\"1.0.0.0\">" +
                "<File id=\"overlay\" version=\"1.0.0.1\" path=\"overlay.dll\" downloadpath=\"overlay.dll\" updatepath=\"overlay.new\" crc=\"" + crc + "\" />" +
                "</App></Update>");
            File.WriteAllText(Path.Combine(server, "overlay.dll"), "overlay v2");

            // notifyHost waits for the host's answer, so the notification has been delivered
            // before StartAsync completes.
            await this.StartServiceAsync(updateVersionUri: new Uri(Path.Combine(server, "UpdateVersion.xml")).AbsoluteUri);

            Assert.Contains(notification, this.notifications);
        }

        [Fact]
        public async Task MissingSupportsIsToldToTheHost()
        {
            // Without Supports.xml, loading throws IOException. The catch sends environment 3 and
            // leaves Games as the empty list from the constructor.
            await this.StartServiceAsync(supports: null);

            Assert.Contains("environment 3", this.notifications);
            Assert.Empty(this.service.Games);
        }
    }
}
