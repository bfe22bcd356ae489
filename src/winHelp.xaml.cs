using log4net;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace BranoNia {

	public partial class WinHelp : Window {

		public ILog log = log4net.LogManager.GetLogger("WinHelp");

		public WinHelp(string htmFile) {
			InitializeComponent();
			navigateToHtmFile(htmFile);
		}

		private void navigateToHtmFile(string htmFile) {
			string localFullDir = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
			string localFullDir2 = "file:///" + localFullDir;
			string htmlFileAbsPath = localFullDir + htmFile;
			string htmlStr = File.ReadAllText(htmlFileAbsPath, Encoding.GetEncoding("GBK"));
			htmlStr = htmlStr.Replace("BASE_DIR", localFullDir2);
			htmlStr = htmlStr.Replace("{SystemVersion}", SystemCfg.Version);
			if (Path.GetExtension(htmFile).ToLower() == ".txt") {
				htmlStr = htmlStr.Replace("\n", "<br>");
			}
			wbr.NavigateToString(toExtendedASCII(htmlStr));
		}

		private void wbr_navigating(object sender, NavigatingCancelEventArgs e) {

		}

		/// <summary>
		/// Each character above 127 becomes a decimal HTML entity, e.g. 'é' (233) becomes
		/// &amp;#233;, so the browser receives pure ASCII.
		/// </summary>
		private string toExtendedASCII(string htmlStr) {
			string doStr = "";
			foreach (char c in htmlStr.ToCharArray()) {
				if (Convert.ToInt32(c) > 127) {
					doStr += ("&#" + Convert.ToInt32(c).ToString() + ";");
				} else {
					doStr += c.ToString();
				}
			}
			return doStr;
		}

		private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e) {
		}

	}  // end of class WinHelp
}
