namespace NorvaDex.App.Models;

/// <summary>
/// Connection statistics: whether blocking is enabled, the block counters and the
/// number of bytes downloaded and uploaded.
/// </summary>
/// <remarks>
/// BytesDownloaded and BytesUploaded default to zero when they are not supplied.
/// </remarks>
public record ConnectionStatsResponse(
    bool BlockingEnabled,
    int AdsBlocked,
    int TrackersBlocked,
    long EstimatedBytesSaved,
    long BytesDownloaded = 0,
    long BytesUploaded = 0);
