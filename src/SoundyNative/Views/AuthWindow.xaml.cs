/*
 * Runs a three-mode form in one window. SetMode resets which fields are visible and clears the
 * two-step flag. In Register and Reset modes, the first press of the primary button only asks for
 * an email code; on success it shows the code and password fields, and the second press submits
 * the code with the other fields. Sign-in submits at once. Errors appear in the status line, and
 * success raises Authenticated and closes the window.
 */
using System;
using Microsoft.UI.Xaml;
using SoundyNative.Services;

namespace SoundyNative.Views;

/// <summary>
/// Окно входа в аккаунт Soundy: вход по почте и паролю, регистрация с кодом из письма
/// и сброс пароля по коду. После успешного входа поднимает <see cref="Authenticated"/> и закрывается.
/// </summary>
public sealed partial class AuthWindow : Window
{
    private enum Mode { SignIn, Register, Reset }

    private Mode _mode = Mode.SignIn;
    /// <summary>
    /// Set once a code request succeeds, and decides whether the next primary press asks for a code
    /// or submits. Every mode switch clears it, so coming back to a mode needs a new code.
    /// </summary>
    private bool _codeSent;

    public event EventHandler? Authenticated;

    public AuthWindow()
    {
        this.InitializeComponent();
        Title = "Soundy";
        TxtEmail.Text = AuthService.LastUsedEmail ?? "";
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;
        _codeSent = false;
        TxtTitle.Text = mode switch { Mode.Register => "Регистрация", Mode.Reset => "Сброс пароля", _ => "Вход в Soundy" };
        TxtName.Visibility = mode == Mode.Register ? Visibility.Visible : Visibility.Collapsed;
        TxtPassword.PlaceholderText = mode == Mode.Reset ? "Новый пароль" : "Пароль";
        // Reset hides the password until a code is sent, while Register shows it from the start,
        // so the user can fill it in during the first step.
        TxtPassword.Visibility = mode == Mode.Reset ? Visibility.Collapsed : Visibility.Visible;
        TxtCode.Visibility = Visibility.Collapsed;
        BtnPrimary.Content = mode == Mode.SignIn ? "Войти" : "Получить код";
        BtnModeSignIn.Visibility = mode == Mode.SignIn ? Visibility.Collapsed : Visibility.Visible;
        BtnModeRegister.Visibility = mode == Mode.Register ? Visibility.Collapsed : Visibility.Visible;
        BtnModeReset.Visibility = mode == Mode.Reset ? Visibility.Collapsed : Visibility.Visible;
        ShowStatus(null);
    }

    private void ModeSignIn_Click(object sender, RoutedEventArgs e) => SetMode(Mode.SignIn);
    private void ModeRegister_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Register);
    private void ModeReset_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Reset);

    private void ShowStatus(string? text)
    {
        TxtStatus.Text = text ?? "";
        TxtStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmail.Text.Trim();
        // Disabled for the whole request so it can't be pressed twice. The finally block enables
        // it again on every path, including early returns and exceptions.
        BtnPrimary.IsEnabled = false;
        try
        {
            if (_mode != Mode.SignIn && !_codeSent)
            {
                var (ok, message) = _mode == Mode.Register
                    ? await SendRegisterCode(email)
                    : await AuthService.SendPasswordResetCodeAsync(email);
                ShowStatus(message);
                // On failure the flag stays false, so the next press asks for a code again.
                if (!ok) return;
                _codeSent = true;
                TxtCode.Visibility = Visibility.Visible;
                TxtPassword.Visibility = Visibility.Visible;
                BtnPrimary.Content = _mode == Mode.Register ? "Зарегистрироваться" : "Сменить пароль";
                return;
            }

            // In Register and Reset modes this is reached only on the second press, after a code
            // was sent.
            var (result, error) = _mode switch
            {
                Mode.Register => await AuthService.RegisterAsync(email, TxtPassword.Password, TxtName.Text.Trim(), TxtCode.Text.Trim()),
                Mode.Reset => await AuthService.ResetPasswordAsync(email, TxtCode.Text.Trim(), TxtPassword.Password),
                _ => await AuthService.SignInAsync(email, TxtPassword.Password),
            };
            if (result != AuthResult.Ok)
            {
                // A non-null error from AuthService wins, and the switch is only a fallback.
                // InvalidCode and CodeExpired share one text, and any result not listed gets the
                // generic text.
                ShowStatus(error ?? result switch
                {
                    AuthResult.WrongPassword => "Неверный email или пароль",
                    AuthResult.UserNotFound => "Аккаунт не найден",
                    AuthResult.AlreadyExists => "Такой аккаунт уже есть",
                    AuthResult.InvalidEmail => "Некорректный email",
                    AuthResult.WeakPassword => "Слишком простой пароль",
                    AuthResult.InvalidCode or AuthResult.CodeExpired => "Неверный или устаревший код",
                    AuthResult.Network => "Нет связи с сервером Soundy",
                    _ => "Не удалось войти, попробуйте ещё раз",
                });
                return;
            }
            Authenticated?.Invoke(this, EventArgs.Empty);
            // Subscribers run synchronously before the window closes.
            Close();
        }
        finally { BtnPrimary.IsEnabled = true; }
    }

    /// <summary>
    /// Reduces the three-value reply of SendRegisterCodeAsync to the two-value shape of
    /// SendPasswordResetCodeAsync, so both fit one conditional expression; the third value is
    /// dropped.
    /// </summary>
    private static async System.Threading.Tasks.Task<(bool Ok, string Message)> SendRegisterCode(string email)
    {
        var (ok, message, _) = await AuthService.SendRegisterCodeAsync(email);
        return (ok, message);
    }
}
