// StepBridge: OpenCascade 7.6 behind the C API in StepBridge.h (see that file for the conventions).
#include "StepBridge.h"

#include <BRepAdaptor_Surface.hxx>
#include <BRepBndLib.hxx>
#include <BRepBuilderAPI_Transform.hxx>
#include <BRepExtrema_DistShapeShape.hxx>
#include <BRepGProp.hxx>
#include <BRepMesh_IncrementalMesh.hxx>
#include <BRepTools.hxx>
#include <BRep_Builder.hxx>
#include <BRep_Tool.hxx>
#include <BinTools.hxx>
#include <Bnd_Box.hxx>
#include <GProp_GProps.hxx>
#include <IFSelect_ReturnStatus.hxx>
#include <IGESCAFControl_Reader.hxx>
#include <IGESCAFControl_Writer.hxx>
#include <IGESControl_Controller.hxx>
#include <IGESControl_Reader.hxx>
#include <IntCurvesFace_ShapeIntersector.hxx>
#include <Interface_Static.hxx>
#include <Message.hxx>
#include <Message_Messenger.hxx>
#include <Message_Printer.hxx>
#include <OSD_OpenFile.hxx>
#include <Poly_Triangulation.hxx>
#include <Quantity_ColorRGBA.hxx>
#include <STEPCAFControl_Reader.hxx>
#include <STEPCAFControl_Writer.hxx>
#include <STEPControl_Controller.hxx>
#include <STEPControl_Reader.hxx>
#include <Standard_Failure.hxx>
#include <StlAPI_Writer.hxx>
#include <TCollection_AsciiString.hxx>
#include <TCollection_ExtendedString.hxx>
#include <TDF_LabelSequence.hxx>
#include <TDataStd_Name.hxx>
#include <TDocStd_Document.hxx>
#include <TopExp.hxx>
#include <TopExp_Explorer.hxx>
#include <TopTools_DataMapOfShapeInteger.hxx>
#include <TopTools_IndexedMapOfShape.hxx>
#include <TopoDS.hxx>
#include <TopoDS_Compound.hxx>
#include <TopoDS_Iterator.hxx>
#include <XCAFApp_Application.hxx>
#include <XCAFDoc_ColorTool.hxx>
#include <XCAFDoc_DocumentTool.hxx>
#include <XCAFDoc_ShapeTool.hxx>
#include <gp_Lin.hxx>

#include <algorithm>
#include <cctype>
#include <chrono>
#include <cmath>
#include <cstdio>
#include <cstring>
#include <fstream>
#include <memory>
#include <mutex>
#include <string>
#include <unordered_map>
#include <vector>

namespace
{
// One lock for every call: OpenCascade's reader/writer settings are process-wide, meshing writes
// triangulations into shared shapes, and two C# calls (bbox, raycast) come without the C# lock.
std::recursive_mutex g_lock;

struct Color
{
  bool has = false;
  float rgba[4] = {0.f, 0.f, 0.f, 1.f};
};

struct Part
{
  TopoDS_Shape shape;  // located in world coordinates
  std::string name;    // full path, '/'-separated
  Color color;
  int firstFace = 0;   // global id of the part's first face
  int faceCount = 0;
};

struct Shape
{
  std::vector<Part> parts;
  TopoDS_Compound all;                 // the located parts in part order
  std::vector<TopoDS_Face> faces;      // index = global face id
  std::vector<int> facePart;
  std::vector<Color> faceColors;
  bool usedXde = false;
  double meshDeflection = -1.0, meshAngleDeg = -1.0;
  std::unique_ptr<IntCurvesFace_ShapeIntersector> intersector;
  TopTools_DataMapOfShapeInteger faceIds;  // face (as the intersector returns it) -> id, first wins
};

struct Mesh
{
  std::vector<float> verts;
  std::vector<int> indices, triFace, triPart, ranges;
  std::vector<float> centers;
};

using Clock = std::chrono::steady_clock;
int64_t msSince(Clock::time_point t0)
{
  return std::chrono::duration_cast<std::chrono::milliseconds>(Clock::now() - t0).count();
}

void setMsg(char* buf, int cap, const std::string& s)
{
  if (buf == nullptr || cap <= 0) return;
  size_t n = std::min(s.size(), static_cast<size_t>(cap - 1));
  std::memcpy(buf, s.data(), n);
  buf[n] = '\0';
}

std::string failureText(const Standard_Failure& e)
{
  std::string s = e.DynamicType()->Name();
  const char* m = e.GetMessageString();
  if (m != nullptr && *m != '\0') s += std::string(": ") + m;
  return s;
}

// Runs body under the lock and turns every exception into rc 3 and a message.
template <typename F>
int guarded(char* msg, int cap, F body)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  try
  {
    // The readers' and writers' statistics would go to stdout; only failures are printed.
    static const bool quiet = [] {
      const Message_SequenceOfPrinters& printers = Message::DefaultMessenger()->Printers();
      for (int i = 1; i <= printers.Length(); ++i) printers(i)->SetTraceLevel(Message_Fail);
      return true;
    }();
    (void)quiet;
    return body();
  }
  catch (const Standard_Failure& e)
  {
    setMsg(msg, cap, failureText(e));
  }
  catch (const std::exception& e)
  {
    setMsg(msg, cap, e.what());
  }
  catch (...)
  {
    setMsg(msg, cap, "unknown native exception");
  }
  return 3;
}

