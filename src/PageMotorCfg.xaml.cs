/*
 * Code-behind for the motor settings page; the constructor builds the XAML-defined content through
 * InitializeComponent before the page is shown.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// PageMotorCfg.xaml 的交互逻辑
    /// </summary>
    public partial class PageMotorCfg : Page
    {
        public PageMotorCfg()
        {
            InitializeComponent();
        }       

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
