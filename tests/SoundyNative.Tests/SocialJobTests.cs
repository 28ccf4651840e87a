/*
 * Tests the signed-in social features against one LocalServer that serves both the accounts API
 * and the music backend. SignedInServerAsync answers login and /api/me itself, passes every other
 * request to the test's backend function, and falls back to 404 when that returns null. It then
 * points AuthService.Api and MusicApiService.BaseUrl at the server and signs in, so later calls
 * carry the token tok-me. Tests check both what the services return and what the server recorded:
 * method, path, JSON body and token. The Discord test instead plays the client end of a named pipe
 * and speaks its framed IPC.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

/// <summary>Chat and DMs, public profiles and user search, Listen Together, notifications and broadcast, Discord presence.</summary>
public class SocialJobTests
{
    /// <summary>A local server for both the accounts host and the backend, with a signed-in user "me".</summary>
    internal static async Task<LocalServer> SignedInServerAsync(Func<LocalServer.Request, (int, object)?> backend)
    {
        // Login returns the token and the user "me", and /api/me returns the same user.
        var server = new LocalServer(r => r.PathAndQuery == "/api/auth/login"
            ? (200, """{"token":"tok-me","user":{"id":"me","email":"me@soundy.test","name":"Me","username":"me","role":"user"}}""")
            : r.PathAndQuery == "/api/me" ? (200, """{"user":{"id":"me","email":"me@soundy.test","name":"Me","role":"user"}}""")
            : backend(r) ?? (404, "{}"));
        // Both bases must be set before signing in, because sign-in goes to AuthService.Api.
        AuthService.Api = server.Url + "/api";
        MusicApiService.BaseUrl = server.Url;
        // The handler ignores the body, so any email and password succeed.
        var (result, _) = await AuthService.SignInAsync("me@soundy.test", "secret-pass");
        Assert.Equal(AuthResult.Ok, result);
        return server;
    }

    [Fact]
    public async Task Chat_MarksOwnMessagesReadsAttachedTracksAndSendsThem()
    {
        // GET returns one message marked by senderId and one with a nested user and an attached
        // track using "cover". POST echoes the sent message.
        using var server = await SignedInServerAsync(r => r.PathAndQuery == "/api/chat/global"
            ? (r.Method == "GET"
                ? (200, """{"messages":[{"senderId":"me","text":"hi","timestamp":1},{"user":{"id":"u2","name":"Ann"},"text":"yo","track":{"id":"t","title":"Song","artist":"Band","cover":"https://c/1.jpg"}}]}""")
                : (200, """{"message":{"senderId":"me","text":"sent"}}"""))
            : null);

        var messages = await ChatService.FetchGlobalMessagesAsync();
        // IsFromMe compares the sender with the signed-in user id "me".
        Assert.Equal(new[] { true, false }, messages.Select(m => m.IsFromMe));
        // The track's cover is read into Img, and DisplayTitle comes from the user's name.
        Assert.Equal(("Song", "https://c/1.jpg", "Ann"), (messages[1].Track!.Title, messages[1].Track!.Img, messages[1].User!.DisplayTitle));

        // The attached Track's CoverUrl is expected in the POST body as track.cover.
        var (ok, _, sent) = await ChatService.SendGlobalMessageAsync("sent", new Track { Id = "t", Title = "Song", Artist = "Band", CoverUrl = "https://c/1.jpg" });
        Assert.True(ok && sent.IsFromMe);
        var post = server.Requests.Last(r => r.Method == "POST" && r.PathAndQuery == "/api/chat/global");
        Assert.Equal("tok-me", post.Token);
        Assert.Equal("https://c/1.jpg", JsonDocument.Parse(post.Body).RootElement.GetProperty("track").GetProperty("cover").GetString());
    }

    [Fact]
    public async Task Profiles_UserSearchAndPublicProfileById()
    {
        using var server = await SignedInServerAsync(r =>
            r.PathAndQuery == "/api/users/search?q=ann" ? (200, """[{"id":"u2","username":"ann","name":"Ann","avatar":"/a.jpg","badges":["VERIFIED"]}]""")
            : r.PathAndQuery == "/api/users/u2" ? (200, """{"user":{"id":"u2","username":"ann","name":"Ann","presence":"dnd","totalPlays":42,"topArtists":["Band"]}}""")
            : r.PathAndQuery == "/api/users/hidden" ? (403, """{"message":"Профиль закрыт"}""")
            : null);

        // The leading @ is removed, so the request goes out as q=ann.
        var found = Assert.Single(await MusicApiService.SearchUsersAsync("@ann"));
        Assert.Equal(("ann", "VERIFIED"), (found.Username, found.Badges.Single()));
        // A one-letter query is expected to give an empty list.
        Assert.Empty(await MusicApiService.SearchUsersAsync("a"));

        var (ok, _, profile) = await AuthService.GetPublicUserAsync("u2");
        Assert.True(ok);
        Assert.Equal(("Ann", "dnd", 42, "Band"), (profile.DisplayName, profile.Presence, profile.TotalPlays, profile.TopArtists.Single()));
        // A 403 returns the body's message with a null profile.
        var (hiddenOk, message, hidden) = await AuthService.GetPublicUserAsync("hidden");
        Assert.Equal((false, "Профиль закрыт"), (hiddenOk, message));
        Assert.Null(hidden);
    }

    [Fact]
    public async Task ListenTogether_RoomIsCreatedJoinedByCodeAndItsPublishedStateReadBack()
    {
        // state keeps the last published body without its braces. Room() splices it into the room
        // JSON, so join and GET return whatever the PUT stored.
        string? state = null;
        string Room() => """{"room":{"code":"ABC123","hostId":"me","members":[{"name":"Me"},{"username":"ann"}],""" + (state ?? "\"playing\":false") + "}}";
        using var server = await SignedInServerAsync(r => (r.Method, r.PathAndQuery) switch
        {
            ("POST", "/api/listen/rooms") => (200, Room()),
            ("POST", "/api/listen/rooms/ABC123/join") => (200, Room()),
            ("GET", "/api/listen/rooms/ABC123") => (200, Room()),
            ("PUT", "/api/listen/rooms/ABC123/state") => (state = r.Body.Trim('{', '}')) is { } ? (200, "{}") : (500, ""),
            ("POST", "/api/listen/rooms/ABC123/leave") => (200, "{}"),
            (_, "/api/listen/rooms/ZZZ999/join") => (404, "{}"),
            _ => null,
        });

        var created = await ListenTogetherService.CreateRoomAsync();
        Assert.True(created.Ok);
        // Two member objects, one with name and one with username, give a count of 2.
        Assert.Equal(("ABC123", "me", 2), (created.Room!.Code, created.Room.HostId, created.Room.Members.Count()));

        var track = new Track { Id = "yt:1", Title = "Song", Artist = "Band", Source = "yt", Duration = TimeSpan.FromSeconds(90) };
        // The lowercase code reaches the server as ABC123, and the published queue holds two
        // tracks.
        Assert.True(await ListenTogetherService.PublishStateAsync("abc123", track, true, 12.5, [track, new Track { Id = "2", Title = "Next" }]));

        var joined = await ListenTogetherService.JoinRoomAsync("abc123");
        var room = joined.Room!;
        // The playing flag, the 12.5 s position, the track and its 90 s duration come back through
        // join.
        Assert.Equal((true, 12.5, "Song", 90.0), (room.Playing, room.Position, room.Track!.Title, room.Track.DurationSeconds));
        Assert.Equal(new[] { "Song", "Next" }, room.Queue!.Select(t => t.Title));
        Assert.Equal((true, "ABC123"), ((await ListenTogetherService.GetRoomAsync("ABC123")).Ok, room.Code));

        var missing = await ListenTogetherService.JoinRoomAsync("ZZZ999");
        Assert.False(missing.Ok);
        // The 404 on join becomes a fixed error text rather than the server's body.
        Assert.Equal("Комната не найдена или уже закрыта.", missing.Error);
        await ListenTogetherService.LeaveRoomAsync("ABC123");
        // Leaving sends the session token.
        Assert.Contains(server.Requests, r => r.PathAndQuery == "/api/listen/rooms/ABC123/leave" && r.Token == "tok-me");
    }

    [Fact]
    public async Task Notifications_PinCommentAndBroadcastReachTheServerWithTheItemsId()
    {
        // The id "n/1" must be percent-encoded as a single segment, n%2F1.
        using var server = await SignedInServerAsync(r => r.PathAndQuery switch
        {
            "/api/notifications/n%2F1/pin" => (200, "{}"),
            "/api/notifications/n%2F1/comments" => (200, """{"comment":{"id":"c1","text":"nice","author":"Me"}}"""),
            "/api/notifications/broadcast" => (200, """{"notification":{"id":"n2","title":"News"}}"""),
            _ => null,
        });
        var item = new NotificationItem { Id = "n/1", Pinned = false };

        // The pin request sends the flipped value, true, in its JSON body.
        Assert.True((await NotificationService.TogglePinAsync(item.Id, !item.Pinned)).Success);
        var pin = server.Requests.Single(r => r.PathAndQuery.EndsWith("/pin"));
        Assert.True(JsonDocument.Parse(pin.Body).RootElement.GetProperty("pinned").GetBoolean());

        var (ok, _, comment) = await NotificationService.AddCommentAsync(item.Id, "nice");
        Assert.True(ok);
        Assert.Equal("nice", comment!.Text);
        Assert.Equal("tok-me", server.Requests.Single(r => r.PathAndQuery.EndsWith("/comments")).Token);

        // The broadcast body must carry pinned true.
        Assert.True((await NotificationService.BroadcastNotificationAsync("News", "Text", pinned: true)).Success);
        Assert.Contains("\"pinned\":true", server.Requests.Single(r => r.PathAndQuery.EndsWith("/broadcast")).Body);
    }

    [Fact]
    public async Task DiscordPresence_HandshakesWithTheClientIdThenShowsThePlayingTrack()
    {
        // Both settings are set before Initialize so the service finds them enabled, with this
        // client id.
        var settings = SettingsService.Settings;
        settings.DiscordRpcEnabled = true;
        settings.DiscordClientId = "1234567890";
        // The test owns the server end of the "discord-ipc-0" pipe, which the service connects to
        // as the client.
        using var discord = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Each frame is two Int32 values from BitConverter, the opcode then the body length,
        // followed by a JSON body.
        async Task<(int Opcode, JsonElement Body)> ReadFrame()
        {
            var header = new byte[8];
            await discord.ReadExactlyAsync(header);
            var body = new byte[BitConverter.ToInt32(header, 4)];
            await discord.ReadExactlyAsync(body);
            return (BitConverter.ToInt32(header, 0), JsonDocument.Parse(body).RootElement);
        }

        // AudioService reports the playing track; App starts the service.
        DiscordRpcService.Update(new Track { Title = "Night  Drive", Artist = "Band" }, true, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(200));
        DiscordRpcService.Initialize();
        try
        {
            // The timeouts make a missing connection or frame fail the test instead of hanging it.
            await discord.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var (opcode, handshake) = await ReadFrame().WaitAsync(TimeSpan.FromSeconds(5));
            // The first frame is opcode 0, the handshake, carrying client_id from settings.
            Assert.Equal((0, "1234567890"), (opcode, handshake.GetProperty("client_id").GetString()));
            var ready = Encoding.UTF8.GetBytes("""{"cmd":"DISPATCH","evt":"READY"}""");
            // The READY dispatch is written as an opcode 1 frame; the activity frame is read only
            // after it.
            await discord.WriteAsync(BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(ready.Length)).Concat(ready).ToArray());

            var (activityOpcode, payload) = await ReadFrame().WaitAsync(TimeSpan.FromSeconds(5));
            var activity = payload.GetProperty("args").GetProperty("activity");
            Assert.Equal((1, "SET_ACTIVITY"), (activityOpcode, payload.GetProperty("cmd").GetString()));
            // The double space in the title collapses to one. Details carries the title and state
            // the artist.
            Assert.Equal(("Night Drive", "Band"), (activity.GetProperty("details").GetString(), activity.GetProperty("state").GetString()));
        }
        finally { DiscordRpcService.Shutdown(); }
    }
}
