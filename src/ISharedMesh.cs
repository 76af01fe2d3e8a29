namespace StepGeomChecker
{
    /// <summary>
    /// A triangle mesh shared between the views and the exporters without copying its arrays.
    /// </summary>
    public interface ISharedMesh
    {
        float[] Verts { get; }
        int[] Indices { get; }
        int[] TriFaceIds { get; }
        int[] TriPartIds { get; }
    }
}
