/*
 * Loads a sample STEP assembly through StepBridgeNative and checks what the native kernel reports:
 * part names and colours, volumes, per-triangle face and part ids, ray picks, face distances and
 * perimeters, and coaxial cylinders. It also checks saving and reloading through the transfer
 * cache and through exported STEP and IGES files. FacesWhere finds face ids by testing the
 * tessellated vertices of one part, so face ids are never hard-coded. The STL loader and the mesh
 * disk cache are checked the same way. Each round trip uses a temporary file or folder, which is
 * deleted in a finally block.
 */
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The STEP kernel: StepBridgeNative over libStepBridge on the sample bracket assembly
/// (BasePlate with a hole of radius 10, Shaft, and BlockSub holding Block and Pin), plus the
/// STL loader and the mesh disk cache that stand beside it.
/// </summary>
public class StepBridgeNativeTests
{
    /// <summary>
    /// The sample files are read from a Data folder beside the test assembly.
    /// </summary>
    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");
    private static string Bracket => Path.Combine(DataDir, "bracket-assembly.step");

    /// <summary>
    /// Every load must return 0, and its timings must report operation kind 1. The tessellation
    /// test below expects kind 3.
    /// </summary>
    private static StepBridgeNative.ShapeHandle Load(string path)
    {
        var (rc, msg, shape, timings) = StepBridgeNative.LoadTimed(path);
        Assert.True(rc == 0, $"rc={rc} msg={msg}");
        Assert.Equal(1, timings.OperationKind);
        return shape;
    }

    /// <summary>Face ids of the part whose triangles' vertices, taken together, pass the test.</summary>
    private static int[] FacesWhere(StepBridgeNative.MeshParts mp, int partId, Func<List<Vector3>, bool> test)
    {
        // Sorting by face id keeps the result in ascending order. When one face matches,
        // Assert.Single gets a stable answer.
        var byFace = new SortedDictionary<int, List<Vector3>>();
        // Each entry of TriFaceIds and TriPartIds describes one triangle, which is three entries
        // in Indices.
        for (int t = 0; t < mp.TriFaceIds!.Length; t++)
        {
            // Triangles of other parts are skipped, so a face is only ever tested with the
            // vertices of the part asked for.
            if (mp.TriPartIds![t] != partId) continue;
            // The first triangle of a face creates that face's list. Later triangles of the same
            // face add to it.
            if (!byFace.TryGetValue(mp.TriFaceIds[t], out var verts)) byFace[mp.TriFaceIds[t]] = verts = new List<Vector3>();
            for (int k = 0; k < 3; k++)
            {
                // Verts is flat x, y, z, so vertex v starts at v * 3.
                int v = mp.Indices[t * 3 + k];
                verts.Add(new Vector3(mp.Verts[v * 3], mp.Verts[v * 3 + 1], mp.Verts[v * 3 + 2]));
            }
        }
        // The test sees all vertices of a face together. For example, "all have z = 10" selects
        // the plate's top and rejects its sides.
        return byFace.Where(p => test(p.Value)).Select(p => p.Key).ToArray();
    }

    /// <summary>
    /// A cylinder face on the axis x = 30, y = 30 has every vertex within 0.01 of the radius. A
    /// height of more than 1 in z rules out a flat face whose vertices all lie on that circle.
    /// </summary>
    private static bool OnCylinder(List<Vector3> vs, float radius) =>
        vs.All(v => Math.Abs(new Vector2(v.X - 30, v.Y - 30).Length() - radius) < 1e-2) && vs.Max(v => v.Z) - vs.Min(v => v.Z) > 1;

