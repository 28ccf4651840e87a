/*
 * Checks Track equality and hashing, and how AuthService.ParseUser maps server JSON to a
 * UserAccount, on in-memory values with no server.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

public class ModelsTests
{
    [Fact]
    public void Track_MatchesById_ElseByTitleAndArtist_AndHashesAlike()
    {
        var a = new Track { Id = "YT:abc", Title = "Song", Artist = "Band" };
        // Ids match ignoring case, and a matching id wins even when the titles differ.
        Assert.True(a.Matches(new Track { Id = "yt:ABC", Title = "Other" }));
        // The hash must agree with id equality, so ids differing only in case hash alike.
        Assert.Equal(a.GetHashCode(), new Track { Id = "yt:abc" }.GetHashCode());

        // Without ids, title and artist are compared after trimming and ignoring case.
        var byName = new Track { Title = " Song ", Artist = "BAND" };
        Assert.True(byName.Equals(new Track { Title = "song", Artist = "band" }));
        Assert.Equal(byName.GetHashCode(), new Track { Title = "song", Artist = "band" }.GetHashCode());
        // Different ids but the same title and artist still count as equal, so the set keeps one
        // element.
        Assert.Single(new HashSet<Track> { new() { Id = "yt:1", Title = "Song", Artist = "Band" }, new() { Id = "sc:2", Title = "Song", Artist = "Band" } });
        Assert.False(byName.Matches(new Track { Title = "song", Artist = "another" }));
        Assert.False(a.Matches(null));
    }

    [Fact]
    public void UserAccount_IsParsedFromTheServerUserWithProfileFields()
    {
        var json = JsonNode.Parse("""
            { "id": "u1", "email": "a@b.c", "name": "Ann", "username": "ann", "role": "admin",
              "badges": ["CREATOR"], "granted": ["VERIFIED"], "bio": "hi", "avatar": "/a/1.jpg",
              "avatarFrame": "gold", "presence": "dnd", "statusText": "busy", "shareListening": false,
              "createdAt": 1700000000000 }
            """)!;

        var user = AuthService.ParseUser(json);

        Assert.Equal("u1", user.Id);
        // The role "admin" is mapped to a display label.
        Assert.Equal("Администратор", user.Role);
        Assert.Equal(new[] { "CREATOR" }, user.Badges);
        Assert.Equal(new[] { "VERIFIED" }, user.GrantedBadges);
        // The relative avatar path is made absolute against the accounts host.
        Assert.Equal("https://music-service.example/a/1.jpg", user.AvatarUrl);
        Assert.Equal(("gold", "dnd", "busy", false), (user.AvatarFrame, user.Presence, user.StatusText, user.ShareListening));
        // createdAt is read as Unix milliseconds and converted to a UTC DateTime.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).UtcDateTime, user.CreatedAt);

        // The account is persisted as JSON: the new fields come back, Id under the server's "id".
        var copy = JsonSerializer.Deserialize<UserAccount>(JsonSerializer.Serialize(user))!;
        Assert.Equal(("u1", "dnd", "hi"), (copy.Id, copy.Presence, copy.Bio));
        // SameAccount holds for the round-tripped copy.
        Assert.True(copy.SameAccount(user));
    }
}
