// TRIAL ONLY (compiled with -p:TrialMainForm=true, never in the program): throwaway
// declarations of the MainForm members that issue 10 writes for real. The helper on issue 10
// deletes this file once its members exist.
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        private void WriteBinaryStlFromMeshParts(string path, StepBridgeNative.MeshParts mp, int partId, CancellationToken token) => throw new NotImplementedException();
    }
}
