namespace ElbeRen.GenDataStruct
{
    /// <summary>
    /// The outcome of a parse or data operation; a new instance means no error.
    /// </summary>
    public class CptResult
    {
        public bool ErrorOccurred { get; set; }
    }
}
