/*
 * Builds, parses and manages license entry names that are stored as file names in the license
 * folders, and reads driver metadata from the assembly. An entry name joins key, sku, id, version
 * and bundle with the separator, after each filtered part is cut down to a fixed character set and
 * length; parse splits such a name back apart. Small file helpers create folders, write empty flag
 * files, delete and list entries, and check for flags, catching exceptions and reporting them
 * through onException instead of throwing. The manifest helpers search the assembly's embedded
 * DRIVER.TXT resource for caret-prefixed settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private const char sep = SOLNOTECLicensePaths.cSep;
        private const int maxVersionLength = 16;
        private const int maxIdLength = 32;
        private const int maxKeyLength = 64;

        // Ensures that directories needed by license exist
        public static void ensureDirs()
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.ensureDirs");

            try
            {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.ensureDirs", ex);
            }
        }

        public static void clearFolder(string folder)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.clearFolder " + folder);
            try
            {
                // Each name is removed through delete, so a failure on one file is reported and
                // the loop goes on; only a failure of the listing itself reaches the catch below.
                foreach (string name in SOLNOTECFile.List(folder, "*"))
                    delete(folder, name);
            }
            catch(Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.clearFolder", ex);
            }
        }

        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.entryName sku=" + sku + " id=" + id + " ver=" + version + " bundle=" + bundle);

            // The key always comes first and the sku second, which is the order parse expects.
            // Example: key "ab-12", sku "X" and id "v1" give "AB-12~X~v1".
            string s = fileKey(key) + sep + sku;
            string i = fileId(id);
            string v = fileVersion(version);
            // A bundle not listed in cBundles is dropped and does not appear in the name.
            string b = isBundle(bundle) ? bundle : string.Empty;
            // Trailing parts are dropped only when they and everything after them are empty. Empty
            // inner parts are kept as blanks so each part keeps its position. Example: a bundle
            // with no id or version gives KEY~SKU~~~Toolkit, which parse reads back with the
            // bundle in the fifth slot.
            if (b != string.Empty)
                return s + sep + i + sep + v + sep + b;
            else if (v != string.Empty)
                return s + sep + i + sep + v;
            else if (i != string.Empty)
                return s + sep + i;
            return s;
        }

        public static string fileVersion(string version)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.fileVersion");

            string result = string.Empty;
            // Only digits and dots are kept, up to 16 characters. Example: " v1.2.3-beta " becomes
            // "1.2.3".
            string v = (version ?? string.Empty).Trim();
            foreach (char c in v)
            {
                if (result.Length == maxVersionLength)
                    break;
                else if (c == '.' || ('0' <= c && c <= '9'))
                    result += c;
            }
            return result;
        }

        public static string fileId(string id)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.fileId");

            string result = string.Empty;
            // Only ASCII letters and digits are kept, up to 32 characters, so the separator and
            // path characters can never appear in an id.
            string i = (id ?? string.Empty).Trim();
            foreach (char c in i)
            {
                if (result.Length == maxIdLength)
                    break;

                if ('0' <= c && c <= '9' || 'A' <= c && c <= 'Z' || 'a' <= c && c <= 'z')
                    result += c;
            }
            return result;
        }

        public static string fileKey(string key)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.fileKey");

            // Unlike the id and version, a key is not filtered. It is returned whole if, after
            // upper-casing, it is at most 64 characters of hex digits and dashes; otherwise it is
            // replaced by the INVALID marker. Example: "ab-12" gives "AB-12", and "xyz" gives
            // INVALID. An empty key passes and yields an empty string.
            string k = (key ?? string.Empty).Trim().ToUpper();
            if (k.Length > maxKeyLength)
                return SOLNOTECLicensePaths.cBadKey;

            foreach (char c in k)
            {
                if (c == '-')
                    continue;
                else if ('0' <= c && c <= '9')
                    continue;
                else if ('A' <= c && c <= 'F')
                    continue;

                return SOLNOTECLicensePaths.cBadKey;
            }
            return k;
        }

        public static string freeName(string sku, string id = "", string version = "")
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.freeName sku=" + sku + " id=" + id + " version=" + version);
            // With an empty key the entry starts with the separator, so the FREE prefix becomes
            // the key part. Example: sku "X" gives "FREE~X", which parse and isFree then
            // recognise.
            return SOLNOTECLicensePaths.cFreeKey + entryName(sku, string.Empty, id, version, string.Empty);
        }

        public static bool isFree(SkuKey sk)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.isFree sku=" + sk.sku);
            // The comparison is ordinal, so the key must be exactly FREE in upper case.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
        }

        public static string siteName(string key)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.siteName");
            return entryName(SOLNOTECLicensePaths.cSiteSku, key);
        }

        public static bool isBundle(string bundle)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.isBundle bundle=" + bundle);
            // Only names listed in cBundles count, and they must match exactly.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf<string>(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        public static string bundleSku(string bundle)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.bundleSku " + bundle);
            if (!isBundle(bundle))
                return string.Empty;
            return SOLNOTECLicensePaths.cBundlePrefix + bundle;
        }

        public static string bundleOfSku(string sku)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.bundleOfSku " + sku);
            // This reverses bundleSku: it returns the bundle whose prefixed sku equals the
            // argument exactly, or an empty string when none does.
            foreach(string b in SOLNOTECLicensePaths.cBundles)
                if (string.Equals(sku,SOLNOTECLicensePaths.cBundlePrefix + b, StringComparison.Ordinal))
                    return b;
            return string.Empty;
        }

        public static string bundleName(string bundle, string key)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.bundleName bundle=" + bundle);
            return entryName(bundleSku(bundle), key);
        }

        public static void writeFlag(string folder, string name)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.writeFlag " + folder + " " + name);
            writeFile(folder, name);
        }

        static void writeFile(string folder, string name)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.writeFile " + folder + " " + name);
            try
            {
                // An existing file is left untouched, so writing a flag twice does not rewrite it.
                // A flag means something only by existing, so its content is empty.
                if (SOLNOTECFile.Exists(folder, name))
                    return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch(Exception ex)
            {
                if ( onException != null )
                    onException("SOLNOTECLicenseFiles.writeFile", ex);
            }
        }

        public static void delete(string folder, string name)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.delete " + folder + " " + name);
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch(Exception ex)
            {
                if ( onException != null )
                    onException("SOLNOTECLicenseFiles.delete", ex);
            }
        }

        public static SkuKey parse(string name)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.parse name=" + name);
            string[] comp = ( (name ?? string.Empty).Split(new [] {SOLNOTECLicensePaths.cSep} ));
            // Names with 2 to 5 parts are entries. Any other name, including one with no
            // separator, gives a non-entry result whose sku is the whole name. Example:
            // "AB-12~X~v1" gives key AB-12, sku X and id v1, with an empty version and bundle.
            bool e = comp.Length >= 2 && comp.Length <= 5;

            SkuKey result = new SkuKey();
            result.sku = e ? comp[1] : name ?? string.Empty;
            result.key = e ? comp[0] : string.Empty;
            result.id = e && comp.Length >= 3 ? comp[2] : string.Empty;
            result.version = e && comp.Length >= 4 ? comp[3] : string.Empty;
            result.bundle =  e && comp.Length == 5 ? comp[4] : string.Empty;
            result.isEntry = e;
            return result;
        }

        public static List<SkuKey> list( string folder )
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.list " + folder);

            List<SkuKey> result = new List<SkuKey>();
            try
            {
                // A folder that cannot be read gives an empty or partial list plus a report, not
                // an exception.
                foreach(string name in SOLNOTECFile.List(folder, "*"))
                    result.Add(parse(name));
            }
            catch(Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.list", ex);
            }
            return result;
        }

        public static string driverVersion(Assembly assembly)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.driverVersion");
            // Looks for a line that starts with a literal caret and DRIVER-VERSION=, in any letter
            // case; the rest of that line is the version. If there is no such line, the result is
            // an empty string.
            Match m = Regex.Match(embededManifest(assembly), @"(?im)^\^DRIVER-VERSION=(.*$)");
            if ( ! m.Success )
                return string.Empty;
            return m.Groups[1].Value;
        }
 
        public static bool? licenseRequired(Assembly assembly)
        {
            if (onConsole != null) 
                onConsole("SOLNOTECLicenseFiles.licenseRequired");
            // Null means the manifest has no such line, which callers can tell apart from an
            // explicit False.
            Match m = Regex.Match(embededManifest(assembly), @"(?m)^\^LICENSE-REQUIRED=(False|True)$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return null;
            return string.Equals(m.Groups[1].Value, "True", StringComparison.OrdinalIgnoreCase);
        }

        static string embededManifest(Assembly a)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.embededManifest");

            try
            {
                // Resource names carry a namespace prefix, so the match is on the ending, and the
                // first resource that ends this way is read in full.
                string s = a.GetName().Name + ".DRIVER.TXT";

                foreach(string n in a.GetManifestResourceNames())
                {
                    if (n.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var i = a.GetManifestResourceStream(n) )
                        {
                            using(StreamReader r = new StreamReader( i ))
                            {
                                return r.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.embededManifest", ex);
            }
            
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.isDevelopment");
            try
            {
                // Development mode is signalled by a flag file in the root folder; any error while
                // checking counts as not development.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            }
            catch (Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.isDevelopment", ex);
            }
            return false;
        }
        
        public static bool flagExists(string folder, string sku)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseFiles.flagExists " + folder + " " + sku);
            try
            {
                // A file named ALL in the same folder satisfies every sku.
                if (SOLNOTECFile.Exists(folder, sku))
                    return true;
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
                    return true;
            }
            catch(Exception ex)
            {
                if (onException != null)
                    onException("SOLNOTECLicenseFiles.flagExists", ex);
            }
            return false;
        }
    }
}
