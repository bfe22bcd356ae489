/*
 * Application-wide static settings. WinHelp inserts Version into help pages, the CSV import caps
 * channels at MaxChannel, and ProjectCfgFile sits in the executable's directory.
 */
using System;

namespace BranoNia {
	class SystemCfg {
		public static string Version = "0.4.0";
		public static string CfgFileVersion = "0.1";
		public static int MaxChannel = 32;
		public static double RefreshUIInterval = 0.1; // seconds
		public static string ProjectCfgFile = AppDomain.CurrentDomain.BaseDirectory + "motorCfg.yml";
		public static int maxPointsWithValueLabel = 20;
		public static int topCanvasSpaceForValueLabel = 15;
		public static int maxFrameHeadWrongAllowed = 0;
		
	}
}
