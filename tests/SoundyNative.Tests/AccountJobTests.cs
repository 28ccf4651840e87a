using System.Text.Json;
using System.Text.Json.Nodes;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

/// <summary>VK, SoundCloud and Soundy accounts, the onboarding sign-in path and the creator console.</summary>
public class AccountJobTests
{
    [Fact]
    public async Task VkSignIn_AnswersEachOutcomeTheDialogHandles()
    {
        using var server = new LocalServer(r =>
        {
            var body = r.Body;
            // Checked first because a captcha or code follow-up may still carry the password, and
            // it must get the token.
            if (body.Contains("\"captchaKey\":\"ok\"") || body.Contains("\"code\":\"123456\"")) return (200, """{"token":"vk-token","name":"Ann VK"}""");
            if (body.Contains("\"password\":\"2fa\"")) return (200, """{"error":"need_validation","validationType":"2fa_sms","phoneMask":"+7***12"}""");
            if (body.Contains("\"password\":\"robot\"")) return (200, """{"error":"need_captcha","captchaSid":"sid1","captchaImg":"https://vk/c.png"}""");
            if (body.Contains("\"password\":\"flood\"")) return (429, """{"error":"flood_control"}""");
            if (body.Contains("\"password\":\"down\"")) return (502, "Bad gateway");
            return (401, """{"error":"invalid_credentials","message":"Неверный пароль"}""");
        });
        MusicApiService.BaseUrl = server.Url;
        // The sign-out runs before subscribing, so it is not counted in changes.
        VkAuthService.SignOut();
        int changes = 0;
        Action onChange = () => changes++;
        VkAuthService.StateChanged += onChange;
        try
        {
            var twoFactor = await VkAuthService.SignInAsync("ann", "2fa");
            Assert.Equal((VkAuthOutcome.NeedTwoFactor, "2fa_sms", "+7***12"), (twoFactor.Outcome, twoFactor.ValidationType, twoFactor.PhoneMask));
            var captcha = await VkAuthService.SignInAsync("ann", "robot");
            Assert.Equal((VkAuthOutcome.NeedCaptcha, "sid1"), (captcha.Outcome, captcha.CaptchaSid));
            Assert.Equal(VkAuthOutcome.FloodControl, (await VkAuthService.SignInAsync("ann", "flood")).Outcome);
            Assert.Equal(VkAuthOutcome.TransportError, (await VkAuthService.SignInAsync("ann", "down")).Outcome);
            var wrong = await VkAuthService.SignInAsync("ann", "bad");
            Assert.Equal((VkAuthOutcome.InvalidCredentials, "Неверный пароль"), (wrong.Outcome, wrong.Message));
            Assert.False(VkAuthService.IsConnected);

            Assert.Equal(VkAuthOutcome.Ok, (await VkAuthService.SubmitTwoFactorAsync("ann", "2fa", "123456")).Outcome);
            Assert.Equal(("vk-token", "Ann VK", true), (VkAuthService.Token, VkAuthService.DisplayName, VkAuthService.IsConnected));
            Assert.Equal(VkAuthOutcome.Ok, (await VkAuthService.SubmitCaptchaAsync("ann", "robot", "sid1", "ok")).Outcome);
            VkAuthService.SignOut();
            Assert.False(VkAuthService.IsConnected);
            // Three changes: the two successful submissions and the final sign-out. The failed
            // attempts raise nothing.
            Assert.Equal(3, changes);
        }
        finally { VkAuthService.StateChanged -= onChange; }
    }

    [Fact]
    public async Task SoundCloudAccount_StatusLinkWaitAndImportWithoutALibrary()
    {
        int polls = 0;
        // GetStatusAsync takes poll 1, and WaitForLinkAsync sees false on poll 2 and linked on
        // poll 3.
        using var server = await SocialJobTests.SignedInServerAsync(r => (r.Method, r.PathAndQuery) switch
        {
            ("GET", "/api/soundcloud/account") => ++polls < 3 ? (200, """{"linked":false}""") : (200, """{"linked":true,"username":"ann_sc"}"""),
            ("POST", "/api/soundcloud/link") => (503, """{"message":"SoundCloud недоступен"}"""),
            _ => null,
        });
        // A short interval keeps WaitForLinkAsync from slowing the test.
        SoundCloudAccount.LinkPollInterval = TimeSpan.FromMilliseconds(10);

        Assert.False((await SoundCloudAccount.GetStatusAsync()).Linked);
        Assert.Equal((false, "SoundCloud недоступен"), await SoundCloudAccount.StartLinkAsync());
        var linked = await SoundCloudAccount.WaitForLinkAsync();
        Assert.Equal("ann_sc", linked!.Username);
        // With no library loaded, the import reports zero counts and a reason instead of throwing.
        Assert.Equal((0, 0, "Медиатека ещё не готова"), await SoundCloudAccount.ImportAsync());
    }