std::string lowerExt(const std::string& path)
{
  size_t dot = path.find_last_of('.');
  size_t slash = path.find_last_of("/\\");
  if (dot == std::string::npos || (slash != std::string::npos && dot < slash)) return "";
  std::string e = path.substr(dot);
  std::transform(e.begin(), e.end(), e.begin(), [](unsigned char c) { return static_cast<char>(std::tolower(c)); });
  return e;
}

bool fileExists(const char* path)
{
  std::ifstream f;
  OSD_OpenStream(f, path, std::ios::in | std::ios::binary);
  return f.is_open();
}

std::string utf8(const TCollection_ExtendedString& s)
{
  if (s.Length() == 0) return "";
  std::string out(static_cast<size_t>(s.LengthOfCString()) + 1, '\0');
  Standard_PCharacter p = &out[0];
  int n = s.ToUTF8CString(p);
  out.resize(static_cast<size_t>(n));
  return out;
}

std::string labelName(const TDF_Label& l)
{
  Handle(TDataStd_Name) n;
  return l.FindAttribute(TDataStd_Name::GetID(), n) ? utf8(n->Get()) : std::string();
}

bool labelColor(const Handle(XCAFDoc_ColorTool)& ct, const TDF_Label& l, Color& c)
{
  Quantity_ColorRGBA q;
  if (l.IsNull() || !(ct->GetColor(l, XCAFDoc_ColorSurf, q) || ct->GetColor(l, XCAFDoc_ColorGen, q))) return false;
  Standard_Real r, g, b;
  q.GetRGB().Values(r, g, b, Quantity_TOC_sRGB);  // the display values, as STEP files hold them
  c.has = true;
  c.rgba[0] = static_cast<float>(r);
  c.rgba[1] = static_cast<float>(g);
  c.rgba[2] = static_cast<float>(b);
  c.rgba[3] = q.Alpha();
  return true;
}

// Numbers the faces part by part and builds the compound of all parts.
void finishParts(Shape& s)
{
  BRep_Builder b;
  b.MakeCompound(s.all);
  s.faces.clear();
  s.facePart.clear();
  for (size_t p = 0; p < s.parts.size(); ++p)
  {
    Part& part = s.parts[p];
    b.Add(s.all, part.shape);
    TopTools_IndexedMapOfShape map;
    TopExp::MapShapes(part.shape, TopAbs_FACE, map);
    part.firstFace = static_cast<int>(s.faces.size());
    part.faceCount = map.Extent();
    for (int i = 1; i <= map.Extent(); ++i)
    {
      s.faces.push_back(TopoDS::Face(map(i)));
      s.facePart.push_back(static_cast<int>(p));
    }
  }
  s.faceColors.resize(s.faces.size());
}

// The bodies of a shape: each solid, then each shell outside solids, then each face outside shells.
std::vector<TopoDS_Shape> bodiesOf(const TopoDS_Shape& shape)
{
  std::vector<TopoDS_Shape> v;
  for (TopExp_Explorer e(shape, TopAbs_SOLID); e.More(); e.Next()) v.push_back(e.Current());
  for (TopExp_Explorer e(shape, TopAbs_SHELL, TopAbs_SOLID); e.More(); e.Next()) v.push_back(e.Current());
  for (TopExp_Explorer e(shape, TopAbs_FACE, TopAbs_SHELL); e.More(); e.Next()) v.push_back(e.Current());
  return v;
}

// XDE: free shapes -> assemblies -> components (locations accumulated) -> simple shapes = parts.
struct XdeWalk
{
  Handle(XCAFDoc_ShapeTool) st;
  Handle(XCAFDoc_ColorTool) ct;
  Shape* out;
  int64_t labels = 0;
  struct Leaf
  {
    TDF_Label proto, instance;
    TopLoc_Location loc;
    std::string name;
  };
  std::vector<Leaf> leaves;

  void visit(const TDF_Label& l, const TDF_Label& instance, const TopLoc_Location& loc, const std::string& prefix)
  {
    ++labels;
    std::string name = labelName(l);
    if (name.empty() && !instance.IsNull()) name = labelName(instance);
    std::string path = prefix.empty() ? name : prefix + "/" + name;
    if (XCAFDoc_ShapeTool::IsAssembly(l))
    {
      TDF_LabelSequence comps;
      XCAFDoc_ShapeTool::GetComponents(l, comps, Standard_False);
      for (int i = 1; i <= comps.Length(); ++i)
      {
        TDF_Label ref;
        if (!XCAFDoc_ShapeTool::GetReferredShape(comps(i), ref)) continue;
        visit(ref, comps(i), loc * XCAFDoc_ShapeTool::GetLocation(comps(i)), path);
      }
      return;
    }
    leaves.push_back({l, instance, loc, path});
  }

