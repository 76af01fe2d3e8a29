/*
 * Caches tessellated STEP part meshes on disk so a model reopened with the same file and meshing
 * settings can skip tessellation. A descriptor built from the source file's full path, length,
 * last-write time, deflection and angle yields a SHA-256 cache key and file path, and TryLoad and
 * TrySave both take that descriptor. The cache file starts with a header repeating those stamps,
 * which TryLoad checks against the descriptor before reading the mesh arrays. Any mismatch or read
 * error deletes the file. Within the process, loads and saves are serialized by one static lock,
 * and saves go through a temporary file.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace StepGeomChecker;

/// <summary>
/// STEPメッシュ展開済みパーツからディスクへの一時コピーを作る。
/// 入力はネイティブ側が返した面根付きメッシュであり、ここでは展開・加工を行わない。
/// </summary>
internal sealed class MeshPartsCacheDescriptor
{
    /// <summary>
    /// These values are written into the cache header and compared against it on load.
    /// </summary>
    public required string SourcePath { get; init; }
    public required long SourceLength { get; init; }
    public required long SourceLastWriteUtcTicks { get; init; }
    public required double Deflection { get; init; }
    public required double AngleDeg { get; init; }
    public required string CacheKey { get; init; }
    public required string CacheFilePath { get; init; }
}

internal static class MeshPartsDiskCache
{
    private const int CacheFormatVersion = 4;
    private const string Magic = "SGC_MESHPARTS_CACHE";

    /// <summary>
    /// Returns null when the source file is missing or any step throws, for example on an invalid
    /// path, so callers can treat that as no cache available.
    /// </summary>
    public static MeshPartsCacheDescriptor? TryCreateDescriptor(string sourcePath, double deflection, double angleDeg)
    {
        try
        {
            string fullPath = Path.GetFullPath(sourcePath);
            var fi = new FileInfo(fullPath);
            if (!fi.Exists)
                return null;

            // The version leads the key text, so raising CacheFormatVersion sends every model to a
            // new file name. The path is lower-cased so paths differing only in case share a key.
            // The doubles keep up to six decimals, e.g. 0.1 as "0.1" and 20.0 as "20".
            string keyText =
                CacheFormatVersion.ToString(CultureInfo.InvariantCulture) + "|" +
                fullPath.ToLowerInvariant() + "|" +
                fi.Length.ToString(CultureInfo.InvariantCulture) + "|" +
                fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                deflection.ToString("0.######", CultureInfo.InvariantCulture) + "|" +
                angleDeg.ToString("0.######", CultureInfo.InvariantCulture);
            string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyText)));
            string cachePath = Path.Combine(GetCacheDirectory(), key + ".bin");

            return new MeshPartsCacheDescriptor
            {
                SourcePath = fullPath,
                SourceLength = fi.Length,
                SourceLastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
                Deflection = deflection,
                AngleDeg = angleDeg,
                CacheKey = key,
                CacheFilePath = cachePath,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On success parts holds a fully built mesh. On any failure it is null and detail says why:
    /// "descriptor is null", "cache miss", "format mismatch", "source stamp mismatch" or the
    /// exception message.
    /// </summary>
    public static bool TryLoad(MeshPartsCacheDescriptor? descriptor, out StepBridgeNative.MeshParts? parts, out string detail)
    {
        parts = null;
        detail = "";
        if (descriptor is null)
        {
            detail = "descriptor is null";
            return false;
        }
        if (!File.Exists(descriptor.CacheFilePath))
        {
            detail = "cache miss";
            return false;
        }

        try
        {
            lock (s_ioLock)
            {
                using var fs = new FileStream(descriptor.CacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: false);
                string magic = br.ReadString();
                int version = br.ReadInt32();
                string sourcePath = br.ReadString();
                long sourceLength = br.ReadInt64();
                long sourceTicks = br.ReadInt64();
                double deflection = br.ReadDouble();
                double angleDeg = br.ReadDouble();

                // Files with another format version or without the marker are deleted, so they do
                // not keep failing on later loads.
                if (!string.Equals(magic, Magic, StringComparison.Ordinal) || version != CacheFormatVersion)
                {
                    detail = "format mismatch";
                    TryDelete(descriptor.CacheFilePath);
                    return false;
                }
                // A source file whose size or write time changed since the cache was written lands
                // here. The meshing settings are compared with a tolerance of 1e-9 rather than
                // exactly.
                if (!string.Equals(sourcePath, descriptor.SourcePath, StringComparison.OrdinalIgnoreCase) ||
                    sourceLength != descriptor.SourceLength ||
                    sourceTicks != descriptor.SourceLastWriteUtcTicks ||
                    Math.Abs(deflection - descriptor.Deflection) > 1e-9 ||
                    Math.Abs(angleDeg - descriptor.AngleDeg) > 1e-9)
                {
                    detail = "source stamp mismatch";
                    TryDelete(descriptor.CacheFilePath);
                    return false;
                }

                int partCount = br.ReadInt32();
                if (partCount < 0)
                    throw new InvalidDataException("negative part count");
                var assemblyCenter = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Each array is an Int32 length followed by the raw element bytes, in the order
                // TrySave writes them.
                float[] verts = ReadFloatArray(br);
                int[] indices = ReadIntArray(br);
                int[] triFaceIds = ReadIntArray(br);
                int[] triPartIds = ReadIntArray(br);

                // Each range takes seven values, four Int32 and three Single, 28 bytes in all.
                var partRanges = new StepBridgeNative.PartRange[partCount];
                for (int i = 0; i < partCount; i++)
                {
                    int vs = br.ReadInt32();
                    int vc = br.ReadInt32();
                    int @is = br.ReadInt32();
                    int ic = br.ReadInt32();
                    float cx = br.ReadSingle();
                    float cy = br.ReadSingle();
                    float cz = br.ReadSingle();
                    partRanges[i] = new StepBridgeNative.PartRange(vs, vc, @is, ic, new Vector3(cx, cy, cz));
                }

                // A count of -1 stands for absent (null) names, kept distinct from an empty list.
                int nameCount = br.ReadInt32();
                if (nameCount < -1)
                    throw new InvalidDataException("invalid part name count");
                string[]? names = null;
                if (nameCount >= 0)
                {
                    names = new string[nameCount];
                    for (int i = 0; i < nameCount; i++)
                        names[i] = br.ReadString();
                }

                parts = new StepBridgeNative.MeshParts
                {
                    Verts = verts,
                    Indices = indices,
                    TriFaceIds = triFaceIds,
                    TriPartIds = triPartIds,
                    Parts = partRanges,
                    AssemblyCenter = assemblyCenter,
                    PartNames = names,
                };
            }

            detail = "hit";
            return true;
        }
        catch (Exception ex)
        {
            // Truncated or corrupt data ends up here, for instance as an end-of-stream error from
            // ReadExactly, and the damaged file is removed so a later save can rebuild it.
            TryDelete(descriptor.CacheFilePath);
            detail = "load failed: " + ex.Message;
            parts = null;
            return false;
        }
    }

    /// <summary>
    /// The write order below must match TryLoad's read order field for field.
    /// </summary>
    public static bool TrySave(MeshPartsCacheDescriptor? descriptor, StepBridgeNative.MeshParts? parts, out string detail)
    {
        detail = "";
        if (descriptor is null)
        {
            detail = "descriptor is null";
            return false;
        }
        if (parts is null)
        {
            detail = "parts is null";
            return false;
        }

        string finalPath = descriptor.CacheFilePath;
        string tempPath = finalPath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

            lock (s_ioLock)
            {
                // FileShare.None keeps other handles off the temp file while it is being written.
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                using (var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false))
                {
                    bw.Write(Magic);
                    bw.Write(CacheFormatVersion);
                    bw.Write(descriptor.SourcePath);
                    bw.Write(descriptor.SourceLength);
                    bw.Write(descriptor.SourceLastWriteUtcTicks);
                    bw.Write(descriptor.Deflection);
                    bw.Write(descriptor.AngleDeg);
                    // TryLoad reads exactly this many part ranges, so the loop below must write
                    // the same number of entries.
                    bw.Write(parts.PartCount);
                    bw.Write(parts.AssemblyCenter.X);
                    bw.Write(parts.AssemblyCenter.Y);
                    bw.Write(parts.AssemblyCenter.Z);
                    WriteFloatArray(bw, parts.Verts);
                    WriteIntArray(bw, parts.Indices);
                    WriteIntArray(bw, parts.TriFaceIds);
                    WriteIntArray(bw, parts.TriPartIds);
                    var src = parts.Parts ?? Array.Empty<StepBridgeNative.PartRange>();
                    for (int i = 0; i < src.Length; i++)
                    {
                        bw.Write(src[i].VertexStart);
                        bw.Write(src[i].VertexCount);
                        bw.Write(src[i].IndexStart);
                        bw.Write(src[i].IndexCount);
                        bw.Write(src[i].Center.X);
                        bw.Write(src[i].Center.Y);
                        bw.Write(src[i].Center.Z);
                    }

                    // -1 marks null names; null entries inside the array are written as empty
                    // strings.
                    if (parts.PartNames is null)
                    {
                        bw.Write(-1);
                    }
                    else
                    {
                        bw.Write(parts.PartNames.Length);
                        for (int i = 0; i < parts.PartNames.Length; i++)
                            bw.Write(parts.PartNames[i] ?? "");
                    }
                }

                // The final file is replaced only after the temp file is complete and closed,
                // which holds because the using blocks end before this point.
                if (File.Exists(finalPath))
                    File.Delete(finalPath);
                File.Move(tempPath, finalPath);
            }

            detail = "saved";
            return true;
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            detail = "save failed: " + ex.Message;
            return false;
        }
    }

    private static string GetCacheDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StepGeomChecker",
            "MeshPartsCache");

    /// <summary>
    /// Reads a length-prefixed array straight into the array's memory, and ReadExactly throws if
    /// the stream ends early. The bytes are in the machine's native order, as WriteFloatArray
    /// writes them.
    /// </summary>
    private static float[] ReadFloatArray(BinaryReader br)
    {
        int len = br.ReadInt32();
        if (len < 0)
            throw new InvalidDataException("negative float[] length");
        if (len == 0)
            return Array.Empty<float>();
        var values = new float[len];
        br.BaseStream.ReadExactly(MemoryMarshal.AsBytes<float>(values.AsSpan()));
        return values;
    }

    private static int[] ReadIntArray(BinaryReader br)
    {
        int len = br.ReadInt32();
        if (len < 0)
            throw new InvalidDataException("negative int[] length");
        if (len == 0)
            return Array.Empty<int>();
        var values = new int[len];
        br.BaseStream.ReadExactly(MemoryMarshal.AsBytes<int>(values.AsSpan()));
        return values;
    }

    /// <summary>
    /// Null is written as length 0, so it reads back as an empty array rather than null.
    /// </summary>
    private static void WriteFloatArray(BinaryWriter bw, float[]? values)
    {
        values ??= Array.Empty<float>();
        bw.Write(values.Length);
        if (values.Length == 0)
            return;
        bw.BaseStream.Write(MemoryMarshal.AsBytes<float>(values.AsSpan()));
    }

    private static void WriteIntArray(BinaryWriter bw, int[]? values)
    {
        values ??= Array.Empty<int>();
        bw.Write(values.Length);
        if (values.Length == 0)
            return;
        bw.BaseStream.Write(MemoryMarshal.AsBytes<int>(values.AsSpan()));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shared by every load and save, so within one process a cache file is never read while it is
    /// being written.
    /// </summary>
    private static readonly object s_ioLock = new();
}
