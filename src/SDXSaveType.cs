namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// How a project is serialized to a stream
    /// </summary>
    public enum SDXSaveType
    {
        Binary,
        BinaryCompressed
    }
}
