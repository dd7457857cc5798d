/*
 * Tests the host's view model on its own: adding and removing live streams, and settings and
 * streams kept across two view models sharing one folder. It also tests commands failing when no
 * service is listening, and a notification from the service raising the view model's event. Tests
 * that use pipes listen on the shared names and stop their listeners in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using InGameCommonLibrary;
using InGameHostLibrary;
using Xunit;

namespace InGame.Tests
{
    /// <summary>
    /// The host and service tests share the channel's fixed pipe names, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Pipes")]
    public class PipesCollection
    {
    }

    [Collection("Pipes")]
    public class InGameHostViewModelTests
    {
        /// <summary>
        /// Created in the field initializer, so each test instance starts with an empty folder and
        /// no saved settings.
        /// </summary>
        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private InGameHostViewModel CreateViewModel()
        {
            // The one temp folder is passed for both paths, so whatever a view model saves, the
            // next one made here loads.
            return new InGameHostViewModel(this.directory, this.directory);
        }

        [Fact]
        public async Task AddsEachStreamOnceAndRefusesInvalidUrls()
        {
            var viewModel = this.CreateViewModel();

            // -1 means the stream was added. LiveStream trims the padded address, so the later
            // unpadded one matches it, gets 0 and adds nothing.
            Assert.Equal(-1, await viewModel.AddLiveStreamFromUrlAsync(" https://live.example.test/a "));
            Assert.Equal(-1, await viewModel.AddLiveStreamFromUrlAsync("http://live.example.test/b"));
            Assert.Equal(0, await viewModel.AddLiveStreamFromUrlAsync("https://live.example.test/a"));
            // An address without a scheme, or with a scheme other than http or https, is refused
            // with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => viewModel.AddLiveStreamFromUrlAsync("live.example.test/c"));
            await Assert.ThrowsAsync<ArgumentException>(() => viewModel.AddLiveStreamFromUrlAsync("ftp://live.example.test/c"));

            // The list keeps insertion order and holds just the two accepted streams.
            Assert.Equal(new[] { "https://live.example.test/a", "http://live.example.test/b" }, viewModel.LiveStreamCollection.Select(s => s.Id));
        }

        [Fact]
        public async Task RemovesAStream()
        {
            var viewModel = this.CreateViewModel();
            await viewModel.AddLiveStreamFromUrlAsync("https://live.example.test/a");
            await viewModel.AddLiveStreamFromUrlAsync("https://live.example.test/b");

            viewModel.RemoveLiveStream("https://live.example.test/a");

            // GetLiveStream gives null for an id that is not in the list.
            Assert.Null(viewModel.GetLiveStream("https://live.example.test/a"));
            Assert.Equal("https://live.example.test/b", viewModel.LiveStreamCollection.Single().Id);
        }

        [Fact]
        public async Task FirstRunTakesDefaultsAndWhatChangedIsKeptAcrossRestarts()
        {
            // Stands in for the service: takes every command.
            var service = new PipeListener(PipeChannel.ServicePipeName, line => "ok");
            service.Start();
            try
            {
                // In a fresh folder there is no settings file, so LoadInGameSettings returns false
                // and the defaults stay in place.
                var first = this.CreateViewModel();
                Assert.False(first.LoadInGameSettings());
                Assert.Equal(-1, first.LoadLiveStreamCollectionFromDefault(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultLiveStreams.xml"), true));
                Assert.Equal("https://live.bilibili.com/", first.LiveStreamCollection[0].Id);
                // The default Ctrl+Shift with 0x70 is shown as F1. In the same way, 0x72 later
                // reads as F3.
                Assert.Equal("Ctrl + Shift + F1", first.OverlayVisibilityHotkeyText);

                await first.AddLiveStreamFromUrlAsync("https://live.example.test/a");
                // With a listener answering ok, the view model keeps each value it sent. The
                // second view model then reads them back.
                Assert.True(await first.SendServiceStartAsync(first.GetLiveStream("https://live.example.test/a")));
                Assert.True(await first.SendOverlaySettingsAsync("alpha", 55));
                Assert.True(await first.SendOverlaySettingsAsync("locid", 8));
                // On success the new keys come back as text: Ctrl+Alt with 0x41 reads as "Ctrl +
                // Alt + A".
                Assert.Equal("Ctrl + Alt + A", await first.SendHotkeySettingsAsync(HotkeySettingTypes.OverlayMouseStatus, ModifierKeys.Control | ModifierKeys.Alt, 0x41));
                first.OnClosing();

                var second = this.CreateViewModel();
                // True here, because the first view model's OnClosing left its settings in the
                // folder.
                Assert.True(second.LoadInGameSettings());
                Assert.Equal(2, second.LoadLiveStreamCollectionFromUserSaved());
                Assert.Equal(first.LiveStreamCollection.Select(s => s.Id), second.LiveStreamCollection.Select(s => s.Id));
                Assert.Equal(1, second.ServiceEnabled);
                // Size was never sent, so the default 1 is kept. Likewise, the alpha-decrease
                // hotkey, never changed, still reads F3 below.
                Assert.Equal(1, second.OverlaySize);
                Assert.Equal(8, second.OverlayLocId);
                Assert.Equal(55, second.OverlayAlpha);
                Assert.Equal("Ctrl + Alt + A", second.OverlayMouseStatusHotkeyText);
                Assert.Equal("Ctrl + Shift + F3", second.OverlayAlphaDecreaseHotkeyText);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public async Task CommandsFailAndChangeNothingWithoutTheService()
        {
            var viewModel = this.CreateViewModel();

            // With nothing listening on the service pipe, a send fails and the view model reports
            // false or null.
            Assert.False(await viewModel.SendOverlaySettingsAsync("size", 2));
            Assert.Null(await viewModel.SendHotkeySettingsAsync(HotkeySettingTypes.OverlayVisibility, ModifierKeys.Alt, 0x70));

            // The stored values change only after the service answers ok, so a failed send leaves
            // the defaults in place.
            Assert.Equal(1, viewModel.OverlaySize);
            Assert.Equal("Ctrl + Shift + F1", viewModel.OverlayVisibilityHotkeyText);
        }

        [Fact]
        public async Task ServiceNotificationRaisesItsEventWithItsNumber()
        {
            var viewModel = this.CreateViewModel();
            var raised = new TaskCompletionSource<object>();
            // The notification's number arrives as the event's sender.
            viewModel.OnAppUpdateStateChangedFromService += (sender, e) => raised.TrySetResult(sender);
            // A plain SynchronizationContext posts to the thread pool, so the event is awaited
            // through the TaskCompletionSource rather than read at once.
            viewModel.ListenForService(new SynchronizationContext());
            try
            {
                // A notification without a number is answered "fail".
                Assert.Equal("fail", PipeChannel.Send(PipeChannel.HostPipeName, "appupdate"));
                Assert.Equal("ok", PipeChannel.Send(PipeChannel.HostPipeName, "appupdate 16"));
                // The five-second limit makes a missing event fail the test instead of hanging it.
                Assert.Same(raised.Task, await Task.WhenAny(raised.Task, Task.Delay(5000)));
                Assert.Equal(16, await raised.Task);
            }
            finally
            {
                // Stops the host's listener, so the host pipe is free for the next test in the
                // collection.
                viewModel.OnClosing();
            }
        }
    }
}
