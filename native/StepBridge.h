// StepBridge: the native side of StepBridgeNative (src/StepBridgeNative.cs), a C API over OpenCascade.
// Every function returns 0 on success and a non-zero rc on failure (1 bad argument or handle,
// 2 I/O, 3 OpenCascade exception, 4 not found), with a UTF-8 message where a buffer is given.
// Units are mm in the world frame of the model. Part ids and face ids are 0-based: parts are the
// leaf shape instances of the assembly in walk order, faces are numbered part by part.
#pragma once
#include <cstdint>

#if defined(_WIN32)
#define SB_API extern "C" __declspec(dllexport)
#else
#define SB_API extern "C" __attribute__((visibility("default")))
#endif

// Stage times (ms) and counts; -1 means not measured. Layout matches NativeTimings in the C# file.
struct sb_timings
{
  int32_t kind;      // 1 load, 2 whole-model mesh, 3 parts mesh
  int32_t usedXde;   // -1 unknown, 0 plain reader, 1 XDE
  double deflection;
  double angleDeg;
  int64_t readFileMs, transferMs, transferPreparationMs, transferRootsMs, oneShapeMs, buildPartsMs,
          xdeLabelWalkMs, xdePartBuildMs;
  int64_t rootCount, labelCount, partCount, shapeCount, totalMs;
  int64_t prepareMs, meshingMs, countingMs, extractingMs, finalizePackMs;
};

// Loading (STEP/IGES by extension) and the transfer cache.
SB_API int sb_load(const char* path, int disableXde, void** shape, sb_timings* t, char* msg, int msgCap);
SB_API int sb_load_cache(const char* path, void** shape, sb_timings* t, char* msg, int msgCap);
SB_API int sb_save_cache(void* shape, const char* path, char* msg, int msgCap);
SB_API void sb_free(void* shape);

// Parts, names ('/'-separated full paths, root first) and colours (RGBA 0..1).
SB_API int sb_part_count(void* shape);
SB_API int sb_face_count(void* shape);
SB_API int sb_part_name(void* shape, int partId, char* buf, int cap);   // returns the UTF-8 byte length
SB_API int sb_part_colors(void* shape, int* has, float* rgba, int n);
SB_API int sb_face_colors(void* shape, int* has, float* rgba, int n);

// Tessellation into a mesh object; read it with sb_mesh_sizes/sb_mesh_copy, then sb_mesh_free.
SB_API int sb_tessellate(void* shape, double deflection, double angleDeg, int kind, void** mesh, sb_timings* t,
                         char* msg, int msgCap);
SB_API void sb_mesh_sizes(void* mesh, int* vertCount, int* triCount, int* partCount);
SB_API void sb_mesh_copy(void* mesh, float* verts, int* indices, int* triFaceIds, int* triPartIds, int* ranges,
                         float* centers);
SB_API void sb_mesh_free(void* mesh);

// Export of parts: format 0 STEP (schema 0 AP214, 1 AP203, 2 AP242), 1 IGES, 2 STL.
SB_API int sb_export(void* shape, const int* partIds, int n, const char* path, int format, int schema, char* msg,
                     int msgCap);

// Queries. partId -1 means the whole model.
SB_API int sb_volume(void* shape, int partId, double* volume, char* msg, int msgCap);
SB_API int sb_raycast(void* shape, const double* ray, double maxDist, int* faceId, double* distAndHit);
SB_API int sb_bbox(void* shape, double* box);
SB_API int sb_face_distance(void* shape, int faceA, int faceB, double* distAndPoints, char* msg, int msgCap);
SB_API int sb_face_perimeter(void* shape, int faceId, double* length, char* debug, int debugCap);
SB_API int sb_coaxial_cylinders(void* shape, int faceId, int maxFaces, int* ids, int* count, double* radiusPointDir,
                                char* msg, int msgCap);
