namespace ElbeRen.Firmware
{
    public partial class SPC1168PlatformBinData
    {
        /// <summary>
        /// Declared explicitly so a public parameterless constructor stays available if other parts
        /// add constructors.
        /// </summary>
        public SPC1168PlatformBinData() {}
    }
}
