/*
 * Saves and loads a MeasurementSession as an indented JSON file in the per-user local application
 * data folder, one file per model identity. The file name is the uppercase hex SHA-256 of the
 * identity's UTF-8 bytes, so any identity maps to a fixed-length name that is valid as a path.
 * Saving writes a temporary file and then swaps it into place. Loading checks the format version
 * and the identity before handing the data to RestoreStoredState. Each public method reports its
 * outcome through a bool and a short detail string instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StepGeomChecker;

/// <summary>
/// 3D計測セッションをキャッシュフォルダへJSON保存する。
/// モデルファイルの隣には書かず、%LOCALAPPDATA%\StepGeomChecker\MeasurementSessions 配下に置く。
/// </summary>
internal static class MeasurementSessionJsonStore
{
    /// <summary>
    /// Files with version 1 up to this value are accepted on load; saves always write this value.
    /// </summary>
    private const int FormatVersion = 2;

    /// <summary>
    /// IncludeFields makes the serializer read and write public fields as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IncludeFields = true,
    };

    public static bool TryLoad(string modelIdentity, out MeasurementSession? session, out string detail)
    {
        session = null;
        detail = "identity missing";
        if (string.IsNullOrWhiteSpace(modelIdentity))
            return false;

        string path = GetSessionFilePath(modelIdentity);
        if (!File.Exists(path))
        {
            detail = "not found";
            return false;
        }

        try
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            PersistedMeasurementSession? payload = JsonSerializer.Deserialize<PersistedMeasurementSession>(json, JsonOptions);
            if (payload is null)
            {
                detail = "deserialize returned null";
                return false;
            }
            if (payload.FormatVersion < 1 || payload.FormatVersion > FormatVersion)
            {
                detail = $"format mismatch: {payload.FormatVersion}";
                return false;
            }

            string storedIdentity = payload.ModelIdentity ?? "";
            // The stored identity is compared case-insensitively, as a check that the hash-named
            // file belongs to the requested model.
            if (!string.Equals(storedIdentity, modelIdentity, StringComparison.OrdinalIgnoreCase))
            {
                detail = "identity mismatch";
                return false;
            }

            // A StartedAt missing from the JSON deserializes as default(DateTime) and is passed as
            // null, so the constructor substitutes the current time.
            session = new MeasurementSession(
                storedIdentity,
                payload.ModelPath ?? "",
                payload.ModelName ?? "",
                payload.StartedAt == default ? null : payload.StartedAt);
            session.RestoreStoredState(payload.Records, payload.HasUnsavedChanges, payload.NextId, payload.HideOthersPartIds);
            detail = $"loaded records={session.Records.Count}";
            return true;
        }
        catch (Exception ex)
        {
            detail = "load failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// path is filled whenever the identity is present, even if the save then fails.
    /// </summary>
    public static bool TrySave(MeasurementSession session, out string path, out string detail)
    {
        path = "";
        detail = "session missing";
        if (session is null || string.IsNullOrWhiteSpace(session.ModelIdentity))
            return false;

        path = GetSessionFilePath(session.ModelIdentity);
        string dir = Path.GetDirectoryName(path) ?? GetSessionDirectory();
        string tempPath = path + ".tmp";

        try
        {
            Directory.CreateDirectory(dir);

            // The session's own counter is private, so NextId is recomputed from the records. On
            // load, RestoreStoredState takes the larger of this value and one past the largest Id.
            var payload = new PersistedMeasurementSession
            {
                FormatVersion = FormatVersion,
                ModelIdentity = session.ModelIdentity,
                ModelPath = session.ModelPath,
                ModelName = session.ModelName,
                StartedAt = session.StartedAt,
                HasUnsavedChanges = session.HasUnsavedChanges,
                NextId = GetNextId(session),
                HideOthersPartIds = session.HideOthersPartIds ?? Array.Empty<int>(),
                Records = new List<MeasureRecord>(session.Records),
            };

            string json = JsonSerializer.Serialize(payload, JsonOptions);
            // Writing to a sibling .tmp file first means a failed write leaves the previous
            // session file intact.
            File.WriteAllText(tempPath, json, Encoding.UTF8);

            // File.Replace needs an existing destination, so the first save uses File.Move
            // instead.
            if (File.Exists(path))
                File.Replace(tempPath, path, null, ignoreMetadataErrors: true);
            else
                File.Move(tempPath, path);

            detail = $"saved records={session.Records.Count}";
            return true;
        }
        catch (Exception ex)
        {
            // Removes the partial temp file. The one-argument overload swallows its own errors, so
            // the original failure message is kept.
            TryDelete(tempPath);
            detail = "save failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A missing file counts as success, since no stored session remains either way.
    /// </summary>
    public static bool TryDelete(string modelIdentity, out string detail)
    {
        detail = "identity missing";
        if (string.IsNullOrWhiteSpace(modelIdentity))
            return false;

        string path = GetSessionFilePath(modelIdentity);
        try
        {
            if (!File.Exists(path))
            {
                detail = "not found";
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

    /// <summary>
    /// Returns one past the largest record Id, or 1 when there are no records: Ids 2 and 9 give 10.
    /// </summary>
    private static int GetNextId(MeasurementSession session)
    {
        int next = 1;
        for (int i = 0; i < session.Records.Count; i++)
        {
            int candidate = session.Records[i].Id + 1;
            if (candidate > next)
                next = candidate;
        }
        return next;
    }

    private static string GetSessionDirectory()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "StepGeomChecker", "MeasurementSessions");
    }

    private static string GetSessionFilePath(string modelIdentity)
    {
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modelIdentity)));
        return Path.Combine(GetSessionDirectory(), key + ".json");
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

    private sealed class PersistedMeasurementSession
    {
        public int FormatVersion { get; set; }
        public string ModelIdentity { get; set; } = "";
        public string ModelPath { get; set; } = "";
        public string ModelName { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public bool HasUnsavedChanges { get; set; }
        public int NextId { get; set; }
        public int[] HideOthersPartIds { get; set; } = Array.Empty<int>();
        public List<MeasureRecord> Records { get; set; } = new();
    }
}
