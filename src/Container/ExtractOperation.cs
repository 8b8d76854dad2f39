namespace Obrabex.Sdx.Project.Container
{
    /// <summary>
    /// The stage of an extraction
    /// </summary>
    public enum ExtractOperation
    {
        Init,
        Start,
        InProgress,
        End
    }
}
