/*
 * Holds fixed strings: one current version string, six key paths in the backslash-separated form
 * used under a Windows registry hive, and a second class listing earlier version strings one per
 * release stage. The key paths come in three pairs, each with a post-data key and a data-path key.
 * Every member is a const string, so nothing is shared or changed at run time and the values are
 * fixed when the code compiles.
 */
namespace techdb
{
    class Constants
    {
        /// <summary>
        /// Holds the same string as CWSW_2026Beta_TECHDB_VERSION, the last entry of
        /// TechDBVersionHistory; if a newer entry is added there, this value stays on the old one
        /// unless it is edited too.
        /// </summary>
        public const string CW_TECHDB_VERSION = "2025/0701";
        public const string SWCAM_POSTDATA = "SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\PostData";
        public const string CWSW_POSTDATA = "SOFTWARE\\RalbeTo\\SyvaLia\\PostData";
        public const string CWSE_POSTDATA = "SOFTWARE\\RalbeTo\\SyvaLiaSE\\PostData";
        /// <summary>
        /// Each data-path key ends in a segment naming one release, unlike the post-data keys
        /// above, so these three are tied to a single release while those are not.
        /// </summary>
        public const string SWCAM_DATA_PATH = "SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\2026";     // 2026 reg path  
        public const string CWSW_DATA_PATH = "SOFTWARE\\RalbeTo\\SyvaLia\\SyvaLia 2026x64";         // 2026 x64 reg path  
        public const string CWSE_DATA_PATH = "SOFTWARE\\RalbeTo\\SyvaLiaSE\\SyvaLiaSE 2026x64";    // 2026 x64 reg path  
    }

    /// <summary>
    /// The values are listed so that each one sorts after the one above it when compared as ordinal
    /// text.
    /// </summary>
    class TechDBVersionHistory 
    {
        public const string SWCAM_2018SP0_TECHDB_VERSION = "2017/0831";
        public const string CW_2018SP0_TECHDB_VERSION = "2017/0912";
        public const string SWCAM_2019APLHA_TECHDB_VERSION = "2018/0405";
        public const string SWCAM_2019BETA1_TECHDB_VERSION = "2018/0531";
        public const string SWCAM_2019BETA2_TECHDB_VERSION = "2018/0611";
        public const string CWSW_2019BETA1_TECHDB_VERSION = "2018/0703";
        public const string CWSW_2019BETA2_TECHDB_VERSION = "2018/0809";
        public const string CWSW_2019BETA3_TECHDB_VERSION = "2018/0830";
        public const string CWSW_2020ALPHA_TECHDB_VERSION = "2019/0529";
        public const string CWSW_2020BETA1_TECHDB_VERSION = "2019/0620";
        public const string CWSW_2020BETA2_TECHDB_VERSION = "2019/0804";
        public const string SWCAM_2021Alpha_TECHDB_VERSION = "2020/0220";
        public const string CWSW_2021Alpha_TECHDB_VERSION = "2020/0701";
        public const string CWSW_2021SP0_TECHDB_VERSION = "2020/0805";
        public const string CWSW_2022Alpha_TECHDB_VERSION = "2021/0709";
        public const string CWSW_2023Alpha_TECHDB_VERSION = "2022/0705";
        public const string CWSW_2024Alpha_TECHDB_VERSION = "2023/0713";
        public const string CWSW_2025Alpha_TECHDB_VERSION = "2024/0626";
        public const string CWSW_2026Alpha_TECHDB_VERSION = "2025/0502";
        public const string CWSW_2026Beta_TECHDB_VERSION = "2025/0701";
    }


}