    [Fact]
    public void BracketLoadsAsFourNamedColouredParts()
    {
        using var shape = Load(Bracket);

        // TryGetPartCount returns a return code together with the count. The count is then used to
        // ask for the names.
        var count = StepBridgeNative.TryGetPartCount(shape);
        Assert.Equal(0, count.rc);
        // The names are paths through the assembly. Block and Pin sit one level deeper, under
        // BlockSub.
        Assert.Equal(
            new[] { "BracketAssy/BasePlate", "BracketAssy/Shaft", "BracketAssy/BlockSub/Block", "BracketAssy/BlockSub/Pin" },
            StepBridgeNative.TryGetPartNames(shape, count.count));

        var (prc, _, partColors) = StepBridgeNative.TryGetPartColors(shape);
        Assert.Equal(0, prc);
        // Only the Shaft and the Block carry a part colour.
        Assert.Equal(new[] { false, true, true, false }, partColors.Select(c => c.HasColor));
        // Colours come back as RGB in X, Y and Z.
        Assert.True(partColors[1].Color.X > 0.8f && partColors[1].Color.Y < 0.5f && partColors[1].Color.Z < 0.5f, "Shaft is red");
        Assert.True(partColors[2].Color.Z > 0.8f && partColors[2].Color.X < 0.5f, "Block is blue");

        // One face, on the plate, is green; the array is indexed by face id over all 19 faces.
        var (frc, _, faceColors) = StepBridgeNative.TryGetFaceColors(shape);
        Assert.Equal(0, frc);
        Assert.Equal(19, faceColors.Length);
        // This Assert.Single overload returns the one face that has a colour, so its index can be
        // checked below.
        int green = Assert.Single(Enumerable.Range(0, 19), f => faceColors[f].HasColor);
        Assert.True(faceColors[green].Color.Y > 0.8f);

        // Volumes in mm^3, per part and in all.
        double[] expected = { 60000 - Math.PI * 1000, Math.PI * 36 * 50, 18000, Math.PI * 16 * 15 };
        for (int p = 0; p < 4; p++)
        {
            var (vrc, vmsg, vol) = StepBridgeNative.GetPartVolume(shape, p);
            Assert.True(vrc == 0, vmsg);
            // The last argument is a precision, so both values are compared after rounding to one
            // decimal place.
            Assert.Equal(expected[p], vol, 1);
        }
        Assert.Equal(expected.Sum(), StepBridgeNative.GetShapeVolume(shape).volumeMm3, 1);
    }

    [Fact]
    public void TessellationCarriesFaceAndPartIdsPerTriangle()
    {
        using var shape = Load(Bracket);
        var (rc, msg, mp, timings) = StepBridgeNative.TessellatePartsTimed(shape, 0.1, 10.0, null, null);
        Assert.True(rc == 0, msg);
        Assert.Equal(3, timings.OperationKind);
        Assert.Equal(4, mp.PartCount);
        Assert.Equal("BracketAssy/Shaft", mp.PartNames![1]);

        int triCount = mp.Indices.Length / 3;
        Assert.Equal(triCount, mp.TriFaceIds!.Length);
        Assert.Equal(triCount, mp.TriPartIds!.Length);
        // Every face id from 0 to 18 appears on at least one triangle.
        Assert.Equal(Enumerable.Range(0, 19), mp.TriFaceIds.Distinct().OrderBy(f => f));

        // Each part owns one contiguous block of vertices and of triangles, in part order.
        int nextVertex = 0, nextIndex = 0;
        for (int p = 0; p < 4; p++)
        {
            var r = mp.Parts[p];
            // Each part's range must start where the previous part's range ended. This proves
            // there are no gaps and no overlaps.
            Assert.Equal((nextVertex, nextIndex), (r.VertexStart, r.IndexStart));
            Assert.True(r.IndexCount > 0);
            for (int i = r.IndexStart; i < r.IndexStart + r.IndexCount; i++)
            {
                // i / 3 turns a position in Indices into its triangle's index.
                Assert.Equal(p, mp.TriPartIds[i / 3]);
                // Indices point only into the part's own vertex range.
                Assert.InRange(mp.Indices[i], r.VertexStart, r.VertexStart + r.VertexCount - 1);
            }
            nextVertex += r.VertexCount;
            nextIndex += r.IndexCount;
        }
        Assert.Equal(mp.Verts.Length / 3, nextVertex);
        // The Block lies between x = 60 and x = 90, so its centre is at x = 75.
        Assert.Equal(new Vector3(75, 30, 20), mp.Parts[2].Center);

        // The coarse whole-model mesh uses the same face ids.
        var fast = StepBridgeNative.TessellateTimed(shape, 1.0, 20.0);
        Assert.Equal(0, fast.rc);
        Assert.Equal(Enumerable.Range(0, 19), fast.mesh.TriFaceIds!.Distinct().OrderBy(f => f));
    }

