using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SoundyNative.Models;

/// <summary>
/// Сообщение общего чата или личной переписки в том виде, в каком его отдаёт сервер.
/// </summary>
public class ChatMessage
{
    [JsonPropertyName("senderId")] public string SenderId { get; set; } = "";
    [JsonPropertyName("user")] public ChatUser? User { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("track")] public ChatTrack? Track { get; set; }

    [JsonIgnore] public bool IsFromMe { get; set; }
}

public class ChatConversation
{
    [JsonPropertyName("peer")] public ChatUser? Peer { get; set; }
    [JsonPropertyName("lastMessage")] public ChatMessage? LastMessage { get; set; }
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; set; }
}

public class ChatUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("avatarUrl")] public string AvatarUrl { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "user";
    [JsonPropertyName("badges")] public List<string> Badges { get; set; } = [];

    /// <summary>Имя для показа: псевдоним, иначе ник.</summary>
    [JsonIgnore]
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Name) ? Name : (Username.Length > 0 ? "@" + Username : "Пользователь");

    /// <summary>Буква для аватарки без картинки.</summary>
    [JsonIgnore]
    public string Initial => DisplayTitle.TrimStart('@').FirstOrDefault(char.IsLetterOrDigit) is var c && c != default
        ? char.ToUpperInvariant(c).ToString() : "?";
}

/// <summary>Трек, прикреплённый к сообщению. Сервер хранит его в том виде, в каком клиент его отправил: {id,title,artist,cover}.</summary>
public class ChatTrack
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("artist")] public string Artist { get; set; } = "";
    [JsonPropertyName("cover")] public string Img { get; set; } = "";
}
