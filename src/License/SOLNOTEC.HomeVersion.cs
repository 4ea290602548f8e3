/*
 * Reads the control system firmware version once and caches it for version queries and
 * minimum-version checks. Both public calls take the same lock and then ask
 * _UpdateControlSystemVersion to fill the cache. That method sends the console command VER,
 * matches the reply against known prefixes, and stores the full version text plus the major and
 * minor numbers. An unknown version stays as an empty string, and after three failed tries no
 * further command is sent.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public static partial class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		/// <summary>
		/// Attempts are counted for the life of the process; a reply that does not match, or an
		/// exception, uses up one attempt.
		/// </summary>
		private const int c_maxControlSystemVersionAttempts = 3;

		public static string version()
		{
			if (onConsole != null)
				onConsole("SOLNOTECHomeVersion.version");
			lock (_lock)
			{
				_UpdateControlSystemVersion();
				return _controlSystemVersion;
			}
		}

		public static bool atLeast(int major, int minor, bool unknown=false)
		{
			if (onConsole != null)
				onConsole(string.Format("SOLNOTECHomeVersion.atLeast major={0} minor={1}", major, minor));
			lock (_lock)
			{
				_UpdateControlSystemVersion();
				// Empty means every attempt so far failed, so the caller's unknown default
				// decides. Example: a controller at 2.7 gives false for atLeast(2, 8), while one
				// at 3.0 gives true because its major number is higher.
				if (_controlSystemVersion == string.Empty)
					return unknown;
				return _controlSystemMajorVersion > major || _controlSystemMajorVersion == major && 
					   _controlSystemMinorVersion >= minor;
			}
		}

		private static void _UpdateControlSystemVersion()
		{
			if (_controlSystemVersion != string.Empty || _attemptControlSystemVersion >= c_maxControlSystemVersionAttempts)
				return;

			_attemptControlSystemVersion++;
			if (onConsole != null)
				onConsole(string.Format("SOLNOTECHomeVersion.AttemptControlSystemUpdate {0}", _attemptControlSystemVersion));

			try
			{
				string ctlr = string.Empty;
				// The returned flag is only logged; success is judged by whether the reply text
				// matches.
				bool ok = CrestronConsole.SendControlSystemCommand("VER", ref ctlr);
				Match match = _CSVMatch( ctlr );
				if ( onConsole != null )
					onConsole(string.Format("SOLNOTECHomeVersion.AttemptControlSystemUpdate result={0}, matched={1}", ok, match.Success));
				if (!match.Success)
					return;
				// Groups 2 and 3 are parsed before the version text is stored, so a parse failure
				// leaves the cache empty and allows a later retry.
				_controlSystemMajorVersion = int.Parse(match.Groups[2].Value);
				_controlSystemMinorVersion = int.Parse(match.Groups[3].Value);
				_controlSystemVersion = match.Groups[1].Value;
			}
			catch(Exception ex)
			{
				if (onException != null)
					onException("AttemptControlSystemUpdate", ex);
			}
		}

		private static Match _CSVMatch(string s)
		{
			if ( onConsole != null )
				onConsole("SOLNOTECHomeVersion._CSVMatch");
			Match match = Match.Empty;
			string[] pattern =
			{
				c_toplevelFirmware,
				c_baseFirmware
			};
			// Prefixes are tried in order and the first match wins. Each prefix is escaped so its
			// characters match literally. If none match, the last failed match is returned.
			foreach (string p in pattern)
			{
				match = Regex.Match( s ?? string.Empty, Regex.Escape(p) + c_versionPattern);
				if (match.Success)
					break;
			}
			return match;
		}

		static readonly object _lock = new object();
		static string _controlSystemVersion = string.Empty;
		static int _controlSystemMajorVersion;
		static int _controlSystemMinorVersion;
		static int _attemptControlSystemVersion = 0;
	}
}