  // Builds the parts, their colours and their face colours from the collected leaves. With
  // splitBodies (IGES, whose leaves are often one compound of every body) each body of a leaf
  // is a part of its own, named only when the leaf has a single body.
  void build(bool splitBodies)
  {
    for (const Leaf& leaf : leaves)
    {
      TopoDS_Shape proto = XCAFDoc_ShapeTool::GetShape(leaf.proto);
      if (proto.IsNull()) continue;
      Color color;
      if (!labelColor(ct, leaf.instance, color) && !labelColor(ct, leaf.proto, color))
      {
        // A colour on a sub-shape that is the whole body (e.g. the one solid of a compound).
        TDF_LabelSequence subs;
        XCAFDoc_ShapeTool::GetSubShapes(leaf.proto, subs);
        for (int i = 1; i <= subs.Length() && !color.has; ++i)
        {
          TopoDS_Shape sub = XCAFDoc_ShapeTool::GetShape(subs(i));
          if (!sub.IsNull() && sub.ShapeType() <= TopAbs_SHELL) labelColor(ct, subs(i), color);
        }
      }
      TopoDS_Shape located = proto.Moved(leaf.loc);
      std::vector<TopoDS_Shape> bodies;
      if (splitBodies && located.ShapeType() == TopAbs_COMPOUND) bodies = bodiesOf(located);
      if (bodies.empty()) bodies.push_back(located);
      for (const TopoDS_Shape& body : bodies)
        out->parts.push_back({body, bodies.size() == 1 ? leaf.name : std::string(), color, 0, 0});
    }
    finishParts(*out);
    // Face colours: sub-shape labels of each prototype, found among the located faces.
    TopTools_DataMapOfShapeInteger ids;
    for (size_t i = 0; i < out->faces.size(); ++i)
      if (!ids.IsBound(out->faces[i])) ids.Bind(out->faces[i], static_cast<int>(i));
    for (const Leaf& leaf : leaves)
    {
      TDF_LabelSequence subs;
      XCAFDoc_ShapeTool::GetSubShapes(leaf.proto, subs);
      for (int pass = 0; pass < 2; ++pass)  // bodies first, then faces, so a face's own colour wins
      {
        for (int i = 1; i <= subs.Length(); ++i)
        {
          TopoDS_Shape sub = XCAFDoc_ShapeTool::GetShape(subs(i));
          if (sub.IsNull() || (sub.ShapeType() == TopAbs_FACE) != (pass == 1)) continue;
          Color c;
          if (!labelColor(ct, subs(i), c)) continue;
          for (TopExp_Explorer e(sub, TopAbs_FACE); e.More(); e.Next())
          {
            const int* id = ids.Seek(e.Current().Moved(leaf.loc));
            if (id != nullptr) out->faceColors[static_cast<size_t>(*id)] = c;
          }
        }
      }
    }
  }
};

// Plain reader: the bodies of the one transferred shape are the parts.
void partsFromShape(Shape& s, const TopoDS_Shape& shape)
{
  for (const TopoDS_Shape& body : bodiesOf(shape)) s.parts.push_back({body, "", {}, 0, 0});
  finishParts(s);
}

int loadXde(const std::string& path, bool iges, Shape& s, sb_timings* t, char* msg, int cap)
{
  Handle(TDocStd_Document) doc;
  XCAFApp_Application::GetApplication()->NewDocument("MDTV-XCAF", doc);
  auto t0 = Clock::now();
  bool ok;
  if (iges)
  {
    IGESCAFControl_Reader r;
    r.SetColorMode(true);
    r.SetNameMode(true);
    ok = r.ReadFile(path.c_str()) == IFSelect_RetDone;
    if (t) t->readFileMs = msSince(t0);
    if (!ok)
    {
      setMsg(msg, cap, "cannot read IGES file: " + path);
      XCAFApp_Application::GetApplication()->Close(doc);
      return 2;
    }
    t0 = Clock::now();
    ok = r.Transfer(doc);
  }
  else
  {
    STEPCAFControl_Reader r;
    r.SetColorMode(true);
    r.SetNameMode(true);
    r.SetLayerMode(false);
    r.SetPropsMode(false);
    ok = r.ReadFile(path.c_str()) == IFSelect_RetDone;
    if (t) t->readFileMs = msSince(t0);
    if (!ok)
    {
      setMsg(msg, cap, "cannot read STEP file: " + path);
      XCAFApp_Application::GetApplication()->Close(doc);
      return 2;
    }
    t0 = Clock::now();
    ok = r.Transfer(doc);
  }
  if (t) t->transferMs = msSince(t0);
  if (!ok)
  {
    setMsg(msg, cap, "transfer failed: " + path);
    XCAFApp_Application::GetApplication()->Close(doc);
    return 3;
  }
  auto tb = Clock::now();
  XdeWalk w;
  w.st = XCAFDoc_DocumentTool::ShapeTool(doc->Main());
  w.ct = XCAFDoc_DocumentTool::ColorTool(doc->Main());
  w.out = &s;
  TDF_LabelSequence roots;
  w.st->GetFreeShapes(roots);
  for (int i = 1; i <= roots.Length(); ++i) w.visit(roots(i), TDF_Label(), TopLoc_Location(), "");
  if (t) t->xdeLabelWalkMs = msSince(tb);
  auto tp = Clock::now();
  w.build(iges);
  if (t)
  {
    t->xdePartBuildMs = msSince(tp);
    t->buildPartsMs = msSince(tb);
    t->rootCount = roots.Length();
    t->labelCount = w.labels;
  }
  XCAFApp_Application::GetApplication()->Close(doc);
  s.usedXde = true;
  return 0;
}

int loadPlain(const std::string& path, bool iges, Shape& s, sb_timings* t, char* msg, int cap)
{
  std::unique_ptr<XSControl_Reader> r;
  if (iges)
    r.reset(new IGESControl_Reader());
  else
    r.reset(new STEPControl_Reader());
  auto t0 = Clock::now();
  if (r->ReadFile(path.c_str()) != IFSelect_RetDone)
  {
    setMsg(msg, cap, "cannot read file: " + path);
    return 2;
  }
  if (t) t->readFileMs = msSince(t0);
  auto tt = Clock::now();
  if (t) t->rootCount = r->NbRootsForTransfer();
  r->TransferRoots();
  if (t) t->transferRootsMs = msSince(tt);
  auto to = Clock::now();
  TopoDS_Shape shape = r->OneShape();
  if (t)
  {
    t->oneShapeMs = msSince(to);
    t->transferMs = msSince(tt);
  }
  if (shape.IsNull())
  {
    setMsg(msg, cap, "no shape transferred: " + path);
    return 3;
  }
  auto tb = Clock::now();
  partsFromShape(s, shape);
  if (t) t->buildPartsMs = msSince(tb);
  s.usedXde = false;
  return 0;
}

