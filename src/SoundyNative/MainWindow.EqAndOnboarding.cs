/*
 * Drives the main window's player equalizer flyout, the fullscreen output-device picker, the
 * first-run onboarding overlay with its sign-in and registration form, and small helpers for the
 * track context menu and the fullscreen lyrics entrance. The equalizer handlers write into
 * EqualizerService and share the _playerEqSuppress flag, so slider changes made by code are not
 * treated as user edits. The device picker rebuilds its rows from AudioDeviceService on each call
 * and rebuilds itself again after every choice. Onboarding is a timed chain:
 * ShowOnboardingIfNeeded shows the overlay and starts the WebViews, then StartWelcomeSequence
 * waits on a DispatcherTimer and hands off to GoToAuthPhase or GoToSetupPhase. The auth form
 * reaches GoToSetupPhase through DoServerAuthAsync, which uses _onbBusy to block overlapping
 * requests.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.UI;
using Windows.Foundation;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Media.Casting;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using SoundyNative.ViewModels;
using SoundyNative.Models;
using SoundyNative.Services;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Threading.Tasks;
using Windows.Media;
using System.Runtime.InteropServices;

namespace SoundyNative
{
    public sealed partial class MainWindow : Window
    {
        #region Player EQ panel

        // делегаты вкладки «Эквалайзер»: ручной EQ персистится в EqualizerService —
        // её же слушает вкладка, так что обе поверхности синхронизируются автоматически
        private void SelectPlayerEqPreset(string name)
        {
            // Searches for the combo item whose Tag equals the name using ordinal == comparison,
            // so the case must match exactly. If no item matches, it falls back to index 0, the
            // entry the trailing comment marks as Custom.
            for (int i = 0; i < PlayerEqPreset.Items.Count; i++)
            {
                if (PlayerEqPreset.Items[i] is ComboBoxItem it && it.Tag as string == name)
                {
                    // Setting SelectedIndex raises PlayerEqPreset_SelectionChanged. For the Custom
                    // entry that handler returns early, so marking Custom here never re-applies a
                    // preset over the user's gains.
                    PlayerEqPreset.SelectedIndex = i;
                    return;
                }
            }
            PlayerEqPreset.SelectedIndex = 0; // Custom
        }

        /// <summary>
        /// Mirrors EqualizerService.Enabled onto the panel. When off, the panel drops to 40%
        /// opacity, every band slider, the preamp and the preset box are disabled, and the icon
        /// turns grey. The named parts are null-checked, but _playerEqSliders is iterated directly,
        /// so that list must already exist.
        /// </summary>
        private void UpdatePlayerEqEnabledVisual()
        {
            if (PlayerEqPanel != null)
                PlayerEqPanel.Opacity = EqualizerService.Enabled ? 1.0 : 0.4;
            foreach (var s in _playerEqSliders)
                s.IsEnabled = EqualizerService.Enabled;
            if (PlayerEqPreamp != null)
                PlayerEqPreamp.IsEnabled = EqualizerService.Enabled;
            if (PlayerEqPreset != null)
                PlayerEqPreset.IsEnabled = EqualizerService.Enabled;
            if (PlayerEqIcon != null)
                PlayerEqIcon.Foreground = new SolidColorBrush(
                    EqualizerService.Enabled
                        ? Color.FromArgb(255, 165, 180, 252)   // активный: фиолетовый
                        : Color.FromArgb(255, 136, 136, 136));  // выключен: серый
        }

        /// <summary>
        /// While _playerEqSuppress is raised by code that is syncing the controls, an IsOn change
        /// is not written back into the service.
        /// </summary>
        private void PlayerEqToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_playerEqSuppress) return;
            EqualizerService.Enabled = PlayerEqToggle.IsOn;
            UpdatePlayerEqEnabledVisual();
        }

        private void PlayerEqPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_playerEqSuppress) return;
            if (!(PlayerEqPreset.SelectedItem is ComboBoxItem it)) return;
            // An item without a string Tag is treated as Flat.
            var name = it.Tag as string ?? "Flat";
            // Custom is not a stored preset. It is selected after band edits by
            // SelectPlayerEqPreset, and returning here stops that selection from resetting the
            // gains.
            if (name == "Custom") return;   // применяется жестами, не из выпадашки
            // The sliders below are filled from ManualGains after ApplyPreset, so the service's
            // gains are the values shown, not the preset name.
            EqualizerService.ApplyPreset(name);

            // перетянуть ползунки под пресет (без срабатывания ValueChanged)
            _playerEqSuppress = true;
            // Assumes _playerEqSliders, _playerEqLabels and ManualGains line up by index. The
            // raised flag makes each slider's ValueChanged only refresh its label, without calling
            // SetBand or switching the dropdown to Custom.
            for (int i = 0; i < _playerEqSliders.Count; i++)
            {
                _playerEqSliders[i].Value = EqualizerService.ManualGains[i];
                // The format "+0.#;-0.#;0" renders 3 as "+3", -2.5 as "-2.5" and 0 as "0".
                _playerEqLabels[i].Text = $"{EqualizerService.ManualGains[i]:+0.#;-0.#;0}";
            }
            _playerEqSuppress = false;
        }

        /// <summary>
        /// Each band slider carries its band index as an int Tag. A sender that is not a Slider, or
        /// has no such Tag, is ignored.
        /// </summary>
        private void PlayerEqBand_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (!(sender is Slider sld) || !(sld.Tag is int band))
                return;
            // The label is refreshed before the suppress check, so preset loads still show
            // numbers. The bounds check protects against a Tag outside the label list.
            if (band >= 0 && band < _playerEqLabels.Count)
                _playerEqLabels[band].Text = $"{e.NewValue:+0.#;-0.#;0}";
            if (_playerEqSuppress) return;
            // A user drag changes only this band. It then selects Custom, which hits the early
            // return in PlayerEqPreset_SelectionChanged, so the edit is not overwritten.
            EqualizerService.SetBand(band, e.NewValue);
            SelectPlayerEqPreset("Custom");
        }

        private void PlayerEqPreamp_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The format "+0.0;-0.0;0.0" shows 1.5 as "+1.5 dB" and 0 as "0.0 dB".
            if (PlayerEqPreampText != null)
                PlayerEqPreampText.Text = $"{e.NewValue:+0.0;-0.0;0.0} dB";
            if (_playerEqSuppress) return;
            EqualizerService.ManualPreamp = e.NewValue;
        }

        private void PlayerEqOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // Hide is wrapped so navigation to Settings still happens if closing the flyout
            // throws.
            try { PlayerEqFlyout?.Hide(); } catch { }
            NavigateTo("Settings");
        }

        #endregion

        #region Fullscreen device picker

        /// <summary>Короткое имя устройства: "Колонки (2- Realtek...)" → "Колонки".</summary>
        private static string ShortDeviceName(string name)
        {
            // Null, empty or whitespace names get a generic placeholder instead of an empty label.
            if (string.IsNullOrWhiteSpace(name)) return "Устройство";
            int p = name.IndexOf('(');
            // Text before the first '(' is kept only when '(' sits at index 2 or later. For
            // "Speakers (USB Audio)", p = 9, giving "Speakers". When p is 0 or 1, the whole name
            // is kept, and a prefix that trims to empty also falls back to the full name.
            var s = (p > 1 ? name.Substring(0, p) : name).Trim();
            return string.IsNullOrEmpty(s) ? name : s;
        }

        /// <summary>Обновить подпись выбранного устройства в кнопке fullscreen.</summary>
        private void UpdateDeviceLabel()
        {
            if (TxtFsDevice == null) return;
            // A null OutputDevice means the Windows default device is in use, and it gets its own
            // label.
            var dev = _vm.AudioService.OutputDevice;
            TxtFsDevice.Text = dev != null ? ShortDeviceName(dev.Name) : "Системное";
        }

        /// <summary>
        /// Заполнить оверлей всеми устройствами Windows с текущим выбором.
        /// Устройства перечисляются заново при каждом открытии — без кэша.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDeviceListAsync()
        {
            if (FsDeviceList == null) return;
            // The list is rebuilt from scratch on every call. Each row's click handler calls this
            // method again, so the selected highlight moves to the new choice.
            FsDeviceList.Children.Clear();
            if (FsDeviceRing != null) FsDeviceRing.IsActive = true;

            // The await resumes on the UI thread's synchronization context, so the Children edits
            // below stay on the UI thread.
            var devices = await AudioDeviceService.GetOutputDevicesAsync();

            if (FsDeviceRing != null) FsDeviceRing.IsActive = false;
            // A null or empty id marks the system-default row as selected.
            var currentId = _vm.AudioService.OutputDevice?.Id;

            // "Системное" (пусто/default) — выбор устройства по умолчанию Windows
            FsDeviceList.Children.Add(BuildDeviceRow(
                "Системное устройство", "По умолчанию Windows",
                selected: string.IsNullOrEmpty(currentId),
                onClick: async () =>
                {
                    // Passing null switches playback back to the Windows default. The label and
                    // the list are refreshed only after the switch completes.
                    await _vm.AudioService.SetOutputDeviceAsync(null);
                    UpdateDeviceLabel();
                    await LoadDeviceListAsync();
                }));

            foreach (var d in devices)
            {
                var dev = d;
                // Selection is matched by device Id, not by display name, so two devices with the
                // same short name stay distinct.
                FsDeviceList.Children.Add(BuildDeviceRow(
                    ShortDeviceName(dev.Name), dev.Name,
                    selected: dev.Id == currentId,
                    onClick: async () =>
                    {
                        await _vm.AudioService.SetOutputDeviceAsync(dev);
                        UpdateDeviceLabel();
                        await LoadDeviceListAsync();
                    }));
            }

            // With no devices, the list still holds the system-default row, followed by a grey
            // notice.
            if (devices.Count == 0)
            {
                FsDeviceList.Children.Add(new TextBlock
                {
                    Text = "Устройства не найдены",
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136)),
                    FontSize = 12,
                    Margin = new Thickness(8, 6, 8, 6)
                });
            }
        }

        /// <summary>
        /// Builds a three-column row: a 26 px icon column, a star-sized column for the title and
        /// subtitle, and an auto column for the checkmark. A selected row gets a translucent white
        /// background (alpha 0x20) and a white icon; other rows are fully transparent with a grey
        /// icon.
        /// </summary>
        private UIElement BuildDeviceRow(string title, string subtitle,
                                         bool selected, Func<Task> onClick)
        {
            var white = Microsoft.UI.Colors.White;
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(
                    selected ? Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)
                             : Color.FromArgb(0x00, 0x00, 0x00, 0x00)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                BorderThickness = new Thickness(0)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Controls.SfIcon
            {
                Symbol = Controls.SfSymbol.SpeakerWave2,
                Size = 15,
                Foreground = new SolidColorBrush(selected
                    ? white
                    : Color.FromArgb(255, 190, 190, 195)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1.0, Margin = new Thickness(4, 0, 0, 0) };
            texts.Children.Add(new TextBlock
            {
                Text = title,
                // выбранный — белым, так же как иконка (а не цветом акцента)
                Foreground = new SolidColorBrush(selected ? white : Microsoft.UI.Colors.White),
                FontSize = 13.5,
                FontWeight = FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            texts.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 128, 128, 132)),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            // Only the selected row gets a checkmark. On other rows the Auto column has no content
            // and takes no width.
            if (selected)
            {
                var check = new Controls.SfIcon
                {
                    Symbol = Controls.SfSymbol.Checkmark,
                    Size = 13,
                    Foreground = new SolidColorBrush(white),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }

            btn.Content = grid;
            // The handler awaits the row's action, so any follow-up inside it, such as rebuilding
            // the list, runs after the device switch finishes.
            btn.Click += async (s, e) => await onClick();
            return btn;
        }

        #endregion

        #region Context-menu icon helper (SoundyIcon font, local service)

        /// <summary>
        /// Wraps SfIcon.CreateIconElement for context-menu items. Setting danger to true uses a red
        /// brush; otherwise a light grey one is used.
        /// </summary>
        private static Microsoft.UI.Xaml.Controls.IconElement MenuIcon(
            Controls.SfSymbol symbol, bool danger = false)
            => Controls.SfIcon.CreateIconElement(symbol, new SolidColorBrush(danger
                ? Color.FromArgb(255, 235, 90, 90)
                : Color.FromArgb(255, 214, 214, 220)));

        #endregion

        #region First-run onboarding

        /// <summary>Появляется поверх полностью загруженного приложения (фоновый WebView прогрет).</summary>
        public async void ShowOnboardingIfNeeded()
        {
            // Because this is async void, everything is wrapped in try/catch so a failure here is
            // swallowed and cannot reach the dispatcher as an unhandled exception.
            try
            {
                if (SettingsService.Settings.OnboardingCompleted) return;   // уже проходил — без анимаций

                OnboardingOverlay.Visibility = Visibility.Visible;
                FadeElement(OnboardingOverlay, 0, 1.0, 400);
                // The form opens in register mode when AuthService reports no stored account, and
                // in sign-in mode otherwise.
                SetAuthMode(!AuthService.HasAccount);

                // бэнд-интро и живой фон — WebView внутри стартового окна
                await InitOnbWebAsync(OnbIntroWeb, "hello_intro.html", Color.FromArgb(255, 6, 6, 7));
                // Only the intro WebView is awaited. The background one loads in parallel, and the
                // welcome timer starts right after the intro navigation is issued.
                _ = InitOnbWebAsync(OnbBgWeb, "authbg.html", Color.FromArgb(255, 6, 6, 7));
                StartWelcomeSequence();
            }
            catch { }
        }

        /// <summary>
        /// CoreWebView2 is only non-null after EnsureCoreWebView2Async completes, so the settings
        /// must come after it. A missing file or any exception leaves the WebView blank on its
        /// background colour.
        /// </summary>
        private async Task InitOnbWebAsync(WebView2 wv, string file, Color bg)
        {
            try
            {
                await wv.EnsureCoreWebView2Async();
                wv.CoreWebView2.Settings.IsWebMessageEnabled = false;
                wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                wv.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                wv.DefaultBackgroundColor = bg;
                var path = Models.AppConfig.GetProjectPath(
                    "wwwroot", "assets", "animations", file);
                if (File.Exists(path))
                    wv.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
            }
            catch { }
        }

        /// <summary>
        /// «Привет!» по центру → затухает, затем на живом фоне выезжает
        /// блок входа (или сразу настройка, если вход уже выполнен).
        /// </summary>
        private void StartWelcomeSequence()
        {
            OnbWelcome.Visibility = Visibility.Visible;
            OnbWelcome.Opacity = 1;
            OnbAuth.Visibility = Visibility.Collapsed;
            OnbSetup.Visibility = Visibility.Collapsed;                 // первый запуск — только окно входа

            // Stopping the previous timer before replacing it keeps a repeated call from firing
            // two phase transitions.
            _onbWelcomeTimer?.Stop();
            // The greeting stays for 6200 ms, then fades over 420 ms. A 440 ms timer, ending 20 ms
            // after the fade, collapses it, for about 6.64 s in total.
            _onbWelcomeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(6200) };
            _onbWelcomeTimer.Tick += (s, e) =>
            {
                // The timer is one-shot: it is stopped on its first tick.
                _onbWelcomeTimer?.Stop();
                FadeElement(OnbWelcome, 1.0, 0.0, 420);                  // мягкое исчезновение
                var retire = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(440) };
                retire.Tick += (a, b) =>
                {
                    retire.Stop();
                    // The phase is chosen when this timer fires, not at start, so a sign-in that
                    // completes during the greeting skips the form.
                    OnbWelcome.Visibility = Visibility.Collapsed;        // холст больше не прячет сцену
                    // уже вошёл — сразу к настройке, без окна входа
                    if (AuthService.IsSignedIn) GoToSetupPhase();
                    else GoToAuthPhase();
                };
                retire.Start();
            };
            _onbWelcomeTimer.Start();
        }

        /// <summary>
        /// The background WebView fades in over 600 ms while the form's translate moves from Y = 26
        /// to 0 and its opacity goes to 1, both over 480 ms.
        /// </summary>
        private void GoToAuthPhase()
        {
            FadeElement(OnbBgWeb, 0.0, 1.0, 600);                        // фон мягко оживает
            OnbAuth.Visibility = Visibility.Visible;
            if (OnbAuthT != null)
            {
                OnbAuthT.Y = 26;                                         // выдвижной блок — плавно вверх
                AnimateDouble(OnbAuthT, "Y", 0, 480);
            }
            FadeElement(OnbAuth, 0, 1.0, 480);
        }

        #region Account choice (server accounts)

        /// <summary>Переключает форму входа/регистрации: имя нужно только при регистрации.</summary>
        private void SetAuthMode(bool register)
        {
            // _onbRegister is read by OnbPrimary_Click and flipped by OnbToggleMode_Click. Every
            // text part is null-checked so this can run before the overlay's template parts exist.
            _onbRegister = register;
            if (OnbNameRow != null) OnbNameRow.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            if (OnbAuthTitle != null) OnbAuthTitle.Text = register ? "Создать аккаунт" : "С возвращением";
            if (OnbAuthSubtitle != null) OnbAuthSubtitle.Text = register
                ? "Регистрация займёт пару секунд"
                : "Войдите в свой аккаунт";
            if (OnbToggleText != null) OnbToggleText.Text = register
                ? "Уже есть аккаунт? войти"
                : "Нет аккаунта? регистрация";
            // Clearing the error keeps a message from the other mode from lingering after a
            // switch.
            if (OnbError != null) OnbError.Visibility = Visibility.Collapsed;
        }

        private void OnbToggleMode_Click(object sender, RoutedEventArgs e) =>
            SetAuthMode(!_onbRegister);

        private void OnbPrimary_Click(object sender, RoutedEventArgs e)
        {
            var email = OnbEmail.Text?.Trim() ?? "";
            var name = OnbName.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
                name = email.Contains("@") ? email.Split('@')[0] : "Слушатель";
            // The task is fire-and-forget. Repeated clicks are stopped by the _onbBusy check
            // inside DoServerAuthAsync.
            _ = DoServerAuthAsync(email, OnbPassword.Password ?? "", name, _onbRegister);
        }

        private void OnbPassword_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter in the password box submits through the same path as the button. Handled stops
            // the key from routing further.
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                OnbPrimary_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// The guest path skips authentication and goes straight to the post-login transition.
        /// </summary>
        private void OnbGuest_Click(object sender, RoutedEventArgs e) => GoToSetupPhase();

        private async Task DoServerAuthAsync(string email, string password,
                                             string displayName, bool register)
        {
            // _onbBusy is set and cleared on the UI thread, so a click that arrives while a
            // request is awaited returns here immediately.
            if (_onbBusy) return;

            // локальные проверки — до любых запросов к серверу
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@") || !email.Contains("."))
            {
                // The check only requires '@' and '.' somewhere in the text, so "a.b@c" passes.
                // Server-side rejections come back as InvalidEmail and are mapped below.
                ShowOnbError("Введите корректный email"); return;
            }
            if (password.Length < 6)
            {
                // password.Length counts UTF-16 code units, so six such units is the minimum
                // before any request is sent.
                ShowOnbError("Пароль — минимум 6 символов"); return;
            }

            // From here on, every exit must restore the spinner, the arrow and _onbBusy. The
            // cancel branch and the block after the auth call both do this.
            _onbBusy = true;
            OnbError.Visibility = Visibility.Collapsed;
            OnbRing.Visibility = Visibility.Visible;
            OnbRing.IsActive = true;
            if (OnbArrow != null) OnbArrow.Visibility = Visibility.Collapsed;

            var code = "";
            if (register)
            {
                var (sentOk, sentMsg, alreadySent) = await AuthService.SendRegisterCodeAsync(email);
                // sentOk with alreadySent false registers right away with an empty code. sentOk
                // with alreadySent true prompts for the emailed code. A failed send skips the
                // prompt and falls through to the error.
                if (!sentOk || alreadySent)
                {
                    // A null result from the prompt is treated as the user abandoning
                    // registration.
                    var entered = sentOk ? await PromptEmailCodeAsync(email) : null;
                    if (entered == null)
                    {
                        OnbRing.IsActive = false; OnbRing.Visibility = Visibility.Collapsed;
                        if (OnbArrow != null) OnbArrow.Visibility = Visibility.Visible;
                        _onbBusy = false;
                        // An error is shown only when sending failed; a cancelled prompt returns
                        // silently.
                        if (!sentOk) ShowOnbError(sentMsg ?? "Не удалось отправить код");
                        return;          // отказ от кода / сбой отправки
                    }
                    code = entered;
                }
            }

            var (result, msg) = register
                ? await AuthService.RegisterAsync(email, password, displayName, code)
                : await AuthService.SignInAsync(email, password);

            // The busy state is cleared before branching, so both success and failure leave the
            // form usable.
            OnbRing.IsActive = false;
            OnbRing.Visibility = Visibility.Collapsed;
            if (OnbArrow != null) OnbArrow.Visibility = Visibility.Visible;
            _onbBusy = false;

            if (result == AuthResult.Ok)
            {
                GoToSetupPhase();
                return;
            }

            // Known results map to fixed messages. Any other result shows the server's message, or
            // a generic retry text if there is none.
            string text = result switch
            {
                AuthResult.WrongPassword => "Неверный email или пароль",
                AuthResult.AlreadyExists => "Такой аккаунт уже есть — нажмите «Войти»",
                AuthResult.InvalidEmail => "Некорректный email",
                AuthResult.WeakPassword => "Пароль — минимум 6 символов",
                AuthResult.Network => "Нет связи с сервером Soundy",
                _ => msg ?? "Не удалось войти, попробуйте ещё раз"
            };
            ShowOnbError(text);
        }

        #endregion

        /// <summary>
        /// Переход после входа: форма уходит вниз, по центру проявляется приветствие,
        /// затем оверлей закрывается.
        /// </summary>
        private async void GoToSetupPhase()
        {
            // 1) старое окно съезжает ВНИЗ И ИСЧЕЗАЕТ — плавно, без скачка
            FadeElement(OnbAuth, 1.0, 0.0, 420);
            // The form slides down to Y = 50 while fading out over 420 ms, instead of jumping
            // away.
            AnimateDouble(OnbAuthT, "Y", 50, 420);

            // 2) ТИХИЙ автовход в фоне — вход уже в пути, пока форма уходит
            bool already = AuthService.IsSignedIn;
            // The enqueued lambda runs later on the dispatcher, so linking, cached sign-in and
            // sync do not hold up this method's animation. already is captured before this so the
            // delay below can be skipped.
            DispatcherQueue.TryEnqueue(async () =>
            {
                AuthService.LinkEmailIfSignedIn();     // только привязка почты (быстро)
                // Short-circuit: SignInCachedAsync is awaited only when no sign-in has happened
                // yet.
                var restore = AuthService.IsSignedIn   // уже вход В ЭТОТ запуск
                    || await AuthService.SignInCachedAsync();
                // настройки переносим только счёт на этом устройстве: данные
                // сохранены на сервере, при обычном входе так и задумано
                if (restore && SettingsService.IsCurrentAccountLinked())
                {
                    // Sync failures are swallowed, and MarkCurrentAccount still runs afterwards.
                    try { await SyncService.SyncNowAsync(); } catch { }
                    AuthService.MarkCurrentAccount();
                }
            });
            // The delay applies only when the user was not already signed in. The queued work is
            // not awaited, so it can still be running after the overlay closes.
            if (!already) await Task.Delay(1000);   // тихий вход — ~1 с

            OnbAuth.Visibility = Visibility.Collapsed;

            // 3) «HELLO!» и «ПРИВЕТ!» проявляются по центру
            OnbWelcome.Visibility = Visibility.Visible;
            OnbWelcome.Opacity = 0;
            FadeElement(OnbWelcome, 0, 1.0, 650);
            // The core element shrinks to 0.22 × 0.05 of its size while OnbCore fades out over 680
            // ms.
            AnimateDouble(OnbCoreT, "ScaleX", 0.22, 650);   // выпрямиться в полоску
            AnimateDouble(OnbCoreT, "ScaleY", 0.05, 650);
            FadeElement(OnbCore, 1, 0.0, 680);

            // 4) оверлей скрывается, онбординг отмечается пройденным
            OnboardingOverlay.Visibility = Visibility.Collapsed;
            // Persisting OnboardingCompleted makes ShowOnboardingIfNeeded return at its first
            // check on later launches. Save failures are ignored.
            try { SettingsService.Settings.OnboardingCompleted = true; SettingsService.Save(); } catch { }
        }

        private void FinishOnboarding()
        {
            // Stopping the welcome timer keeps its pending transition from firing after the
            // overlay is gone.
            _onbWelcomeTimer?.Stop();
            try { SettingsService.Settings.OnboardingCompleted = true; SettingsService.Save(); } catch { }
            FadeElement(OnboardingOverlay, 1.0, 0.0, 500);
            // The 520 ms timer ends 20 ms after the 500 ms fade, so the overlay is collapsed and
            // both WebViews are closed only once it is invisible.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                OnboardingOverlay.Visibility = Visibility.Collapsed;
                try { OnbIntroWeb?.Close(); } catch { }   // WebView2-процесс этому холсту не нужен
                try { OnbBgWeb?.Close(); } catch { }
            };
            t.Start();
        }

        #endregion

        /// <summary>Контекстное меню трека при правом клике по плашке в углу.</summary>
        private void PlayerPill_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            var track = _vm.CurrentTrack;
            // A menu needs both a current track and an element to anchor to; otherwise the tap is
            // left unhandled.
            if (track == null || !(sender is FrameworkElement anchor)) return;
            // The menu opens at the tap point relative to the anchor. The callback refreshes the
            // user's playlists after a menu action.
            TrackContextMenuService.Show(anchor, e.GetPosition(anchor), track,
                null, () => UpdateUserPlaylists());
            // Handled stops parent elements from also reacting to the same right tap.
            e.Handled = true;
        }

        /// <summary>Лиричная панель на весь экран: плавное проявление вместо моргания.</summary>
        private void AnimateLyricsEntrance()
        {
            // Fades opacity from 0 to 1 over 450 ms and, when the translate exists, slides Y from
            // 40 to 0 over 500 ms, both with cubic ease-out in one storyboard. Because From is
            // set, the panel jumps to transparent and offset at the start. Any exception is
            // swallowed and leaves the panel as it was.
            if (FsLyricsPanel == null) return;
            try
            {
                var sb = new Storyboard();

                var fade = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(450),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(fade, FsLyricsPanel);
                Storyboard.SetTargetProperty(fade, "Opacity");

                if (Trans_FsLyricsPanel != null)
                {
                    var slide = new DoubleAnimation
                    {
                        From = 40,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(500),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(slide, Trans_FsLyricsPanel);
                    Storyboard.SetTargetProperty(slide, "Y");
                    sb.Children.Add(slide);
                }

                sb.Children.Add(fade);
                sb.Begin();
            }
            catch { }
        }
    }
}
