/*
 * Derives a license key from a DLL name and the controller's MAC address. MAC reads the address of
 * Ethernet adapter 0 in upper case. getKey hashes the upper-cased text "dll/mac" with MD5 and
 * formats the first 28 hex characters as seven dash-separated groups of four. Both public methods
 * return an empty string on failure and report the exception through onException.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseKey
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static string MAC()
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseKey.MAC");
            try
            {
                return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant();
            }
            catch(Exception ex)
            {
                if ( onException != null )
                    onException("SOLNOTECLicenseKey.MAC", ex);
                return string.Empty;
            }
        }

        public static string getKey(string dll, string mac)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseKey.getKey " + dll);
            try
            {
                return getKeyFromHash(computeHash(dll, mac));
            }
            catch(Exception ex)
            {
                if ( onException != null )
                    onException("SOLNOTECLicenseKey.getKey", ex);
            }
            return string.Empty;
        }

        static string computeHash(string e, string m)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseKey.computeHash " + e);

            // Upper-casing both parts makes the key independent of letter case in the name and the
            // address.
            string txt = e.ToUpperInvariant() + "/" + m.ToUpperInvariant();
            var enc = Encoding.Unicode.GetEncoder();
            // UTF-16 uses two bytes per char, so this buffer fits the whole text; the hash is
            // taken over these UTF-16 bytes, not over ASCII.
            byte[] bytes = new byte [txt.Length * 2];
            
            enc.GetBytes(txt.ToCharArray(), 0, txt.Length, bytes, 0, true);
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                byte[] hash = md5.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder();
                foreach(byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
        
        static string getKeyFromHash(string h)
        {
            if (onConsole != null)
                onConsole("SOLNOTECLicenseKey.getKeyFromHash (h)");

            StringBuilder b = new StringBuilder();
            // Characters 0 to 27 are taken in groups of four, and the loop stops before adding a
            // dash after the last group. Example: a hash starting 0123456789abcdef becomes
            // 0123-4567-89ab-cdef- and so on, seven groups in all; the last four hex characters
            // are not used.
            for(int g=0; g<28; g+=4)
            {
                int i=0;
                for(i=g; i<4+g; i++)
                    b.Append(h[i]);
                if (i == 28)
                    break;
                b.Append('-');
            }
            return b.ToString();
        }
    }
}