Shape* asShape(void* p) { return static_cast<Shape*>(p); }

bool validFace(const Shape* s, int id) { return s != nullptr && id >= 0 && id < static_cast<int>(s->faces.size()); }

// ---- transfer cache file: header, parts (name, colour), face colours, then the BRep ----
const char kCacheMagic[8] = {'S', 'G', 'C', 'X', 'F', 'E', 'R', '1'};

template <typename T> void put(std::ostream& o, const T& v) { o.write(reinterpret_cast<const char*>(&v), sizeof(T)); }
template <typename T> bool get(std::istream& i, T& v) { return static_cast<bool>(i.read(reinterpret_cast<char*>(&v), sizeof(T))); }

void putColor(std::ostream& o, const Color& c)
{
  put<int32_t>(o, c.has ? 1 : 0);
  for (float f : c.rgba) put(o, f);
}

bool getColor(std::istream& i, Color& c)
{
  int32_t has = 0;
  if (!get(i, has)) return false;
  c.has = has != 0;
  for (float& f : c.rgba)
    if (!get(i, f)) return false;
  return true;
}

void appendTriangles(Mesh& m, const TopoDS_Face& face, int faceId, int partId)
{
  TopLoc_Location loc;
  const Handle(Poly_Triangulation)& tri = BRep_Tool::Triangulation(face, loc);
  if (tri.IsNull()) return;
  const gp_Trsf tr = loc.Transformation();
  const int base = static_cast<int>(m.verts.size() / 3);
  for (int i = 1; i <= tri->NbNodes(); ++i)
  {
    gp_Pnt p = tri->Node(i).Transformed(tr);
    m.verts.push_back(static_cast<float>(p.X()));
    m.verts.push_back(static_cast<float>(p.Y()));
    m.verts.push_back(static_cast<float>(p.Z()));
  }
  const bool reversed = face.Orientation() == TopAbs_REVERSED;
  for (int i = 1; i <= tri->NbTriangles(); ++i)
  {
    int a, b, c;
    tri->Triangle(i).Get(a, b, c);
    if (reversed) std::swap(b, c);
    m.indices.push_back(base + a - 1);
    m.indices.push_back(base + b - 1);
    m.indices.push_back(base + c - 1);
    m.triFace.push_back(faceId);
    m.triPart.push_back(partId);
  }
}

TopoDS_Shape partsCompound(const Shape& s, const int* ids, int n)
{
  if (n == 1) return s.parts[static_cast<size_t>(ids[0])].shape;
  TopoDS_Compound c;
  BRep_Builder b;
  b.MakeCompound(c);
  for (int i = 0; i < n; ++i) b.Add(c, s.parts[static_cast<size_t>(ids[i])].shape);
  return c;
}

std::string leafName(const std::string& full)
{
  size_t k = full.find_last_of('/');
  return k == std::string::npos ? full : full.substr(k + 1);
}
}  // namespace

// ================================ exported functions ================================

SB_API int sb_load(const char* path, int disableXde, void** shape, sb_timings* t, char* msg, int msgCap)
{
  if (shape) *shape = nullptr;
  setMsg(msg, msgCap, "");
  if (path == nullptr || shape == nullptr)
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  if (t)
  {
    t->kind = 1;
    t->usedXde = disableXde ? 0 : 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    auto t0 = Clock::now();
    std::string p(path);
    std::string ext = lowerExt(p);
    bool iges = ext == ".igs" || ext == ".iges";
    if (!iges && ext != ".step" && ext != ".stp")
    {
      setMsg(msg, msgCap, "unsupported file type: " + p);
      return 1;
    }
    if (!fileExists(path))
    {
      setMsg(msg, msgCap, "file not found: " + p);
      return 4;
    }
    if (iges)
      IGESControl_Controller::Init();
    else
      STEPControl_Controller::Init();
    Interface_Static::SetCVal("xstep.cascade.unit", "MM");
    std::unique_ptr<Shape> s(new Shape());
    int rc = disableXde ? loadPlain(p, iges, *s, t, msg, msgCap) : loadXde(p, iges, *s, t, msg, msgCap);
    if (rc != 0) return rc;
    if (s->parts.empty())
    {
      setMsg(msg, msgCap, "no parts in file: " + p);
      return 4;
    }
    if (t)
    {
      t->partCount = static_cast<int64_t>(s->parts.size());
      t->shapeCount = static_cast<int64_t>(s->faces.size());
      t->totalMs = msSince(t0);
    }
    *shape = s.release();
    return 0;
  });
}

