namespace NorvaDex.App.Services;

/// <summary>
/// One progress report of an update download. TotalBytes is null when the server sends no length.
/// </summary>
public record DownloadProgress(long BytesRead, long? TotalBytes, double BytesPerSecond);
