/*
 * Sends a user-typed list of hex bytes over the data view's serial link a given number of times,
 * sleeping between sends. Because it runs in the click handler, the window does not respond until
 * every send is done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// WinSerialCmd.xaml 的交互逻辑
    /// </summary>
    public partial class WinSerialCmd : Window
    {
        public WinSerialCmd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void serialCmd_click(object sender, RoutedEventArgs e)
        {
            String cmdStr = tbCmdStr.Text;
            // The interval is parsed as a number and truncated toward zero, so "10.7" waits 10 ms.
            int interval = (int)Convert.ToDouble(tbTimeIntervalMs.Text);
            int count = Convert.ToInt32(tbCmdCount.Text);

            List<byte> cmds = new List<byte>();
            // Commas and spaces both separate bytes, and repeated separators are ignored, so
            // "AA,01  FF" gives 0xAA, 0x01, 0xFF.
            foreach(string cmd in cmdStr.Replace(",", " ").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                cmds.Add(Convert.ToByte(cmd, 16));
            }
            SerialPortChat sp = ((MainWindow)System.Windows.Application.Current.MainWindow).dataViewPage.spChat;
            // The port is opened just for this batch and closed after the last send.
            sp.Connect();
            for(int i = 0; i < count; i++)
            {
                sp.WriteCmd(cmds.ToArray());
                Thread.Sleep(interval);
            }
            sp.Close();
        }
    }
}