SB_API int sb_save_cache(void* shape, const char* path, char* msg, int msgCap)
{
  Shape* s = asShape(shape);
  setMsg(msg, msgCap, "");
  if (s == nullptr || path == nullptr)
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    std::string finalPath(path);
    std::string tmp = finalPath + ".tmp";
    {
      std::ofstream o;
      OSD_OpenStream(o, tmp.c_str(), std::ios::out | std::ios::binary | std::ios::trunc);
      if (!o.is_open())
      {
        setMsg(msg, msgCap, "cannot write " + tmp);
        return 2;
      }
      o.write(kCacheMagic, sizeof(kCacheMagic));
      put<int32_t>(o, s->usedXde ? 1 : 0);
      put<int32_t>(o, static_cast<int32_t>(s->parts.size()));
      for (const Part& part : s->parts)
      {
        put<int32_t>(o, static_cast<int32_t>(part.name.size()));
        o.write(part.name.data(), static_cast<std::streamsize>(part.name.size()));
        putColor(o, part.color);
      }
      put<int32_t>(o, static_cast<int32_t>(s->faceColors.size()));
      for (const Color& c : s->faceColors) putColor(o, c);
      BinTools::Write(s->all, o, Standard_False, Standard_False, BinTools_FormatVersion_CURRENT);
      o.flush();
      if (!o)
      {
        o.close();
        std::remove(tmp.c_str());
        setMsg(msg, msgCap, "write failed: " + tmp);
        return 2;
      }
    }
    std::remove(finalPath.c_str());
    if (std::rename(tmp.c_str(), finalPath.c_str()) != 0)
    {
      std::remove(tmp.c_str());
      setMsg(msg, msgCap, "cannot rename to " + finalPath);
      return 2;
    }
    return 0;
  });
}

SB_API int sb_load_cache(const char* path, void** shape, sb_timings* t, char* msg, int msgCap)
{
  if (shape) *shape = nullptr;
  setMsg(msg, msgCap, "");
  if (path == nullptr || shape == nullptr)
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  if (t) t->kind = 1;
  return guarded(msg, msgCap, [&]() -> int {
    auto t0 = Clock::now();
    std::ifstream in;
    OSD_OpenStream(in, path, std::ios::in | std::ios::binary);
    if (!in.is_open())
    {
      setMsg(msg, msgCap, std::string("cache not found: ") + path);
      return 4;
    }
    char magic[8];
    int32_t xde = 0, partCount = 0, faceCount = 0;
    if (!in.read(magic, sizeof(magic)) || std::memcmp(magic, kCacheMagic, sizeof(magic)) != 0 || !get(in, xde) ||
        !get(in, partCount) || partCount < 0)
    {
      setMsg(msg, msgCap, "not a transfer cache file");
      return 2;
    }
    std::unique_ptr<Shape> s(new Shape());
    s->usedXde = xde != 0;
    s->parts.resize(static_cast<size_t>(partCount));
    for (Part& part : s->parts)
    {
      int32_t len = 0;
      if (!get(in, len) || len < 0 || len > (1 << 20))
      {
        setMsg(msg, msgCap, "corrupt transfer cache");
        return 2;
      }
      part.name.resize(static_cast<size_t>(len));
      if ((len > 0 && !in.read(&part.name[0], len)) || !getColor(in, part.color))
      {
        setMsg(msg, msgCap, "corrupt transfer cache");
        return 2;
      }
    }
    if (!get(in, faceCount) || faceCount < 0)
    {
      setMsg(msg, msgCap, "corrupt transfer cache");
      return 2;
    }
    std::vector<Color> faceColors(static_cast<size_t>(faceCount));
    for (Color& c : faceColors)
      if (!getColor(in, c))
      {
        setMsg(msg, msgCap, "corrupt transfer cache");
        return 2;
      }
    TopoDS_Shape all;
    BinTools::Read(all, in);
    if (t) t->readFileMs = msSince(t0);
    size_t p = 0;
    for (TopoDS_Iterator it(all); it.More(); it.Next(), ++p)
      if (p < s->parts.size()) s->parts[p].shape = it.Value();
    if (all.IsNull() || p != s->parts.size() || s->parts.empty())
    {
      setMsg(msg, msgCap, "transfer cache does not match its part table");
      return 2;
    }
    finishParts(*s);
    if (s->faces.size() != faceColors.size())
    {
      setMsg(msg, msgCap, "transfer cache does not match its face table");
      return 2;
    }
    s->faceColors = faceColors;
    if (t)
    {
      t->usedXde = s->usedXde ? 1 : 0;
      t->partCount = partCount;
      t->shapeCount = faceCount;
      t->totalMs = msSince(t0);
    }
    *shape = s.release();
    return 0;
  });
}

SB_API void sb_free(void* shape)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  try
  {
    delete asShape(shape);
  }
  catch (...)
  {
  }
}

SB_API int sb_part_count(void* shape)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  return shape ? static_cast<int>(asShape(shape)->parts.size()) : -1;
}

SB_API int sb_face_count(void* shape)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  return shape ? static_cast<int>(asShape(shape)->faces.size()) : -1;
}

SB_API int sb_part_name(void* shape, int partId, char* buf, int cap)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  Shape* s = asShape(shape);
  if (s == nullptr || partId < 0 || partId >= static_cast<int>(s->parts.size())) return -1;
  const std::string& n = s->parts[static_cast<size_t>(partId)].name;
  setMsg(buf, cap, n);
  return static_cast<int>(n.size());
}

SB_API int sb_part_colors(void* shape, int* has, float* rgba, int n)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  Shape* s = asShape(shape);
  if (s == nullptr || has == nullptr || rgba == nullptr || n != static_cast<int>(s->parts.size())) return 1;
  for (int i = 0; i < n; ++i)
  {
    const Color& c = s->parts[static_cast<size_t>(i)].color;
    has[i] = c.has ? 1 : 0;
    std::memcpy(rgba + 4 * i, c.rgba, sizeof(c.rgba));
  }
  return 0;
}

