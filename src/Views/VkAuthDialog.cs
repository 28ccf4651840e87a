/*
 * Builds a modal VK Music sign-in dialog and runs a multi-step login against VkAuthService from
 * the primary button handler. Each press reads the fields and calls the service method for the
 * current phase. It then either lets the dialog close or cancels the close and reveals a code
 * field, a captcha image or error text. The phase and captcha id live in local variables captured
 * by the handler across presses, so login and password are resent with every step.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Services;
using System;
using System.Threading.Tasks;
using Windows.UI;


namespace SoundyNative.Views;

/// <summary>
/// Диалог входа в Vk Музыку. Каскад форм: сначала логин+пароль,
/// затем при необходимости код подтверждения (из приложения или по СМС),
/// на капчу — картинка и поле ввода.
/// </summary>
public static class VkAuthDialog
{
	public static async Task<bool> ShowAsync(XamlRoot xamlRoot)
	{
		TextBox loginBox;
		PasswordBox passwordBox;
		TextBox challengeBox;
		TextBlock challengeHeader;
		Image captchaImage;
		TextBlock errorText;
		TextBlock infoText;
		ContentDialog dialog;
		// Holds "password", "2fa" or "captcha"; any value other than the last two goes to
		// SignInAsync. Once a challenge sets it, nothing in this dialog resets it, so later
		// presses keep submitting to that challenge.
		string phase = "password";
		string? captchaSid = null;
		// Set only by the Ok branch and read after the dialog closes, so closing with the cancel
		// button returns false.
		bool success = false;

		loginBox = new TextBox { PlaceholderText = "Телефон или email", Header = "Vk логин", Margin = new Thickness(0, 4, 0, 0) };
		passwordBox = new PasswordBox { PlaceholderText = "Пароль от vk", Header = "Пароль", Margin = new Thickness(0, 12, 0, 0) };
		errorText = new TextBlock { Foreground = new SolidColorBrush(Color.FromArgb(255, 240, 90, 90)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
		infoText = new TextBlock { Foreground = new SolidColorBrush(Color.FromArgb(255, 170, 170, 175)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };

		challengeHeader = new TextBlock { Foreground = new SolidColorBrush(Colors.White), FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
		challengeBox = new TextBox { PlaceholderText = "Код", Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
		captchaImage = new Image { MaxHeight = 60, Stretch = Stretch.Uniform, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

		// Child order is the vertical layout: challenge controls sit between the password and the
		// messages and stay collapsed until a challenge arrives.
		var stack = new StackPanel { Width = 340 };
		stack.Children.Add(loginBox);
		stack.Children.Add(passwordBox);
		stack.Children.Add(challengeHeader);
		stack.Children.Add(captchaImage);
		stack.Children.Add(challengeBox);
		stack.Children.Add(errorText);
		stack.Children.Add(infoText);

		dialog = new ContentDialog
		{
			Title = "подключить vk музыка",
			Content = stack,
			PrimaryButtonText = "войти",
			CloseButtonText = "отмена",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = xamlRoot,
		};

		dialog.PrimaryButtonClick += async (_, args) =>
		{
			// The deferral holds the dialog open while the awaited call decides args.Cancel; the
			// finally block completes it even if a service call throws.
			var deferral = args.GetDeferral();
			try
			{
				errorText.Visibility = Visibility.Collapsed;
				infoText.Visibility = Visibility.Collapsed;
				// Blocks a second press from starting a parallel request while one is in flight.
				dialog.IsPrimaryButtonEnabled = false;

				var login = loginBox.Text.Trim();
				// The password is sent untrimmed, unlike the login and the code.
				var password = passwordBox.Password;
				var code = challengeBox.Text.Trim();

				VkAuthResult result;
				switch (phase)
				{
					case "2fa":
						result = await VkAuthService.SubmitTwoFactorAsync(login, password, code);
						break;
					case "captcha":
						// A missing captcha id is sent as an empty string.
						result = await VkAuthService.SubmitCaptchaAsync(login, password, captchaSid ?? "", code);
						break;
					default:
						result = await VkAuthService.SignInAsync(login, password);
						break;
				}

				switch (result.Outcome)
				{
					case VkAuthOutcome.Ok:
						success = true;
						break;

					case VkAuthOutcome.NeedTwoFactor:
						phase = "2fa";
						// Cancelling keeps the dialog open for the code; only the Ok branch leaves
						// Cancel false, which lets the dialog close.
						args.Cancel = true;
						// "2fa_app" gives the authenticator prompt; any other type gives the SMS
						// prompt, with " на " and the mask appended when PhoneMask is non-empty.
						challengeHeader.Text = result.ValidationType == "2fa_app"
							? "Введите код из приложения-аутентификатора"
							: "Введите код из СМС" + (string.IsNullOrEmpty(result.PhoneMask) ? "" : " на " + result.PhoneMask);
						challengeHeader.Visibility = Visibility.Visible;
						challengeBox.PlaceholderText = "Код подтверждения";
						challengeBox.Text = "";
						challengeBox.Visibility = Visibility.Visible;
						challengeBox.Focus(FocusState.Programmatic);
						break;

					case VkAuthOutcome.NeedCaptcha:
						phase = "captcha";
						args.Cancel = true;
						captchaSid = result.CaptchaSid;
						challengeHeader.Text = "Введите символы с картинки";
						challengeHeader.Visibility = Visibility.Visible;
						// The picture appears only for an absolute URI; otherwise just the input
						// field is shown.
						if (!string.IsNullOrEmpty(result.CaptchaImg) && Uri.TryCreate(result.CaptchaImg, UriKind.Absolute, out var captchaUri))
						{
							captchaImage.Source = new BitmapImage(captchaUri);
							captchaImage.Visibility = Visibility.Visible;
						}
						challengeBox.PlaceholderText = "Символы с картинки";
						challengeBox.Text = "";
						challengeBox.Visibility = Visibility.Visible;
						challengeBox.Focus(FocusState.Programmatic);
						break;

					case VkAuthOutcome.FloodControl:
						args.Cancel = true;
						errorText.Text = "Vk временно ограничил вход с этого ip. попробуй ещё раз через час.";
						errorText.Visibility = Visibility.Visible;
						break;

					case VkAuthOutcome.TransportError:
						args.Cancel = true;
						// A message from the service takes precedence over the fallback text.
						errorText.Text = string.IsNullOrEmpty(result.Message) ? "Не удалось подключиться к vk" : result.Message;
						errorText.Visibility = Visibility.Visible;
						break;

					default:
						args.Cancel = true;
						errorText.Text = string.IsNullOrEmpty(result.Message) ? "Неверный логин или пароль" : result.Message;
						errorText.Visibility = Visibility.Visible;
						break;
				}
			}
			finally
			{
				dialog.IsPrimaryButtonEnabled = true;
				deferral.Complete();
			}
		};

		// Returns once the dialog closes, either after an Ok result or through the cancel button.
		await dialog.ShowAsync();
		return success;
	}
}
