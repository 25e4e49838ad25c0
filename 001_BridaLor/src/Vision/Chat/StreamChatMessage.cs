namespace BridaLor.Vision.Chat;

/// <summary>
/// One chat message as the chat overlay shows and keeps it (JSON in the history file).
/// </summary>
public sealed record StreamChatMessage(DateTimeOffset Timestamp, string Platform, string Author, string Text, string Color, string Badge);

public sealed record YouTubeApiValidationResult(bool IsValid, string Message);