SB_API int sb_face_colors(void* shape, int* has, float* rgba, int n)
{
  std::lock_guard<std::recursive_mutex> lock(g_lock);
  Shape* s = asShape(shape);
  if (s == nullptr || n != static_cast<int>(s->faceColors.size()) || (n > 0 && (has == nullptr || rgba == nullptr))) return 1;
  for (int i = 0; i < n; ++i)
  {
    const Color& c = s->faceColors[static_cast<size_t>(i)];
    has[i] = c.has ? 1 : 0;
    std::memcpy(rgba + 4 * i, c.rgba, sizeof(c.rgba));
  }
  return 0;
}

SB_API int sb_tessellate(void* shape, double deflection, double angleDeg, int kind, void** mesh, sb_timings* t,
                         char* msg, int msgCap)
{
  if (mesh) *mesh = nullptr;
  setMsg(msg, msgCap, "");
  Shape* s = asShape(shape);
  if (s == nullptr || mesh == nullptr || !(deflection > 0.0) || !(angleDeg > 0.0))
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  if (t)
  {
    t->kind = kind;
    t->deflection = deflection;
    t->angleDeg = angleDeg;
  }
  return guarded(msg, msgCap, [&]() -> int {
    auto t0 = Clock::now();
    // A different quality is meshed afresh; the same quality reuses what is there.
    if (s->meshDeflection != deflection || s->meshAngleDeg != angleDeg) BRepTools::Clean(s->all);
    if (t) t->prepareMs = msSince(t0);
    auto tm = Clock::now();
    IMeshTools_Parameters prm;
    prm.Deflection = deflection;
    prm.Angle = angleDeg * M_PI / 180.0;
    prm.InParallel = Standard_True;
    BRepMesh_IncrementalMesh mesher(s->all, prm);
    s->meshDeflection = deflection;
    s->meshAngleDeg = angleDeg;
    if (t) t->meshingMs = msSince(tm);

    auto tc = Clock::now();
    size_t nodes = 0, tris = 0;
    for (const TopoDS_Face& f : s->faces)
    {
      TopLoc_Location loc;
      const Handle(Poly_Triangulation)& tri = BRep_Tool::Triangulation(f, loc);
      if (tri.IsNull()) continue;
      nodes += static_cast<size_t>(tri->NbNodes());
      tris += static_cast<size_t>(tri->NbTriangles());
    }
    if (t) t->countingMs = msSince(tc);

    auto te = Clock::now();
    std::unique_ptr<Mesh> m(new Mesh());
    m->verts.reserve(nodes * 3);
    m->indices.reserve(tris * 3);
    m->triFace.reserve(tris);
    m->triPart.reserve(tris);
    for (size_t p = 0; p < s->parts.size(); ++p)
    {
      const Part& part = s->parts[p];
      int vs = static_cast<int>(m->verts.size() / 3), is = static_cast<int>(m->indices.size());
      for (int k = 0; k < part.faceCount; ++k)
        appendTriangles(*m, s->faces[static_cast<size_t>(part.firstFace + k)], part.firstFace + k, static_cast<int>(p));
      int vc = static_cast<int>(m->verts.size() / 3) - vs, ic = static_cast<int>(m->indices.size()) - is;
      m->ranges.insert(m->ranges.end(), {vs, vc, is, ic});
      float lo[3] = {0.f, 0.f, 0.f}, hi[3] = {0.f, 0.f, 0.f};
      for (int v = vs; v < vs + vc; ++v)
        for (int a = 0; a < 3; ++a)
        {
          float x = m->verts[static_cast<size_t>(v) * 3 + a];
          if (v == vs || x < lo[a]) lo[a] = x;
          if (v == vs || x > hi[a]) hi[a] = x;
        }
      for (int a = 0; a < 3; ++a) m->centers.push_back(0.5f * (lo[a] + hi[a]));
    }
    if (t)
    {
      t->extractingMs = msSince(te);
      t->partCount = static_cast<int64_t>(s->parts.size());
      t->shapeCount = static_cast<int64_t>(s->faces.size());
      t->totalMs = msSince(t0);
    }
    *mesh = m.release();
    return 0;
  });
}

SB_API void sb_mesh_sizes(void* mesh, int* vertCount, int* triCount, int* partCount)
{
  const Mesh* m = static_cast<const Mesh*>(mesh);
  *vertCount = m ? static_cast<int>(m->verts.size() / 3) : 0;
  *triCount = m ? static_cast<int>(m->triFace.size()) : 0;
  *partCount = m ? static_cast<int>(m->centers.size() / 3) : 0;
}

SB_API void sb_mesh_copy(void* mesh, float* verts, int* indices, int* triFaceIds, int* triPartIds, int* ranges,
                         float* centers)
{
  const Mesh* m = static_cast<const Mesh*>(mesh);
  if (m == nullptr) return;
  std::copy(m->verts.begin(), m->verts.end(), verts);
  std::copy(m->indices.begin(), m->indices.end(), indices);
  std::copy(m->triFace.begin(), m->triFace.end(), triFaceIds);
  std::copy(m->triPart.begin(), m->triPart.end(), triPartIds);
  std::copy(m->ranges.begin(), m->ranges.end(), ranges);
  std::copy(m->centers.begin(), m->centers.end(), centers);
}

SB_API void sb_mesh_free(void* mesh) { delete static_cast<Mesh*>(mesh); }