    [Fact]
    public void FaceQueriesMeasureTheBracket()
    {
        using var shape = Load(Bracket);
        var mp = StepBridgeNative.TessellateParts(shape, 0.1, 10.0).mesh;

        // A ray straight down at (50, 30) hits the plate's top face (z = 10) first.
        int plateTop = Assert.Single(FacesWhere(mp, 0, vs => vs.All(v => Math.Abs(v.Z - 10) < 1e-3)));
        var pick = StepBridgeNative.PickRay(shape, new Vector3(50, 30, 100), -Vector3.UnitZ);
        Assert.Equal(0, pick.Ret);
        Assert.Equal(plateTop, pick.Info.FaceId);
        // The ray starts at z = 100 and first meets the plate at z = 10, so the distance is 90.
        Assert.Equal(90f, pick.Info.Distance, 3);
        Assert.True(StepBridgeNative.TryRaycastFirstFaceWithStart(shape, new Vector3(50, 30, 100), -Vector3.UnitZ, 200f, out int hit, out _, out Vector3 hitPoint));
        Assert.Equal(plateTop, hit);
        Assert.Equal(10f, hitPoint.Z, 3);
        // Pointed up, the same ray hits nothing within 200, and the call returns false.
        Assert.False(StepBridgeNative.TryRaycastFirstFaceWithStart(shape, new Vector3(50, 30, 100), Vector3.UnitZ, 200f, out _, out _, out _));

        // The Shaft's side (radius 6) is 24 mm from the Block's near face at x = 60.
        int shaftSide = Assert.Single(FacesWhere(mp, 1, vs => OnCylinder(vs, 6)));
        int blockNear = Assert.Single(FacesWhere(mp, 2, vs => vs.All(v => Math.Abs(v.X - 60) < 1e-3)));
        var d = StepBridgeNative.MeasureFaceDistance(shape, shaftSide, blockNear);
        Assert.Equal(0, d.Ret);
        Assert.Equal(24f, d.MinDist, 3);
        // PointA lies on the first face given (the Shaft) and PointB on the second (the Block).
        Assert.Equal((36f, 60f), (d.PointA.X, d.PointB.X));

        // The plate's hole: coaxial cylinder faces of radius 10 on the axis x = 30, y = 30.
        int hole = Assert.Single(FacesWhere(mp, 0, vs => OnCylinder(vs, 10)));
        // 1024 is the most face ids the call is asked to return.
        var (crc, cmsg, ids, radius, axisPoint, axisDir) = StepBridgeNative.GetCoaxialCylinderFaces(shape, hole, 1024);
        Assert.True(crc == 0, cmsg);
        Assert.True(ids.Contains(hole));
        Assert.Equal(10f, radius, 3);
        // Only the size of axisDir.Z is checked, so either direction along the axis passes.
        Assert.Equal((30f, 30f, 1f), (axisPoint.X, axisPoint.Y, Math.Abs(axisDir.Z)));
        // A flat face is not a cylinder, so asking for its coaxial faces fails with a nonzero
        // code.
        Assert.NotEqual(0, StepBridgeNative.GetCoaxialCylinderFaces(shape, plateTop, 1024).rc);

        // The near face of the block is a 30 x 20 rectangle.
        var perimeter = StepBridgeNative.MeasureFaceOuterPerimeter(shape, blockNear);
        // The perimeter of a 30 by 20 rectangle is 2 × (30 + 20) = 100.
        Assert.Equal((0, 100f), (perimeter.Ret, perimeter.PerimeterMm));
    }

