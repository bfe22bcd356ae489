/*
 * Shows a bundled HTML ad in the page's browser control. The constructor reads rsc/ad.htm from the
 * application base directory as GBK text, replaces BASE_DIR with a file URL for that directory,
 * turns non-ASCII characters into numeric entities, and passes the result to the control. The
 * close handler switches the main window to the data view page.
 */
using FormatWith;
using log4net;
using BranoNia;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

public class A
{
    public string SFmt(string s, object obj) { return s.FormatWith(obj); }
}


namespace BranoNia
{
    public partial class PageAd : Page
    {

        public ILog log = LogManager.GetLogger("PageAd");

        public PageAd()
        {
            InitializeComponent();
            navigateToHtm("rsc/ad.htm");
        }


        private void navigateToHtm(string htmFile)
        {
            // Backslashes become forward slashes so the same string works as a file path and as a
            // URL prefix, with htmFile appended directly.
            string logPath = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
            string urlPath = "file:///" + logPath;

            string str = File.ReadAllText(logPath + htmFile, Encoding.GetEncoding("GBK"));
            str = str.Replace("BASE_DIR", urlPath);

            wbr.NavigateToString(toExtendedASCII(str));
        }

        private void wbr_navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        private void closeAd_click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).showDataViewPage();
        }

        /// <summary>
        /// Characters are escaped one UTF-16 unit at a time, so a surrogate pair becomes two
        /// separate entities.
        /// </summary>
        private string toExtendedASCII(string htmlStr)
        {
            string str = "";
            foreach (char c in htmlStr.ToCharArray())
            {
                // Each UTF-16 unit above 127 becomes a decimal entity, so 'é' gives "&#233;".
                if (Convert.ToInt32(c) > 127)
                {
                    str += "&#" + Convert.ToInt32(c) + ";";
                }
                else
                {
                    str += c;
                }
            }
            return str;
        }
    
}
    
}