SB_API int sb_export(void* shape, const int* partIds, int n, const char* path, int format, int schema, char* msg,
                     int msgCap)
{
  setMsg(msg, msgCap, "");
  Shape* s = asShape(shape);
  if (s == nullptr || partIds == nullptr || n <= 0 || path == nullptr)
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    for (int i = 0; i < n; ++i)
      if (partIds[i] < 0 || partIds[i] >= static_cast<int>(s->parts.size()))
      {
        setMsg(msg, msgCap, "invalid part id " + std::to_string(partIds[i]));
        return 1;
      }
    if (format == 2)
    {
      TopoDS_Shape shp = partsCompound(*s, partIds, n);
      if (s->meshDeflection <= 0.0) BRepMesh_IncrementalMesh(s->all, 0.03, Standard_False, 10.0 * M_PI / 180.0, Standard_True);
      StlAPI_Writer w;
      w.ASCIIMode() = Standard_False;
      if (!w.Write(shp, path))
      {
        setMsg(msg, msgCap, std::string("cannot write STL ") + path);
        return 2;
      }
      return 0;
    }
    if (format != 0 && format != 1)
    {
      setMsg(msg, msgCap, "unsupported format");
      return 1;
    }
    // An XDE document with one free shape per part keeps the parts apart, named by their leaf
    // names, with their colours.
    Handle(TDocStd_Document) doc;
    XCAFApp_Application::GetApplication()->NewDocument("MDTV-XCAF", doc);
    Handle(XCAFDoc_ShapeTool) st = XCAFDoc_DocumentTool::ShapeTool(doc->Main());
    Handle(XCAFDoc_ColorTool) ct = XCAFDoc_DocumentTool::ColorTool(doc->Main());
    for (int i = 0; i < n; ++i)
    {
      const Part& part = s->parts[static_cast<size_t>(partIds[i])];
      // A located shape would become an assembly with one component; the location is baked in instead.
      TopoDS_Shape shp = part.shape;
      if (!shp.Location().IsIdentity())
        shp = BRepBuilderAPI_Transform(shp.Located(TopLoc_Location()), shp.Location().Transformation(), Standard_True).Shape();
      TDF_Label l = st->AddShape(shp, Standard_False);
      std::string leaf = leafName(part.name);
      if (!leaf.empty()) TDataStd_Name::Set(l, TCollection_ExtendedString(leaf.c_str(), Standard_True));
      if (part.color.has)
      {
        Quantity_Color q(part.color.rgba[0], part.color.rgba[1], part.color.rgba[2], Quantity_TOC_sRGB);
        ct->SetColor(l, Quantity_ColorRGBA(q, part.color.rgba[3]), XCAFDoc_ColorGen);
      }
    }
    bool ok;
    if (format == 0)
    {
      STEPControl_Controller::Init();
      Interface_Static::SetCVal("write.step.schema", schema == 1 ? "AP203" : schema == 2 ? "AP242DIS" : "AP214IS");
      Interface_Static::SetCVal("write.step.unit", "MM");
      STEPCAFControl_Writer w;
      w.SetColorMode(true);
      w.SetNameMode(true);
      ok = w.Transfer(doc, STEPControl_AsIs) && w.Write(path) == IFSelect_RetDone;
    }
    else
    {
      IGESControl_Controller::Init();
      Interface_Static::SetCVal("write.iges.unit", "MM");
      Interface_Static::SetIVal("write.iges.brep.mode", 1);  // solids as B-Rep solids, not loose faces
      IGESCAFControl_Writer w;
      ok = w.Transfer(doc) && w.Write(path);
    }
    XCAFApp_Application::GetApplication()->Close(doc);
    if (!ok)
    {
      setMsg(msg, msgCap, std::string("cannot write ") + path);
      return 2;
    }
    return 0;
  });
}

SB_API int sb_volume(void* shape, int partId, double* volume, char* msg, int msgCap)
{
  setMsg(msg, msgCap, "");
  Shape* s = asShape(shape);
  if (volume) *volume = 0.0;
  if (s == nullptr || volume == nullptr || partId < -1 || partId >= static_cast<int>(s->parts.size()))
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    const TopoDS_Shape& shp = partId < 0 ? static_cast<const TopoDS_Shape&>(s->all) : s->parts[static_cast<size_t>(partId)].shape;
    double sum = 0.0;
    int solids = 0;
    for (TopExp_Explorer e(shp, TopAbs_SOLID); e.More(); e.Next(), ++solids)
    {
      GProp_GProps g;
      BRepGProp::VolumeProperties(e.Current(), g);
      sum += std::fabs(g.Mass());
    }
    if (solids == 0)
    {
      setMsg(msg, msgCap, "no solid");
      return 4;
    }
    *volume = sum;
    return 0;
  });
}

