/*
 * Code-behind for the chip settings page; its constructor only builds the XAML-defined content.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// PageChipCfg.xaml 的交互逻辑
    /// </summary>
    public partial class PageChipCfg : Page
    {
        public PageChipCfg()
        {
            InitializeComponent();
        }

    }
}
