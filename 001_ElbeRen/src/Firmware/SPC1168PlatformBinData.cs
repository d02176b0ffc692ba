namespace ElbeRen.Firmware
{
    public partial class SPC1168PlatformBinData
    {
        /// <summary>
        /// Declared explicitly so a public parameterless constructor stays available if other parts
        /// add constructors.
        /// </summary>
        public SPC1168PlatformBinData() {}

        /// <summary>
        /// The tool firmware images, programmed at 0x10000000 and 0x10010000. The sources hold no
        /// image, so both are null, which the page takes as "skip this section".
        /// </summary>
        public static byte[] FirmwareDataOfSPC1168PlatformSection1 = null;
        public static byte[] FirmwareDataOfSPC1168PlatformSection2 = null;
    }
}
