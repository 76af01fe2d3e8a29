using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Runs a plan from BuildExportPlan. Each job there holds its folder and its file stem
        /// (label); here they become the output file, with the format's extension, that the
        /// four-field jobs of RunExportPlanAsync take.
        /// </summary>
        private Task<(int ok, int ng, List<string> logs)> RunExportPlanAsync(
            List<(string outputPath, string label, bool useASM, int[] ids, string planLine)> plan,
            string ext,
            ExportPartsFormat fmt,
            CancellationToken token,
            string statusPrefix)
            => RunExportPlanAsync(plan.ConvertAll(j => (Path.Combine(j.outputPath, j.label + ext), j.useASM, j.ids, j.planLine)), fmt, token, statusPrefix);
    }
}
