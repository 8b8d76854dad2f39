namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// The answer to a conflict over a file
    /// </summary>
    public enum FileConflictResult
    {
        None,
        Overwrite,
        Ignore,
        Cancel,
        Retry
    }
}
