// TRIAL ONLY: throwaway declaration of StlMeshLoader until the native helper's real one lands;
// the coordinator deletes this file at that merge.
namespace StepGeomChecker
{
    internal static class StlMeshLoader
    {
        public static (int rc, string msg, StepBridgeNative.MeshParts mesh) LoadAsMeshParts(string path, System.Threading.CancellationToken token) => throw new NotImplementedException();
    }
}
