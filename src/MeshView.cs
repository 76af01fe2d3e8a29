/*
 * Displays an indexed triangle mesh in a WinForms control, with an orbit, pan and zoom camera and
 * click picking of faces or triangles. SetMesh stores flat vertex and index arrays and derives a
 * unique edge list, a face-to-triangle map, per-triangle normals and edge adjacency, then fits the
 * camera. Each paint builds view and projection matrices from target, yaw, pitch, distance and
 * ortho height. Shaded mode fills triangles back to front by mean view depth, and wire mode draws
 * every edge. A short left click asks the optional BRepPick delegate first and otherwise ray-casts
 * the mesh; the result goes into the shared picked fields, a hash set for highlighting, and the
 * Picked event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Windows.Forms;

namespace StepGeomChecker;

public class MeshView : Control
{
	/// <summary>
	/// Vertex i occupies _verts[3i..3i+2] as x, y, z; _indices holds three vertex indices per
	/// triangle.
	/// </summary>
	private float[] _verts = Array.Empty<float>();
	private int[] _indices = Array.Empty<int>();
	/// <summary>
	/// Pairs of vertex indices, each undirected edge once with the smaller index first; used only
	/// by wireframe drawing.
	/// </summary>
	private int[] _edges = Array.Empty<int>();
	/// <summary>
	/// One face id per triangle, or empty when SetMesh got none or an array whose length differed
	/// from the triangle count.
	/// </summary>
	private int[] _triFaceIds = Array.Empty<int>();

	/// <summary>
	/// Set when there is at least one vertex and one index triple; drawing, picking and fitting all
	/// check it first.
	/// </summary>
	private bool _hasMesh;

	/// <summary>
	/// Selection state, -1 or empty when nothing is picked; _pickedPatchTris is the face's own
	/// array when a face is known and a normal-grown patch otherwise.
	/// </summary>
	private int _pickedTri = -1;
	private int _pickedFaceId = -1;
	private int[] _pickedFaceTris = Array.Empty<int>();
	private int[] _pickedPatchTris = Array.Empty<int>();
	/// <summary>
	/// Null when no face ids were supplied.
	/// </summary>
	private Dictionary<int, int[]>? _faceToTris;

	/// <summary>
	/// Three entries per triangle: the neighbour across edge v0-v1, v1-v2 and v2-v0, or -1 for a
	/// border edge.
	/// </summary>
	private int[] _triAdj = Array.Empty<int>();
	/// <summary>
	/// Unit normals from the winding order; zero-area triangles get UnitY.
	/// </summary>
	private Vector3[] _triNormals = Array.Empty<Vector3>();
	private Vector3 _pickedHit;
	private float _pickedDist;

	/// <summary>
	/// Built from the face or patch triangles so painting can test membership per triangle; null
	/// means no highlight.
	/// </summary>
	private HashSet<int>? _pickedTriSet;
	private bool _showWireOverlayInShaded;
	public bool TwoSided { get; set; } = false;
	/// <summary>
	/// Clamped to 0..89 when used; the default 35 gives a cosine threshold of about 0.819.
	/// </summary>
	public int PatchGrowAngleDeg { get; set; } = 35;

	/// <summary>
	/// Unless TwoSided, a triangle whose normal has a dot product with the camera forward above
	/// this value is skipped by both shading and mesh picking; negative values act as 0.
	/// </summary>
	public float BackfaceCullEps { get; set; } = 0.03f;
	public RenderMode Mode
	{
		get => _renderMode;
		set { _renderMode = value; Invalidate(); }
	}

	public bool ShowWireOverlayInShaded
	{
		get => _showWireOverlayInShaded;
		set { _showWireOverlayInShaded = value; Invalidate(); }
	}

	/// <summary>
	/// Alias that reads and writes ShowWireOverlayInShaded, so both repaint the same way.
	/// </summary>
	public bool ShowEdges
	{
		get => ShowWireOverlayInShaded;
		set => ShowWireOverlayInShaded = value;
	}

	public float Opacity
	{
		get => 1f;
		set { Invalidate(); }
	}

	public void ToggleRenderMode()
	{
		_renderMode = _renderMode == RenderMode.Wireframe ? RenderMode.Shaded : RenderMode.Wireframe;
		Invalidate();
	}

	/// <summary>
	/// Snapshot sent with Picked; Ia, Ib and Ic stay -1 when Tri is outside the index array, and
	/// PatchTriCount equals FaceTriCount whenever a face is selected.
	/// </summary>
	public readonly struct PickInfo
	{
		public readonly int Tri;
		public readonly int Ia, Ib, Ic;
		public readonly Vector3 HitWorld;
		public readonly int PatchTriCount;
		public readonly int FaceId;
		public readonly int FaceTriCount;
		public readonly float Distance;

		public PickInfo(int tri, int ia, int ib, int ic, Vector3 hitWorld, int patchTriCount, int faceId, int faceTriCount, float distance)
		{
			Tri = tri;
			Ia = ia;
			Ib = ib;
			Ic = ic;
			HitWorld = hitWorld;
			PatchTriCount = patchTriCount;
			FaceId = faceId;
			FaceTriCount = faceTriCount;
			Distance = distance;
		}
	}

	/// <summary>
	/// Raised with null when the user clears the selection (Escape or a click that hits nothing);
	/// SetMesh clears silently.
	/// </summary>
	public event Action<PickInfo?>? Picked;

	/// <summary>
	/// Optional external ray caster taking a world origin and unit direction; its hit is used only
	/// if the returned face id maps to mesh triangles.
	/// </summary>
	public delegate bool BRepPickDelegate(Vector3 originW, Vector3 dirW, out int faceId, out Vector3 hitW, out float dist);
	public BRepPickDelegate? BRepPick;

	public enum RenderMode
	{
		Wireframe = 0,
		Shaded = 1
	}

	private RenderMode _renderMode = RenderMode.Shaded;

	// =================== Camera ===================
	private Vector3 _target = Vector3.Zero;
	/// <summary>
	/// The eye sits at _target - forward * _distance, with forward derived from _yaw and _pitch in
	/// CameraBasis.
	/// </summary>
	private float _distance = 300f;
	private float _yaw = 0.6f;
	private float _pitch = -0.35f;

	public bool IsOrthographic => _ortho;

	private bool _ortho = true;
	/// <summary>
	/// Visible world height in orthographic mode; kept convertible to _distance so switching
	/// projection preserves the apparent size.
	/// </summary>
	private float _orthoHeight = 200f;

	private float _fovY = MathF.PI / 4f;

	/// <summary>
	/// Shared by both projection matrices; TryProject also rejects points closer than _near in view
	/// space.
	/// </summary>
	private const float _near = 0.01f;
	private const float _far = 1e9f;

	private Vector3 _upHint = Vector3.UnitY;

	// =================== Mouse ===================
	private Point _down;
	/// <summary>
	/// _last feeds per-event drag deltas, while _down and _downTick decide whether a press counts
	/// as a click.
	/// </summary>
	private Point _last;
	private int _downTick;
	private MouseMode _mouseMode = MouseMode.None;

	/// <summary>
	/// Pending modes turn active once the pointer has moved more than 3 pixels (squared distance
	/// above 9) from the press point.
	/// </summary>
	private enum MouseMode
	{
		None,
		PendingPick,
		PendingOrbit,
		Orbiting,
		PendingPan,
		Panning,
		PendingZoom,
		Zooming
	}

	// Mouse style tuning
	private const float OrbitPitchRadPerPixel = 0.0045f;
	private const float OrbitYawRadPerPixel = 0.0060f;

	/// <summary>
	/// Double buffering avoids flicker from the full repaint, ResizeRedraw repaints on resize, and
	/// TabStop lets the control take focus for the F and Escape keys.
	/// </summary>
	public MeshView()
	{
		DoubleBuffered = true;
		BackColor = Color.White;
		SetStyle(ControlStyles.ResizeRedraw, true);
		TabStop = true;
	}

	public void SetMesh(float[] verts, int[] indices)
	{
		SetMesh(verts, indices, null);
	}

	/// <summary>
	/// The arrays are kept by reference, not copied. The order matters: face ids must be assigned
	/// before BuildFaceMap, and the normal and adjacency cache before any selection is rebuilt.
	/// </summary>
	public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds)
	{
		_verts = verts ?? Array.Empty<float>();
		_indices = indices ?? Array.Empty<int>();

		// Index values are not checked against the vertex count here, so an index beyond it throws
		// later in GetV.
		_hasMesh = _verts.Length >= 3 && _indices.Length >= 3;

		_edges = _hasMesh ? BuildUniqueEdges(_indices) : Array.Empty<int>();

		int triCount = _indices.Length / 3;
		if (triFaceIds != null && triFaceIds.Length == triCount)
			_triFaceIds = triFaceIds;
		else
			_triFaceIds = Array.Empty<int>();

		BuildFaceMap();

		if (_hasMesh)
			BuildTriCache();
		else
		{
			_triNormals = Array.Empty<Vector3>();
			_triAdj = Array.Empty<int>();
		}

		ClearSelectionInternal(raiseEvent: false);
		if (_hasMesh) FitToView();
		Invalidate();
	}

	/// <summary>
	/// Groups triangles by face id; each list keeps ascending triangle order because triangles are
	/// visited in order.
	/// </summary>
	private void BuildFaceMap()
	{
		_faceToTris = null;
		if (_triFaceIds.Length == 0) return;

		var trisByFace = new Dictionary<int, List<int>>();
		for (int tri = 0; tri < _triFaceIds.Length; tri++)
		{
			int fid = _triFaceIds[tri];
			if (!trisByFace.TryGetValue(fid, out var list))
			{
				list = new List<int>(128);
				trisByFace[fid] = list;
			}

			list.Add(tri);
		}

		_faceToTris = new Dictionary<int, int[]>(trisByFace.Count);
		foreach (var kv in trisByFace)
			_faceToTris[kv.Key] = kv.Value.ToArray();
	}

	/// <summary>
	/// Fits the axis-aligned bounding box's sphere with a 20% margin and resets the orientation.
	/// Example: a 100-unit cube gives radius 86.6; in ortho with aspect at least 1 the height is
	/// 207.8 and the distance is 207.8 / (2 · tan 22.5°) ≈ 250.9.
	/// </summary>
	public void FitToView()
	{
		if (!_hasMesh) return;

		float minX = _verts[0], minY = _verts[1], minZ = _verts[2];
		float maxX = minX, maxY = minY, maxZ = minZ;

		for (int i = 0; i < _verts.Length; i += 3)
		{
			float x = _verts[i];
			float y = _verts[i + 1];
			float z = _verts[i + 2];

			if (x < minX) minX = x;
			if (x > maxX) maxX = x;
			if (y < minY) minY = y;
			if (y > maxY) maxY = y;
			if (z < minZ) minZ = z;
			if (z > maxZ) maxZ = z;
		}

		var center = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
		var size = new Vector3(maxX - minX, maxY - minY, maxZ - minZ);
		float radius = 0.5f * size.Length();
		// A single point or coincident vertices give radius 0, so a unit radius is used instead.
		if (radius < 0.001f) radius = 1f;

		_target = center;
		_yaw = 0.6f;
		_pitch = -0.35f;
		_upHint = Vector3.UnitY;

		float aspect = Math.Max(0.001f, Width / (float)Math.Max(1, Height));
		if (_ortho)
		{
			// Ortho height is 2.4 × radius, i.e. 20% margin around the bounding sphere's diameter.
			// When the control is narrower than tall, the width is fitted instead, so the height
			// grows by 1/aspect.
			_orthoHeight = MathF.Max(radius * 2.4f / MathF.Min(aspect, 1f), 0.001f);
			_distance = OrthoHeightToDistance(_orthoHeight);
		}
		else
		{
			// The horizontal field of view is narrower when the aspect is below 1, so the smaller
			// angle is fitted. Example: aspect 0.5 gives 2·atan(0.414·0.5) ≈ 23.4° instead of 45°.
			float fovVert = Math.Min(2f * MathF.Atan(MathF.Tan(_fovY * 0.5f) * aspect), _fovY);
			_distance = radius / MathF.Tan(fovVert * 0.5f) * 1.2f;
			_orthoHeight = DistanceToOrthoHeight(_distance);
		}

		Invalidate();
	}

	/// <summary>
	/// Converts through the frustum height at the target distance so the target plane keeps its
	/// screen size; with a 45° field of view an ortho height of 200 becomes a distance of about
	/// 241.4.
	/// </summary>
	public void ToggleProjection()
	{
		if (_ortho)
		{
			_distance = OrthoHeightToDistance(_orthoHeight);
			_ortho = false;
		}
		else
		{
			_orthoHeight = DistanceToOrthoHeight(_distance);
			_ortho = true;
		}

		Invalidate();
	}

	/// <summary>
	/// The presets change only yaw, pitch and the up hint; target and distance are kept.
	/// </summary>
	public void ViewFront() => SetViewDirection(new Vector3(0, 0, -1), Vector3.UnitY);
	public void ViewRight() => SetViewDirection(new Vector3(-1, 0, 0), Vector3.UnitY);
	/// <summary>
	/// Looking straight down would make UnitY parallel to forward, so UnitZ serves as the up hint.
	/// </summary>
	public void ViewTop() => SetViewDirection(new Vector3(0, -1, 0), Vector3.UnitZ);

	public void ViewIsometric()
	{
		var f = Vector3.Normalize(new Vector3(1, -1, 1));
		SetViewDirection(f, Vector3.UnitY);
	}

	public void ClearSelection() => ClearSelectionInternal(true);

	/// <summary>
	/// Recomputes the highlight, for example after PatchGrowAngleDeg changes; a face selection is
	/// reused as is, and only a triangle selection is regrown.
	/// </summary>
	public void RebuildSelectionPatch(bool raiseEvent)
	{
		if (_pickedTri < 0 || !_hasMesh) return;

		if (_pickedFaceId >= 0 && _pickedFaceTris.Length > 0)
			_pickedPatchTris = _pickedFaceTris;
		else
			BuildPatchFromSeed(_pickedTri, out _pickedPatchTris);

		UpdatePickedTriSet();
		if (raiseEvent) RaisePicked(_pickedTri);
		Invalidate();
	}

	/// <summary>
	/// Any resize refits the view to the mesh, so the user's current camera is reset.
	/// </summary>
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		if (_hasMesh) FitToView();
		else Invalidate();
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Middle)
			FitToView();
		base.OnMouseDoubleClick(e);
	}

	/// <summary>
	/// A left press prepares a pick; on the middle button Ctrl (zoom) takes precedence over Shift
	/// (pan), and no modifier means orbit.
	/// </summary>
	protected override void OnMouseDown(MouseEventArgs e)
	{
		Focus();
		_down = _last = e.Location;
		_downTick = Environment.TickCount;

		bool pan = (ModifierKeys & Keys.Shift) != 0;
		bool zoom = (ModifierKeys & Keys.Control) != 0;

		if (e.Button == MouseButtons.Left)
			_mouseMode = MouseMode.PendingPick;
		else if (e.Button == MouseButtons.Middle)
		{
			if (zoom) _mouseMode = MouseMode.PendingZoom;
			else if (pan) _mouseMode = MouseMode.PendingPan;
			else _mouseMode = MouseMode.PendingOrbit;
		}

		base.OnMouseDown(e);
	}

	/// <summary>
	/// A pick fires only when the release is within 3 pixels of the press and under 400 ms later;
	/// the mode is reset on every release.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left && _mouseMode == MouseMode.PendingPick)
		{
			int dx = e.X - _down.X;
			int dy = e.Y - _down.Y;
			int dist2 = dx * dx + dy * dy;
			int dt = Environment.TickCount - _downTick;

			if (dist2 <= 9 && dt < 400) // click threshold
			{
				if (!TryPick(e.Location))
					ClearSelectionInternal(true);
			}
		}

		_mouseMode = MouseMode.None;
		base.OnMouseUp(e);
	}

	/// <summary>
	/// The BRep pick is tried first; the mesh ray is tried only when that path returns false.
	/// </summary>
	private bool TryPick(Point mouse)
	{
		if (TryPickByBRep(mouse))
			return true;

		return TryPickScreenSpaceMeshRay(mouse);
	}

	// GUI-side BREP pick: кастим луч через BRepPick и выделяем все треугольники найденной FACE.
	private bool TryPickByBRep(Point mouse)
	{
		// Face ids are required because a BRep hit is turned into a selection through them.
		if (BRepPick == null || !_hasMesh) return false;
		if (_triFaceIds.Length == 0) return false;

		MakeWorldRay(mouse, out var o, out var d);

		if (!BRepPick(o, d, out int fid0, out Vector3 hitW, out float dist))
			return false;

		// Checks the exact id, then id-1, then id+1 against the face map; if none is present the
		// id is kept and GetTrisForFace usually returns nothing, which sends the pick to the mesh
		// ray.
		int fid = NormalizeFaceId(fid0);

		var faceTris = GetTrisForFace(fid);
		if (faceTris.Length == 0) return false;

		_pickedHit = hitW;
		_pickedDist = dist;
		_pickedFaceId = fid;
		_pickedFaceTris = faceTris;
		_pickedPatchTris = faceTris;

		// The triangle under the hit point becomes the picked triangle, so PickInfo's vertex
		// indices describe it.
		_pickedTri = FindTriContainingPoint(faceTris, hitW);
		if (_pickedTri < 0) _pickedTri = faceTris[0];

		UpdatePickedTriSet();
		RaisePicked(_pickedTri);
		Invalidate();
		return true;
	}

	private int NormalizeFaceId(int fid)
	{
		if (_faceToTris == null) return fid;

		if (_faceToTris.ContainsKey(fid)) return fid;
		if (_faceToTris.ContainsKey(fid - 1)) return fid - 1;
		if (_faceToTris.ContainsKey(fid + 1)) return fid + 1;

		return fid;
	}

	/// <summary>
	/// Compares barycentric coordinates in the triangle's plane, ignoring how far p lies off that
	/// plane, with a 1e-3 tolerance. If no triangle matches, it returns the first one.
	/// </summary>
	private int FindTriContainingPoint(int[] tris, Vector3 p)
	{
		if (tris == null || tris.Length == 0) return -1;

		for (int i = 0; i < tris.Length; i++)
		{
			int t = tris[i];
			int b = t * 3;
			if (b + 2 >= _indices.Length) continue;

			int ia = _indices[b + 0];
			int ib = _indices[b + 1];
			int ic = _indices[b + 2];

			var a = GetV(ia);
			var bb = GetV(ib);
			var c = GetV(ic);

			if (PointInTriangle3D(p, a, bb, c, 1e-3f))
				return t;
		}

		return tris[0];
	}

	/// <summary>
	/// Tests every triangle in turn with three filters: the backface threshold, the cursor lying
	/// inside the projected triangle, and an exact ray hit. The smallest positive t wins; because
	/// the ray direction is unit length, t is also the world distance to the hit.
	/// </summary>
	private bool TryPickScreenSpaceMeshRay(Point mouse)
	{
		if (!_hasMesh) return false;

		var view = MakeViewMatrix();
		var proj = MakeProjMatrix();

		int triCount = _indices.Length / 3;
		if (triCount <= 0) return false;

		// луч ВСЕГДА от курсора
		MakeWorldRay(mouse, out Vector3 ro, out Vector3 rd);

		float bestT = float.PositiveInfinity;
		int bestTri = -1;
		Vector3 bestHit = default;

		// cull только чтобы не перетягивать "заднюю сторону внешней грани", когда камера смотрит из-за объёма
		float epsN = MathF.Max(0f, BackfaceCullEps);
		Vector3 viewDir = Vector3.Normalize(CameraBasis().fwd); // вперёд камеры

		for (int tri = 0; tri < triCount; tri++)
		{
			if (!TwoSided && tri < _triNormals.Length)
			{
				// контроллит "сквозь козырёк"
				if (Vector3.Dot(_triNormals[tri], viewDir) > epsN) // viewDir = направление просмотра (за камерой или от неё — тогда знак другой)
					continue;
			}

			int b = tri * 3;

			int ia = _indices[b + 0];
			int ib = _indices[b + 1];
			int ic = _indices[b + 2];

			var aW = GetV(ia);
			var bW = GetV(ib);
			var cW = GetV(ic);

			// быстрый отсев по 2D: курсор должен лежать в проекции треугольника
			if (!TryProject(view, proj, aW, out var aS, out _) ||
				!TryProject(view, proj, bW, out var bS, out _) ||
				!TryProject(view, proj, cW, out var cS, out _))
				continue;

			// Uses the pixel centre, the same +0.5 offset MakeWorldRay uses, so both filters test
			// the same point.
			var p = new PointF(mouse.X + 0.5f, mouse.Y + 0.5f);
			if (!Barycentric2D(p, aS, bS, cS, out _, out _, out _))
				continue;

			// настоящий 3D-рейтрейс по mesh: попадание луча в треугольник
			if (!RayIntersectsTriangle(ro, rd, aW, bW, cW, out float t, out Vector3 hit))
				continue;

			if (t > 0f && t < bestT)
			{
				bestT = t;
				bestTri = tri;
				bestHit = hit;
			}
		}

		if (bestTri < 0)
			return false; // мы не берём ближайший tri по экрану, а только реальный луч-хит

		_pickedTri = bestTri;
		_pickedHit = bestHit;
		_pickedDist = bestT;

		// With face ids, the whole face of the hit triangle is selected; without them, a patch is
		// grown from it by normal angle.
		if (_triFaceIds.Length != 0 && bestTri < _triFaceIds.Length)
		{
			_pickedFaceId = _triFaceIds[bestTri];
			_pickedFaceTris = GetTrisForFace(_pickedFaceId);
			_pickedPatchTris = _pickedFaceTris;
		}
		else
		{
			_pickedFaceId = -1;
			_pickedFaceTris = Array.Empty<int>();
			BuildPatchFromSeed(_pickedTri, out _pickedPatchTris);
		}

		UpdatePickedTriSet();
		RaisePicked(_pickedTri);
		Invalidate();
		return true;
	}

	/// <summary>
	/// Returns the ray parameter and hit point. Hits from either side count because only the
	/// magnitude of det is tested; det near zero means the ray is parallel to the plane. The 1e-5
	/// slack keeps rays through shared edges from missing both triangles, and t must be positive so
	/// hits behind the origin are rejected.
	/// </summary>
	private static bool RayIntersectsTriangle(
		Vector3 ro, Vector3 rd,
		Vector3 a, Vector3 b, Vector3 c,
		out float t,
		out Vector3 hit)
	{
		t = 0f;
		hit = default;

		// Möller–Trumbore intersection
		var e1 = b - a;
		var e2 = c - a;

		var h = Vector3.Cross(rd, e2);
		float det = Vector3.Dot(e1, h);
		if (MathF.Abs(det) < 1e-7f)
			return false;

		float invDet = 1.0f / det;
		var s = ro - a;

		float u = Vector3.Dot(s, h) * invDet;
		if (u < -1e-5f || u > 1.00001f)
			return false;

		var q = Vector3.Cross(s, e1);
		float v = Vector3.Dot(rd, q) * invDet;
		if (v < -1e-5f || u + v > 1.00001f)
			return false;

		float tt = Vector3.Dot(e2, q) * invDet;
		if (tt <= 0f)
			return false;

		t = tt;
		hit = ro + rd * t;
		return true;
	}

	/// <summary>
	/// Projects p onto the triangle's plane through the barycentric formula and accepts coordinates
	/// down to -eps and a sum up to 1 + eps; a degenerate triangle returns false.
	/// </summary>
	private static bool PointInTriangle3D(Vector3 p, Vector3 a, Vector3 b, Vector3 c, float eps)
	{
		var v0 = b - a;
		var v1 = c - a;
		var v2 = p - a;

		float dot00 = Vector3.Dot(v0, v0);
		float dot01 = Vector3.Dot(v0, v1);
		float dot11 = Vector3.Dot(v1, v1);
		float dot20 = Vector3.Dot(v2, v0);
		float dot21 = Vector3.Dot(v2, v1);

		float denom = dot00 * dot11 - dot01 * dot01;
		if (MathF.Abs(denom) < 1e-12f)
			return false;

		float inv = 1f / denom;
		float u = (dot11 * dot20 - dot01 * dot21) * inv;
		float v = (dot00 * dot21 - dot01 * dot20) * inv;

		return (u >= -eps) && (v >= -eps) && (u + v <= 1f + eps);
	}

	/// <summary>
	/// dx and dy are measured from the previous event. The move that crosses the threshold also
	/// applies its own delta.
	/// </summary>
	protected override void OnMouseMove(MouseEventArgs e)
	{
		int dx = e.X - _last.X;
		int dy = e.Y - _last.Y;
		_last = e.Location;

		// A left drag beyond the threshold cancels the pick and starts nothing else.
		if (_mouseMode == MouseMode.PendingPick)
		{
			int ddx = e.X - _down.X;
			int ddy = e.Y - _down.Y;
			if (ddx * ddx + ddy * ddy > 9)
				_mouseMode = MouseMode.None;
		}
		else if (_mouseMode == MouseMode.PendingOrbit)
		{
			int ddx = e.X - _down.X;
			int ddy = e.Y - _down.Y;
			if (ddx * ddx + ddy * ddy > 9)
				_mouseMode = MouseMode.Orbiting;
		}
		else if (_mouseMode == MouseMode.PendingPan)
		{
			int ddx = e.X - _down.X;
			int ddy = e.Y - _down.Y;
			if (ddx * ddx + ddy * ddy > 9)
				_mouseMode = MouseMode.Panning;
		}
		else if (_mouseMode == MouseMode.PendingZoom)
		{
			int ddx = e.X - _down.X;
			int ddy = e.Y - _down.Y;
			if (ddx * ddx + ddy * ddy > 9)
				_mouseMode = MouseMode.Zooming;
		}

		if (_mouseMode == MouseMode.Orbiting)
		{
			_yaw += dx * OrbitYawRadPerPixel;
			_pitch += dy * OrbitPitchRadPerPixel;
			// 1.56 stays just under π/2, so forward never becomes exactly vertical while orbiting.
			float lim = 1.56f;
			_pitch = Math.Clamp(_pitch, -lim, lim);
			Invalidate();
		}
		else if (_mouseMode == MouseMode.Panning)
		{
			// World units per pixel at the target's depth, so a point at the target follows the
			// cursor.
			float worldPerPixel = _ortho
				? (_orthoHeight / Math.Max(1, Height))
				: (2f * _distance * MathF.Tan(_fovY * 0.5f) / Math.Max(1, Height));

			var (right, up, _) = CameraBasis();
			// Screen y grows downward, which is why the vertical term has the opposite sign of the
			// horizontal one.
			_target -= right * (dx * worldPerPixel);
			_target += up * (dy * worldPerPixel);
			Invalidate();
		}
		else if (_mouseMode == MouseMode.Zooming)
		{
			// Dragging down 10 pixels multiplies by 1.01^10 ≈ 1.105 (zoom out); dragging up zooms
			// in.
			float factor = MathF.Pow(1.01f, dy);
			if (_ortho)
			{
				_orthoHeight *= factor;
				_orthoHeight = Math.Clamp(_orthoHeight, 0.001f, _far);
				// The eye only backs away: zooming in leaves it where it was, so it is not pulled into
				// the model and nothing in front of the target falls behind it.
				_distance = MathF.Max(_distance, OrthoHeightToDistance(_orthoHeight));
			}
			else
			{
				_distance *= factor;
				_distance = Math.Clamp(_distance, _near, _far);
				_orthoHeight = DistanceToOrthoHeight(_distance);
			}

			Invalidate();
		}

		base.OnMouseMove(e);
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		// One notch forward (Delta 120) multiplies by 0.9, showing 10% less; a notch back divides
		// by 0.9.
		float factor = MathF.Pow(0.9f, e.Delta / 120f);

		if (_ortho)
		{
			_orthoHeight *= factor;
			_orthoHeight = Math.Clamp(_orthoHeight, 0.001f, _far);
			// The eye only backs away: zooming in leaves it where it was, so it is not pulled into
			// the model and nothing in front of the target falls behind it.
			_distance = MathF.Max(_distance, OrthoHeightToDistance(_orthoHeight));
		}
		else
		{
			_distance *= factor;
			_distance = Math.Clamp(_distance, _near, _far);
			_orthoHeight = DistanceToOrthoHeight(_distance);
		}

		Invalidate();
		base.OnMouseWheel(e);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Escape clears the selection and raises Picked with null.
		if (e.KeyCode == Keys.F)
		{
			FitToView();
			e.Handled = true;
		}
		else if (e.KeyCode == Keys.Escape)
		{
			ClearSelectionInternal(true);
			e.Handled = true;
		}

		base.OnKeyDown(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);

		var g = e.Graphics;
		g.Clear(BackColor);

		if (!_hasMesh)
		{
			using var b = new SolidBrush(Color.Gray);
			g.DrawString("No mesh", Font, b, 10, 10);
			return;
		}

		var view = MakeViewMatrix();
		var proj = MakeProjMatrix();

		if (_renderMode == RenderMode.Shaded)
		{
			DrawShadedWithDepthOrderedHighlight(g, view, proj);
			return;
		}


		// wire
		DrawWireAll(g, view, proj, Color.Gray, 1f);

		DrawPickMark(g, view, proj);
	}

	/// <summary>
	/// Draws a 6-pixel dot at the last hit point, skipped when that point is behind the near plane.
	/// </summary>
	private void DrawPickMark(Graphics g, Matrix4x4 view, Matrix4x4 proj)
	{
		// выделяем любой выбранный триангл/фейс
		if (_pickedTri < 0 && _pickedFaceId < 0)
			return;

		if (!TryProject(view, proj, _pickedHit, out var scr, out _))
			return;

		// маркерчик попадания
		using var b = new SolidBrush(Color.OrangeRed);
		int r = 3;
		g.FillEllipse(b, scr.X - r, scr.Y - r, r * 2, r * 2);
	}

	/// <summary>
	/// Painter's algorithm: triangles are sorted by mean view-space Z and filled from far to near.
	/// There is no clipping; a triangle with any vertex behind the near plane is dropped whole.
	/// </summary>
	private void DrawShadedWithDepthOrderedHighlight(Graphics g, Matrix4x4 view, Matrix4x4 proj)
	{
		int triCount = _indices.Length / 3;
		if (triCount <= 0) return;

		// 1) Сначала соберём центры и зОтметки в viewSpace, чтобы нормально сортировать
		var items = new List<(float z, int tri)>(triCount);

		for (int tri = 0; tri < triCount; tri++)
		{
			int b = tri * 3;

			var aW = GetV(_indices[b + 0]);
			var bW = GetV(_indices[b + 1]);
			var cW = GetV(_indices[b + 2]);

			if (!TryProject(view, proj, aW, out _, out float za))
				continue;
			if (!TryProject(view, proj, bW, out _, out float zb))
				continue;
			if (!TryProject(view, proj, cW, out _, out float zc))
				continue;

			float zMean = (za + zb + zc) / 3f; // viewZ: чем более отрицательно — тем дальше, но для сортировки нам ок
			items.Add((zMean, tri));
		}

		// “дальше рисуем” => от самого дальнего к ближайшему
		items.Sort((p, q) => p.z.CompareTo(q.z));

		var camFwd = Vector3.Normalize(CameraBasis().fwd);
		bool hasHighlight = _pickedTriSet != null && _pickedTriSet.Count > 0;
		using var hi = new SolidBrush(Color.FromArgb(120, Color.OrangeRed));
		using var hiPen = new Pen(Color.OrangeRed, 2f);
		using var wirePen = new Pen(Color.Gray, 1f);
		float epsOverlay = MathF.Max(0f, BackfaceCullEps);
		for (int it = 0; it < items.Count; it++)
		{
			int tri = items[it].tri;
			int ibase = tri * 3;

			int ia = _indices[ibase + 0];
			int ib = _indices[ibase + 1];
			int ic = _indices[ibase + 2];

			var aW = GetV(ia);
			var bW = GetV(ib);
			var cW = GetV(ic);

			// backface culling
			if (!TwoSided && tri < _triNormals.Length)
			{
				// контроллит "сквозь козырёк"
				if (Vector3.Dot(_triNormals[tri], camFwd) > epsOverlay) // viewDir = направление просмотра (за камерой или от неё — тогда знак другой)
					continue;
			}

			if (!TryProject(view, proj, aW, out var p0, out _) ||
				!TryProject(view, proj, bW, out var p1, out _) ||
				!TryProject(view, proj, cW, out var p2, out _))
				continue;

			// грани тем светлее, чем прямее они смотрят на камеру
			float d = MathF.Abs(Vector3.Dot(tri < _triNormals.Length ? _triNormals[tri] : Vector3.UnitY, camFwd));
			int v = (int)(50f + d * 150f);
			v = Math.Clamp(v, 30, 220);

			using (var b2 = new SolidBrush(Color.FromArgb(255, v, v, v)))
				g.FillPolygon(b2, new[] { p0, p1, p2 });
			// The wire overlay is drawn with its triangle, so nearer triangles hide it as they hide
			// the fill.
			if (_showWireOverlayInShaded)
				g.DrawPolygon(wirePen, new[] { p0, p1, p2 });

			// The translucent fill and outline follow the triangle's own fill, so nearer triangles
			// painted later still cover them.
			if (hasHighlight && _pickedTriSet!.Contains(tri))
			{
				g.FillPolygon(hi, new[] { p0, p1, p2 });
				g.DrawLine(hiPen, p0, p1);
				g.DrawLine(hiPen, p1, p2);
				g.DrawLine(hiPen, p2, p0);
			}
		}

		DrawPickMark(g, view, proj);
	}

	/// <summary>
	/// Every edge whose two ends project is drawn, with no culling or depth test, so hidden edges
	/// show as well.
	/// </summary>
	private void DrawWireAll(
		Graphics g,
		Matrix4x4 view,
		Matrix4x4 proj,
		Color color,
		float width)
	{
		using var pen = new Pen(color, width);

		for (int i = 0; i + 1 < _edges.Length; i += 2)
		{
			int a = _edges[i];
			int b = _edges[i + 1];

			var pa = GetV(a);
			var pb = GetV(b);

			if (TryProject(view, proj, pa, out var s0, out _) &&
				TryProject(view, proj, pb, out var s1, out _))
			{

				g.DrawLine(pen, s0, s1);
			}
		}
	}

	/// <summary>
	/// Breadth-first growth over _triAdj. Each neighbour is compared with the triangle it was
	/// reached from, not with the seed, so gradual curvature can spread past the angle overall;
	/// |dot| also accepts neighbours with flipped winding. Example at 35°: a 30° bend (0.866) is
	/// accepted and a 40° bend (0.766) is rejected.
	/// </summary>
	private void BuildPatchFromSeed(int seedTri, out int[] patchTris)
	{
		patchTris = Array.Empty<int>();

		if (seedTri < 0 || seedTri >= _triNormals.Length) return;
		if (_triAdj.Length == 0) return;

		float cos = MathF.Cos((MathF.PI / 180f) * Math.Clamp(PatchGrowAngleDeg, 0, 89));

		var visited = new bool[_triNormals.Length];
		var list = new List<int>(512);
		var q = new Queue<int>();

		visited[seedTri] = true;
		q.Enqueue(seedTri);

		while (q.Count > 0)
		{
			int tri = q.Dequeue();
			list.Add(tri);

			var n0 = _triNormals[tri];
			int baseAdj = tri * 3;

			for (int k = 0; k < 3; k++)
			{
				int nb = _triAdj[baseAdj + k];
				if (nb < 0 || nb >= _triNormals.Length) continue;
				if (visited[nb]) continue;

				var n1 = _triNormals[nb];
				float d = MathF.Abs(Vector3.Dot(n0, n1));
				if (d < cos) continue;

				visited[nb] = true;
				q.Enqueue(nb);
			}
		}

		patchTris = list.ToArray();
	}

	// =================== world ray ===================

	public void MakeWorldRay(Point mouse, out Vector3 originW, out Vector3 dirW)
	{
		float w = Math.Max(1, Width);
		float h = Math.Max(1, Height);

		float px = (mouse.X + 0.5f) / w;
		float py = (mouse.Y + 0.5f) / h;

		float ndcX = px * 2f - 1f;
		// NDC y points up while screen y points down, hence the flip.
		float ndcY = 1f - py * 2f;

		var (right, up, fwd) = CameraBasis();
		var eye = _target - fwd * _distance;

		float aspect = Math.Max(0.001f, w / h);

		if (_ortho)
		{
			float viewH = Math.Max(0.001f, _orthoHeight);
			float viewW = viewH * aspect;

			originW = eye + right * (ndcX * viewW * 0.5f) + up * (ndcY * viewH * 0.5f);
			dirW = Vector3.Normalize(fwd);
		}
		else
		{
			float tanHalf = MathF.Tan(_fovY * 0.5f);
			float tx = tanHalf * aspect;
			float ty = tanHalf;

			var dirView = fwd + right * (ndcX * tx) + up * (ndcY * ty);
			dirW = Vector3.Normalize(dirView);
			originW = eye;
		}
	}

	// =================== projection ===================

	private bool TryProject(Matrix4x4 view, Matrix4x4 proj, Vector3 p, out PointF screen, out float viewZ)
	{
		var vW = new Vector4(p, 1f);
		var vV = Vector4.Transform(vW, view);
		viewZ = vV.Z;

		if (vV.Z > -_near)
		{
			screen = default;
			return false;
		}

		var clip = Vector4.Transform(vV, proj);
		if (clip.W <= 0.000001f || float.IsNaN(clip.W) || float.IsInfinity(clip.W))
		{
			screen = default;
			return false;
		}

		float x = clip.X / clip.W;
		float y = clip.Y / clip.W;

		if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y))
		{
			screen = default;
			return false;
		}

		float sx = (x * 0.5f + 0.5f) * Width;
		float sy = (-y * 0.5f + 0.5f) * Height;

		screen = new PointF(sx, sy);
		return true;
	}

	// =================== selection ===================

	private void RaisePicked(int tri)
	{
		int ia = -1, ib = -1, ic = -1;
		if (tri >= 0)
		{
			int b = tri * 3;
			if (b + 2 < _indices.Length)
			{
				ia = _indices[b];
				ib = _indices[b + 1];
				ic = _indices[b + 2];
			}
		}

		// With a face selected both counts equal the face size; otherwise the patch size is
		// reported and the face count is 0.
		int patchCount = (_pickedFaceId >= 0 && _pickedFaceTris.Length > 0) ? _pickedFaceTris.Length : _pickedPatchTris.Length;
		int faceTris = (_pickedFaceId >= 0 && _pickedFaceTris.Length > 0) ? _pickedFaceTris.Length : 0;

		Picked?.Invoke(new PickInfo(tri, ia, ib, ic, _pickedHit, patchCount, _pickedFaceId, faceTris, _pickedDist));
	}

	private void ClearSelectionInternal(bool raiseEvent)
	{
		_pickedTri = -1;
		_pickedFaceId = -1;
		_pickedFaceTris = Array.Empty<int>();
		_pickedPatchTris = Array.Empty<int>();
		_pickedTriSet = null;
		_pickedHit = default;
		_pickedDist = 0f;

		if (raiseEvent) Picked?.Invoke(null);
		Invalidate();
	}

	// =================== math helpers ===================

	private Vector3 GetV(int i)
	{
		// Vertex i starts at float 3i; there is no bounds check, so a bad index throws
		// IndexOutOfRangeException.
		int b = i * 3;
		return new Vector3(_verts[b], _verts[b + 1], _verts[b + 2]);
	}

	/// <summary>
	/// Inverts CameraBasis's forward (cos p · sin y, sin p, cos p · cos y); for example, (0, 0, -1)
	/// gives pitch 0 and yaw π.
	/// </summary>
	private void SetViewDirection(Vector3 forward, Vector3 upHint)
	{
		forward = Vector3.Normalize(forward);
		_pitch = MathF.Asin(Math.Clamp(forward.Y, -1, 1));
		_yaw = MathF.Atan2(forward.X, forward.Z);
		_upHint = upHint;
		Invalidate();

	}

	/// <summary>
	/// Builds an orthonormal right, up, forward basis. When forward is within about 11.5° of the up
	/// hint (|dot| &gt; 0.98), UnitZ is used instead so the cross product stays well defined.
	/// </summary>
	private (Vector3 right, Vector3 up, Vector3 fwd) CameraBasis()
	{
		float cp = MathF.Cos(_pitch);
		float sp = MathF.Sin(_pitch);
		float cy = MathF.Cos(_yaw);
		float sy = MathF.Sin(_yaw);

		var fwd = Vector3.Normalize(new Vector3(cp * sy, sp, cp * cy));
		var upH = _upHint;

		if (MathF.Abs(Vector3.Dot(fwd, Vector3.Normalize(upH))) > 0.98f)
			upH = Vector3.UnitZ;

		var right = Vector3.Normalize(Vector3.Cross(fwd, upH));
		var up = Vector3.Normalize(Vector3.Cross(right, fwd));
		return (right, up, fwd);
	}

	private Matrix4x4 MakeViewMatrix()
	{
		var (_, up, fwd) = CameraBasis();
		var eye = _target - fwd * _distance;
		// CreateLookAt gives a right-handed view in which the camera looks down -Z, which
		// TryProject and the depth sort rely on.
		return Matrix4x4.CreateLookAt(eye, _target, up);
	}

	private Matrix4x4 MakeProjMatrix()
	{
		float aspect = Math.Max(0.001f, Width / (float)Math.Max(1, Height));

		if (_ortho)
		{
			float h = Math.Max(0.001f, _orthoHeight);
			float w = h * aspect;
			return Matrix4x4.CreateOrthographic(w, h, _near, _far);
		}

		return Matrix4x4.CreatePerspectiveFieldOfView(_fovY, aspect, _near, _far);
	}

	/// <summary>
	/// Frustum height at the given distance for _fovY; at 45° a distance of 300 gives about 248.5,
	/// and OrthoHeightToDistance is its exact inverse.
	/// </summary>
	private float DistanceToOrthoHeight(float distance)
	{
		return 2f * distance * MathF.Tan(_fovY * 0.5f);
	}

	private float OrthoHeightToDistance(float orthoHeight)
	{
		return orthoHeight / (2f * MathF.Tan(_fovY * 0.5f));
	}

	/// <summary>
	/// Normals come from (v1 - v0) × (v2 - v0). Adjacency uses a map keyed by undirected edge: the
	/// first triangle on an edge registers it, and the second links both ways. If more triangles
	/// share the edge, each later one links with the first, replacing the first triangle's previous
	/// link.
	/// </summary>
	private void BuildTriCache()
	{
		static ulong EdgeKey(int a, int b)
		{
			// Ordering the pair makes the key the same for both directions; the uint casts keep
			// the low index from sign-extending into the high half.
			int lo = a < b ? a : b;
			int hi = a < b ? b : a;
			return ((ulong)(uint)lo << 32) | (uint)hi;
		}

		int triCount = _indices.Length / 3;
		_triNormals = new Vector3[triCount];
		_triAdj = new int[triCount * 3];
		Array.Fill(_triAdj, -1);

		for (int tri = 0; tri < triCount; tri++)
		{
			int b = tri * 3;
			var a = GetV(_indices[b]);
			var c = GetV(_indices[b + 1]);
			var d = GetV(_indices[b + 2]);

			var n = Vector3.Cross(c - a, d - a);
			if (n.LengthSquared() < 1e-20f)
				n = Vector3.UnitY;
			else
				n = Vector3.Normalize(n);

			_triNormals[tri] = n;
		}

		// edge -> (triFirst, edgeIndex)
		var map = new Dictionary<ulong, (int tri, int edge)>(triCount * 2);

		void AddHalfEdge(int tri, int edgeIdx, int a, int bb)
		{
			ulong k = EdgeKey(a, bb);
			if (!map.TryGetValue(k, out var other))
			{
				map[k] = (tri, edgeIdx);
				return;
			}

			// other.tri <-> tri
			_triAdj[tri * 3 + edgeIdx] = other.tri;
			_triAdj[other.tri * 3 + other.edge] = tri;
		}

		for (int tri = 0; tri < triCount; tri++)
		{
			int b = tri * 3;
			int i0 = _indices[b];
			int i1 = _indices[b + 1];
			int i2 = _indices[b + 2];

			AddHalfEdge(tri, 0, i0, i1);
			AddHalfEdge(tri, 1, i1, i2);
			AddHalfEdge(tri, 2, i2, i0);
		}
	}

	/// <summary>
	/// Returns the cached array itself, which also becomes the selection arrays; callers must not
	/// modify it. Without the map it scans all face ids.
	/// </summary>
	private int[] GetTrisForFace(int faceId)
	{
		if (_triFaceIds.Length == 0) return Array.Empty<int>();

		if (_faceToTris != null && _faceToTris.TryGetValue(faceId, out var arr))
			return arr;

		// fallback (если вдруг мапа не построилась)
		var list = new List<int>(256);
		for (int tri = 0; tri < _triFaceIds.Length; tri++)
			if (_triFaceIds[tri] == faceId)
				list.Add(tri);

		return list.ToArray();
	}

	/// <summary>
	/// A face selection takes precedence over the patch; an empty result clears the set so painting
	/// skips highlighting.
	/// </summary>
	private void UpdatePickedTriSet()
	{
		int[] tris =
			_pickedFaceId >= 0 && _pickedFaceTris.Length > 0 ? _pickedFaceTris :
			(_pickedPatchTris.Length > 0 ? _pickedPatchTris : Array.Empty<int>());

		if (tris.Length == 0)
		{
			_pickedTriSet = null;
			return;
		}

		_pickedTriSet = new HashSet<int>(tris.Length);
		for (int i = 0; i < tris.Length; i++)
			_pickedTriSet.Add(tris[i]);
	}

	// Барицентрика в 2D (p попадает ли в треугольник a,b,c в экранных координатах)
	private static bool Barycentric2D(PointF p, PointF a, PointF b, PointF c, out float w0, out float w1, out float w2)
	{
		float v0x = (b.X - a.X), v0y = (b.Y - a.Y);
		float v1x = (c.X - a.X), v1y = (c.Y - a.Y);
		float v2x = (p.X - a.X), v2y = (p.Y - a.Y);

		float d00 = v0x * v0x + v0y * v0y;
		float d01 = v0x * v1x + v0y * v1y;
		float d11 = v1x * v1x + v1y * v1y;
		float d20 = v2x * v0x + v2y * v0y;
		float d21 = v2x * v1x + v2y * v1y;

		float denom = d00 * d11 - d01 * d01;
		if (MathF.Abs(denom) < 1e-8f)
		{
			w0 = w1 = w2 = 0;
			return false;
		}

		float inv = 1f / denom;
		w1 = (d11 * d20 - d01 * d21) * inv;
		w2 = (d00 * d21 - d01 * d20) * inv;
		w0 = 1f - w1 - w2;

		float eps = -1e-4f;
		return w0 >= eps && w1 >= eps && w2 >= eps;
	}

	/// <summary>
	/// Skips edges whose two ends share an index, stores each edge smaller index first, and keeps
	/// the order in which edges are first met.
	/// </summary>
	private static int[] BuildUniqueEdges(int[] indices)
	{
		var set = new HashSet<ulong>();
		var edges = new List<int>(indices.Length);

		void AddEdge(int a, int b)
		{
			if (a == b) return;

			int lo = a < b ? a : b;
			int hi = a < b ? b : a;
			ulong key = ((ulong)(uint)lo << 32) | (uint)hi;

			if (set.Add(key))
			{
				edges.Add(lo);
				edges.Add(hi);
			}
		}

		for (int i = 0; i + 2 < indices.Length; i += 3)
		{
			int i0 = indices[i];
			int i1 = indices[i + 1];
			int i2 = indices[i + 2];

			AddEdge(i0, i1);
			AddEdge(i1, i2);
			AddEdge(i2, i0);
		}

		return edges.ToArray();
	}
}
