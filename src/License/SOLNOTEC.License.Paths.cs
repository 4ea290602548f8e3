/*
 * Shared constants for the license system: folder paths under the controller's user data area,
 * special file names, the separator used inside entry names, and the markers for rejected and free
 * keys. cBundles lists every bundle name that isBundle accepts.
 */
namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public const string cToolkit = "Toolkit";
        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions = "/user/Data/ThirdParty/SOLNOTEC/extensions";
        public const string cForce = "/user/Data/ThirdParty/SOLNOTEC/force";
        public const string cDebug = "/user/Data/ThirdParty/SOLNOTEC/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";
        public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
        public static readonly string[] cBundles =
        {
            cToolkit
        };
        public const string cAll = "ALL";
        /// <summary>
        /// This character must not occur inside a part. The filters guarantee that for keys, ids
        /// and versions, but sku and bundle values are used as given.
        /// </summary>
        public const char cSep = '~';
        public const string cBadKey = "INVALID";
        public const string cFreeKey = "FREE";
    }
}
