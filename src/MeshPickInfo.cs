/*
 * Holds the result of a mesh pick as an immutable value: which face and triangle were hit, the
 * triangle counts involved, the world-space hit point and its distance.
 */
using System.Numerics;

namespace StepGeomChecker
{
    public readonly struct MeshPickInfo
    {
        public readonly int FaceId;
        public readonly int FaceTriCount;
        public readonly int Tri;
        public readonly int PatchTriCount;
        public readonly Vector3 HitWorld;
        public readonly float Distance;

        /// <summary>
        /// Copies each argument into its matching field unchanged, with no validation or range
        /// checks.
        /// </summary>
        public MeshPickInfo(
            int faceId,
            int faceTriCount,
            int tri,
            int patchTriCount,
            Vector3 hitWorld,
            float distance)
        {
            FaceId = faceId;
            FaceTriCount = faceTriCount;
            Tri = tri;
            PatchTriCount = patchTriCount;
            HitWorld = hitWorld;
            Distance = distance;
        }
    }
}
