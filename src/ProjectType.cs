namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// The kind of project file; a temporary one is deleted when it is loaded
    /// </summary>
    public enum ProjectType
    {
        Project,
        ProjectTemporary
    }
}
