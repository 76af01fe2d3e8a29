/*
 * Provides a fixed list of named materials with their specific gravity, used for automatic
 * weights. Name lookups ignore case, and a blank name never matches.
 */
namespace StepGeomChecker;

internal sealed class PartWeightMaterial
{
    internal PartWeightMaterial(string name, double specificGravity)
    {
        Name = name ?? string.Empty;
        SpecificGravity = specificGravity;
    }

    public string Name { get; set; } = string.Empty;
    public double SpecificGravity { get; set; }

    /// <summary>
    /// Used as the combo box text, for example "A5052  (SG 2.68)".
    /// </summary>
    public override string ToString() => $"{Name}  (SG {SpecificGravity:0.###})";
}

internal static class PartWeightMaterialCatalog
{
    private static readonly PartWeightMaterial[] Materials =
    {
        new PartWeightMaterial("SUS304", 7.93),
        new PartWeightMaterial("SCM420", 7.85),
        new PartWeightMaterial("SS400", 7.85),
        new PartWeightMaterial("A7075", 2.81),
        new PartWeightMaterial("A5052", 2.68),
        new PartWeightMaterial("ABS", 1.04),
    };

    /// <summary>
    /// Returns the shared array itself, so a caller that needs extra entries copies it first, as
    /// the dialog does.
    /// </summary>
    internal static IReadOnlyList<PartWeightMaterial> GetMaterials() => Materials;

    /// <summary>
    /// Scans the array in order and returns the first name match, ignoring case; a blank or null
    /// name returns false with a null material.
    /// </summary>
    internal static bool TryFindByName(string? name, out PartWeightMaterial? material)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            for (int i = 0; i < Materials.Length; i++)
            {
                if (string.Equals(Materials[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    material = Materials[i];
                    return true;
                }
            }
        }

        material = null;
        return false;
    }
}
