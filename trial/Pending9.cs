// TRIAL ONLY (compiled with -p:TrialMainForm=true, never in the program): throwaway
// declarations of the MainForm members that issue 9 writes for real. The helper on issue 9
// deletes this file once its members exist.
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        private bool ConfirmMeasurementSessionClose() => throw new NotImplementedException();
        private bool HaveSamePolyline(Vector3[] a, Vector3[] b, float tolerance) => throw new NotImplementedException();
        private bool TryRecordAndShowCircleCenterDistanceMeasurement(int faceId, int[] faceIds, Vector3 center, Vector3 axisDir, Vector3 hit) => throw new NotImplementedException();
        private bool TryRecordAndShowEdgeDistanceMeasurement(int faceId, int[] faceIds, Vector3[] polyline) => throw new NotImplementedException();
        private float MeasurePolylineLength(Vector3[] poly) => throw new NotImplementedException();
        private string BuildDistanceStatusText(MeasurementDistanceKind kind, float distance, bool hasNormal, float normalDistance, int faceIdA, int faceIdB) => throw new NotImplementedException();
        private string BuildEdgeLengthStatusText(int faceId, float lengthMm, bool x) => throw new NotImplementedException();
        private string BuildLoopDimensionStatusText(int faceId, float perimeterMm, float areaMm2) => throw new NotImplementedException();
        private string BuildLoopDimensionSummaryText(float perimeterMm, float areaMm2) => throw new NotImplementedException();
        private string BuildMeasureSelectFirstTargetStatusText() => throw new NotImplementedException();
        private string BuildMeasureShiftEdgePickStatusText() => throw new NotImplementedException();
        private string GetMeasurementModelName(string modelPath) => throw new NotImplementedException();
        private void AddMeasurementRecord(MeasureRecord record) => throw new NotImplementedException();
        private void ApplyMeasurementOverlayToView() => throw new NotImplementedException();
        private void ApplyMeasurementRecordSelection(int[] primaryFaceIds, int[] secondaryFaceIds) => throw new NotImplementedException();
        private void ClearMeasureEdgeHoverPreview() => throw new NotImplementedException();
        private void ClearMeasurementOverlay() => throw new NotImplementedException();
        private void ClearMeasurementOverlayLabelControls() => throw new NotImplementedException();
        private void ClearMeasurementRecordDisplay() => throw new NotImplementedException();
        private void ExportMeasurementHtmlFromUi() => throw new NotImplementedException();
        private void HideMeasurementOverlayLabels() => throw new NotImplementedException();
        private void OpenMeasurementResultsForm() => throw new NotImplementedException();
        private void RecordDiameterMeasurement(int seedFaceId, int[] faceIds, float radiusMm, Vector3 axisPoint, Vector3 axisDir, Vector3? overlayAnchorPoint = null) => throw new NotImplementedException();
        private void RecordDistanceMeasurement(int faceIdA, int faceIdB, MeasurementDistanceKind kind, float distanceMm, bool hasNormal, float normalDistanceMm, Vector3 pointA, Vector3 pointB, Vector3 normalPointA, Vector3 normalPointB, Vector3[] edgePolylineA, Vector3[] edgePolylineB) => throw new NotImplementedException();
        private void RecordEdgeLengthMeasurement(int faceId, int[] faceIds, Vector3[] polyline, float lengthMm) => throw new NotImplementedException();
        private void RefreshMeasurementOverlayLabels() => throw new NotImplementedException();
        private void ShowCircularMeasurementOverlay(int faceId, int[] faceIds, float radiusMm, Vector3 center, Vector3 axisDir, bool isCornerR, Vector3 anchor) => throw new NotImplementedException();
        private void ShowDistanceMeasurementOverlay(int faceIdA, int faceIdB, MeasurementDistanceKind kind, float distanceMm, bool hasNormal, Vector3 pointA, Vector3 pointB, float normalDistanceMm, Vector3 normalPointA, Vector3 normalPointB, Vector3[] edgePolylineA, Vector3[] edgePolylineB) => throw new NotImplementedException();
        private void ShowLoopMeasurementOverlay(int faceId, int[] faceIds, Vector3[] loopPoints, float perimeterMm, float areaMm2) => throw new NotImplementedException();
        private void ShowSingleEdgeSelectionOverlay(int faceId, int[] faceIds, Vector3[] polyline, float lengthMm) => throw new NotImplementedException();
        private void SyncMeasurementResultsForm(bool a = false, bool b = false, int c = -1) => throw new NotImplementedException();
    }

    internal sealed class MeasurementResultsForm : Form
    {
    }
}
