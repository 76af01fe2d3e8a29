using System.Globalization;
using System.Text;

namespace StepGeomChecker;

/// <summary>
/// Reads an STL file (binary or ASCII) into a MeshParts of one part, with no CAD shape behind it.
/// Triangles keep the file's winding and carry part id 0, and no face ids (STL has no faces).
/// </summary>
internal static class StlMeshLoader
{
    /// <summary>
    /// Return codes are 0 for success, 2 for a read or parse failure, 3 for a file with no
    /// triangles and 4 for a missing file. Cancellation is rethrown, never returned as a code.
    /// </summary>
    public static (int rc, string msg, StepBridgeNative.MeshParts mesh) LoadAsMeshParts(string path, CancellationToken token)
    {
        float[] verts;
        try
        {
            if (!File.Exists(path))
                return (4, "file not found: " + path, null);
            byte[] data = File.ReadAllBytes(path);
            verts = IsBinary(data) ? ReadBinary(data, token) : ReadAscii(data, token);
        }
        catch (OperationCanceledException)
        {
            // Without this rethrow the general catch below would turn a cancel into return code 2.
            throw;
        }
        catch (Exception ex)
        {
            return (2, "STL read failed: " + ex.Message, null);
        }
        if (verts.Length == 0)
            return (3, "STL has no triangles: " + path, null);

        // Corners at the same position share one vertex, so the views find each triangle's
        // neighbours and grow a selection patch across them.
        int triCount = verts.Length / 9;
        var indices = new int[triCount * 3];
        var shared = new List<float>();
        var byPosition = new Dictionary<(float, float, float), int>();
        // Only exactly equal floats merge, so corners that differ by rounding stay separate
        // vertices. For example, two triangles sharing an edge give 6 corners and 4 shared
        // vertices.
        for (int i = 0; i < indices.Length; i++)
        {
            var key = (verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2]);
            if (!byPosition.TryGetValue(key, out int at))
            {
                // The new index is the count before the add, so indices run 0..n-1 in the same
                // order as the positions in shared.
                at = byPosition.Count;
                byPosition.Add(key, at);
                shared.AddRange(new[] { key.Item1, key.Item2, key.Item3 });
            }
            indices[i] = at;
        }
        verts = shared.ToArray();
        int vertCount = verts.Length / 3;

        // verts is not empty here, so the first vertex replaces both starting extremes.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int i = 0; i < verts.Length; i += 3)
        {
            var v = new Vector3(verts[i], verts[i + 1], verts[i + 2]);
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        var center = (min + max) * 0.5f;

        var mesh = new StepBridgeNative.MeshParts
        {
            Verts = verts,
            Indices = indices,
            TriFaceIds = Array.Empty<int>(),
            TriPartIds = new int[triCount],
            Parts = new[] { new StepBridgeNative.PartRange(0, vertCount, 0, indices.Length, center) },
            AssemblyCenter = center,
            PartNames = new[] { Path.GetFileNameWithoutExtension(path) },
        };
        return (0, "", mesh);
    }

    /// <summary>Binary when the size matches the triangle count in the header; otherwise ASCII if it starts with "solid".</summary>
    private static bool IsBinary(byte[] data)
    {
        if (data.Length >= 84)
        {
            long count = BitConverter.ToUInt32(data, 80);
            // The sum is done in long so a huge header count cannot overflow. For example, 2
            // triangles need 84 + 2 * 50 = 184 bytes. A binary file whose header starts with
            // "solid" is still read as binary when its size matches.
            if (84 + count * 50 == data.Length)
                return true;
        }
        string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 5));
        if (!head.Equals("solid", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("neither binary nor ASCII STL");
        return false;
    }

    private static float[] ReadBinary(byte[] data, CancellationToken token)
    {
        // IsBinary proved that 84 + count * 50 equals the array length, so the count fits in an
        // int and every record lies inside data.
        int count = (int)BitConverter.ToUInt32(data, 80);
        var verts = new float[count * 9];
        for (int t = 0; t < count; t++)
        {
            // Cancellation is checked on the first triangle and then once every 65536 triangles.
            if ((t & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            // Each 50-byte record holds a 12-byte normal, three 12-byte vertices and 2 attribute
            // bytes that are never read.
            int at = 84 + t * 50 + 12; // skip the facet normal
            for (int k = 0; k < 9; k++)
                verts[t * 9 + k] = BitConverter.ToSingle(data, at + k * 4);
        }
        return verts;
    }

    private static float[] ReadAscii(byte[] data, CancellationToken token)
    {
        var verts = new List<float>();
        using var reader = new StreamReader(new MemoryStream(data), Encoding.ASCII);
        string? line;
        int lineNo = 0;
        while ((line = reader.ReadLine()) != null)
        {
            if ((++lineNo & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            string s = line.Trim();
            // Only vertex lines are read. Facet, normal and loop lines are skipped unchecked, so
            // triangles are formed purely by counting vertices.
            if (!s.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                continue;
            // A null separator splits on any whitespace.
            string[] f = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 4)
                throw new InvalidDataException("bad vertex line " + lineNo);
            for (int k = 1; k <= 3; k++)
                verts.Add(float.Parse(f[k], NumberStyles.Float, CultureInfo.InvariantCulture));
        }
        // Each triangle needs 3 vertices of 3 floats each.
        if (verts.Count % 9 != 0)
            throw new InvalidDataException("vertex count is not a multiple of 3");
        return verts.ToArray();
    }
}
