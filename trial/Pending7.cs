// TRIAL ONLY (compiled with -p:TrialMainForm=true, never in the program): throwaway
// declarations of the MainForm members that issue 7 writes for real. The helper on issue 7
// deletes this file once its members exist.
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        private Task AnalyzeAsync() => throw new NotImplementedException();
        private static bool IsPlaceholderPartNameForDisplay(string s) => throw new NotImplementedException();
        private static string CleanForTree(string s) => throw new NotImplementedException();
        private static string GetPartNameOrEmpty(string[] partNames, int partId) => throw new NotImplementedException();
        private string GetUnnamedTreeLeafFallback(int partId, string baseName, int partCount) => throw new NotImplementedException();
        private static string LeafFromFullName(string s) => throw new NotImplementedException();
        private string MakePartsRootLabel(string baseName, int partCount) => throw new NotImplementedException();
        private static string StripTreeDisplaySuffix(string s) => throw new NotImplementedException();
        private static string TrimCadExtensions(string s) => throw new NotImplementedException();
        private string[] SplitPartPathSegments(string labelFull) => throw new NotImplementedException();
        private void BuildPartsTreeFromNamesOnly() => throw new NotImplementedException();
    }

    // issue 7
    internal sealed class TransferShapeCacheDescriptor
    {
        public string CacheKey { get; init; } = "";
        public string CacheFilePath { get; init; } = "";
    }
}
