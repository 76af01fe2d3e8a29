/*
 * Writes a chosen subset of triangles from an interleaved position/normal vertex array to a binary
 * STL, ASCII STL or OBJ file. Export checks its inputs. BuildSelectedTriangleIndexList then turns
 * either a face-id filter or an explicit triangle list into one flat array of vertex-index
 * triplets, and that array is all the format writers read. Both STL writers recompute a unit
 * geometric normal for each triangle from its positions. The OBJ writer first deduplicates
 * vertices into a 1-based table and can also emit the stored normals. Every writer returns the
 * number of triangles written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace StepGeomChecker
{
    public static class SelectedMeshExporter
    {
        /// <summary>
        /// Explicit values fix each member's integer, so a format stored or bound as a number keeps
        /// its meaning.
        /// </summary>
        public enum MeshExportFormat
        {
            BinaryStl = 0,
            AsciiStl = 1,
            Obj = 2
        }

        /// <summary>
        /// Exports a set of triangles (indices) from a packed interleaved mesh stream into STL/OBJ.
        ///
        /// Required:
        ///   - packedPosNrm: float[] interleaved [px,py,pz,nx,ny,nz] per vertex (6 floats per vertex)
        ///   - indices: triangle index list (3 ints per triangle)
        ///
        /// Selection options (choose one):
        ///   A) triFaceIds + selectedFaceIds:
        ///      - triFaceIds[t] gives a face id for triangle t (length == indices.Length/3)
        ///      - any triangle whose faceId is in selectedFaceIds will be exported
        ///
        ///   B) selectedTriangleIndices:
        ///      - direct list of triangle indices in "indices space" triplets:
        ///        [t0a,t0b,t0c, t1a,t1b,t1c, ...]
        ///      - easiest if your selection already happens at triangle granularity
        ///
        /// Returns number of exported triangles.
        /// </summary>
        public static int Export(
            string filePath,
            MeshExportFormat format,
            float[] packedPosNrm,
            int[] indices,
            int[] triFaceIds = null,
            IReadOnlyCollection<int> selectedFaceIds = null,
            int[] selectedTriangleIndices = null,
            bool includeNormalsInObj = false,
            string objObjectName = "selection")
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath is empty.", nameof(filePath));
            // At least one whole six-float vertex record is required, and the multiple-of-6 check
            // below rejects a partial trailing record, so vertex vi always occupies floats vi*6
            // through vi*6+5.
            if (packedPosNrm == null || packedPosNrm.Length < 6)
                throw new ArgumentException("packedPosNrm is empty.", nameof(packedPosNrm));
            // A triangle's worth of indices is required even when the explicit selection is used
            // and indices is never read.
            if (indices == null || indices.Length < 3)
                throw new ArgumentException("indices is empty.", nameof(indices));
            if ((packedPosNrm.Length % 6) != 0)
                throw new ArgumentException("packedPosNrm length must be multiple of 6.", nameof(packedPosNrm));

            // Build selected triangle list (indices space triplets).
            int[] triIdx = BuildSelectedTriangleIndexList(indices, triFaceIds, selectedFaceIds, selectedTriangleIndices);
            // An empty selection returns 0 before any folder or file is created, so no empty STL
            // or OBJ is left behind.
            if (triIdx.Length == 0) return 0;

            // GetFullPath resolves a relative path against the current directory, so
            // GetDirectoryName returns a real folder; missing parent folders are then created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));

            int exported;
            switch (format)
            {
                case MeshExportFormat.BinaryStl:
                    exported = ExportBinaryStl(filePath, packedPosNrm, triIdx);
                    break;
                case MeshExportFormat.AsciiStl:
                    exported = ExportAsciiStl(filePath, packedPosNrm, triIdx);
                    break;
                case MeshExportFormat.Obj:
                    exported = ExportObj(filePath, packedPosNrm, triIdx, includeNormalsInObj, objObjectName);
                    break;
                default:
                    // Reached by enum values cast from integers outside the three defined members.
                    throw new NotSupportedException($"Unsupported export format: {format}");
            }

            return exported;
        }

        /// <summary>
        /// Convenience overload for STL where user already has selected triangle indices
        /// in indices-space (3 ints per triangle).
        /// </summary>
        public static int ExportBinaryStlFromTriangleIndices(
            string filePath,
            float[] packedPosNrm,
            int[] selectedTriangleIndices)
        {
            // The explicit triangle list is non-null, so BuildSelectedTriangleIndexList returns on
            // path B; the one-triangle indices array only has to pass Export's length check. A
            // null selectedTriangleIndices instead falls through to path A and throws, because
            // face ids are null.
            return Export(
                filePath,
                MeshExportFormat.BinaryStl,
                packedPosNrm,
                indices: new[] { 0, 1, 2 }, // ignored in this path
                triFaceIds: null,
                selectedFaceIds: null,
                selectedTriangleIndices: selectedTriangleIndices);
        }

        /// <summary>
        /// Returns a flat array of vertex-index triplets. Path B wins whenever
        /// selectedTriangleIndices is non-null, even if face ids are also given.
        /// </summary>
        private static int[] BuildSelectedTriangleIndexList(
            int[] indices,
            int[] triFaceIds,
            IReadOnlyCollection<int> selectedFaceIds,
            int[] selectedTriangleIndices)
        {
            // Path B: explicit selected triangles
            if (selectedTriangleIndices != null)
            {
                if ((selectedTriangleIndices.Length % 3) != 0)
                    throw new ArgumentException("selectedTriangleIndices length must be multiple of 3.", nameof(selectedTriangleIndices));
                // The caller's array is copied, so a later change to it cannot alter what gets
                // written.
                var copy = new int[selectedTriangleIndices.Length];
                Array.Copy(selectedTriangleIndices, copy, copy.Length);
                return copy;
            }

            // Path A: triFaceIds + selectedFaceIds
            if (triFaceIds == null || selectedFaceIds == null)
                throw new ArgumentException("Either selectedTriangleIndices or (triFaceIds + selectedFaceIds) must be provided.");

            // Trailing indices beyond a whole triangle are ignored; for example, 10 indices give 3
            // triangles.
            int triCount = indices.Length / 3;
            // Extra face ids past the triangle count are allowed and ignored.
            if (triFaceIds.Length < triCount)
                throw new ArgumentException("triFaceIds length must be >= triangle count (indices.Length/3).", nameof(triFaceIds));

            // Fast membership
            var sel = selectedFaceIds as HashSet<int> ?? new HashSet<int>(selectedFaceIds);

            // Count matches
            int matches = 0;
            // The first pass counts matches so the output is allocated once. Example: face ids
            // [7,7,9,2] with selection {7,2} give 3 matches and a 9-int array.
            for (int t = 0; t < triCount; t++)
                if (sel.Contains(triFaceIds[t])) matches++;

            if (matches == 0) return Array.Empty<int>();

            var outTriples = new int[matches * 3];
            int w = 0;
            // The second pass copies triangle t's three indices from t*3; in the example above
            // triangles 0, 1 and 3 are copied and w ends at 9.
            for (int t = 0; t < triCount; t++)
            {
                if (!sel.Contains(triFaceIds[t])) continue;
                int baseIdx = t * 3;
                outTriples[w++] = indices[baseIdx + 0];
                outTriples[w++] = indices[baseIdx + 1];
                outTriples[w++] = indices[baseIdx + 2];
            }

            // Trim if needed (shouldn't be, but safe)
            if (w != outTriples.Length) Array.Resize(ref outTriples, w);
            return outTriples;
        }

        // ---------------- STL Binary ----------------

        private static int ExportBinaryStl(string filePath, float[] packedPosNrm, int[] triIdx)
        {
            // Binary STL layout is an 80-byte header, a uint32 triangle count, then 50 bytes per
            // triangle (12 floats plus a uint16). The file is 84 + 50n bytes, so 2 triangles give
            // 184 bytes. BinaryWriter writes little-endian, as the format expects.
            int triCount = triIdx.Length / 3;

            // FileMode.Create overwrites an existing file; FileShare.Read lets other readers open
            // it while it is written.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var bw = new BinaryWriter(fs);

            // 80-byte header
            Span<byte> header = stackalloc byte[80];
            // The tag must fit the 80-byte span or CopyTo throws; the remaining header bytes
            // follow it.
            var tag = Encoding.ASCII.GetBytes("StepGeomChecker selection");
            tag.CopyTo(header);
            bw.Write(header);
            bw.Write((uint)triCount);

            for (int t = 0; t < triCount; t++)
            {
                int a = triIdx[t * 3 + 0];
                int b = triIdx[t * 3 + 1];
                int c = triIdx[t * 3 + 2];

                // An out-of-range index throws here, after the header and earlier triangles have
                // already reached the file.
                var p0 = ReadPos(packedPosNrm, a);
                var p1 = ReadPos(packedPosNrm, b);
                var p2 = ReadPos(packedPosNrm, c);

                // Use geometric normal for robust STL output
                var n = ComputeTriNormal(p0, p1, p2);

                // normal
                bw.Write(n.X); bw.Write(n.Y); bw.Write(n.Z);
                // tri
                bw.Write(p0.X); bw.Write(p0.Y); bw.Write(p0.Z);
                // Vertices keep the a, b, c order used for the normal, so the winding and the
                // normal's direction agree.
                bw.Write(p1.X); bw.Write(p1.Y); bw.Write(p1.Z);
                bw.Write(p2.X); bw.Write(p2.Y); bw.Write(p2.Z);

                // attribute byte count
                bw.Write((ushort)0);
            }

            return triCount;
        }

        // ---------------- STL ASCII ----------------

        private static int ExportAsciiStl(string filePath, float[] packedPosNrm, int[] triIdx)
        {
            int triCount = triIdx.Length / 3;
            // Output is ASCII text; the solid and endsolid names must match each other.
            using var sw = new StreamWriter(filePath, false, Encoding.ASCII);

            sw.WriteLine("solid selection");
            for (int t = 0; t < triCount; t++)
            {
                int ia = triIdx[t * 3 + 0];
                int ib = triIdx[t * 3 + 1];
                int ic = triIdx[t * 3 + 2];

                var p0 = ReadPos(packedPosNrm, ia);
                var p1 = ReadPos(packedPosNrm, ib);
                var p2 = ReadPos(packedPosNrm, ic);
                var n  = ComputeTriNormal(p0, p1, p2);

                // Invariant formatting always writes '.' as the decimal separator, whatever the
                // machine's culture. Degenerate triangles write a 0 0 0 normal.
                sw.WriteLine(FormattableString.Invariant($"  facet normal {n.X} {n.Y} {n.Z}"));
                sw.WriteLine("    outer loop");
                sw.WriteLine(FormattableString.Invariant($"      vertex {p0.X} {p0.Y} {p0.Z}"));
                sw.WriteLine(FormattableString.Invariant($"      vertex {p1.X} {p1.Y} {p1.Z}"));
                sw.WriteLine(FormattableString.Invariant($"      vertex {p2.X} {p2.Y} {p2.Z}"));
                sw.WriteLine("    endloop");
                sw.WriteLine("  endfacet");
            }
            sw.WriteLine("endsolid selection");

            return triCount;
        }

        // ---------------- OBJ ----------------

        private static int ExportObj(string filePath, float[] packedPosNrm, int[] triIdx, bool includeNormals, string objObjectName)
        {
            int triCount = triIdx.Length / 3;

            // Build per-mesh unique vertex list via hashmap keyed by original vertex index
            // Store remapped OBJ index: 1-based.
            var map = new Dictionary<int, int>(capacity: Math.Min(1_000_000, triIdx.Length));
            // triIdx.Length bounds the number of unique vertices; the capacity hint is capped at
            // one million.
            var vlist = new List<Vector3>(capacity: Math.Min(1_000_000, triIdx.Length));
            // Normals are kept parallel to positions, so OBJ normal k belongs to vertex k.
            var nlist = includeNormals ? new List<Vector3>(capacity: vlist.Capacity) : null;

            // The first time an original index is seen, it gets the next 1-based number. Example:
            // triIdx [5,9,5,2] maps 5→1, 9→2, 2→3, and the repeated 5 reuses 1.
            int Remap(int oldIndex)
            {
                if (map.TryGetValue(oldIndex, out int ni)) return ni;

                ni = vlist.Count + 1;
                map.Add(oldIndex, ni);

                vlist.Add(ReadPos(packedPosNrm, oldIndex));
                if (includeNormals) nlist!.Add(ReadNrm(packedPosNrm, oldIndex));

                return ni;
            }

            // Pre-scan to build OBJ arrays in one pass
            for (int t = 0; t < triCount; t++)
            {
                int ia = triIdx[t * 3 + 0];
                int ib = triIdx[t * 3 + 1];
                int ic = triIdx[t * 3 + 2];
                // The pre-scan must finish before any writing, because OBJ vertex lines precede
                // the faces and the face loops look every index up in map.
                Remap(ia);
                Remap(ib);
                Remap(ic);
            }

            // UTF-8 without a byte-order mark, so the file begins directly with the '#' comment
            // line.
            using var sw = new StreamWriter(filePath, false, new UTF8Encoding(false));
            sw.WriteLine("# StepGeomChecker selection export");
            sw.WriteLine(FormattableString.Invariant($"o {SanitizeObjName(objObjectName)}"));

            // Positions
            for (int i = 0; i < vlist.Count; i++)
            {
                var p = vlist[i];
                sw.WriteLine(FormattableString.Invariant($"v {p.X} {p.Y} {p.Z}"));
            }

            // Normals (optional)
            if (includeNormals)
            {
                for (int i = 0; i < nlist!.Count; i++)
                {
                    // normalize just in case
                    var n = nlist[i];
                    // Near-zero normals are written as they are, since dividing by their length
                    // would blow up.
                    float ls = n.LengthSquared();
                    if (ls > 1e-20f) n /= MathF.Sqrt(ls);
                    sw.WriteLine(FormattableString.Invariant($"vn {n.X} {n.Y} {n.Z}"));
                }
            }

            // Faces (1-based)
            // If normals included, we output f v//vn
            if (includeNormals)
            {
                for (int t = 0; t < triCount; t++)
                {
                    int ia = triIdx[t * 3 + 0];
                    int ib = triIdx[t * 3 + 1];
                    int ic = triIdx[t * 3 + 2];
                    // These lookups always hit, because the pre-scan remapped every index in
                    // triIdx.
                    int a = map[ia];
                    int b = map[ib];
                    int c = map[ic];
                    // The same number indexes both v and vn, which works only because vlist and
                    // nlist were filled in lockstep.
                    sw.WriteLine(FormattableString.Invariant($"f {a}//{a} {b}//{b} {c}//{c}"));
                }
            }
            else
            {
                for (int t = 0; t < triCount; t++)
                {
                    int ia = triIdx[t * 3 + 0];
                    int ib = triIdx[t * 3 + 1];
                    int ic = triIdx[t * 3 + 2];
                    int a = map[ia];
                    int b = map[ib];
                    int c = map[ic];
                    sw.WriteLine(FormattableString.Invariant($"f {a} {b} {c}"));
                }
            }

            return triCount;
        }

        /// <summary>
        /// Any character at or below space, plus '#', '\' and '/', becomes '_'; for example "my
        /// part#1" becomes "my_part_1".
        /// </summary>
        private static string SanitizeObjName(string s)
        {
            // A null or blank name falls back to "selection".
            if (string.IsNullOrWhiteSpace(s)) return "selection";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // keep it simple; OBJ object names are pretty permissive but let's avoid whitespace/control chars
                if (c <= ' ' || c == '#' || c == '\\' || c == '/' || c == '\t')
                    sb.Append('_');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        // ---------------- Packed vertex reads ----------------

        private static Vector3 ReadPos(float[] packed, int vi)
        {
            // Casting to uint turns a negative offset into a huge value, so one comparison rejects
            // both negative and past-the-end indices. Example: 12 floats (2 vertices) and vi=2
            // give o+2=14, which is 12 or more, so it throws.
            int o = vi * 6;
            if ((uint)(o + 2) >= (uint)packed.Length)
                throw new IndexOutOfRangeException($"Vertex index {vi} out of range for packedPosNrm.");
            return new Vector3(packed[o + 0], packed[o + 1], packed[o + 2]);
        }

        private static Vector3 ReadNrm(float[] packed, int vi)
        {
            int o = vi * 6;
            // Checks o+5 because the normal occupies the last three floats of the record.
            if ((uint)(o + 5) >= (uint)packed.Length)
                throw new IndexOutOfRangeException($"Vertex index {vi} out of range for packedPosNrm.");
            return new Vector3(packed[o + 3], packed[o + 4], packed[o + 5]);
        }

        /// <summary>
        /// The cross product of the two edges follows the right-hand rule. Example: (0,0,0),
        /// (1,0,0), (0,1,0) give e1=(1,0,0) and e2=(0,1,0), so n=(0,0,1) with length 1, and a
        /// counterclockwise triangle faces +Z.
        /// </summary>
        private static Vector3 ComputeTriNormal(in Vector3 v0, in Vector3 v1, in Vector3 v2)
        {
            var e1 = v1 - v0;
            var e2 = v2 - v0;
            var n = Vector3.Cross(e1, e2);
            float ls = n.LengthSquared();
            // Collinear or repeated vertices give an almost-zero cross product; the zero vector is
            // returned instead of dividing by a near-zero length.
            if (ls < 1e-20f) return Vector3.Zero;
            return n / MathF.Sqrt(ls);
        }
    }
}
