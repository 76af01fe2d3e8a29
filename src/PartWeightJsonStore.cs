/*
 * Saves, loads and deletes a model's weight profile as an indented JSON file in the user's local
 * application data folder, one file per model identity. The file name is a SHA-256 hash of the
 * identity. Each load checks the stored format version and identity before rebuilding a
 * PartWeightProfile through RestoreEntries. The public methods catch exceptions and report a
 * success flag plus a short detail text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StepGeomChecker;

internal static class PartWeightJsonStore
{
    /// <summary>
    /// Loads reject a file whose stored version differs, so changing this value stops existing
    /// files from loading until they are saved again.
    /// </summary>
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IncludeFields = true,
    };

    /// <summary>
    /// The shape actually written to disk: the profile's identity fields plus a plain entry list.
    /// </summary>
    private sealed class PersistedPartWeightProfile
    {
        public int FormatVersion { get; set; }
        public string ModelIdentity { get; set; } = string.Empty;
        public string ModelPath { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public List<PartWeightEntry> Entries { get; set; } = new();
    }

    public static bool TryLoad(
        string modelIdentity,
        out PartWeightProfile? profile,
        out string detail)
    {
        profile = null;
        detail = "identity missing";
        if (string.IsNullOrWhiteSpace(modelIdentity))
            return false;

        string path = GetProfileFilePath(modelIdentity);
        if (!File.Exists(path))
        {
            detail = "not found";
            return false;
        }

        try
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            PersistedPartWeightProfile? persisted = JsonSerializer.Deserialize<PersistedPartWeightProfile>(json, JsonOptions);
            if (persisted == null)
            {
                detail = "deserialize returned null";
                return false;
            }
            if (persisted.FormatVersion != FormatVersion)
            {
                detail = $"format mismatch: {persisted.FormatVersion}";
                return false;
            }
            // The identity stored inside the file must match the requested one, ignoring case; a
            // null stored identity is treated as empty.
            if (!string.Equals(persisted.ModelIdentity ?? string.Empty, modelIdentity, StringComparison.OrdinalIgnoreCase))
            {
                detail = "identity mismatch";
                return false;
            }

            profile = new PartWeightProfile(
                persisted.ModelIdentity ?? string.Empty,
                persisted.ModelPath ?? string.Empty,
                persisted.ModelName ?? string.Empty);
            // RestoreEntries drops invalid entries, so the loaded count can be lower than the
            // number in the file.
            profile.RestoreEntries(persisted.Entries);
            detail = $"loaded entries={profile.Entries.Count}";
            return true;
        }
        catch (Exception ex)
        {
            detail = "load failed: " + ex.Message;
            return false;
        }
    }

    public static bool TrySave(PartWeightProfile? profile, out string path, out string detail)
    {
        path = string.Empty;
        detail = "profile missing";
        if (profile == null || string.IsNullOrWhiteSpace(profile.ModelIdentity))
            return false;

        path = GetProfileFilePath(profile.ModelIdentity);
        // The JSON is written to a temporary file beside the target and then swapped in, so a
        // failed write leaves the previous profile file untouched.
        string tempPath = path + ".tmp";

        try
        {
            Directory.CreateDirectory(GetProfileDirectory());
            var persisted = new PersistedPartWeightProfile
            {
                FormatVersion = FormatVersion,
                ModelIdentity = profile.ModelIdentity,
                ModelPath = profile.ModelPath,
                ModelName = profile.ModelName,
                Entries = new List<PartWeightEntry>(profile.Entries),
            };
            string json = JsonSerializer.Serialize(persisted, JsonOptions);
            File.WriteAllText(tempPath, json, Encoding.UTF8);

            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path))
                File.Replace(tempPath, path, null, true);
            else
                File.Move(tempPath, path);

            detail = $"saved entries={profile.Entries.Count}";
            return true;
        }
        catch (Exception ex)
        {
            // Removes a half-written temporary file before reporting the failure.
            TryDelete(tempPath);
            detail = "save failed: " + ex.Message;
            return false;
        }
    }

    public static bool TryDelete(string modelIdentity, out string detail)
    {
        detail = "identity missing";
        if (string.IsNullOrWhiteSpace(modelIdentity))
            return false;

        string path = GetProfileFilePath(modelIdentity);
        try
        {
            if (!File.Exists(path))
            {
                detail = "not found";
                // A missing file counts as success, because there is nothing left to delete.
                return true;
            }

            File.Delete(path);
            detail = "deleted";
            return true;
        }
        catch (Exception ex)
        {
            detail = "delete failed: " + ex.Message;
            return false;
        }
    }

    private static string GetProfileDirectory()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "StepGeomChecker", "PartWeights");
    }

    private static string GetProfileFilePath(string modelIdentity)
    {
        // The hash always gives 64 hex characters, which form a valid file name whatever
        // characters the identity contains. The same identity string always maps to the same file.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(modelIdentity));
        string hex = Convert.ToHexString(hash);
        return Path.Combine(GetProfileDirectory(), hex + ".json");
    }

    /// <summary>
    /// Best-effort cleanup: errors are swallowed so they cannot replace the error already being
    /// reported.
    /// </summary>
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
}
