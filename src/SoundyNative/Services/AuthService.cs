/*
 * Manages the signed-in account for a desktop client of a REST API. One static State holds the
 * token, current user and last used email; it is serialized to JSON, encrypted with DPAPI for the
 * current Windows user and written to local app data. Until Load runs, that state is empty and
 * IsSignedIn is false. Sign-in, registration and password reset all go through AuthenticateAsync,
 * which calls SendAsync and, on success, stores the session, saves and raises UserChanged.
 * Profile, avatar and banner edits are applied locally first, then posted, and the reply is merged
 * by MergeProfileFields. A separate path, open only to creators, keeps an admin list of all users.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using SoundyNative.Models;

namespace SoundyNative.Services;

public static class AuthService
{
    /// <summary>
    /// Base for every request that SendAsync and the avatar and banner uploads build, as Api +
    /// path. It is internal and settable, so other code can point the service elsewhere.
    /// </summary>
    internal static string Api = "https://music-service.example/api";
    /// <summary>
    /// One shared client made by NetworkService.CreateHttpClient with a 20-second argument. Every
    /// call in this class goes through it.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Holds the DPAPI-protected JSON of State. Load reads it and Save writes it.
    /// </summary>
    private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "account.dat");
    /// <summary>
    /// The one local file accepted as a banner source. ResolveProfileBannerUrl compares paths
    /// against it, and SetBannerAsync writes and deletes it.
    /// </summary>
    private static readonly string LocalBannerFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "profile-banner.jpg");
    /// <summary>
    /// All session data lives here. Load replaces the whole object, and ClearSession nulls only
    /// Token and User.
    /// </summary>
    private static State _state = new();

    /// <summary>
    /// The shape that is serialized to disk, so a property added here is persisted automatically.
    /// </summary>
    private sealed class State
    {
        public string Token { get; set; }
        public UserAccount User { get; set; }
        public string LastEmail { get; set; }
    }

    /// <summary>
    /// Raw token even when no user is loaded, unlike SessionToken, which needs both a token and a
    /// user.
    /// </summary>
    public static string Token => _state.Token;
    public static event Action UserChanged;

    // ── accounts (admin list fed from the server's user registry) ──
    private static System.Collections.Generic.List<UserAccount> _adminUsers = new();
    /// <summary>
    /// Raised on the dispatcher thread after _adminUsers has been refilled in place.
    /// </summary>
    public static event Action AdminUsersChanged;
    /// <summary>
    /// Returns the live list right away, possibly stale or empty, and starts a background refresh.
    /// Callers holding the reference see new contents once AdminUsersChanged fires.
    /// </summary>
    public static System.Collections.Generic.List<UserAccount> GetAllAccounts()
    {
        _ = RefreshAdminUsersAsync();
        return _adminUsers;
    }

    public static async Task RefreshAdminUsersAsync()
    {
        // Only owners, admins and CREATOR badge holders fetch the registry. For anyone else the
        // list keeps its current contents.
        if (!IsCreator) return;
        try
        {
            var (st, body) = await SendAsync(HttpMethod.Get, "/admin/users");
            // A non-200 status or a body that is not a JSON array leaves the existing list
            // untouched.
            if (st != 200 || body is not JsonArray a) return;
            var list = a.Select(ParseUser).Where(u => u is not null).Cast<UserAccount>().ToList();
            // The list is swapped on the UI dispatcher so bound views are mutated on their own
            // thread. If App.DispatcherQueue is null, the fetched list is dropped.
            App.DispatcherQueue?.TryEnqueue(() =>
            {
                _adminUsers.Clear();
                _adminUsers.AddRange(list);
                AdminUsersChanged?.Invoke();
            });
        }
        catch { }
    }

    /// <summary>
    /// Finds the account by case-insensitive email, mutates it locally through local, then posts
    /// body to /admin/users/{Id} in the background. Accounts without an Id are skipped entirely.
    /// </summary>
    private static void AdminUpdate(string email, Action<UserAccount> local, object body)
    {
        var acc = _adminUsers.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (acc is null || string.IsNullOrEmpty(acc.Id)) return;
        local(acc); // optimistic local update
        _ = Task.Run(async () =>
        {
            try { await SendAsync(HttpMethod.Post, $"/admin/users/{acc.Id}", body); } catch { }
            // Runs even when the post failed. A rejected change is then replaced by the server's
            // copy, so the optimistic edit does not linger.
            await RefreshAdminUsersAsync();
        });
    }

    public static void ApplyRolePreset(string email, string role)
    {
        // Role arrives as a display name and is turned back into its server key through RoleNames.
        // For example, "Администратор" becomes "admin"; an unrecognised name becomes "user".
        var key = RoleNames.FirstOrDefault(kv => kv.Value == role).Key ?? "user";
        AdminUpdate(email, a => a.Role = role, new { role = key });
    }

    public static void ToggleBadge(string email, string badge)
    {
        var acc = _adminUsers.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (acc is null) return;
        // The new granted list is computed before AdminUpdate, so the same list is both applied
        // locally and sent. Remove succeeding means the badge was present, so the call toggles it
        // off; otherwise it is added.
        var badges = new System.Collections.Generic.List<string>(acc.GrantedBadges ?? new());
        if (!badges.Remove(badge)) badges.Add(badge);
        AdminUpdate(email, a =>
        {
            a.GrantedBadges = badges;
            // Keeps the visible Badges list in step with the granted list without adding
            // duplicates.
            if (badges.Contains(badge)) { if (!a.Badges.Contains(badge)) a.Badges.Add(badge); }
            else a.Badges.Remove(badge);
        }, new { badges });
    }

    public static void SetBan(string email, bool banned, string reason = "")
        => AdminUpdate(email, a => { a.IsBanned = banned; a.BanReason = reason; }, new { banned, reason });
    public static void TogglePermission(string email, string permission) { }

    public static string ResolveAvatarUrl(string value)
    {
        var path = value?.Trim();
        if (string.IsNullOrWhiteSpace(path)) return "";
        // The "//" check keeps scheme-relative values out of the host-join branch.
        if (path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal))
        {
            return Uri.TryCreate("https://music-service.example" + path, UriKind.Absolute, out var relative)
                ? relative.AbsoluteUri
                : "";
        }
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            // Absolute URIs with any other scheme, including file URIs, resolve to "". That is why
            // local banner files are checked separately before reaching this method.
            return uri.Scheme is "http" or "https" ? uri.AbsoluteUri : "";
        }
        // A "//host/path" value that did not parse as absolute is given the https scheme.
        if (path.StartsWith("//", StringComparison.Ordinal)
            && Uri.TryCreate("https:" + path, UriKind.Absolute, out uri))
        {
            return uri.AbsoluteUri;
        }
        // Bare relative values get a leading slash, so "img/a.jpg" also becomes a path on the
        // service host.
        var normalized = path.StartsWith('/') ? path : "/" + path;
        return Uri.TryCreate("https://music-service.example" + normalized, UriKind.Absolute, out uri)
            ? uri.AbsoluteUri
            : "";
    }

    /// <summary>
    /// Keeps backward compatibility with avatar URLs while supporting the new
    /// local-first banners. Non-local paths use the same server URL normalizer.
    /// </summary>
    public static string ResolveProfileBannerUrl(string value)
    {
        var path = value?.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }
        // A file URI is accepted only when its full path equals LocalBannerFile, compared
        // case-insensitively. Any other local file yields "", and so does a path that GetFullPath
        // rejects.
        if (Uri.TryCreate(path, UriKind.Absolute, out var u) && u.IsFile)
        {
            try
            {
                var expected = Path.GetFullPath(LocalBannerFile);
                var actual = Path.GetFullPath(u.LocalPath);
                return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                    ? u.AbsoluteUri
                    : "";
            }
            catch { return ""; }
        }
        return ResolveAvatarUrl(path);
    }

    public static bool IsSignedIn => !string.IsNullOrEmpty(_state.Token) && _state.User is not null;
    public static UserAccount Current => IsSignedIn ? _state.User : null;
    /// <summary>
    /// Role is normally a display name from RoleNames, but the English keys are accepted too. A
    /// CREATOR badge also grants creator rights.
    /// </summary>
    public static bool IsCreator => Current != null
        && (string.Equals(Current.Role, "Владелец", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Current.Role, "Администратор", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Current.Role, "owner", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Current.Role, "admin", StringComparison.OrdinalIgnoreCase)
            || (Current.Badges?.Contains("CREATOR") ?? false));
    public static string GetCurrentUserId()
    {
        if (IsSignedIn && !string.IsNullOrWhiteSpace(Current.Email))
        {
            var data = Encoding.UTF8.GetBytes(Current.Email.Trim().ToLowerInvariant());
            var hash = SHA256.HashData(data);
            return "user_" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }
        return "guest";
    }
    internal static string SessionToken => IsSignedIn ? _state.Token : null;
    /// <summary>
    /// True after any sign-in, even once signed out, because ClearSession keeps LastEmail.
    /// </summary>
    public static bool HasAccount => !string.IsNullOrEmpty(_state.LastEmail);
    public static string LastUsedEmail => _state.LastEmail;

    /// <summary>
    /// Restores state from disk. A missing file keeps the empty state, and a file that cannot be
    /// decrypted or parsed resets it.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(StateFile))
            {
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(StateFile), null, DataProtectionScope.CurrentUser);
                _state = JsonSerializer.Deserialize<State>(raw) ?? new State();
            }
        }
        catch { _state = new State(); }
        // With no remembered email, it falls back to one read from an older auth.json.
        if (string.IsNullOrEmpty(_state.LastEmail)) _state.LastEmail = LegacyEmail();
        // Fire-and-forget check of the saved token. A 401 from /me clears the session.
        if (IsSignedIn) _ = RefreshMeAsync();
    }

    /// <summary>
    /// Write failures are swallowed, so the in-memory state stays authoritative for the rest of the
    /// run.
    /// </summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
            var raw = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_state), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StateFile, raw);
        }
        catch { }
    }

    private static string LegacyEmail()
    {
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cloudify", "auth.json");
            if (!File.Exists(p)) return null;
            var e = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(p))?["ActiveUserEmail"]?.GetValue<string>();
            // Emails on the service's own domain are ignored, so only external addresses are
            // carried over.
            return e != null && !e.EndsWith("@music-service.example", StringComparison.OrdinalIgnoreCase) ? e : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the HTTP status and the parsed JSON body, or a null body when it is not JSON.
    /// Network errors and timeouts are not caught here; each caller handles them.
    /// </summary>
    private static async Task<(int Status, JsonNode Body)> SendAsync(HttpMethod method, string path, object body = null)
    {
        using var req = new HttpRequestMessage(method, Api + path);
        // The session token travels in a custom header, and only when one is stored.
        if (!string.IsNullOrEmpty(_state.Token)) req.Headers.Add("X-Soundy-Token", _state.Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        JsonNode json = null;
        try { json = JsonNode.Parse(txt); } catch { }
        return ((int)resp.StatusCode, json);
    }

    // ── login / register / reset ──
    public static Task<(AuthResult Result, string Message)> SignInAsync(string email, string password)
        => AuthenticateAsync("/auth/login", new { email, password, platform = "Windows" });

    /// <summary>Registration step 1. Requests the email verification code.</summary>
    public static async Task<(bool Ok, string Message, bool CodeRequired)> SendRegisterCodeAsync(string email)
    {
        try
        {
            var (status, body) = await SendAsync(HttpMethod.Post, "/auth/register/send-code", new { email });
            // A missing "required" flag is treated as a code being needed. Every failure result
            // also reports true.
            var codeRequired = body?["required"]?.GetValue<bool>() ?? true;
            if (status == 200)
            {
                var message = body?["message"]?.GetValue<string>() ?? "Код отправлен";
                return (true, message, codeRequired);
            }
            return (false, body?["message"]?.GetValue<string>() ?? "Не удалось отправить код", true);
        }
        catch (Exception ex)
        {
            App.AppLog("SendRegisterCode failed: " + ex.Message);
            return (false, "Нет связи с сервером Soundy", true);
        }
    }

    /// <summary>Registration step 2. Sends credentials + code, then logs in.</summary>
    public static Task<(AuthResult Result, string Message)> RegisterAsync(string email, string password, string displayName, string code)
        => AuthenticateAsync("/auth/register", new { email, password, name = displayName, code, platform = "Windows" });

    /// <summary>Request a reset code by email.</summary>
    public static async Task<(bool Ok, string Message)> SendPasswordResetCodeAsync(string email)
    {
        try
        {
            var (status, body) = await SendAsync(HttpMethod.Post, "/auth/reset-password/send-code", new { email });
            if (status == 200)
                return (true, body?["message"]?.GetValue<string>() ?? "Код сброса отправлен на вашу почту");
            return (false, body?["message"]?.GetValue<string>() ?? "Не удалось отправить код сброса");
        }
        catch (Exception ex)
        {
            App.AppLog("SendPasswordResetCode failed: " + ex.Message);
            return (false, "Нет связи с сервером Soundy");
        }
    }

    /// <summary>Set a new password with the emailed code, then log in.</summary>
    public static Task<(AuthResult Result, string Message)> ResetPasswordAsync(string email, string code, string newPassword)
        => AuthenticateAsync("/auth/reset-password", new { email, code, newPassword, platform = "Windows" });

    /// <summary>
    /// Success needs both status 200 and a "token" field. Anything else is mapped from the server's
    /// "error" string to an AuthResult, with the server's message passed through.
    /// </summary>
    private static async Task<(AuthResult Result, string Message)> AuthenticateAsync(string path, object body)
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Post, path, body);
            if (status == 200 && json?["token"] is not null)
            {
                _state.Token = json["token"].GetValue<string>();
                _state.User = ParseUser(json["user"]);
                // Comes from the returned user, so the next sign-in screen can prefill the address
                // that actually authenticated.
                _state.LastEmail = _state.User?.Email;
                Save();
                UserChanged?.Invoke();
                return (AuthResult.Ok, null);
            }
            var err = json?["error"]?.GetValue<string>() ?? "";
            var msg = json?["message"]?.GetValue<string>();
            return (err switch
            {
                "credentials" => AuthResult.WrongPassword,
                "not_found" => AuthResult.UserNotFound,
                "exists" => AuthResult.AlreadyExists,
                "email" => AuthResult.InvalidEmail,
                "password" => AuthResult.WeakPassword,
                "banned" => AuthResult.Banned,
                "rate" => AuthResult.RateLimited,
                "invalid_code" => AuthResult.InvalidCode,
                "code_locked" or "code_expired" => AuthResult.CodeExpired,
                _ => AuthResult.Unknown
            }, msg);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed send or an unexpected JSON type, is reported as a
            // network problem.
            App.AppLog("Auth failed: " + ex.Message);
            return (AuthResult.Network, "Нет связи с сервером Soundy");
        }
    }

    /// <summary>
    /// Null optional arguments mean "leave unchanged": they are neither applied locally nor sent.
    /// The name and bio are always set and sent.
    /// </summary>
    public static async Task<(bool Ok, string Message)> UpdateProfileAsync(
        string name,
        string bio,
        string username = null,
        string avatarFrame = null,
        string presence = null,
        string statusText = null,
        bool? shareListening = null)
    {
        var previous = _state.User;
        if (previous is null || !IsSignedIn)
            return (false, "Войдите в аккаунт Soundy");

        // Apply the choices locally right away; server fields that come back
        // are merged in by MergeProfileFields.
        var optimistic = CopyUser(previous);
        optimistic.DisplayName = name;
        optimistic.Bio = bio;
        // The local copy drops surrounding spaces and a leading @, so " @bob" is shown as "bob".
        if (username is not null) optimistic.Username = username.Trim().TrimStart('@');
        if (avatarFrame is not null) optimistic.AvatarFrame = avatarFrame;
        if (presence is not null) optimistic.Presence = presence;
        if (statusText is not null) optimistic.StatusText = statusText;
        if (shareListening.HasValue) optimistic.ShareListening = shareListening.Value;
        ApplyUser(optimistic);

        try
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["name"] = name,
                ["bio"] = bio
            };
            if (username is not null) body["username"] = username;
            if (avatarFrame is not null) body["avatarFrame"] = avatarFrame;
            if (presence is not null) body["presence"] = presence;
            if (statusText is not null) body["statusText"] = statusText;
            if (shareListening.HasValue) body["shareListening"] = shareListening.Value;

            var (status, json) = await SendAsync(HttpMethod.Post, "/me", body);
            if (status != 200)
            {
                // Server errors keep the optimistic profile and still report Ok. Only 4xx-style
                // rejections restore previous.
                if (status >= 500)
                    return (true, "Изменения уже применены на этом устройстве; сервер временно недоступен.");
                ApplyUser(previous);
                return (false, json?["message"]?.GetValue<string>() ?? "Не удалось сохранить профиль");
            }
            var userJson = json?["user"];
            var merged = userJson is null
                ? optimistic
                : MergeProfileFields(userJson, optimistic);
            if (merged is not null)
            {
                // The values the user just chose are reapplied over whatever the server returned.
                if (avatarFrame is not null) merged.AvatarFrame = avatarFrame;
                if (presence is not null) merged.Presence = presence;
                if (statusText is not null) merged.StatusText = statusText;
                if (shareListening.HasValue) merged.ShareListening = shareListening.Value;
                ApplyUser(merged);
            }
            // Counts as synced only when the reply carries all four styling fields. Otherwise Ok
            // comes with a note that styling lives only on this device.
            bool serverStored = userJson is not null && HasProfileStyling(userJson);
            return (true, serverStored
                ? null
                : "Профиль обновлён сразу и сохранён на этом устройстве; для синхронизации оформления нужно обновить сервер.");
        }
        catch
        {
            return (true, "Профиль обновлён сразу и сохранён на этом устройстве; сервер сейчас недоступен.");
        }
    }

    public static async Task<(bool Ok, string Message)> SetAvatarAsync(byte[] jpeg)
    {
        try
        {
            // A null image means delete: the same method posts to the delete endpoint without a
            // body.
            using var req = new HttpRequestMessage(HttpMethod.Post, Api + (jpeg is null ? "/me/avatar/delete" : "/me/avatar"));
            req.Headers.Add("X-Soundy-Token", _state.Token);
            if (jpeg != null)
            {
                req.Content = new ByteArrayContent(jpeg);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            }
            using var resp = await _http.SendAsync(req);
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            if (!resp.IsSuccessStatusCode) return (false, json?["message"]?.GetValue<string>() ?? "Не удалось загрузить фото");
            // The reply's user is merged with the current one, so omitted fields such as a local
            // banner survive.
            ApplyUser(json?["user"]);
            return (true, null);
        }
        catch { return (false, "Нет связи с сервером Soundy"); }
    }

    /// <summary>
    /// Shows the banner before any network call by writing LocalBannerFile and pointing BannerUrl
    /// at its file URI. Null removes the file and clears BannerUrl. A local write failure is the
    /// only case that returns Ok false.
    /// </summary>
    public static async Task<(bool Ok, string Message)> SetBannerAsync(byte[] jpeg)
    {
        var user = _state.User;
        if (user is null || !IsSignedIn)
            return (false, "Войдите в аккаунт Soundy");

        // Show the chosen image (or defaults) immediately and store a local
        // copy as a fallback.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalBannerFile));
            var optimistic = CopyUser(user);
            if (jpeg is null)
            {
                if (File.Exists(LocalBannerFile)) File.Delete(LocalBannerFile);
                optimistic.BannerUrl = "";
            }
            else
            {
                File.WriteAllBytes(LocalBannerFile, jpeg);
                optimistic.BannerUrl = new Uri(LocalBannerFile).AbsoluteUri;
            }
            ApplyUser(optimistic);
        }
        catch { return (false, "Не удалось сохранить баннер на этом устройстве"); }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Api + (jpeg is null ? "/me/banner/delete" : "/me/banner"));
            req.Headers.Add("X-Soundy-Token", _state.Token);
            if (jpeg != null)
            {
                req.Content = new ByteArrayContent(jpeg);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            }
            using var resp = await _http.SendAsync(req);
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            // A server rejection still reports Ok, because the local banner stays in effect.
            if (!resp.IsSuccessStatusCode)
                return (true, "Баннер уже виден в профиле и сохранён на этом устройстве; серверную синхронизацию подключим после обновления API.");
            var userJson = json?["user"];
            if (userJson is not null)
            {
                // When the reply has no "banner" field, MergeProfileFields keeps the local file
                // URI.
                ApplyUser(MergeProfileFields(userJson, _state.User));
                if (HasField(userJson, "banner"))
                {
                    // The local copy is deleted only once the server has returned a non-file
                    // banner URL that replaces it.
                    if (!string.IsNullOrWhiteSpace(_state.User?.BannerUrl) && !_state.User.BannerUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    {
                        try { if (File.Exists(LocalBannerFile)) File.Delete(LocalBannerFile); } catch { }
                    }
                }
            }
            return (true, null);
        }
        catch
        {
            return (true, "Баннер уже виден в профиле и сохранён на этом устройстве; сервер сейчас недоступен.");
        }
    }

    /// <summary>
    /// A null node is ignored, so a reply without "user" never clears the session.
    /// </summary>
    private static void ApplyUser(JsonNode u)
    {
        if (u is null)
        {
            return;
        }
        ApplyUser(MergeProfileFields(u, _state.User));
    }

    /// <summary>
    /// Every profile change ends here, which persists the state and notifies UserChanged listeners
    /// on the calling thread.
    /// </summary>
    private static void ApplyUser(UserAccount user)
    {
        if (user is null)
        {
            return;
        }
        _state.User = user;
        Save();
        UserChanged?.Invoke();
    }

    private static bool HasField(JsonNode user, string name)
    {
        return user is JsonObject obj && obj.ContainsKey(name);
    }

    /// <summary>
    /// All four styling keys must be present. One missing key means the server does not store
    /// styling.
    /// </summary>
    private static bool HasProfileStyling(JsonNode user)
    {
        return HasField(user, "avatarFrame") && HasField(user, "presence")
            && HasField(user, "statusText") && HasField(user, "shareListening");
    }

    /// <summary>
    /// Parses the server user. When it is the same account, fields whose keys are absent from the
    /// JSON keep the previous values instead of ParseUser's defaults. For example, a reply without
    /// "presence" keeps "away" rather than resetting it to "online".
    /// </summary>
    private static UserAccount MergeProfileFields(JsonNode userJson, UserAccount previous)
    {
        var updated = ParseUser(userJson);
        if (updated is null || previous is null) return updated;
        // Ids are compared when the reply has one. Only an id-less reply falls back to a
        // case-insensitive email match.
        bool sameIdentity = (!string.IsNullOrWhiteSpace(updated.Id) && updated.Id == previous.Id)
            || (string.IsNullOrWhiteSpace(updated.Id)
                && string.Equals(updated.Email, previous.Email, StringComparison.OrdinalIgnoreCase));
        // A different account is taken as parsed, with nothing carried over.
        if (!sameIdentity) return updated;

        if (!HasField(userJson, "banner"))
        {
            updated.BannerUrl = previous.BannerUrl;
        }
        if (!HasField(userJson, "avatarFrame"))
        {
            updated.AvatarFrame = previous.AvatarFrame;
        }
        if (!HasField(userJson, "presence"))
        {
            updated.Presence = previous.Presence;
        }
        if (!HasField(userJson, "statusText"))
        {
            updated.StatusText = previous.StatusText;
        }
        if (!HasField(userJson, "shareListening"))
        {
            updated.ShareListening = previous.ShareListening;
        }
        return updated;
    }

    /// <summary>
    /// Deep copy through a System.Text.Json round trip, so edits to the copy leave the original
    /// untouched. Only properties the serializer writes are carried over.
    /// </summary>
    private static UserAccount CopyUser(UserAccount user)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(user);
        return JsonSerializer.Deserialize<UserAccount>(bytes) ?? new UserAccount();
    }


    public static async Task<(bool Ok, string Message)> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Post, "/auth/password", new { oldPassword, newPassword });
            if (status == 200) return (true, null);
            return (false, json?["message"]?.GetValue<string>() ?? "Не удалось сменить пароль");
        }
        catch { return (false, "Нет связи с сервером Soundy"); }
    }

    public static async Task RefreshMeAsync()
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Get, "/me");
            // Only an explicit 401 signs the user out. Network errors and other statuses keep the
            // cached user.
            if (status == 401) { ClearSession(); return; }
            if (status == 200)
            {
                var user = json?["user"];
                if (user != null) ApplyUser(user);
            }
        }
        catch { }
    }

    /// <summary>Тихий вход по сохранённой сессии: если токен есть, сервер подтверждает его и отдаёт профиль.</summary>
    public static async Task<bool> SignInCachedAsync()
    {
        if (string.IsNullOrEmpty(_state.Token)) return false;
        await RefreshMeAsync();
        // Because RefreshMeAsync keeps the cached user on network failure, this returns true
        // offline as long as a user was saved.
        return IsSignedIn;
    }

    /// <summary>Запоминает почту вошедшего аккаунта для следующего входа.</summary>
    public static void LinkEmailIfSignedIn()
    {
        if (!IsSignedIn || string.IsNullOrWhiteSpace(Current.Email)) return;
        _state.LastEmail = Current.Email;
        Save();
    }

    /// <summary>Привязывает настройки этого устройства к вошедшему аккаунту.</summary>
    public static void MarkCurrentAccount()
    {
        if (!IsSignedIn) return;
        // Stores the server Id, not the email hash from GetCurrentUserId.
        SettingsService.Settings.LinkedAccountId = Current.Id;
        SettingsService.Save();
    }

    /// <summary>Код сброса пароля на почту текущего аккаунта.</summary>
    public static Task<(bool Ok, string Message)> ForgotPasswordAsync()
        => SendPasswordResetCodeAsync(Current?.Email ?? LastUsedEmail ?? "");

    /// <summary>Публичный профиль пользователя по id: GET /users/{id}.</summary>
    public static async Task<(bool Ok, string Message, PublicUser User)> GetPublicUserAsync(string id)
    {
        try
        {
            // A null id is escaped as "", which requests "/users/".
            var (status, json) = await SendAsync(HttpMethod.Get, "/users/" + Uri.EscapeDataString(id ?? ""));
            var u = json?["user"];
            if (status != 200 || u is null)
                return (false, json?["message"]?.GetValue<string>() ?? "Профиль недоступен", null);
            // Goes through ParseUser, so role mapping, URL resolution and the presence and styling
            // defaults also apply to public profiles.
            var a = ParseUser(u);
            return (true, null, new PublicUser
            {
                Id = a.Id, Username = a.Username ?? "", Name = a.DisplayName ?? "", Bio = a.Bio, AvatarUrl = a.AvatarUrl,
                BannerUrl = a.BannerUrl, AvatarFrame = a.AvatarFrame, Presence = a.Presence, StatusText = a.StatusText,
                ShareListening = a.ShareListening, Badges = a.Badges, CreatedAt = a.CreatedAt,
                TotalPlays = u["totalPlays"]?.GetValue<int>() ?? 0,
                UniqueTracks = u["uniqueTracks"]?.GetValue<int>() ?? 0,
                ListenedSeconds = u["listenedSeconds"]?.GetValue<double>() ?? 0,
                TopArtists = u["topArtists"]?.AsArray().Select(x => x?.GetValue<string>() ?? "").Where(x => x != "").ToList() ?? new(),
            });
        }
        catch { return (false, "Нет связи с сервером Soundy", null); }
    }

    public static void SignOut()
    {
        // The token is captured first because ClearSession nulls it before the background logout
        // runs.
        var token = _state.Token;
        ClearSession();
        if (!string.IsNullOrEmpty(token))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // This URL is written out in full rather than built from Api.
                    using var req = new HttpRequestMessage(HttpMethod.Post, "https://music-service.example/api/auth/logout");
                    req.Headers.Add("X-Soundy-Token", token);
                    await _http.SendAsync(req);
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// Clears only the token and user; LastEmail stays so the next sign-in can be prefilled.
    /// </summary>
    private static void ClearSession()
    {
        _state.Token = null;
        _state.User = null;
        Save();
        UserChanged?.Invoke();
    }

    /// <summary>
    /// Maps server role keys to the display names stored in UserAccount.Role. It is read forward by
    /// ParseUser and in reverse by ApplyRolePreset.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> RoleNames = new()
    {
        ["owner"] = "Владелец", ["admin"] = "Администратор", ["moderator"] = "Модератор", ["user"] = "Пользователь"
    };

    /// <summary>
    /// Builds a UserAccount with a default for every missing field. An unknown role becomes the
    /// plain user name. Avatar and banner go through ResolveAvatarUrl, so file URIs from the server
    /// become "". A numeric createdAt is read as Unix milliseconds in UTC; otherwise the current
    /// time is used.
    /// </summary>
    internal static UserAccount ParseUser(JsonNode u)
    {
        if (u is null) return null;
        var role = u["role"]?.GetValue<string>() ?? "user";
        return new UserAccount
        {
            Id = u["id"]?.GetValue<string>() ?? "",
            Email = u["email"]?.GetValue<string>() ?? "",
            DisplayName = u["name"]?.GetValue<string>() ?? "",
            Username = u["username"]?.GetValue<string>() ?? "",
            Role = RoleNames.TryGetValue(role, out var ru) ? ru : "Пользователь",
            Badges = u["badges"]?.AsArray()?.Select(x => x?.GetValue<string>() ?? "").Where(x => x != "").ToList() ?? new(),
            GrantedBadges = u["granted"]?.AsArray()?.Select(x => x?.GetValue<string>() ?? "").Where(x => x != "").ToList() ?? new(),
            IsBanned = u["banned"]?.GetValue<bool>() ?? false,
            Bio = u["bio"]?.GetValue<string>() ?? "",
            AvatarUrl = ResolveAvatarUrl(u["avatar"]?.GetValue<string>()),
            BannerUrl = ResolveAvatarUrl(u["banner"]?.GetValue<string>()),
            AvatarFrame = u["avatarFrame"]?.GetValue<string>() ?? "none",
            Presence = u["presence"]?.GetValue<string>() ?? "online",
            StatusText = u["statusText"]?.GetValue<string>() ?? "",
            ShareListening = u["shareListening"]?.GetValue<bool>() ?? true,
            CreatedAt = (u["createdAt"] is JsonNode c && c.GetValueKind() == System.Text.Json.JsonValueKind.Number)
                ? DateTimeOffset.FromUnixTimeMilliseconds(c.GetValue<long>()).UtcDateTime : DateTime.UtcNow,
            BanReason = u["banReason"]?.GetValue<string>() ?? ""
        };
    }

}
