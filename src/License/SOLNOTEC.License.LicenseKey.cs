using System;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.License
{
    /// <summary>
    /// A licence entry name taken apart: key~sku~id~version~bundle.
    /// </summary>
    public class SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public string bundle;
        public bool isEntry;
    }

    /// <summary>
    /// The licence check of one assembly. It is licensed when the extensions folder holds an
    /// entry whose key is this controller's key for the assembly's sku, its bundle or the site,
    /// or a FREE entry for its sku, or when its manifest says no licence is required. Each period
    /// it raises onLicensed so the owner reads the state again.
    /// </summary>
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly Assembly assembly;
        private readonly string sku;
        private string id = string.Empty;
        private string bundle = string.Empty;
        private Timer recheck;

        public LicenseKey(Assembly assembly, int seconds)
        {
            this.assembly = assembly;
            sku = assembly.GetName().Name;
            recheck = new Timer(tick, null, seconds * 1000L, seconds * 1000L);
        }

        public void setID(string value)
        {
            id = value ?? string.Empty;
        }

        public void setBundle(string value)
        {
            bundle = value ?? string.Empty;
        }

        public bool isLicensed
        {
            get
            {
                if (SOLNOTECLicenseFiles.licenseRequired(assembly) == false)
                    return true;
                return SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Exists(matches);
            }
        }

        private bool matches(SkuKey entry)
        {
            if (!entry.isEntry || entry.sku.Length == 0 || entry.key.Length == 0)
                return false;
            if (SOLNOTECLicenseFiles.isFree(entry))
                return entry.sku == sku;
            if (entry.sku != sku && entry.sku != SOLNOTECLicenseFiles.bundleSku(bundle) && entry.sku != SOLNOTECLicensePaths.cSiteSku)
                return false;
            return string.Equals(entry.key, SOLNOTECLicenseKey.getKey(entry.sku, SOLNOTECLicenseKey.MAC()), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A changed key that is this controller's key for the sku, the bundle or the site is
        /// written as an entry and onLicensed raised; any other key is refused and changes nothing.
        /// </summary>
        public void applyKey(bool present, bool changed, string key)
        {
            onConsole?.Invoke(string.Format("LicenseKey.applyKey present {0} changed {1}", present, changed));
            if (!present || !changed)
                return;
            string k = SOLNOTECLicenseFiles.fileKey(key);
            string version = SOLNOTECLicenseFiles.driverVersion(assembly);
            foreach (string name in new string[] { SOLNOTECLicenseFiles.entryName(sku, k, id, version), SOLNOTECLicenseFiles.bundleName(bundle, k), SOLNOTECLicenseFiles.siteName(k) })
            {
                if (!matches(SOLNOTECLicenseFiles.parse(name)))
                    continue;
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, name);
                onLicensed?.Invoke();
                return;
            }
            onConsole?.Invoke("LicenseKey.applyKey refused " + k);
        }

        private void tick(object state)
        {
            try
            {
                onLicensed?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseKey.tick", e);
            }
        }

        public void Dispose()
        {
            recheck?.Dispose();
            recheck = null;
        }
    }
}
