namespace SOLNOTEC.License
{
	public static partial class SOLNOTECHomeVersion
	{
		// The markers a VER reply may put before the version: the top-level firmware's, else the base firmware's.
		private const string c_toplevelFirmware = "Cntrl Eng [v";
		private const string c_baseFirmware = "[v";
		// Group 1 the whole version, 2 the major and 3 the minor number.
		private const string c_versionPattern = @"((\d+)\.(\d+)(?:\.\d+)*)";
	}
}
