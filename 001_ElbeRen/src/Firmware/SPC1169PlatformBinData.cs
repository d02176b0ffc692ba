namespace ElbeRen.Firmware
{
    public partial class SPC1169PlatformBinData
    {
        /// <summary>
        /// Other parts of this partial class cannot declare another parameterless constructor.
        /// </summary>
        public SPC1169PlatformBinData()
        {
        }
    }

}
