// TRIAL ONLY (compiled with -p:TrialMainForm=true, never in the program): throwaway
// declarations of the MainForm members that issue 6 writes for real. The helper on issue 6
// deletes this file once its members exist.
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        private bool IsUiJapanese() => throw new NotImplementedException();
        private string UiText(string ja, string en) => throw new NotImplementedException();
        private void BuildUi() => throw new NotImplementedException();
        private void ConfigureSplitAfterLayout() => throw new NotImplementedException();
        private void OpenUserManual() => throw new NotImplementedException();
        private void RepositionBusyOverlay() => throw new NotImplementedException();
        private void SetUiLanguage(UiLanguage lang, bool save) => throw new NotImplementedException();
    }
}
