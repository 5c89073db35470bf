namespace NorvaDex.App.Services;

/// <summary>
/// Throughput of one speed test in decimal megabits per second, each direction summed over its
/// parallel streams.
/// </summary>
public record SpeedTestResult(double DownloadMbps, double UploadMbps);
