/*
 * Main window of the host app: the constructor reads localized strings from the window resources,
 * locates the game data folder, and builds the view model. It then maps the view model's service
 * notifications to dialogs, checkbox changes or shutdown, and wires each control so that user
 * changes become asynchronous requests to the service. Saved settings are applied to the controls
 * before most change handlers are attached, so restoring them sends nothing back. Only after the
 * title bar exists does it start the in-game service and overlay window, then wait for the game
 * process and sync the service checkbox. Start and stop replies resume on the UI thread and can
 * undo the selection.
 */
using System;
using System.IO;
using System.Reflection;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

using System.Threading.Tasks;

using InGameCommonLibrary;
using InGameHostLibrary;

namespace InGameHost
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created and loaded in the constructor and used by every handler; it stays unassigned
        /// when the constructor returns early on a duplicate startup.
        /// </summary>
        private readonly InGameHostViewModel hostViewModel;

        /// <summary>
        /// Localized messages read once from the window resources, so that each dialog follows the
        /// UI language instead of using literals.
        /// </summary>
        private readonly string QuitGameBeforeServiceOn1Text;
        private readonly string QuitGameBeforeServiceOn2Text;
        private readonly string SelectVideoBeforeServiceOnText;
        private readonly string ServiceOnFailedText;
        private readonly string UrlVerifyFailedText;
        private readonly string VideoIsExistedText;
        private readonly string OverlayWindowWasHideText;
        private readonly string AppUpdateIsAvailableText;
        private readonly string FileUpdateIsInterruptedText;
        private readonly string FileUpdateIsCompletedText;
        private readonly string FlashPlayerNotFoundText;
        private readonly string FlashPlayerTooOldText;
        private readonly string WindowsUpdateFlashPlayerText;

        /// <summary>
        /// Holds the most recently created warning dialog; each warning replaces it with a new
        /// window.
        /// </summary>
        private WarningWindow WarningDialog;
        /// <summary>
        /// Kept apart from WarningDialog so that a later visibility notification can close this
        /// particular warning.
        /// </summary>
        private WarningWindow ManualHideOverlayWarningDialog;

        /// <summary>
        /// Set by loadUISettings when no saved settings load; OnSourceInitialized then opens the
        /// help window.
        /// </summary>
        private bool isFirstTimeStartup = false;

        /// <summary>
        /// Order matters: resources and view model first, then service event hooks, list binding,
        /// control handlers, saved settings, extra handlers, and only then service startup and the
        /// wait for the game process.
        /// </summary>
        public MainWindow()
        {
            // Only one instance of Dragon Eye can run, but we need return safely.
            if (App.IsDuplicateStartup)
            {
                // Every field is left unset here, which is why OnClosing checks hostViewModel for
                // null.
                return;
            }

            this.InitializeComponent();

            // Following controls need lang support, so language from xaml resources are accessed.
            QuitGameBeforeServiceOn1Text = (string)this.FindResource("QuitGameBeforeServiceOn1Text");
            QuitGameBeforeServiceOn2Text = (string)this.FindResource("QuitGameBeforeServiceOn2Text");
            SelectVideoBeforeServiceOnText = (string)this.FindResource("SelectVideoBeforeServiceOnText");
            ServiceOnFailedText = (string)this.FindResource("ServiceOnFailedText");
            UrlVerifyFailedText = (string)this.FindResource("UrlVerifyFailedText");
            VideoIsExistedText = (string)this.FindResource("VideoIsExistedText");
            OverlayWindowWasHideText = (string)this.FindResource("OverlayWindowWasHideText");
            AppUpdateIsAvailableText = (string)this.FindResource("AppUpdateIsAvailableText");
            FileUpdateIsInterruptedText = (string)this.FindResource("FileUpdateIsInterruptedText");
            FileUpdateIsCompletedText = (string)this.FindResource("FileUpdateIsCompletedText");
            FlashPlayerNotFoundText = (string)this.FindResource("FlashPlayerNotFoundText");
            FlashPlayerTooOldText = (string)this.FindResource("FlashPlayerTooOldText");
            WindowsUpdateFlashPlayerText = (string)this.FindResource("WindowsUpdateFlashPlayerText");

            // search Supports.xml, and if found, then get game directory by file path.
            App.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace("file:\\", "");
            var supportPaths = Directory.GetFiles(App.CurrentDirectory, "Supports.xml", SearchOption.AllDirectories);
            if (supportPaths != null && supportPaths.Length > 0) {
                // Only the first match is used; with no match InGameDirectory keeps whatever value
                // it had before.
                App.InGameDirectory = System.IO.Path.GetDirectoryName(supportPaths[0]);
            }

            // 1) create live stream view model
            // 2) load supported game and live stream collection.
            try
            {
                // Either failure shows a fatal message box and shuts down; return is needed
                // because Shutdown does not end this constructor.
                hostViewModel = new InGameHostViewModel();
                hostViewModel.LoadSupportedGameCollection();
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show("Fatal error! Can not found important file!", "Dragon Eye will be shutdown");
                Application.Current.Shutdown();
                return;
            }
            catch (FileLoadException)
            {
                MessageBox.Show("Fatal error! Supported file reading failed!", "Dragon Eye will be shutdown");
                Application.Current.Shutdown();
                return;
            }

            // attach property change event between window and view model.
            hostViewModel.OnOverlayTransparencyChangedFromService += (sender, e) =>
            {
                // The slider shows the inverse of the service's alpha: an alpha of 30 puts the
                // slider at 70.
                TransSlider.Value = 100 - (int)sender;
            };
            hostViewModel.OnOverlayVisibleChangedFromService += (sender, e) =>
            {
                // A value of 0 brings the main window forward and opens a modal warning; any other
                // value closes that warning if it is still open.
                if ((int)sender == 0)
                {
                    var windowSrc = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                    if (windowSrc != null && windowSrc.Handle != IntPtr.Zero)
                    {
                        Native.ShowWindowAsync(windowSrc.Handle, 1);
                        Native.SetForegroundWindow(windowSrc.Handle);
                    }
                    // ShowDialog blocks this handler until the warning is closed by the user or by
                    // the else branch.
                    ManualHideOverlayWarningDialog = new WarningWindow(OverlayWindowWasHideText, false, null, null);
                    ManualHideOverlayWarningDialog.Owner = this;
                    ManualHideOverlayWarningDialog.ShowDialog();
                }
                else
                {
                    // The null check plus reset makes a repeated non-zero notification harmless.
                    if (ManualHideOverlayWarningDialog != null)
                    {
                        ManualHideOverlayWarningDialog.Close();
                        ManualHideOverlayWarningDialog = null;
                    }
                }
            };
            hostViewModel.OnAppUpdateStateChangedFromService += (sender, e) =>
            {
                // Codes 1 and 14 turn the service checkbox off before warning; code 16 only
                // reports success. Each branch shows a modal dialog, and any other code is
                // ignored.
                if ((int)sender == 1) // DO_APP_UPDATE
                {
                    ServiceEnabledCheckBox.IsChecked = false;
                    WarningDialog = new WarningWindow(AppUpdateIsAvailableText, true, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                }
                if ((int)sender == 14) // FILE_UPDATE_INTERRUPT
                {
                    ServiceEnabledCheckBox.IsChecked = false;
                    WarningDialog = new WarningWindow(FileUpdateIsInterruptedText, true, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                }
                if ((int)sender == 16) // FILE_UPDATE_COPY_VERIFY_SUCCEED
                {
                    WarningDialog = new WarningWindow(FileUpdateIsCompletedText, true, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                }
            };
            hostViewModel.OnEnvironmentNotifyFromService += (sender, e) =>
            {
                // Major 6 with minor above 1 covers versions 6.2 and 6.3; major above 6 covers
                // version 10 and later; 6.1 and older fall to the else branch with the website
                // link.
                var isWin8OrWin81 = (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1);
                var isWin10OrLater = (Environment.OSVersion.Version.Major > 6);
                // After the dialog closes the app shuts down, so this case is fatal while code 1
                // below only warns.
                if ((int)sender == 0) // FLASH_CLIENT_NOT_FOUND
                {
                    if (isWin8OrWin81)
                    {
                        var commandLine = Environment.GetFolderPath(Environment.SpecialFolder.System) + "/rundll32.exe url.dll,FileProtocolHandler wuapp.exe";
                        WarningDialog = new WarningWindow(WindowsUpdateFlashPlayerText, true, "Windows Update", new Uri(commandLine));
                    }
                    else if (isWin10OrLater)
                    {
                        WarningDialog = new WarningWindow(WindowsUpdateFlashPlayerText, false, "Windows Update", new Uri("ms-settings:windowsupdate"));
                    }
                    else
                    {
                        WarningDialog = new WarningWindow(FlashPlayerNotFoundText, false, "Adobe Flash Player website", new Uri("https://helpx.adobe.com/flash-player.html"));
                    }
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();

                    // Runs only after the user closes the modal dialog.
                    Application.Current.Shutdown();
                }

                // Same choice of target as above, but no shutdown follows, so the app keeps
                // running with the old client.
                if ((int)sender == 1) // FLASH_CLIENT_TOO_OLD
                {
                    if (isWin8OrWin81)
                    {
                        var commandLine = Environment.GetFolderPath(Environment.SpecialFolder.System) + "/rundll32.exe url.dll,FileProtocolHandler wuapp.exe";
                        WarningDialog = new WarningWindow(WindowsUpdateFlashPlayerText, true, "Windows Update", new Uri(commandLine));
                    }
                    else if (isWin10OrLater)
                    {
                        WarningDialog = new WarningWindow(WindowsUpdateFlashPlayerText, true, "Windows Update", new Uri("ms-settings:windowsupdate"));
                    }
                    else
                    {
                        WarningDialog = new WarningWindow(FlashPlayerTooOldText, true, "Adobe Flash Player website", new Uri("https://helpx.adobe.com/flash-player.html"));
                    }
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                }

                if ((int)sender == 2) // DX11_NOT_FOUND
                {
                    WarningDialog = new WarningWindow("Please install Microsoft DirectX end-user runtime before using Dragon Eye!",
                        false, "Microsoft Download Center", new Uri("http://www.microsoft.com/download/details.aspx?id=8109"));
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();

                    Application.Current.Shutdown();
                }
                // Codes 2, 3 and 4 are fatal: each shows its message and then shuts down.
                if ((int)sender == 3) // SUPPORTS_NOT_FOUND
                {
                    MessageBox.Show("Fatal error! Can not found important file!", "Dragon Eye will be shutdown");
                    Application.Current.Shutdown();
                }
                if ((int)sender == 4) // VC_REDIST_NOT_FOUND
                {
                    WarningDialog = new WarningWindow("Please install Microsoft VC++ Redistributable Packages(x86 and x64) before using Dragon Eye!",
                        false, "Microsoft Download Center", new Uri("https://www.microsoft.com/en-US/download/details.aspx?id=40784"));
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();

                    Application.Current.Shutdown();
                }
            };
            hostViewModel.OnAppShutdownFromService += async (sender, e) =>
            {
                if ((int)sender == 0) // duplicate app startup
                {
                    // Show is non-modal, so this handler goes on to the shutdown without waiting
                    // for the user. The delay is awaited, so the UI thread draws the warning first.
                    WarningDialog = new WarningWindow("Dragon Eye will shutdown for update, and please quit playing game.", true, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.Show();
                    await Task.Delay(1000);
                    Application.Current.Shutdown();
                }
            };

            // associate the listview with data and also set beginning display content
            LiveStreamView.ItemsSource = hostViewModel.LiveStreamCollection;
            // Shows bitness for diagnosis, for example "OS64:True Proc64:False PtrSize:4" for a
            // 32-bit process on a 64-bit system.
            DebugTextBlock.Text = "OS64:" + Environment.Is64BitOperatingSystem + " Proc64:" + Environment.Is64BitProcess + " PtrSize:" + IntPtr.Size;

            // events subscription
            // CloseButton, MinimizeButton and TitleThumb belongs to the title bar of Dragon Eye (set to WindowStyle=None)
            CloseButton.Click += (sender, e) => { Application.Current.Shutdown(); };
            // These replace the system title bar buttons because the window has no system chrome.
            MinimizeButton.Click += (sender, e) => { this.WindowState = WindowState.Minimized; };
            // DragMove lets the custom title area move the window while the left button is held.
            TitleThumb.PreviewMouseLeftButtonDown += (sender, e) => { this.DragMove(); };

            ShowHelpButton.Click += (sender, e) => { showHelpWindow(); };
            // Runs only when the box turns checked; setting IsChecked to false inside it raises
            // Unchecked, which also sends a stop request.
            ServiceEnabledCheckBox.Checked += (sender, e) => {
                // The first check: the game process must be ready, or the box is unchecked and a
                // warning shown.
                if (!hostViewModel.IsInGameProcessReady())
                {
                    ServiceEnabledCheckBox.IsChecked = false;
                    WarningDialog = new WarningWindow(ServiceOnFailedText, false, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                    return;
                }

                // A service start needs a stream to play, so an empty list cancels the check.
                if (LiveStreamView.Items.Count == 0)
                {
                    ServiceEnabledCheckBox.IsChecked = false;
                    WarningDialog = new WarningWindow(SelectVideoBeforeServiceOnText, false, null, null);
                    WarningDialog.Owner = this;
                    WarningDialog.ShowDialog();
                    return;
                }

                // Selecting the first item before SelectionChanged is attached keeps this default
                // choice from sending a second URL.
                if (LiveStreamView.SelectedIndex == -1) {
                    LiveStreamView.SelectedIndex = 0;
                }

                // Selection changes are forwarded to the overlay only while the service is on;
                // Unchecked removes this handler again.
                LiveStreamView.SelectionChanged += LiveStreamView_SelectionChanged;
                var selectedStream = LiveStreamView.SelectedItem as LiveStream;
                // The continuation runs on the UI thread; a failed start clears the selection, and
                // the resulting SelectionChanged carries no added items, so it sends nothing.
                hostViewModel.SendServiceStartAsync(selectedStream).ContinueWith((antecedent) => {
                    if(!antecedent.Result) {
                        LiveStreamView.UnselectAll();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // Detaches selection forwarding first, so no URL is sent while the stop request is
            // pending.
            ServiceEnabledCheckBox.Unchecked += (sender, e) => {
                LiveStreamView.SelectionChanged -= LiveStreamView_SelectionChanged;
                hostViewModel.SendServiceStopAsync().ContinueWith((antecedent) => {
                    if(!antecedent.Result) {
                        // A failed stop is retried once; a second failure is only written to the
                        // console, and the box stays unchecked.
                        hostViewModel.SendServiceStopAsync().ContinueWith((retryAntecedent) => {
                            if(!retryAntecedent.Result) {
                                Console.WriteLine("fail to stop in game service");
                            }
                        });
                    }
                });
            };

            // modify default tips of add input box
            LiveStreamAddTextBox.GotFocus += (sender, e) => { LiveStreamAddTextBlock.Opacity = 0.5; };
            LiveStreamAddTextBox.LostFocus += (sender, e) => { LiveStreamAddTextBlock.Opacity = 1; };
            // The text block is a placeholder over the input box: faded while it has focus and
            // hidden once any non-blank text is typed.
            LiveStreamAddTextBox.TextChanged += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(LiveStreamAddTextBox.Text))
                {
                    LiveStreamAddTextBlock.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LiveStreamAddTextBlock.Visibility = Visibility.Visible;
                }
            };

            // Adds a stream from the typed URL; blank or whitespace-only input is ignored after
            // Trim.
            LiveStreamAddButton.Click += async (sender, e) =>
            {
                var videoRawUrl = LiveStreamAddTextBox.Text.Trim();
                if (videoRawUrl.Length > 0)
                {
                    try
                    {
                        // -1 means a new stream was added; any other value is the index of a
                        // stream already in the list, and an invalid URL raises ArgumentException.
                        var index = await hostViewModel.AddLiveStreamFromUrlAsync(videoRawUrl);
                        if (index != -1)
                        {
                            WarningDialog = new WarningWindow(VideoIsExistedText, false, null, null);
                            WarningDialog.Owner = this;
                            WarningDialog.ShowDialog();
                            // After the warning, the existing entry is selected and scrolled into
                            // view; if the service is on, SelectionChanged sends its URL.
                            LiveStreamView.SelectedItem = LiveStreamView.Items[index];
                            LiveStreamView.ScrollIntoView(LiveStreamView.SelectedItem);
                        }
                        else
                        {
                            LiveStreamAddTextBox.Text = "";
                            // A first added stream is selected at once; later additions leave the
                            // selection as it is.
                            if (LiveStreamView.Items.Count == 1)
                            {
                                LiveStreamView.SelectedIndex = 0;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        WarningDialog = new WarningWindow(UrlVerifyFailedText, false, null, null);
                        WarningDialog.Owner = this;
                        WarningDialog.ShowDialog();
                    }
                }
            };

            // PreviewMouseDown fires before the list changes its selection, so IsSelected below
            // means the item was already selected before this click.
            LiveStreamView.PreviewMouseDown += async (sender, e) =>
            {
                var listView = sender as ListView;

                // A press on an item's delete button is left to that button's Click handler.
                var deleteButton = FindVisualChild<Button>(listView, e);
                if (deleteButton != null)
                {
                    return;
                }

                ListViewItem selectedListViewItem = FindVisualChild<ListViewItem>(listView, e);
                // Clicking an already selected item raises no SelectionChanged, so its URL is sent
                // again here to replay it.
                if (selectedListViewItem != null && selectedListViewItem.IsSelected)
                {
                    var selectedStream = selectedListViewItem.Content as LiveStream;
                    if (selectedStream != null)
                    {
                        // locked in main window so play header should not be empty
                        var succeed = await hostViewModel.SendOverlayVideoUrlAsync(selectedStream);
                        if(!succeed) {
                            WarningDialog = new WarningWindow(ServiceOnFailedText, false, null, null);
                            WarningDialog.Owner = this;
                            WarningDialog.ShowDialog();
                        }
                    }
                }
            };

            // restore daemon settings from configure file
            loadUISettings();

            // set event handler of radio buttons after init in load of hot key settings
            RoutedEventHandler resizeButtonCheckedEventHandler = (sender, e) => {
                // Each size radio button's Tag holds the index sent to the service; Tag "1", for
                // example, sends size 1.
                var tagString = sender is RadioButton ? ((RadioButton)sender).Tag as string : "";
                var resizeIndex = int.Parse(tagString);
                hostViewModel.SendOverlaySettingsAsync("size", resizeIndex).ContinueWith((antecedent) => {
                    if(!antecedent.Result) {
                        System.Diagnostics.Trace.WriteLine("fail to change overlay size");
                    }
                });
            };
            SizeWQVGAButton.Checked += resizeButtonCheckedEventHandler;
            SizeHVGAWButton.Checked += resizeButtonCheckedEventHandler;
            SizeWVGAButton.Checked += resizeButtonCheckedEventHandler;

            // Same pattern for location: the Tag index is sent as locid. No button exists for
            // index 4.
            RoutedEventHandler locateButtonCheckedEventHandler = (sender, e) => {
                var tagString = sender is RadioButton ? ((RadioButton)sender).Tag as string : "";
                var locIdIndex = int.Parse(tagString);
                hostViewModel.SendOverlaySettingsAsync("locid", locIdIndex).ContinueWith((antecedent) => {
                    if (!antecedent.Result) {
                        System.Diagnostics.Trace.WriteLine("fail to change overlay location");
                    }
                });
            };
            LocId0Button.Checked += locateButtonCheckedEventHandler;
            LocId1Button.Checked += locateButtonCheckedEventHandler;
            LocId2Button.Checked += locateButtonCheckedEventHandler;
            LocId3Button.Checked += locateButtonCheckedEventHandler;
            LocId5Button.Checked += locateButtonCheckedEventHandler;
            LocId6Button.Checked += locateButtonCheckedEventHandler;
            LocId7Button.Checked += locateButtonCheckedEventHandler;
            LocId8Button.Checked += locateButtonCheckedEventHandler;

            // custom event "one value change" for slide
            TransSlider.ValueChanged += (sender, e) =>
            {
                // Attached after loadUISettings, so restoring the saved alpha does not send it
                // back; the slider value is inverted the same way as above.
                var alpha = 100 - (int)TransSlider.Value;
                hostViewModel.SendOverlaySettingsAsync("alpha", alpha).ContinueWith((antecedent) => {
                    if(!antecedent.Result) {
                        System.Diagnostics.Trace.WriteLine("fail to change overlay alpha");
                    }
                });
            };

            // hot key setting
            KeyEventHandler hotkeyBoxKeyDownEventHandler = (sender, e) =>
            {
                // A press of only a modifier is swallowed so that the box waits for a full
                // combination such as Ctrl+Shift+H.
                if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt ||
                    e.Key == Key.LeftShift || e.Key == Key.RightShift || e.SystemKey == Key.LeftShift || e.SystemKey == Key.RightShift ||
                    e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.SystemKey == Key.LeftCtrl || e.SystemKey == Key.RightCtrl ||
                    e.Key == Key.LWin || e.Key == Key.RWin || e.SystemKey == Key.LWin || e.SystemKey == Key.RWin)
                {
                    e.Handled = true;
                    return;
                }

                // update host when view model's property is changed
                HotkeySettingTypes settingType;
                // The handler is attached on focus, but the check is repeated so that a key
                // reaches only the box that owns focus; any other case is logged and ignored.
                if (OverlayVisibilityHotkeyBox.IsKeyboardFocused && sender == OverlayVisibilityHotkeyBox)
                {
                    settingType = HotkeySettingTypes.OverlayVisibility;
                }
                else if (OverlayMouseStatusHotkeyBox.IsKeyboardFocused && sender == OverlayMouseStatusHotkeyBox)
                {
                    settingType = HotkeySettingTypes.OverlayMouseStatus;
                }
                else if (OverlayAlphaDecreaseHotkeyBox.IsKeyboardFocused && sender == OverlayAlphaDecreaseHotkeyBox)
                {
                    settingType = HotkeySettingTypes.OverlayAlphaDecrease;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("you can not set hotkey without focus on hotkey setting box!");
                    return;
                }

                // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                Key lastPressedKey = (e.Key == Key.System ? e.SystemKey : e.Key);
                // Sends the current modifiers plus the virtual key code; a null reply means the
                // service rejected the hotkey, and the box text is left unchanged.
                hostViewModel.SendHotkeySettingsAsync(settingType, Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(lastPressedKey)).ContinueWith((antecedent) => {
                    if (antecedent.Result == null) {
                        System.Diagnostics.Trace.WriteLine("fail to set hotkey or hotkey is invalid");
                        return;
                    }

                    // The continuation runs on a pool thread because no scheduler is given, so the
                    // text box is updated through the Dispatcher.
                    this.Dispatcher.Invoke(()=> {
                        ((TextBox)sender).Text = antecedent.Result;
                    });
                });

                // Marking the key handled keeps the text box from typing the pressed character
                // itself.
                e.Handled = true;
            };
            // Key capture is active only while a hotkey box has keyboard focus; the border color
            // shows which box is listening.
            KeyboardFocusChangedEventHandler hotkeyBoxGotKeyboardFocusEventHandler = (sender, e) =>
            {
                if (sender is TextBox)
                {
                    ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.WhiteSmoke;
                    ((TextBox)sender).PreviewKeyDown += hotkeyBoxKeyDownEventHandler;
                }
            };
            // Removing the handler on focus loss undoes the add in the focus handler, so keys
            // typed elsewhere change no hotkey.
            KeyboardFocusChangedEventHandler hotkeyBoxLostKeyboardFocusEventHandler = (sender, e) =>
            {
                if (sender is TextBox)
                {
                    ((TextBox)sender).PreviewKeyDown -= hotkeyBoxKeyDownEventHandler;
                    ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Gray;
                }
            };
            OverlayVisibilityHotkeyBox.GotKeyboardFocus += hotkeyBoxGotKeyboardFocusEventHandler;
            OverlayVisibilityHotkeyBox.LostKeyboardFocus += hotkeyBoxLostKeyboardFocusEventHandler;
            OverlayMouseStatusHotkeyBox.GotKeyboardFocus += hotkeyBoxGotKeyboardFocusEventHandler;
            OverlayMouseStatusHotkeyBox.LostKeyboardFocus += hotkeyBoxLostKeyboardFocusEventHandler;
            OverlayAlphaDecreaseHotkeyBox.GotKeyboardFocus += hotkeyBoxGotKeyboardFocusEventHandler;
            OverlayAlphaDecreaseHotkeyBox.LostKeyboardFocus += hotkeyBoxLostKeyboardFocusEventHandler;

            // service will work after the window control bar is create! Because when the wrong
            // dll was downloaded, we need drawing in control bar instead of client area.
            try
            {
                // Both calls come after the window's title bar controls exist. The Win32Exception
                // catch must precede the general one; C# rejects a specific catch placed after a
                // general one.
                hostViewModel.StartupInGameService(App.IsSupportAppInstallerUpdate);
                hostViewModel.StartupOverlayWindow();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // This dialog has no Owner and is centered on screen, since the main window is not
                // shown yet; the app then shuts down.
                WarningDialog = new WarningWindow(
                    "You must allow Dragon Eye service to work through User Access Control!", 
                    false, null, null);
                WarningDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                WarningDialog.ShowDialog();

                Application.Current.Shutdown();
                return;
            }
            catch (Exception)
            {
                // Any other startup failure shows the generic service error and also ends the app.
                WarningDialog = new WarningWindow(ServiceOnFailedText, false, null, null);
                WarningDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                WarningDialog.ShowDialog();

                Application.Current.Shutdown();
                return;
            }

            // check game process when dll download is completed
            hostViewModel.WaitInGameProcessStartupAsync().ContinueWith(antecedent => {
                // Runs on the UI thread once the wait ends; on success the window is brought
                // forward and the checkbox follows the view model's ServiceEnabled value.
                if(antecedent.Result) {
                    var windowSrc = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                    if (windowSrc != null && windowSrc.Handle != IntPtr.Zero)
                    {
                        Native.ShowWindowAsync(windowSrc.Handle, 1);
                        Native.SetForegroundWindow(windowSrc.Handle);
                    }
                    
                    // Setting IsChecked to true raises the Checked handler, which runs the
                    // readiness and list checks and sends the start request.
                    if (hostViewModel.ServiceEnabled == 1)
                    {
                        ServiceEnabledCheckBox.IsChecked = true;
                    }
                    else
                    {
                        ServiceEnabledCheckBox.IsChecked = false;
                    }
                }
            } , TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Applies saved or default settings to the controls; called before their change handlers
        /// are attached, so nothing here reaches the service.
        /// </summary>
        private void loadUISettings()
        {
            // A failed settings load counts as first startup, which decides both the stream source
            // and whether help opens.
            if(!hostViewModel.LoadInGameSettings()) {
                isFirstTimeStartup = true;
            }

            int lastPlayedIndex = -1;
            if (isFirstTimeStartup)
            {
                // A first startup loads the default stream list, passing App.IsForChina; later
                // starts load the user's saved list. Either returns the last played index or -1.
                lastPlayedIndex = hostViewModel.LoadLiveStreamCollectionFromDefault(null, App.IsForChina);
            }
            else
            {
                lastPlayedIndex = hostViewModel.LoadLiveStreamCollectionFromUserSaved();
            }
            // With -1 nothing is selected; SelectionChanged is not attached yet, so this selection
            // sends no URL.
            if (lastPlayedIndex != -1)
            {
                LiveStreamView.SelectedIndex = lastPlayedIndex;
            }

            // Sizes 0, 1 and 2 map to the three size buttons; any other value leaves them all
            // unchecked.
            if (hostViewModel.OverlaySize == 0)
            {
                SizeWQVGAButton.IsChecked = true;
            }
            else if (hostViewModel.OverlaySize == 1)
            {
                SizeHVGAWButton.IsChecked = true;
            }
            else if (hostViewModel.OverlaySize == 2)
            {
                SizeWVGAButton.IsChecked = true;
            }

            // Each location id except 4 has its own button; 4 or any unknown id leaves every
            // location button unchecked.
            switch (hostViewModel.OverlayLocId)
            {
                case 0:
                    this.LocId0Button.IsChecked = true;
                    break;
                case 1:
                    this.LocId1Button.IsChecked = true;
                    break;
                case 2:
                    this.LocId2Button.IsChecked = true;
                    break;
                case 3:
                    this.LocId3Button.IsChecked = true;
                    break;
                case 5:
                    this.LocId5Button.IsChecked = true;
                    break;
                case 6:
                    this.LocId6Button.IsChecked = true;
                    break;
                case 7:
                    this.LocId7Button.IsChecked = true;
                    break;
                case 8:
                    this.LocId8Button.IsChecked = true;
                    break;
                default:
                    break;
            }

            // Slider shows 100 minus alpha, matching the inversion in the slider and service
            // handlers.
            TransSlider.Value = 100 - hostViewModel.OverlayAlpha;

            OverlayVisibilityHotkeyBox.Text = hostViewModel.OverlayVisibilityHotkeyText;
            OverlayMouseStatusHotkeyBox.Text = hostViewModel.OverlayMouseStatusHotkeyText;
            OverlayAlphaDecreaseHotkeyBox.Text = hostViewModel.OverlayAlphaDecreaseHotkeyText;
        }

        /// <summary>
        /// The window handle exists from this point, so the view model receives the window here and
        /// not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The help window opens after the view model has the window, and only on first
            // startup.
            hostViewModel.OnInitialized(this);

            // if first time use, guide to help window
            if(isFirstTimeStartup) {
                showHelpWindow();
            }
        }

        /// <summary>
        /// Lets the view model shut down its side before the window closes.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Null when the constructor returned before creating the view model on a duplicate
            // startup.
            if (hostViewModel != null)
            {
                hostViewModel.OnClosing();
            }

            base.OnClosing(e);
        }
        
        /// <summary>
        /// Tag of each row's delete button carries the stream id used for lookup; an unknown id
        /// does nothing.
        /// </summary>
        private async void LiveStreamViewItemDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Button deleteButton = (Button)sender;

            // Returns null when no stream matches the tag.
            var liveStream = hostViewModel.GetLiveStream((string)deleteButton.Tag);
            if (liveStream != null)
            {
                // The selected id is read before removal, because removing the row can change or
                // clear the selection.
                var selectedId = LiveStreamView.SelectedItem != null ? ((LiveStream)LiveStreamView.SelectedItem).Id : null;
                var removedId = liveStream.Id;
                hostViewModel.RemoveLiveStream(removedId);

                // Overlay playback is stopped only when the removed stream was the one selected; a
                // failed stop shows the service warning.
                if (selectedId != null && selectedId.Equals(removedId))
                {
                    var succeed = await hostViewModel.SendOverlayVideoStopAsync();
                    if(!succeed) {
                        WarningDialog = new WarningWindow(ServiceOnFailedText, false, null, null);
                        WarningDialog.Owner = this;
                        WarningDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Attached only while the service checkbox is checked; sends the newly selected stream to
        /// the overlay.
        /// </summary>
        private async void LiveStreamView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes that only remove items, such as UnselectAll after a failed start, carry no
            // added items and are skipped.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var listView = sender as ListView;

                var selectedStream = listView.SelectedItem as LiveStream;
                if (selectedStream != null)
                {
                    // locked in main window so play header should not be empty
                    // when the service is not on but stream was selected,
                    // just ignore this error message.
                    var succeed = await hostViewModel.SendOverlayVideoUrlAsync(selectedStream);
                    // A false result from SendOverlayVideoUrlAsync shows the same service warning
                    // as a failed click on an already selected item.
                    if(!succeed) {
                        WarningDialog = new WarningWindow(ServiceOnFailedText, false, null, null);
                        WarningDialog.Owner = this;
                        WarningDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the modal help window, listing the supported games, at the top-left corner of
        /// MainGrid.
        /// </summary>
        private void showHelpWindow()
        {
            HelpWindow helpWindow = new HelpWindow(hostViewModel.SupportedGameCollection);
            // PointToScreen returns device pixels, while Left and Top use device-independent
            // units; at 150% scaling (300,150) becomes (200,100).
            Point helpWindowPosition = MainGrid.PointToScreen(new Point(0, 0));
            PresentationSource pSource = PresentationSource.FromVisual(MainGrid);
            // TransformFromDevice performs that conversion from device pixels to
            // device-independent units.
            helpWindowPosition = pSource.CompositionTarget.TransformFromDevice.Transform(helpWindowPosition);
            helpWindow.Owner = this;
            helpWindow.Left = helpWindowPosition.X;
            helpWindow.Top = helpWindowPosition.Y;
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// Depth-first search of the visual tree under depObj for the first element of type T that
        /// the mouse position hits; returns null when depObj is null or nothing matches.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj, System.Windows.Input.MouseEventArgs e) where T : DependencyObject
        {
            if (depObj != null)
            {
                // Children are visited in order, and each child's own subtree is searched before
                // its next sibling.
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    // The hit test uses the mouse position relative to the child, so only the
                    // element under the pointer matches.
                    if (child != null && child is T && VisualTreeHelper.HitTest((UIElement)child, e.GetPosition((UIElement)child)) != null)
                    {
                        return (T)child;
                    }

                    // Non-matching children are still searched, because the wanted element can sit
                    // at any depth inside templates.
                    T childItem = FindVisualChild<T>(child, e);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }
    }
}
