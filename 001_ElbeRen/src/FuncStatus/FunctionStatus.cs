namespace ElbeRen.FuncStatus
{
    /// <summary>
    /// Holds the result type of the session steps (callers write FunctionStatus.FuncStatus).
    /// </summary>
    public static class FunctionStatus
    {
        public enum FuncStatus
        {
            OK,
            ERROR
        }
    }
}
