/*
 * Checks that measurement sessions and part weight profiles survive a save and a load through
 * their JSON stores, keyed by an identity string, and that loading an identity never saved reports
 * not found. Each round-trip test saves, loads back by the same identity and compares selected
 * fields. It then deletes the stored entry in a finally block, so a failed assertion still removes
 * it.
 */
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The per-model files that keep measurements and part weights between runs.
/// </summary>
public class JsonStoreTests
{
    [Fact]
    public void MeasurementSessionRoundTripsThroughItsJsonFile()
    {
        // The Guid suffix makes the identity unique to this run, so a file left by an earlier run
        // cannot be loaded in its place.
        string identity = "test-session-" + Guid.NewGuid();
        var session = new MeasurementSession(identity, "/models/a.step", "a.step");
        // The record links face 3 to face 11: its points differ only in x, and 60 - 36 = 24
        // matches DistanceMm.
        session.AddOrUpdate(new MeasureRecord
        {
            Kind = MeasurementKind.Distance,
            SummaryText = "24.000 mm",
            PrimaryFaceIds = new[] { 3 },
            SecondaryFaceIds = new[] { 11 },
            Distance = new DistanceDetail { DistanceKind = MeasurementDistanceKind.Straight, FaceIdA = 3, FaceIdB = 11, DistanceMm = 24f, PointA = new Vector3(36, 30, 20), PointB = new Vector3(60, 30, 20) }
        }, out _);
        try
        {
            // Each detail string is the assertion's message, so a failed save or load shows the
            // store's own reason.
            Assert.True(MeasurementSessionJsonStore.TrySave(session, out _, out string saveDetail), saveDetail);
            Assert.True(MeasurementSessionJsonStore.TryLoad(identity, out MeasurementSession? loaded, out string loadDetail), loadDetail);

            // Assert.Single also proves that the load neither dropped nor duplicated the one
            // record added above.
            MeasureRecord record = Assert.Single(loaded!.Records);
            Assert.Equal(MeasurementKind.Distance, record.Kind);
            Assert.Equal(24f, record.Distance!.DistanceMm);
            Assert.Equal(new Vector3(60, 30, 20), record.Distance.PointB);
            Assert.Equal(new[] { 11 }, record.SecondaryFaceIds);
        }
        finally
        {
            MeasurementSessionJsonStore.TryDelete(identity, out _);
        }
    }

    [Fact]
    public void MissingMeasurementSessionIsNotFound()
    {
        // A fresh Guid identity has never been saved, so the load must fail, leave the session
        // null and give exactly "not found".
        Assert.False(MeasurementSessionJsonStore.TryLoad("test-none-" + Guid.NewGuid(), out MeasurementSession? s, out string detail));
        Assert.Null(s);
        Assert.Equal("not found", detail);
    }

    [Fact]
    public void PartWeightProfileRoundTripsThroughItsJsonFile()
    {
        string identity = "test-weights-" + Guid.NewGuid();
        var profile = new PartWeightProfile(identity, "/models/a.step", "a.step");
        // One entry targets a part by id and the other a group by key, so both lookups are checked
        // after loading: FindEntry by part id and FindGroupEntry by group key.
        profile.UpsertEntry(new PartWeightEntry { TargetKind = PartWeightTargetKind.Part, PartId = 1, PartName = "Shaft", Mode = PartWeightMode.AutoMaterial, MaterialName = "SS400", SpecificGravity = 7.85 });
        profile.UpsertEntry(new PartWeightEntry { TargetKind = PartWeightTargetKind.Group, GroupKey = "BlockSub", GroupName = "BlockSub", Mode = PartWeightMode.Manual, ManualWeightKg = 2.5 });
        try
        {
            Assert.True(PartWeightJsonStore.TrySave(profile, out _, out string saveDetail), saveDetail);
            Assert.True(PartWeightJsonStore.TryLoad(identity, out PartWeightProfile? loaded, out string loadDetail), loadDetail);

            PartWeightEntry part = loaded!.FindEntry(1)!;
            Assert.Equal(PartWeightMode.AutoMaterial, part.Mode);
            Assert.Equal(7.85, part.SpecificGravity);
            PartWeightEntry group = loaded.FindGroupEntry("BlockSub")!;
            Assert.Equal(PartWeightMode.Manual, group.Mode);
            Assert.Equal(2.5, group.ManualWeightKg);
        }
        finally
        {
            // The delete runs even when an assertion above throws.
            PartWeightJsonStore.TryDelete(identity, out _);
        }
    }
}
