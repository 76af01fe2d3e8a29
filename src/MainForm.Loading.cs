/*
 * Supports loading a CAD model into the form and working with the loaded model. It grows a coaxial
 * face selection from tessellated triangles, and it gets shape and part volumes from the native
 * bridge, falling back to a cache, the whole shape or the mesh. It also decides whether a network
 * file is first copied to a local staging folder, tracks the cancel source and operation stage,
 * logs timings, saves caches in the background, and pushes fast or part-aware meshes into the
 * view. Native calls share `_nativeLock` and are skipped while `_nativeBusy` is set. An operation
 * runs BeginOperation, then any number of SetStage calls, then EndOperation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StepGeomChecker
{
  public sealed partial class MainForm : Form
  {
    /// <summary>
    /// Grows a cylinder-face selection using the mesh. For each triangle of the seed's part, it
    /// projects the three vertices onto the axis and builds a per-face range of radius and axial
    /// position. It then repeatedly adds faces whose band sits near the seed radius and axially
    /// overlaps an already selected face. It returns true only when at least one face was added
    /// beyond the native faces plus the seed.
    /// </summary>
    private bool TryExpandCoaxialFacesByMesh(
      int seedFaceId,
      int seedPartIdHint,
      Vector3 axisPoint,
      Vector3 axisDir,
      float nativeRadius,
      int[]? nativeFaces,
      out int[] expandedFaces)
    {
      // Preset to the native result so every false return still hands the caller a usable face
      // list.
      expandedFaces = nativeFaces ?? Array.Empty<int>();
      if (_meshParts == null) return false;

      var mp = _meshParts;
      var verts = mp.Verts;
      var indices = mp.Indices;
      var triFaceIds = mp.TriFaceIds;
      var triPartIds = mp.TriPartIds;

      if (verts == null || verts.Length < 3) return false;
      if (indices == null || indices.Length < 3) return false;

      int triCount = indices.Length / 3;
      if (triCount <= 0) return false;
      if (triFaceIds == null || triPartIds == null) return false;
      // The face and part arrays are indexed by triangle number, so each must hold exactly one
      // entry per triangle.
      if (triFaceIds.Length != triCount || triPartIds.Length != triCount) return false;

      Vector3 u = axisDir;
      float ul2 = u.LengthSquared();
      // A zero-length axis cannot be normalized, so it is rejected; after normalizing, projections
      // are in model units.
      if (ul2 < 1e-12f) return false;
      u /= MathF.Sqrt(ul2);

      // The seed part comes from the hint, else from the face-to-part map, else from the first
      // triangle that carries the seed face with a non-negative part id.
      int seedPartId = seedPartIdHint;
      if (seedPartId < 0 && _faceToPart != null && _faceToPart.TryGetValue(seedFaceId, out int fp))
        seedPartId = fp;
      if (seedPartId < 0)
      {
        for (int t = 0; t < triCount; t++)
        {
          if (triFaceIds[t] == seedFaceId && triPartIds[t] >= 0)
          {
            seedPartId = triPartIds[t];
            break;
          }
        }
      }
      if (seedPartId < 0) return false;

      var stats = new Dictionary<int, FaceAxisAccum>(256);
      for (int t = 0; t < triCount; t++)
      {
        // Only the seed's own part is scanned, so coaxial faces on other parts are never picked
        // up.
        if (triPartIds[t] != seedPartId) continue;
        int fid = triFaceIds[t];
        if (fid < 0) continue;

        int baseIdx = t * 3;
        int ia = indices[baseIdx];
        int ib = indices[baseIdx + 1];
        int ic = indices[baseIdx + 2];

        // If any of the three vertices fails to project, the whole triangle is left out of its
        // face's ranges.
        if (!TryProjectRadius(verts, ia, axisPoint, u, out float ra, out float ta)) continue;
        if (!TryProjectRadius(verts, ib, axisPoint, u, out float rb, out float tb)) continue;
        if (!TryProjectRadius(verts, ic, axisPoint, u, out float rc, out float tc)) continue;

        if (!stats.TryGetValue(fid, out var s)) s = default;
        UpdateAccum(ref s, ra, ta);
        UpdateAccum(ref s, rb, tb);
        UpdateAccum(ref s, rc, tc);
        // The accumulator is stored back after all three vertex updates.
        stats[fid] = s;
      }

      if (!stats.TryGetValue(seedFaceId, out var seed) || !seed.Inited)
        return false;

      // A positive native radius wins; otherwise the band midpoint is used, e.g. MinR 9.9 and MaxR
      // 10.1 give 10.
      float seedR = nativeRadius > 0 ? nativeRadius : 0.5f * (seed.MinR + seed.MaxR);
      // Written as a negated comparison so NaN is rejected as well as tiny or negative radii.
      if (!(seedR > 1e-6f)) return false;

      float seedAxial = MathF.Max(0f, seed.MaxT - seed.MinT);
      // Equals 1% of the radius, clamped to 0.08..0.5: radius 10 gives 0.1, radius 2 gives 0.08,
      // radius 100 gives 0.5.
      float radTol = MathF.Max(MathF.Min(seedR * 0.01f, 0.5f), 0.08f);
      // Equals 0.5% of the radius, clamped to 0.05..0.35: radius 10 gives 0.05, radius 40 gives
      // 0.2, radius 100 gives 0.35.
      float bandTol = MathF.Max(MathF.Min(seedR * 0.005f, 0.35f), 0.05f);
      // The axial tolerance scales the seed's axial length by ClipMarginRatio, with
      // ClipMarginRatio itself as the floor.
      float axialTol = MathF.Max(seedAxial * ClipMarginRatio, ClipMarginRatio);
      var overlapState = new AxialOverlapState { axialTol = axialTol };

      // Negative native ids are dropped. The starting count is kept so the method can tell whether
      // anything new was found.
      var selected = new HashSet<int>();
      if (nativeFaces != null)
      {
        for (int i = 0; i < nativeFaces.Length; i++)
          if (nativeFaces[i] >= 0) selected.Add(nativeFaces[i]);
      }
      selected.Add(seedFaceId);
      int before = selected.Count;

      bool changed;
      // Repeats until a pass adds nothing, because a face accepted late in one pass can make an
      // earlier-skipped face adjacent on the next pass.
      do
      {
        changed = false;
        foreach (var kv in stats)
        {
          int fid = kv.Key;
          if (selected.Contains(fid)) continue;
          var acc = kv.Value;
          if (!acc.Inited) continue;

          float rc = 0.5f * (acc.MinR + acc.MaxR);
          float width = acc.MaxR - acc.MinR;
          // Both tests must pass: the band centre must be near the seed radius, and the band must
          // be thin, which rules out sloped or conical faces.
          if (MathF.Abs(rc - seedR) > radTol) continue;
          if (width > bandTol) continue;

          bool adjacent = false;
          // One overlapping selected face is enough; selected faces with no mesh accumulator are
          // ignored here.
          foreach (int sid in selected)
          {
            if (!stats.TryGetValue(sid, out var sacc) || !sacc.Inited) continue;
            if (HasSufficientAxialOverlap(sacc, acc, ref overlapState))
            {
              adjacent = true;
              break;
            }
          }

          if (!adjacent) continue;
          selected.Add(fid);
          changed = true;
        }
      } while (changed);

      // No growth counts as failure, and expandedFaces keeps the native list.
      if (selected.Count <= before)
        return false;

      // The result is returned sorted by face id in ascending order.
      expandedFaces = selected.OrderBy(v => v).ToArray();
      return true;
    }

    /// <summary>
    /// Query total volume (mm^3) of the current shape.
    /// Note: On stall (native busy/lock timeouts), this returns false without showing a modal dialog.
    /// </summary>
    private bool TryGetShapeVolume(out double volumeMm3)
    {
      volumeMm3 = 0;

      if (_shape == null) return false;
      if (_nativeBusy) return false;

      // TryEnter with no timeout returns at once when another thread holds the lock, so the caller
      // never blocks.
      if (!Monitor.TryEnter(_nativeLock))
        return false;

      try
      {
        var (ec, _, vol) = StepBridgeNative.GetShapeVolume(_shape);
        if (ec != 0) return false;
        // The negated comparison rejects zero, negative and NaN volumes.
        if (!(vol > 0.0)) return false;

        volumeMm3 = vol;
        return true;
      }
      finally
      {
        Monitor.Exit(_nativeLock);
      }
    }

    /// <summary>
    /// Tries several sources in order and caches the first positive result per part: the cache, the
    /// native part volume, the whole-shape volume when the model has at most one known part, and
    /// then a mesh estimate. Unlike TryGetShapeVolume, it waits for the native lock.
    /// </summary>
    private bool TryGetPartVolume(int partId, out double volumeMm3)
    {
      volumeMm3 = 0.0;
      if (partId < 0) return false;
      if (_shape == null) return false;
      if (_nativeBusy) return false;
      // The cache is read before taking the lock, and only positive cached values are used.
      if (_partVolumeCacheMm3.TryGetValue(partId, out var cached) && cached > 0.0)
      {
        volumeMm3 = cached;
        return true;
      }

      lock (_nativeLock)
      {
        var (ec, msg, vol) = StepBridgeNative.GetPartVolume(_shape, partId);
        if (ec == 0 && vol > 0.0)
        {
          volumeMm3 = vol;
          _partVolumeCacheMm3[partId] = vol;
          return true;
        }
        // With a single part, the whole shape's volume is taken as that part's volume.
        if (GetKnownPartCount() <= 1)
        {
          var wholeShapeResult = StepBridgeNative.GetShapeVolume(_shape);
          if (wholeShapeResult.Item1 == 0 && wholeShapeResult.Item3 > 0.0)
          {
            volumeMm3 = wholeShapeResult.Item3;
            _partVolumeCacheMm3[partId] = wholeShapeResult.Item3;
            return true;
          }
        }
        if (TryGetPartVolumeFromMesh(partId, out var meshVol))
        {
          volumeMm3 = meshVol;
          _partVolumeCacheMm3[partId] = meshVol;
          Log($"[PartWeight] get-volume fallback=mesh partId={partId} volumeMm3={meshVol:0.###}");
          return true;
        }
        // Reached only when every source failed; the log keeps the native return code and message
        // from the part query.
        Log($"[PartWeight] get-volume failed partId={partId} rc={ec} msg='{msg}'");
        return false;
      }
    }

    /// <summary>
    /// Estimates volume from the part's triangles with the divergence theorem. Over a closed mesh,
    /// the sum of a·(b×c) equals six times the signed volume. The absolute value makes the result
    /// independent of winding direction.
    /// </summary>
    private bool TryGetPartVolumeFromMesh(int partId, out double volumeMm3)
    {
      volumeMm3 = 0.0;
      var mp = _meshParts;
      if (mp == null) return false;
      // The unsigned cast rejects negative ids and ids at or above PartCount in one comparison.
      if ((uint)partId >= (uint)mp.PartCount) return false;

      var part = mp.Parts[partId];
      if (part.IndexCount < 3) return false;

      var verts = mp.Verts;
      var indices = mp.Indices;
      if (verts == null || indices == null) return false;
      if (part.IndexStart < 0 || part.IndexCount < 0) return false;
      // The part's index range must lie inside the shared index buffer.
      if (part.IndexStart + part.IndexCount > indices.Length) return false;

      double signedSixVolume = 0.0;
      int end = part.IndexStart + part.IndexCount;
      // Steps one triangle at a time and ignores a trailing partial triangle.
      for (int i = part.IndexStart; i + 2 < end; i += 3)
      {
        int ia = indices[i];
        int ib = indices[i + 1];
        int ic = indices[i + 2];
        if (ia < 0 || ib < 0 || ic < 0) continue;

        int oa = ia * 3;
        int ob = ib * 3;
        int oc = ic * 3;
        // Vertices are packed as xyz floats, so vertex i starts at 3*i; triangles pointing past
        // the buffer are skipped.
        if (oa + 2 >= verts.Length || ob + 2 >= verts.Length || oc + 2 >= verts.Length) continue;

        var a = new Vector3(verts[oa], verts[oa + 1], verts[oa + 2]);
        var b = new Vector3(verts[ob], verts[ob + 1], verts[ob + 2]);
        var c = new Vector3(verts[oc], verts[oc + 1], verts[oc + 2]);
        signedSixVolume += Vector3.Dot(a, Vector3.Cross(b, c));
      }

      // Example: the tetrahedron (0,0,0),(1,0,0),(0,1,0),(0,0,1) adds up to 1, giving 1/6.
      double vol = Math.Abs(signedSixVolume) / 6.0;
      if (vol <= 0.0 || double.IsNaN(vol) || double.IsInfinity(vol)) return false;
      volumeMm3 = vol;
      return true;
    }


    private CancellationTokenSource? GetCts()
    {
      lock (_ctsLock) return _cts;
    }

    private void SetCts(CancellationTokenSource? cts)
    {
      lock (_ctsLock) _cts = cts;
    }

    /// <summary>
    /// Clears the shared slot before cancelling, so later GetCts callers get null rather than a
    /// disposed source. Exceptions from Cancel and Dispose are swallowed.
    /// </summary>
    private void SafeCancel()
    {
      var cts = GetCts();
      SetCts(null);
      try { cts?.Cancel(); } catch { }
      try { cts?.Dispose(); } catch { }

      UpdateCancelEnabled();
    }

    /// <summary>
    /// Starts timing an operation by resetting the spin counter and the last-logged second and
    /// restarting the stopwatch. SetStage changes only the text and keeps the timing running.
    /// </summary>
    private void BeginOperation(string stage)
    {
      _opStage = stage;
      _opSpin = 0;
      _opLastLogSec = -1;
      _opSw.Restart();
      try { _opTimer.Start(); } catch { }
      Log("[Stage] " + stage);
      SetStatus(stage);
      UpdateBusyOverlayText(stage);
      UpdateBusyOverlayVisibility();
    }

    private void SetStage(string stage)
    {
      _opStage = stage;
      Log("[Stage] " + stage);
      SetStatus(stage);
      UpdateBusyOverlayText(stage);
      UpdateBusyOverlayVisibility();
    }

    /// <summary>
    /// Stops the timer and stopwatch and shows the final status in both the status bar and the
    /// overlay.
    /// </summary>
    private void EndOperation(string status)
    {
      try { _opTimer.Stop(); } catch { }
      try { _opSw.Stop(); } catch { }
      SetStatus(status);
      UpdateBusyOverlayText(status);
      UpdateBusyOverlayVisibility();
    }

    /// <summary>
    /// Closes the form once a requested close can go ahead, meaning none of the four busy flags is
    /// set. The flag is cleared before posting, and BeginInvoke runs Close after the current
    /// handler returns.
    /// </summary>
    private void TryCloseIfRequested()
    {
      if (!_closeRequested) return;
      if (_uiBusy || _nativeBusy || _viewBusyNative || _viewBusyLocal) return;
      _closeRequested = false;
      try { BeginInvoke(new Action(() => Close())); } catch { }
    }

    /// <summary>
    /// Any exception while reading the extension gives false.
    /// </summary>
    private static bool IsStlPath(string path)
    {
      try
      {
        string ext = Path.GetExtension(path);
        return string.Equals(ext, ".stl", StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    private static bool IsStepPath(string path)
    {
      try
      {
        string ext = Path.GetExtension(path);
        return string.Equals(ext, ".step", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".stp", StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// A UNC path is one starting with two backslashes; null or blank paths give false.
    /// </summary>
    private static bool IsUncPath(string path)
    {
      try
      {
        return !string.IsNullOrWhiteSpace(path) && path.StartsWith(@"\\", StringComparison.Ordinal);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// An environment variable set to 1 forces the answer, and the classic override is checked
    /// before the XDE one. Otherwise the result is true only on Windows builds below 10.0.22000
    /// whose first processor name contains "Xeon". Any registry or other failure gives false.
    /// </summary>
    private static bool ComputePreferClassicStepLoadForWin10Xeon()
    {
      try
      {
        string forceClassic = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_CLASSIC_STEP_LOAD") ?? string.Empty).Trim();
        if (forceClassic == "1") return true;
        string forceXde = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_XDE") ?? string.Empty).Trim();
        if (forceXde == "1") return false;

        if (!OperatingSystem.IsWindows()) return false;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return false;

        using RegistryKey? cpuKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        string? cpuName = cpuKey?.GetValue("ProcessorNameString") as string;
        if (string.IsNullOrWhiteSpace(cpuName)) return false;
        return cpuName.IndexOf("Xeon", StringComparison.OrdinalIgnoreCase) >= 0;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// A forced classic load applies to any STEP path, local or not. Without overrides, the classic
    /// path needs a STEP file on a UNC share plus the static flag
    /// s_preferClassicStepLoadForWin10Xeon.
    /// </summary>
    private static bool ShouldUseClassicStepLoadCompatibility(string sourcePath)
    {
      try
      {
        string forceClassic = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_CLASSIC_STEP_LOAD") ?? string.Empty).Trim();
        if (forceClassic == "1") return IsStepPath(sourcePath);
        string forceXde = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_XDE") ?? string.Empty).Trim();
        if (forceXde == "1") return false;
        return IsStepPath(sourcePath) && IsUncPath(sourcePath) && s_preferClassicStepLoadForWin10Xeon;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Only network files are staged locally; STL files are read from their original location.
    /// </summary>
    private static bool ShouldStageNativeLoadSource(string sourcePath)
    {
      return IsUncPath(sourcePath) && !IsStlPath(sourcePath);
    }

    /// <summary>
    /// Builds a staging path under LocalApplicationData\StepGeomChecker\LoadStaging. The name is
    /// the hex length and hex last-write ticks of the source, then the base name cut to 80
    /// characters, then the extension. For example, a 4096-byte part.step becomes
    /// "1000_&lt;ticks&gt;_part.step". If the metadata lookup fails, the prefix is "src".
    /// </summary>
    private static string BuildNativeLoadStagingPath(string sourcePath)
    {
      string stagingDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StepGeomChecker",
        "LoadStaging");

      string safeName;
      try
      {
        safeName = Path.GetFileName(sourcePath);
      }
      catch
      {
        safeName = "model.step";
      }

      if (string.IsNullOrWhiteSpace(safeName))
        safeName = "model.step";

      // Replaces every invalid file-name character with an underscore so Path.Combine gets a valid
      // name.
      foreach (char c in Path.GetInvalidFileNameChars())
        safeName = safeName.Replace(c, '_');

      string ext = Path.GetExtension(safeName);
      string baseName = Path.GetFileNameWithoutExtension(safeName);
      if (baseName.Length > 80)
        baseName = baseName.Substring(0, 80);

      string signature = "src";
      try
      {
        var info = new FileInfo(sourcePath);
        signature = $"{info.Length:X}_{info.LastWriteTimeUtc.Ticks:X}";
      }
      catch
      {
        // fall back to a stable path even if metadata lookup fails
      }

      return Path.Combine(stagingDir, signature + "_" + baseName + ext);
    }

    /// <summary>
    /// Returns the path to hand to the native loader, plus the staged copy's path or null when
    /// nothing was staged. Cancellation is rethrown. Any other failure is logged and falls back to
    /// the original path, so staging never stops a load.
    /// </summary>
    private async Task<(string nativeSourcePath, string? stagedPath)> PrepareNativeLoadSourcePathAsync(
      string sourcePath,
      CancellationToken token)
    {
      if (!ShouldStageNativeLoadSource(sourcePath))
        return (sourcePath, null);

      string stagedPath = BuildNativeLoadStagingPath(sourcePath);

      try
      {
        string? stagingDir = Path.GetDirectoryName(stagedPath);
        if (!string.IsNullOrWhiteSpace(stagingDir))
          Directory.CreateDirectory(stagingDir);

        await Task.Run(() =>
        {
          token.ThrowIfCancellationRequested();

          var srcInfo = new FileInfo(sourcePath);
          bool needsCopy = true;

          // An existing staged copy is reused only when its length and last-write time match the
          // source; if they cannot be read, the file is copied again.
          if (File.Exists(stagedPath))
          {
            try
            {
              var dstInfo = new FileInfo(stagedPath);
              needsCopy = dstInfo.Length != srcInfo.Length ||
                          dstInfo.LastWriteTimeUtc != srcInfo.LastWriteTimeUtc;
            }
            catch
            {
              needsCopy = true;
            }
          }

          if (needsCopy)
          {
            File.Copy(sourcePath, stagedPath, true);
            try
            {
              // Gives the copy the source's write time so the reuse check can match on the next
              // load.
              File.SetLastWriteTimeUtc(stagedPath, srcInfo.LastWriteTimeUtc);
            }
            catch
            {
              // best effort only
            }
          }
        }, token);

        Log("[LoadStaging] source='" + sourcePath + "'");
        Log("[LoadStaging] staged='" + stagedPath + "'");
        return (stagedPath, stagedPath);
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Log("[LoadStaging] skipped reason=" + ex.Message);
        return (sourcePath, null);
      }
    }
/// <summary>
/// Opens a file picker whose first filter combines every supported CAD extension; the path box
/// changes only when the user confirms a file.
/// </summary>
private void Browse()
    {
      using var dlg = new OpenFileDialog
      {
        Title = "Select STEP/IGES/STL file",
        Filter = "CAD files (*.step;*.stp;*.igs;*.iges;*.stl)|*.step;*.stp;*.igs;*.iges;*.stl|STEP files (*.step;*.stp)|*.step;*.stp|IGES files (*.igs;*.iges)|*.igs;*.iges|STL files (*.stl)|*.stl|All files (*.*)|*.*",
        FilterIndex = 1,
        CheckFileExists = true
      };
      if (dlg.ShowDialog(this) == DialogResult.OK)
        _txtPath.Text = dlg.FileName;
    }

    /// <summary>
    /// The tree is usable once either the full parts data or just the name list is ready, and never
    /// while the UI is busy.
    /// </summary>
    private void UpdatePartsTreeEnabledState()
    {
      if (_treeParts != null)
        _treeParts.Enabled = (_partsReady || _partsListReady) && !_uiBusy;
    }

    /// <summary>
    /// The list counts as ready only with at least one name; null is stored as is.
    /// </summary>
    private void SetPartsListCatalog(string[]? partNames)
    {
      _partNamesCatalog = partNames!;
      _partsListReady = partNames != null && partNames.Length > 0;
      UpdatePartsTreeEnabledState();
    }

    /// <summary>
    /// Rebuilds the part-to-face map from the same input so it stays consistent with the
    /// face-to-part map.
    /// </summary>
    private void SetFacePartMap(Dictionary<int, int>? faceToPart)
    {
      _faceToPart = faceToPart;
      _partToFaceIds = BuildPartToFaceIdsMap(faceToPart);
    }

    /// <summary>
    /// Setting parts ready also marks the name list ready, but clearing it leaves the list flag
    /// unchanged.
    /// </summary>
    private void SetPartsUiState(bool isFastFirstDraw, bool partsReady)
    {
      _isFastFirstDraw = isFastFirstDraw;
      _partsReady = partsReady;
      if (partsReady)
        _partsListReady = true;
      UpdatePartsTreeEnabledState();
      UpdateExplodeControlsEnabled();
      UpdateCancelEnabled();
    }

    /// <summary>
    /// Negative values mean not measured and are left out of the field list; the Log variants below
    /// print n/a instead.
    /// </summary>
    private static void AddTimingField(List<string> fields, string name, long ms)
    {
      if (ms >= 0)
        fields.Add($"{name}={ms} ms");
    }

    private static void AddCountField(List<string> fields, string name, long value)
    {
      if (value >= 0)
        fields.Add($"{name}={value}");
    }

    private void LogTimingValue(string name, long ms)
    {
      if (ms >= 0)
        Log($"[Timing] {name}={ms} ms");
      else
        Log($"[Timing] {name}=n/a");
    }

    private void LogTimingCount(string name, long value)
    {
      if (value >= 0)
        Log($"[Timing] {name}={value}");
      else
        Log($"[Timing] {name}=n/a");
    }

    private void LogTimingSkipped(string name)
    {
      Log($"[Timing] {name}=skipped");
    }

    private void LogTimingTag(string name, string? value)
    {
      if (string.IsNullOrWhiteSpace(value))
        value = "n/a";
      Log($"[Timing] {name}={value}");
    }

    /// <summary>
    /// Kind 1 logs load and transfer stages and counts, kinds 2 and 3 log meshing stages, and other
    /// kinds log only deflection and angle. Fields are joined with " / ", and nothing is logged if
    /// no field was added.
    /// </summary>
    private void LogOperationTimings(string tag, StepBridgeNative.OperationTimings? timings)
    {
      if (timings == null)
        return;

      var fields = new List<string>(10);
      if (timings.Deflection > 0.0)
        fields.Add($"defl={timings.Deflection:0.###}");
      if (timings.AngleDeg > 0.0)
        fields.Add($"ang={timings.AngleDeg:0.#}");

      switch (timings.OperationKind)
      {
        case 1:
          AddTimingField(fields, "Load_ReadFile", timings.ReadFileMs);
          AddTimingField(fields, "Transfer_Total", timings.TransferMs);
          AddTimingField(fields, "Transfer_Preparation", timings.TransferPreparationMs);
          AddTimingField(fields, "TransferRoots", timings.TransferRootsMs);
          AddTimingField(fields, "OneShape", timings.OneShapeMs);
          AddTimingField(fields, "Load_XdeCollect", timings.BuildPartsMs);
          AddTimingField(fields, "XdeLabelWalk", timings.XdeLabelWalkMs);
          AddTimingField(fields, "XdePartBuild", timings.XdePartBuildMs);
          AddCountField(fields, "RootCount", timings.RootCount);
          AddCountField(fields, "LabelCount", timings.LabelCount);
          AddCountField(fields, "PartCount", timings.PartCount);
          AddCountField(fields, "ShapeCount", timings.ShapeCount);
          AddTimingField(fields, "Load_Total", timings.TotalMs);
          fields.Add($"IsXdePath={(timings.UsedXde == true ? 1 : 0)}");
          break;
        case 2:
        case 3:
          AddTimingField(fields, "Prepare", timings.PrepareMs);
          AddTimingField(fields, "Meshing", timings.MeshingMs);
          AddTimingField(fields, "Counting", timings.CountingMs);
          AddTimingField(fields, "Extracting", timings.ExtractingMs);
          AddTimingField(fields, "FinalizePack", timings.FinalizePackMs);
          AddTimingField(fields, "Total", timings.TotalMs);
          break;
      }

      if (fields.Count > 0)
        Log($"[{tag}] " + string.Join(" / ", fields));
    }

    private void LogAnalyzeMilestone(string label, Stopwatch sw)
    {
      Log($"[Analyze] {label} complete = {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Shortens the cache key to its first 12 characters for log lines.
    /// </summary>
    private static string ShortCacheKey(MeshPartsCacheDescriptor descriptor)
    {
      return descriptor.CacheKey.Length <= 12 ? descriptor.CacheKey : descriptor.CacheKey.Substring(0, 12);
    }

    private static string ShortCacheKey(TransferShapeCacheDescriptor descriptor)
    {
      return descriptor.CacheKey.Length <= 12 ? descriptor.CacheKey : descriptor.CacheKey.Substring(0, 12);
    }

    /// <summary>
    /// Saves to disk on the thread pool without waiting. The outcome is logged back on the UI
    /// thread through PostUi.
    /// </summary>
    private void QueueMeshPartsCacheSave(MeshPartsCacheDescriptor descriptor, StepBridgeNative.MeshParts parts)
    {
      _ = Task.Run(() =>
      {
        string? detail;
        var sw = Stopwatch.StartNew();
        bool ok = MeshPartsDiskCache.TrySave(descriptor, parts, out detail);
        sw.Stop();

        PostUi(() =>
        {
          if (ok)
            Log($"[MeshCache] saved key={ShortCacheKey(descriptor)} elapsed={sw.ElapsedMilliseconds} ms");
          else
            Log($"[MeshCache] save skipped key={ShortCacheKey(descriptor)} reason={detail}");
        });
      });
    }

    /// <summary>
    /// Adds a reference to the native handle before the background save so the shape stays alive
    /// even if the form releases it. The finally block releases exactly that reference. The save
    /// takes _nativeLock so it does not overlap other native calls.
    /// </summary>
    private void QueueTransferShapeCacheSave(TransferShapeCacheDescriptor descriptor, StepBridgeNative.ShapeHandle shape)
    {
      bool addedRef = false;
      try
      {
        shape.DangerousAddRef(ref addedRef);
      }
      catch
      {
        addedRef = false;
      }

      if (!addedRef)
      {
        Log($"[TransferCache] save skipped key={ShortCacheKey(descriptor)} reason=handle addref failed");
        return;
      }

      _ = Task.Run(() =>
      {
        (int ec, string? msg) result;
        var sw = Stopwatch.StartNew();
        try
        {
          lock (_nativeLock)
            result = StepBridgeNative.SaveTransferCache(shape, descriptor.CacheFilePath);
        }
        finally
        {
          try { shape.DangerousRelease(); } catch { }
        }
        sw.Stop();

        PostUi(() =>
        {
          if (result.ec == 0)
            Log($"[TransferCache] saved key={ShortCacheKey(descriptor)} elapsed={sw.ElapsedMilliseconds} ms");
          else
            Log($"[TransferCache] save skipped key={ShortCacheKey(descriptor)} rc={result.ec} reason={result.msg}");
        });
      });
    }

    /// <summary>
    /// Stores the mesh before the first cancellation check, then attaches it to the view and
    /// reapplies two-sided lighting, visual options, the patch-grow angle, clipping and focus, in
    /// that order.
    /// </summary>
    private async Task ApplySharedMeshAndViewAsync(ISharedMesh mesh, bool fitToView, CancellationToken token)
    {
      _sharedMesh = mesh;

      token.ThrowIfCancellationRequested();

      // Let WinForms layout finish before the first native-window resize.
      await Task.Yield();
      token.ThrowIfCancellationRequested();

      // Force creation of the view control before attaching a large mesh.
      _meshView.ViewControl.CreateControl();

      ApplySharedMeshToView(_sharedMesh, fitToView);

      ApplyTwoSidedToView();

      ApplyViewVisualOptions();

      // The angle box value is truncated to whole degrees.
      int angleDeg = (int)_numAngle.Value;
      _meshView.PatchGrowAngleDeg = angleDeg;

      UpdateAngleLabel(angleDeg);
      ApplyClipToView();
      _meshView.FocusView();

      UpdateExplodeControlsEnabled();
    }

    /// <summary>
    /// Fast first-draw path: clears all per-part data and selection and marks parts as not ready.
    /// It empties the tree, resets explode and shows a mesh that has only face ids and no part ids.
    /// </summary>
    private async Task ApplyFastMeshAndShowAsync(
      StepBridgeNative.MeshData mesh,
      string logTag,
      CancellationToken token,
      bool fitToView)
    {
      _meshParts = null;
      _partColors = null;
      _faceColors = null;
      SetFacePartMap(null);

      _dxSelectionPartId = -2;
      _focusedPartId = -1;
      _focusedPartIds = Array.Empty<int>();

      SetPartsUiState(true, false);

      RefreshPartsTree(
        null, -1

        );

      // Vertex count is the float array length divided by three.
      Log($"[{logTag}] verts={mesh.Verts.Length / 3} indices={mesh.Indices.Length} triFaceIds={mesh.TriFaceIds?.Length ?? 0}");

      _chkExplode.Checked = false;
      _numExplode.Value = 0;
      _trkExplode.Value = 0;
      _explodeActive = false;

      SetStage("Applying mesh to view ...");

      await ApplySharedMeshAndViewAsync(
        SharedMesh.From(
          mesh.Verts,
          mesh.Indices,
          mesh.TriFaceIds ?? Array.Empty<int>(),
          null),
        fitToView,
        token);
    }

    /// <summary>
    /// Installs a full parts mesh. The current tree selection is saved first, by part id when the
    /// node's Tag is a non-negative int and otherwise by node path. Then the parts, face map and UI
    /// state are set, the mesh is shown, and the tree is refreshed from any prebuilt model, with
    /// the selection, focus and weight suffix restored.
    /// </summary>
    private async Task ApplyMeshPartsAndShowAsync(
      StepBridgeNative.MeshParts parts,
      string logTag,
      CancellationToken token,
      bool fitToView,
      string finalStatus,
      Task<PartsTreePreMeshBuildResult>? prebuiltTreeTask = null)
    {
      int restorePartId = -1;
      string[] restoreNodeSegments = Array.Empty<string>();
      // Captured before _meshParts and the tree are replaced further down.
      var selectedNode = _treeParts?.SelectedNode;
      if (selectedNode != null)
      {
        if (selectedNode.Tag is int selectedPartId && selectedPartId >= 0)
          restorePartId = selectedPartId;
        else
          restoreNodeSegments = GetSelectedNodeSegmentsForRestore();
      }

      _meshParts = parts;
      SetPartsListCatalog(parts.PartNames);
      SetFacePartMap(BuildFaceToPartMap(_meshParts));
      SetPartsUiState(false, true);

      Log($"[{logTag}] partCount={_meshParts.PartCount} verts={_meshParts.Verts.Length / 3} indices={_meshParts.Indices.Length} triFaceIds={_meshParts.TriFaceIds?.Length ?? 0} triPartIds={_meshParts.TriPartIds?.Length ?? 0}");
Log($"[{logTag}] assemblyCenter=({_meshParts.AssemblyCenter.X:0.###},{_meshParts.AssemblyCenter.Y:0.###},{_meshParts.AssemblyCenter.Z:0.###})");
      Log("[Names] PartNames=" + (_meshParts.PartNames == null ? "null" : _meshParts.PartNames.Length.ToString()));

      // Reset explode UI to default (collapsed)
      _chkExplode.Checked = false;
      _numExplode.Value = 0;
      _trkExplode.Value = 0;
      _explodeActive = false;

      SetStage("Applying mesh to view ...");
      await ApplySharedMeshAndViewAsync(BuildCurrentDisplayMeshForView(), fitToView, token);

      PartsTreePreMeshBuildResult? preparedTreeModel = null;
      // The tree model may have been built at the same time as the mesh; it is awaited only after
      // the view already shows the mesh.
      if (prebuiltTreeTask != null)
        preparedTreeModel = await prebuiltTreeTask;

      PartsTreeBuildTimings partsTreeTimings = RefreshPartsTree(
        preparedTreeModel?.Model,
        preparedTreeModel?.ElapsedMs ?? -1);
      RestorePartsTreeSelection(restorePartId, restoreNodeSegments);
      OnPartsTreeSelectionChanged();
      ApplyPartFocusToView(true);

      var weightProfile = EnsurePartWeightProfileForCurrentModel(true);
      RefreshPartWeightStatusSuffix(weightProfile);

      LogTimingValue("TreeModelBuild_PreMesh", partsTreeTimings.PreMeshMs);
      LogTimingValue("TreeModelFinalize_PostMesh", partsTreeTimings.PostMeshMs);
      // Ends the operation only after tree, focus and weight updates, so the overlay stays up
      // until then.
      EndOperation(finalStatus);
    }
  }
}