    [Fact]
    public void TransferCacheReloadKeepsPartsNamesColoursAndFaceIds()
    {
        // A Guid in the folder name keeps runs apart. The folder is deleted with all its contents
        // in the finally block.
        string dir = Path.Combine(Path.GetTempPath(), "sgc-xfer-" + Guid.NewGuid());
        string cache = Path.Combine(dir, "cache.bin");
        try
        {
            using var shape = Load(Bracket);
            Assert.Equal((0, ""), StepBridgeNative.SaveTransferCache(shape, cache));
            var (rc, msg, cached, _) = StepBridgeNative.LoadTransferCacheTimed(cache);
            Assert.True(rc == 0, msg);
            using (cached)
            {
                // The shape read back from the cache must match the loaded shape in names,
                // colours, face ids and vertices, when both are tessellated with the same
                // parameters.
                Assert.Equal(StepBridgeNative.TryGetPartNames(shape, 4), StepBridgeNative.TryGetPartNames(cached, 4));
                Assert.Equal(StepBridgeNative.TryGetPartColors(shape).data, StepBridgeNative.TryGetPartColors(cached).data);
                Assert.Equal(StepBridgeNative.TryGetFaceColors(shape).data, StepBridgeNative.TryGetFaceColors(cached).data);
                var a = StepBridgeNative.TessellateParts(shape, 0.1, 10.0).mesh;
                var b = StepBridgeNative.TessellateParts(cached, 0.1, 10.0).mesh;
                Assert.Equal(a.TriFaceIds, b.TriFaceIds);
                Assert.Equal(a.Verts, b.Verts);
            }
            // A file overwritten with text no longer loads as a cache.
            File.WriteAllText(cache, "not a cache");
            Assert.NotEqual(0, StepBridgeNative.LoadTransferCacheTimed(cache).rc);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ExportedPartsLoadBackAsSeparateParts()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sgc-export-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        try
        {
            using var shape = Load(Bracket);
            // PreferredStepApSchema is shared static state. It is set back to AP214 right after
            // the save, so the loads and tests that follow see the default again.
            StepBridgeNative.PreferredStepApSchema = StepBridgeNative.StepApSchema.AP203;
            string shaftPath = Path.Combine(dir, "shaft.step");
            Assert.Equal((0, ""), StepBridgeNative.SavePart(shape, 1, shaftPath));
            StepBridgeNative.PreferredStepApSchema = StepBridgeNative.StepApSchema.AP214;
            // CONFIG_CONTROL_DESIGN is the schema name that an AP203 file carries in its header.
            Assert.True(File.ReadAllText(shaftPath).Contains("CONFIG_CONTROL_DESIGN"), "AP203 schema");
            using (var shaft = Load(shaftPath))
            {
                // The exported part loads with its own name only, without the assembly path.
                Assert.Equal(new[] { "Shaft" }, StepBridgeNative.TryGetPartNames(shaft, StepBridgeNative.TryGetPartCount(shaft).count));
                Assert.Equal(Math.PI * 36 * 50, StepBridgeNative.GetShapeVolume(shaft).volumeMm3, 1);
                Assert.True(StepBridgeNative.TryGetBBox(shaft, out Vector3 min, out Vector3 max));
                // The Shaft has radius 6 around (30, 30) and runs from z = 10 to z = 60.
                Assert.True(Vector3.Distance(min, new Vector3(24, 24, 10)) < 1e-3f && Vector3.Distance(max, new Vector3(36, 36, 60)) < 1e-3f, $"{min} {max}");
            }

            // Block and Pin (in the sub-assembly) as one IGES file: still two bodies, not fused.
            string pair = Path.Combine(dir, "pair.igs");
            // Passing asSTEP: false writes IGES, which matches the .igs extension.
            Assert.Equal((0, ""), StepBridgeNative.SavePartsAsCompound(shape, new[] { 2, 3 }, pair, asSTEP: false));
            using (var both = Load(pair))
                Assert.Equal(2, StepBridgeNative.TryGetPartCount(both).count);

            // An .obj extension is rejected with a nonzero code.
            Assert.NotEqual(0, StepBridgeNative.SavePart(shape, 1, Path.Combine(dir, "shaft.obj")).rc);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PlainReaderAndMissingFile()
    {
        // With XDE disabled the same four solids load, in the same order, without names or colours.
        Environment.SetEnvironmentVariable("STEPGEOMCHECKER_DISABLE_XDE", "1");
        try
        {
            var (rc, msg, shape, timings) = StepBridgeNative.LoadTimed(Bracket);
            Assert.True(rc == 0, msg);
            using (shape)
            {
                Assert.False(timings.UsedXde);
                Assert.Equal(new[] { "", "", "", "" }, StepBridgeNative.TryGetPartNames(shape, 4));
                Assert.False(StepBridgeNative.TryGetPartColors(shape).data.Any(c => c.HasColor));
                // Part index 2 is still the Block, because the plain reader keeps the same part
                // order.
                Assert.Equal(18000, StepBridgeNative.GetPartVolume(shape, 2).volumeMm3, 1);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("STEPGEOMCHECKER_DISABLE_XDE", null);
        }

        // A file with one unnamed body is one part.
        using (var box = Load(Path.Combine(DataDir, "plain-box.step")))
        {
            Assert.Equal(1, StepBridgeNative.TryGetPartCount(box).count);
            Assert.Equal(8000, StepBridgeNative.GetShapeVolume(box).volumeMm3, 1);
        }

        var missing = StepBridgeNative.LoadTimed(Path.Combine(DataDir, "no-such-file.step"));
        Assert.NotEqual(0, missing.rc);
        Assert.True(missing.msg.Contains("no-such-file.step"), missing.msg);
        // A failed load returns no shape, and its message names the missing file.
        Assert.Null(missing.shape);
    }

    [Fact]
    public void StlLoadsAsOnePartMesh()
    {
        var (rc, msg, mp) = StlMeshLoader.LoadAsMeshParts(Path.Combine(DataDir, "bracket-assembly.stl"), CancellationToken.None);
        Assert.True(rc == 0, msg);
        Assert.Equal(1, mp.PartCount);
        int triCount = mp.Indices.Length / 3;
        Assert.Equal(triCount, mp.TriPartIds!.Length);
        // An STL mesh has an empty TriFaceIds array, not a null one.
        Assert.Empty(mp.TriFaceIds!); // an STL has no faces
        Assert.Equal(new Vector3(50, 30, 30), mp.AssemblyCenter);

        // ASCII STL, and a file that is neither.
        string ascii = Path.Combine(Path.GetTempPath(), "sgc-" + Guid.NewGuid() + ".stl");
        try
        {
            File.WriteAllText(ascii, "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid t\n");
            var a = StlMeshLoader.LoadAsMeshParts(ascii, CancellationToken.None);
            Assert.Equal(0, a.rc);
            // The vertices come back in the order the file lists them.
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, a.mesh.Verts);
            File.WriteAllText(ascii, "garbage");
            // Text that is not an STL gives a nonzero code and does not throw.
            Assert.NotEqual(0, StlMeshLoader.LoadAsMeshParts(ascii, CancellationToken.None).rc);
        }
        finally
        {
            File.Delete(ascii);
        }
    }

    [Fact]
    public void MeshPartsDiskCacheRoundTripsAMesh()
    {
        string source = Path.Combine(Path.GetTempPath(), "sgc-" + Guid.NewGuid() + ".stl");
        // The STL is copied to a unique temporary path, so the cache file belongs to that copy
        // alone.
        File.Copy(Path.Combine(DataDir, "bracket-assembly.stl"), source);
        // The descriptor is made from the source file and the two tessellation values. Its
        // CacheFilePath is deleted afterwards.
        var descriptor = MeshPartsDiskCache.TryCreateDescriptor(source, 0.1, 10.0);
        try
        {
            var mp = StlMeshLoader.LoadAsMeshParts(source, CancellationToken.None).mesh;
            Assert.True(MeshPartsDiskCache.TrySave(descriptor, mp, out string saveDetail), saveDetail);
            Assert.True(MeshPartsDiskCache.TryLoad(descriptor, out var loaded, out string loadDetail), loadDetail);
            Assert.Equal(mp.Verts, loaded!.Verts);
            Assert.Equal(mp.Indices, loaded.Indices);
            Assert.Equal(mp.TriFaceIds, loaded.TriFaceIds);
            Assert.Equal(mp.TriPartIds, loaded.TriPartIds);
            // The part ranges and names must survive the round trip, not just the vertex and index
            // arrays.
            Assert.Equal(mp.Parts, loaded.Parts);
            Assert.Equal(mp.PartNames, loaded.PartNames);
            Assert.Equal((1, mp.AssemblyCenter), (loaded.PartCount, loaded.AssemblyCenter));
        }
        finally
        {
            // Both the cache file and the copied source are removed, whether or not the test
            // passed.
            File.Delete(descriptor!.CacheFilePath);
            File.Delete(source);
        }
    }
}
