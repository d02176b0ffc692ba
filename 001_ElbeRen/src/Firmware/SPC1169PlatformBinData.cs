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

        /// <summary>
        /// The tool firmware images, programmed at 0x10000000 and 0x10010000. The sources hold no
        /// image, so both are null, which the page takes as "skip this section".
        /// </summary>
        public static byte[] FirmwareDataOfSPC1169PlatformSection1 = null;
        public static byte[] FirmwareDataOfSPC1169PlatformSection2 = null;
    }

}