    [Fact]
    public async Task SoundySignIn_OnboardingPathRestoresTheSessionAndLinksThisDevicesSettings()
    {
        using var server = new LocalServer(r => r.PathAndQuery switch
        {
            "/api/auth/login" when r.Body.Contains("wrong") => (401, """{"error":"credentials","message":"Неверный пароль"}"""),
            "/api/auth/login" when r.Body.Contains("banned") => (403, """{"error":"banned"}"""),
            "/api/auth/login" => (200, """{"token":"tok","user":{"id":"acc-1","email":"a@b.c","name":"A","role":"owner"}}"""),
            "/api/me" => (200, """{"user":{"id":"acc-1","email":"a@b.c","name":"A","role":"owner"}}"""),
            _ => (404, "{}"),
        });
        AuthService.Api = server.Url + "/api";
        AuthService.SignOut();
        SettingsService.Settings.LinkedAccountId = "";

        // Before any sign-in there is no cached session, so this must be false.
        Assert.False(await AuthService.SignInCachedAsync());
        Assert.Equal((AuthResult.WrongPassword, "Неверный пароль"), await AuthService.SignInAsync("a@b.c", "wrong"));
        Assert.Equal(AuthResult.Banned, (await AuthService.SignInAsync("a@b.c", "banned")).Result);
        Assert.Equal(AuthResult.Ok, (await AuthService.SignInAsync("a@b.c", "right")).Result);
        Assert.True(AuthService.IsCreator);
        Assert.True(await AuthService.SignInCachedAsync());
        // The cached sign-in's last request carries the token from the login response.
        Assert.Equal("tok", server.Requests.Last().Token);

        Assert.True(SettingsService.IsCurrentAccountLinked());
        AuthService.MarkCurrentAccount();
        Assert.Equal("acc-1", SettingsService.Settings.LinkedAccountId);
        SettingsService.Settings.LinkedAccountId = "someone-else";
        Assert.False(SettingsService.IsCurrentAccountLinked());
        // Settings are shared by all tests, so the linked account is reset.
        SettingsService.Settings.LinkedAccountId = "";
    }

    [Fact]
    public async Task CreatorConsole_RolePresetAndBanReachTheServerForTheChosenUser()
    {
        using var server = await SocialJobTests.SignedInServerAsync(r => r.PathAndQuery == "/api/admin/users/u2" ? (200, "{}") : null);
        // The console's list, as RefreshAdminUsersAsync fills it from GET /admin/users.
        var ann = AuthService.ParseUser(JsonNode.Parse("""{"id":"u2","email":"ann@soundy.test","name":"Ann","role":"user"}""")!)!;
        // The private list is filled directly so the calls below find the user without a GET
        // /admin/users.
        Reflect.Set(typeof(AuthService), "_adminUsers", new List<UserAccount> { ann });
        // The admin calls are not awaited by the test, so this polls the recorded requests until
        // the count is reached. The 5-second WaitAsync bounds the polling.
        async Task<JsonElement> NextPost(int count)
        {
            while (server.Requests.Count(r => r.PathAndQuery == "/api/admin/users/u2") < count) await Task.Delay(20);
            return JsonDocument.Parse(server.Requests.Where(r => r.PathAndQuery == "/api/admin/users/u2").Last().Body).RootElement;
        }

        // The upper-case email still finds the user, so the lookup ignores case.
        AuthService.ApplyRolePreset("ANN@soundy.test", "Модератор");
        Assert.Equal("moderator", (await NextPost(1).WaitAsync(TimeSpan.FromSeconds(5))).GetProperty("role").GetString());
        AuthService.SetBan("ann@soundy.test", true, "spam");
        var ban = await NextPost(2).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((true, "spam"), (ban.GetProperty("banned").GetBoolean(), ban.GetProperty("reason").GetString()));
        Assert.Equal(("Модератор", true), (ann.Role, ann.IsBanned));
        Assert.All(server.Requests.Where(r => r.PathAndQuery == "/api/admin/users/u2"), r => Assert.Equal(("POST", "tok-me"), (r.Method, r.Token)));
    }
}
