namespace StepGeomChecker.Properties
{
    /// <summary>
    /// The program's resources; the window draws everything itself, so none are held yet.
    /// </summary>
    internal static class Resources
    {
    }
}
