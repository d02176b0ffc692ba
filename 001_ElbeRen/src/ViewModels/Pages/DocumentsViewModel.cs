/*
 * Exposes four lists of PDF file names for each of the SPC1168 and SPC1169 platforms: product
 * briefs, datasheets, technical reference manuals and usage guides. Each list is a public property
 * over a private backing field filled by a field initialiser. Each setter replaces the whole list
 * and calls NotifyChanged from INPCBase. Nothing in the class reads or opens the files; it only
 * holds their names. The SPC1169 product-brief list starts empty.
 */
using ElbeRen.INPC;
using System.Windows.Controls;

namespace ElbeRen.ViewModels.Pages
{
    /// <summary>
    /// INPCBase provides NotifyChanged; the class keeps no state beyond the eight lists.
    /// </summary>
    public class DocumentsViewModel : INPCBase
    {
        /// <summary>
        /// SPC1168 Platform时下拉选项
        /// </summary>
        public List<string> SPC1168PlatformPBs
        {
            get => _SPC1168PlatformPBs;
            set
            {
                // The != test compares list references, not contents: assigning a new list with
                // the same names still notifies, while Add or Remove on the current list changes
                // what it holds without any notification.
                if (_SPC1168PlatformPBs != value)
                {
                    _SPC1168PlatformPBs = value;
                    // nameof keeps the reported name equal to the property name if the property is
                    // renamed.
                    NotifyChanged(nameof(SPC1168PlatformPBs));
                }
            }
        }
        /// <summary>
        /// SPC1168 datasheet names, English file first and Chinese second, as set in the
        /// initialiser below.
        /// </summary>
        public List<string> SPC1168PlatformDSs
        {
            get => _SPC1168PlatformDSs;
            set
            {
                if (_SPC1168PlatformDSs != value)
                {
                    _SPC1168PlatformDSs = value;
                    NotifyChanged(nameof(SPC1168PlatformDSs));
                }
            }
        }
        /// <summary>
        /// Uses the same reference check and notification as the other setters and holds the
        /// SPC1168 technical reference manual names.
        /// </summary>
        public List<string> SPC1168PlatformTRMs
        {
            get => _SPC1168PlatformTRMs;
            set
            {
                if (_SPC1168PlatformTRMs != value)
                {
                    _SPC1168PlatformTRMs = value;
                    NotifyChanged(nameof(SPC1168PlatformTRMs));
                }
            }
        }
        /// <summary>
        /// Usage-guide file names; only a new list reference is reported, so the whole list has to
        /// be swapped for a change to be notified.
        /// </summary>
        public List<string> SPC1168PlatformANs
        {
            get => _SPC1168PlatformANs;
            set
            {
                if (_SPC1168PlatformANs != value)
                {
                    _SPC1168PlatformANs = value;
                    NotifyChanged(nameof(SPC1168PlatformANs));
                }
            }
        }
        /// <summary>
        /// Each instance builds its own lists here, so changes through one view model's setters
        /// never touch another instance's lists.
        /// </summary>
        private List<string> _SPC1168PlatformPBs = new List<string> { "SPC1168_Product_Brief.pdf", "SPC1168_产品简介.pdf" };
        private List<string> _SPC1168PlatformDSs = new List<string> { "SPC1168_Datasheet.pdf", "SPC1168数据手册.pdf" };
        private List<string> _SPC1168PlatformTRMs = new List<string> { "SPC1168_Technical_Reference_Manual.pdf" , "SPC1168技术参考手册.pdf" };
        /// <summary>
        /// Entries are bare file names with no folder path, kept in the order written; several name
        /// both SPC11x8 and SPD11x8 devices in one guide.
        /// </summary>
        private List<string> _SPC1168PlatformANs = new List<string> 
        {
            "J-Flash软件烧录SPCX1XX_SPD11XX产品使用指南.pdf",
            "SPC11x8_SPD11x8 ADC码值校准使用指南.pdf",
            "SPC11x8_SPD11x8 ECAP单元使用指南.pdf",
            "SPC11x8_SPD11x8 Flash存储器寿命延长使用指南.pdf",
            "SPC11x8_SPD11x8 Flash使用指南.pdf",
            "SPC11x8_SPD11x8 I2C单元使用指南.pdf",
            "SPC11x8_SPD11x8 J-LINK RTT使用指南.pdf",
            "SPC11x8_SPD11x8 J-LINK对应RTT demo移植使用指南.pdf",
            "SPC11x8_SPD11x8 J-LINK使用指南.pdf",
            "SPC11x8_SPD11x8 LIN通信使用指南.pdf",
            "SPC11x8_SPD11x8 PGA和COMP使用指南.pdf",
            "SPC11x8_SPD11x8 PWM使用指南.pdf",
            "SPC11x8_SPD11x8 Security使用指南.pdf",
            "SPC11x8_SPD11x8 SSP单元使用指南.pdf",
            "SPC11x8_SPD11x8 UART单元使用指南.pdf",
            "SPC11x8_SPD11x8 WDT单元使用指南.pdf",
            "SPC11x8_SPD11x8 工作温度使用指南.pdf",
            "SPC11x8_SPD11x8 深度睡眠模式使用指南.pdf",
            "SPC11x8_SPD11x8 温度传感器使用指南.pdf",
            "SPCx1xx_SPD11xx IAR软件使用指南.pdf",
            "基于Ymodem协议的IAP使用指南.pdf"
        };