SB_API int sb_raycast(void* shape, const double* ray, double maxDist, int* faceId, double* distAndHit)
{
  Shape* s = asShape(shape);
  if (faceId) *faceId = -1;
  if (s == nullptr || ray == nullptr || faceId == nullptr || distAndHit == nullptr) return 1;
  return guarded(nullptr, 0, [&]() -> int {
    gp_Vec d(ray[3], ray[4], ray[5]);
    if (d.Magnitude() < 1e-12) return 1;
    if (!s->intersector)
    {
      s->intersector.reset(new IntCurvesFace_ShapeIntersector());
      s->intersector->Load(s->all, 1e-6);
      s->faceIds.Clear();
      for (size_t i = 0; i < s->faces.size(); ++i)
        if (!s->faceIds.IsBound(s->faces[i])) s->faceIds.Bind(s->faces[i], static_cast<int>(i));
    }
    gp_Lin line(gp_Pnt(ray[0], ray[1], ray[2]), gp_Dir(d));
    double sup = maxDist > 0.0 && maxDist < 1e100 ? maxDist : RealLast();
    s->intersector->PerformNearest(line, 0.0, sup);
    if (!s->intersector->IsDone() || s->intersector->NbPnt() < 1) return 0;
    const int* id = s->faceIds.Seek(s->intersector->Face(1));
    if (id == nullptr) return 0;
    const gp_Pnt& p = s->intersector->Pnt(1);
    *faceId = *id;
    distAndHit[0] = s->intersector->WParameter(1);
    distAndHit[1] = p.X();
    distAndHit[2] = p.Y();
    distAndHit[3] = p.Z();
    return 0;
  });
}

SB_API int sb_bbox(void* shape, double* box)
{
  Shape* s = asShape(shape);
  if (s == nullptr || box == nullptr) return 1;
  return guarded(nullptr, 0, [&]() -> int {
    Bnd_Box b;
    BRepBndLib::Add(s->all, b, Standard_False);
    if (b.IsVoid()) return 4;
    b.Get(box[0], box[1], box[2], box[3], box[4], box[5]);
    return 0;
  });
}

SB_API int sb_face_distance(void* shape, int faceA, int faceB, double* distAndPoints, char* msg, int msgCap)
{
  setMsg(msg, msgCap, "");
  Shape* s = asShape(shape);
  if (!validFace(s, faceA) || !validFace(s, faceB) || distAndPoints == nullptr)
  {
    setMsg(msg, msgCap, "invalid face id");
    return 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    BRepExtrema_DistShapeShape d(s->faces[static_cast<size_t>(faceA)], s->faces[static_cast<size_t>(faceB)]);
    if (!d.IsDone() || d.NbSolution() < 1)
    {
      setMsg(msg, msgCap, "no distance solution");
      return 4;
    }
    gp_Pnt a = d.PointOnShape1(1), b = d.PointOnShape2(1);
    double v[7] = {d.Value(), a.X(), a.Y(), a.Z(), b.X(), b.Y(), b.Z()};
    std::copy(v, v + 7, distAndPoints);
    return 0;
  });
}

SB_API int sb_face_perimeter(void* shape, int faceId, double* length, char* debug, int debugCap)
{
  setMsg(debug, debugCap, "");
  Shape* s = asShape(shape);
  if (length) *length = 0.0;
  if (!validFace(s, faceId) || length == nullptr)
  {
    setMsg(debug, debugCap, "invalid face id");
    return 1;
  }
  return guarded(debug, debugCap, [&]() -> int {
    TopoDS_Wire w = BRepTools::OuterWire(s->faces[static_cast<size_t>(faceId)]);
    if (w.IsNull())
    {
      setMsg(debug, debugCap, "no outer wire");
      return 4;
    }
    int edges = 0;
    for (TopExp_Explorer e(w, TopAbs_EDGE); e.More(); e.Next()) ++edges;
    GProp_GProps g;
    BRepGProp::LinearProperties(w, g);
    *length = g.Mass();
    setMsg(debug, debugCap, "outer wire edges=" + std::to_string(edges) + " method=BRepGProp::LinearProperties");
    return 0;
  });
}

SB_API int sb_coaxial_cylinders(void* shape, int faceId, int maxFaces, int* ids, int* count, double* radiusPointDir,
                                char* msg, int msgCap)
{
  setMsg(msg, msgCap, "");
  Shape* s = asShape(shape);
  if (count) *count = 0;
  if (!validFace(s, faceId) || ids == nullptr || count == nullptr || radiusPointDir == nullptr || maxFaces < 1)
  {
    setMsg(msg, msgCap, "invalid argument");
    return 1;
  }
  return guarded(msg, msgCap, [&]() -> int {
    BRepAdaptor_Surface seed(s->faces[static_cast<size_t>(faceId)]);
    if (seed.GetType() != GeomAbs_Cylinder)
    {
      setMsg(msg, msgCap, "not a cylindrical face");
      return 4;
    }
    const gp_Cylinder cyl = seed.Cylinder();
    const double r = cyl.Radius();
    const double linTol = 1e-3, angTol = 1e-4;
    // The seed's part only; the seed comes first.
    const Part& part = s->parts[static_cast<size_t>(s->facePart[static_cast<size_t>(faceId)])];
    int n = 0;
    ids[n++] = faceId;
    for (int k = 0; k < part.faceCount && n < maxFaces; ++k)
    {
      int id = part.firstFace + k;
      if (id == faceId) continue;
      BRepAdaptor_Surface a(s->faces[static_cast<size_t>(id)]);
      if (a.GetType() != GeomAbs_Cylinder) continue;
      gp_Cylinder c = a.Cylinder();
      if (std::fabs(c.Radius() - r) <= linTol && c.Axis().IsCoaxial(cyl.Axis(), angTol, linTol)) ids[n++] = id;
    }
    *count = n;
    const gp_Pnt& p = cyl.Location();
    const gp_Dir& d = cyl.Axis().Direction();
    double v[7] = {r, p.X(), p.Y(), p.Z(), d.X(), d.Y(), d.Z()};
    std::copy(v, v + 7, radiusPointDir);
    return 0;
  });
}
