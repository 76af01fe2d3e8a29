using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace StepGeomChecker;

/// <summary>
/// Where the transfer cache of one STEP/IGES source lives: the already translated shape, written
/// and read by the native bridge (StepBridgeNative.SaveTransferCache / LoadTransferCacheTimed).
/// </summary>
internal sealed class TransferShapeCacheDescriptor
{
    public required string CacheKey { get; init; }
    public required string CacheFilePath { get; init; }
}

internal static class TransferShapeDiskCache
{
    private const int CacheFormatVersion = 1;

    /// <summary>
    /// Returns null when the source file is missing or its path is invalid. Callers should treat
    /// null as "do not cache". The key covers the format version, the lowercased full path, the
    /// file length and the UTC write time, so an edited source maps to a new cache file.
    /// </summary>
    public static TransferShapeCacheDescriptor? TryCreateDescriptor(string sourcePath)
    {
        try
        {
            string fullPath = Path.GetFullPath(sourcePath);
            var fi = new FileInfo(fullPath);
            if (!fi.Exists)
                return null;

            string keyText =
                CacheFormatVersion.ToString(CultureInfo.InvariantCulture) + "|" +
                fullPath.ToLowerInvariant() + "|" +
                fi.Length.ToString(CultureInfo.InvariantCulture) + "|" +
                fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyText)));

            return new TransferShapeCacheDescriptor
            {
                CacheKey = key,
                CacheFilePath = Path.Combine(GetCacheDirectory(), key + ".brep"),
            };
        }
        catch
        {
            return null;
        }
    }

    private static string GetCacheDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StepGeomChecker",
            "TransferShapeCache");
}
