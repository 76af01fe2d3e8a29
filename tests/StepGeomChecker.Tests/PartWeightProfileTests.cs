/*
 * Tests how PartWeightProfile keeps weight entries for one model. Upserts replace the entry for
 * the same target, group keys match whatever their case, and restoring from a file drops entries
 * that have no usable target.
 */
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The per-model weight profile: one entry per target, parts and groups kept apart.
/// </summary>
public class PartWeightProfileTests
{
    [Fact]
    public void EachTargetHoldsOneEntryAndPartsAndGroupsStayApart()
    {
        var profile = new PartWeightProfile("id", "/models/a.step", "a.step");
        // The group entry goes in first. Its PartId of -1 marks it as not being a part.
        profile.UpsertEntry(new PartWeightEntry { TargetKind = PartWeightTargetKind.Group, PartId = -1, GroupKey = "BlockSub", GroupName = "BlockSub", Mode = PartWeightMode.Manual, ManualWeightKg = 2 });
        profile.UpsertEntry(new PartWeightEntry { PartId = 1, PartName = "Shaft", MaterialName = "SS400", SpecificGravity = 7.85 });
        // This uses the same PartId as the line above, so it replaces the SS400 entry and does not
        // add a second one.
        profile.UpsertEntry(new PartWeightEntry { PartId = 1, PartName = "Shaft", MaterialName = "SUS304", SpecificGravity = 7.93 });
        // The key differs from "BlockSub" only in case. It still replaces that group's entry,
        // because only two entries remain afterwards.
        profile.UpsertEntry(new PartWeightEntry { TargetKind = PartWeightTargetKind.Group, PartId = -1, GroupKey = "blocksub", GroupName = "BlockSub", Mode = PartWeightMode.Manual, ManualWeightKg = 3 });

        // The part comes before the group, even though the group was added first.
        Assert.Equal(new[] { PartWeightTargetKind.Part, PartWeightTargetKind.Group }, profile.Entries.Select(e => e.TargetKind).ToArray());
        Assert.Equal("SUS304", profile.FindEntry(1)!.MaterialName);
        Assert.Equal(3, profile.FindGroupEntry("BLOCKSUB")!.ManualWeightKg);
        // A part lookup of -1 does not return the group entry, although that entry also carries
        // PartId -1.
        Assert.Null(profile.FindEntry(-1));

        Assert.True(profile.RemoveGroupEntry("BlockSub"));
        Assert.NotNull(profile.FindEntry(1));
        Assert.True(profile.RemoveEntry(1));
        // The second removal finds nothing and returns false.
        Assert.False(profile.RemoveEntry(1));
        Assert.Empty(profile.Entries);

        // Read back from a file: a part without an id or a group without a key is dropped.
        profile.RestoreEntries(new[]
        {
            new PartWeightEntry { PartId = -1, PartName = "lost" },
            new PartWeightEntry { TargetKind = PartWeightTargetKind.Group, GroupKey = " " },
            new PartWeightEntry { PartId = 3, PartName = "Pin" },
        });
        Assert.Equal(3, Assert.Single(profile.Entries).PartId);
    }
}
