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
        /// The tool firmware images, programmed at 0x10000000 and 0x10010000. Each is a blank
        /// placeholder that stands for the vendor's image, which the sources do not hold: 256 bytes
        /// of 0xFF, as erased flash. The real images replace them.
        /// </summary>
        public static byte[] FirmwareDataOfSPC1169PlatformSection1 = Enumerable.Repeat((byte)0xFF, 256).ToArray();
        public static byte[] FirmwareDataOfSPC1169PlatformSection2 = Enumerable.Repeat((byte)0xFF, 256).ToArray();
    }

}