        /// <summary>
        /// SPC1169 Platform时下拉选项
        /// </summary>
        public List<string> SPC1169PlatformPBs
        {
            // The SPC1169 properties repeat the SPC1168 pattern, each with its own backing field
            // and nameof-based notification.
            get => _SPC1169PlatformPBs;
            set
            {
                if (_SPC1169PlatformPBs != value)
                {
                    _SPC1169PlatformPBs = value;
                    NotifyChanged(nameof(SPC1169PlatformPBs));
                }
            }
        }
        public List<string> SPC1169PlatformDSs
        {
            get => _SPC1169PlatformDSs;
            set
            {
                if (_SPC1169PlatformDSs != value)
                {
                    _SPC1169PlatformDSs = value;
                    NotifyChanged(nameof(SPC1169PlatformDSs));
                }
            }
        }
        public List<string> SPC1169PlatformTRMs
        {
            get => _SPC1169PlatformTRMs;
            set
            {
                if (_SPC1169PlatformTRMs != value)
                {
                    _SPC1169PlatformTRMs = value;
                    NotifyChanged(nameof(SPC1169PlatformTRMs));
                }
            }
        }
        public List<string> SPC1169PlatformANs
        {
            get => _SPC1169PlatformANs;
            set
            {
                if (_SPC1169PlatformANs != value)
                {
                    _SPC1169PlatformANs = value;
                    NotifyChanged(nameof(SPC1169PlatformANs));
                }
            }
        }
        /// <summary>
        /// Starts empty, so SPC1169PlatformPBs yields zero entries until a new list is assigned
        /// through its setter.
        /// </summary>
        private List<string> _SPC1169PlatformPBs = new List<string>() { };
        /// <summary>
        /// Besides the SPC1169 datasheets, this list holds SPD1179 ones, and the English and
        /// Chinese order differs between the two devices.
        /// </summary>
        private List<string> _SPC1169PlatformDSs = new List<string>() { "RC-031-00037_SPC1169_Datasheet_A1.pdf", "RC-031-00075_SPC1169_数据手册_A2.pdf", "RC-031-2309001_SPD1179_数据手册_A12.pdf", "RC-031-2309002_SPD1179_Datasheet_A12.pdf" };
        /// <summary>
        /// Technical reference manuals for both SPD1179 and SPC1169, in Chinese and English.
        /// </summary>
        private List<string> _SPC1169PlatformTRMs = new List<string>() { "RC-034-2308001_SPD1179_技术参考手册_A2.pdf", "RC-034-2308002_SPD1179_Technical_Reference_Manual_A6.pdf", "RC-034-2308003_SPC1169_技术参考手册_A2.pdf", "RC-034-2308004_SPC1169_Technical_Reference_Manual_A2.pdf" };
        /// <summary>
        /// Mixes SPC1169 guides with SPD1179 guides and shared SPC1169_SPD1179 ones; names include
        /// spaces and version suffixes exactly as written.
        /// </summary>
        private List<string> _SPC1169PlatformANs = new List<string> 
        { 
            "RC-032_SPD1179DEMO开发板应用简介.pdf",
            "RC-032-00017_SPD1179 LDF Document Usage Guide.pdf",
            "RC-032-00019_SPD1179 Bootloader Download Usage Guide A0.pdf",
            "RC-032-00020_SPC1169_SPD1179 J-Flash软件烧录使用指南.pdf",
            "RC-032-00021_SPC1169_SPD1179 模拟EEPROM使用指南.pdf",
            "RC-032-00027_SPC1169 ADC PGA校准使用指南_A0.pdf",
            "RC-032-00028_SPC1169 ADC建立时间计算方法使用指南_A0.pdf",
            "RC-032-00029_SPC1169 ADC使用指南_A0.pdf",
            "RC-032-00030_SPC1169 Bootloader下载使用指南_A1.pdf",
            "RC-032-00031_SPC1169 CAN使用指南_A0.pdf",
            "RC-032-00032_SPC1169 CORTEX M4中断系统简明使用指南_A0.pdf",
            "RC-032-00033_SPC1169 DAC COMP PGA使用指南_A0.pdf",
            "RC-032-00034_SPC1169 DMA使用指南_A0.pdf",
            "RC-032-00035_SPC1169 ECAP使用指南_A0.pdf",
            "RC-032-00037_SPC1169 I2C使用指南_A0.pdf",
            "RC-032-00038_SPC1169 IAP Loader使用指南_A0.pdf",
            "RC-032-00039_SPC1169 IAP 加载器中UART通信协议使用指南_A0.pdf",
            "RC-032-00040_SPC1169 IAR IDE使用指南_A0.pdf",
            "RC-032-00041_SPC1169 J-Flash软件烧录使用指南_A0.pdf",
            "RC-032-00042_SPC1169 J-LINK使用指南_A0.pdf",
            "RC-032-00043_SPC1169 PLL使用指南_A0.pdf",
            "RC-032-00044_SPC1169 PWM使用指南_A0.pdf",
            "RC-032-00045_SPC1169 RAM程序调试使用指南_A0.pdf",
            "RC-032-00046_SPC1169 Security 使用指南_A0.pdf",
            "RC-032-00047_SPC1169 SPI使用指南_A0.pdf",
            "RC-032-00048_SPC1169 UART使用指南_A0.pdf",
            "RC-032-00049_SPC1169 读写AT24C02 EEPROM使用指南_A0.pdf",
            "RC-032-00050_SPC1169 模拟EEPROM使用指南_A0.pdf",
            "RC-032-00051_SPD1179 LIN LDF文件使用指南_A0.pdf",
            "RC-032-00052_SPD1179 LIN使用指南_A0.pdf",
            "RC-032-00053_SPD1179 睡眠及唤醒使用指南_A0.pdf",
            "RC-032-00056_SPC1169 Flash使用指南_A1.pdf",
            "RC-032-00057_SPC1169 IAP Loader User Guide_A0.pdf",
            "RC-032-2308003_SPD1179 LIN自动波特率使用指南_A0.pdf",
            "RC-032-2309002_SPD1179电路设计指南_A0.pdf",
            "RC-032-2309003_SPC1169 Security 使用指南_A1.pdf",
            "RC-032-2309036_SPC1169_VSCode使用指南_A1.pdf",
            "RC-032-2309036_SPD1179 LIN_Slave_node使用指南_A2.pdf",
            "RC-032-2309037_CAN IAP Loader使用指南_A0.pdf"
        };

        /// <summary>
        /// The body is empty because the field initialisers, which run before any constructor body,
        /// already fill all eight lists.
        /// </summary>
        public DocumentsViewModel()
        {

        }
    }
}
