/*
 * Edits the serial-port and channel settings kept in the project YAML file, then applies them to
 * the main window's data view. The constructor fills the form from a loaded ChannelCfg. Data holds
 * one editable row for each possible channel ID. On save, saveCfg checks the rows and reloads the
 * file as a baseline. It then asks checkNeedClearBuffer whether settings that affect decoding
 * changed, writes the form back into cfg and saves it. Last, it either rebuilds the data view page
 * or hands the new cfg to the existing one. Grid handlers open a color picker on the color cell
 * and put the byte-count cell straight into edit mode.
 */
using ColorPickerWPF;
using ColorPickerWPF.Code;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// WinSerialCfg.xaml 的交互逻辑
    /// </summary>
    public partial class WinSerialCfg : Window
    {
        public log4net.ILog log = log4net.LogManager.GetLogger("WinSerialCfg");
        /// <summary>
        /// Always has SystemCfg.MaxChannel rows after GetChannelData, and a row's index equals its
        /// channel ID. The checks and saveCfg index it by row on that basis.
        /// </summary>
        public ObservableCollection<ChannelDataObs> Data { get; } = new ObservableCollection<ChannelDataObs>();

        /// <summary>
        /// cfg is the object that saveCfg fills and writes through cfgYamlFile; saveCfg replaces it
        /// with a fresh Load before each save.
        /// </summary>
        public ChannelCfgYamlFile cfgYamlFile;
        public ChannelCfg cfg;
        public ObservableCollection<int> SerialBaudRateData { get; set; }
        public ObservableCollection<string> SerialPortNameData { get; set; }
        public ObservableCollection<ComboItemEntry> FrameTailOptions { get; set; }

        public String FrameHead { get; set; }
        public Int32 FrameTail { get; set; }
        public Int32 BufferedPoints { get; set; }
        public int MaxPointsWithValueLabel { get; set; }
        public String XAsChannelStr { get; set; }
        public int RefreshUIIntervalMs { get; set; }
        public int MaxFrameHeadWrongAllowed { get; set; }
        
        public WinSerialCfg()
        {
            InitializeComponent();
            this.DataContext = this;
            // GetChannelData reads the config file on its own. The cfg loaded below fills the form;
            // saveCfg loads it again as the baseline that checkNeedClearBuffer compares against,
            // and writes that object back.
            GetChannelData();

            cfgYamlFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
            cfg = cfgYamlFile.Load();


            // 以前基础串口通讯部分；
            SerialBaudRateData = new System.Collections.ObjectModel.ObservableCollection<int>() { 115200, 57600, 38400, 19200, 9600, 4800, 2400, 1200 };
            // The saved baud rate is only selected if it is one of the listed values.
            serialBaudRate.SelectedValue = cfg.SerialCfg.BaudRate;

            SerialPortNameData = new System.Collections.ObjectModel.ObservableCollection<string>(SerialPort.GetPortNames());
            // Keeps the saved port if it is still present; otherwise it auto-selects the port only
            // when exactly one exists, and leaves nothing selected when there are zero or several.
            if(SerialPortNameData.Contains(cfg.SerialCfg.PortName))
            {
                serialPortName.SelectedValue = cfg.SerialCfg.PortName;
            } else if(SerialPortNameData.Count == 1)
            {
                serialPortName.SelectedValue = SerialPortNameData[0];
            }
            serialParity.SelectedIndex = cfg.SerialCfg.Parity;
            serialStopBits.SelectedIndex = cfg.SerialCfg.StopBits;
            serialHandshake.SelectedIndex = cfg.SerialCfg.Handshake;
            serialDataBits.Text = cfg.SerialCfg.DataBits.ToString();

            FrameHead = cfg.FrameHead;
            FrameTail = cfg.FrameTail;
            BufferedPoints = cfg.BufferedPoints;
            MaxPointsWithValueLabel = cfg.MaxPointsWithValueLabel;
            RefreshUIIntervalMs = cfg.RefreshUIIntervalMs;
            MaxFrameHeadWrongAllowed = cfg.MaxFrameHeadWrongAllowed;
            // A negative XAsChannel means no channel is used as the X axis, shown as an empty box;
            // saveCfg turns an empty box back into -1.
            if (cfg.XAsChannel < 0)
            {
                this.XAsChannelStr = "";
            }
            else
            {
                this.XAsChannelStr = cfg.XAsChannel.ToString();
            }

            FrameTailOptions = new ObservableCollection<ComboItemEntry>();
            FrameTailOptions.Add(new ComboItemEntry() { k = 0, v = "无" });
            // k is the value stored in FrameTail: 0 means no frame tail, 1 means an XOR check over
            // the payload bytes, excluding the frame head and tail.
            FrameTailOptions.Add(new ComboItemEntry() { k = 1, v = "XOR:有效字节(不含帧首帧尾)的异或" });
        }

        /// <summary>
        /// Builds a default "#RRGGBB" color for channel i by summing three integer products that
        /// depend on i, each divided by MaxChannel, and keeping the low 24 bits of the sum as red,
        /// green and blue.
        /// </summary>
        public static string colorStr(int i)
        {
            int x = (0xAABBCC * (13 + i * 9)) / SystemCfg.MaxChannel;
            x += (0x778899 * (19 - 3 * i)) / SystemCfg.MaxChannel;
            x += (0xEEDDCC * (37 + 7 * i)) / SystemCfg.MaxChannel;
            return String.Format("#{0:X2}{1:X2}{2:X2}", (x >> 16) & 0xff, (x >> 8) & 0xff, (x >> 0) & 0xff);
        }

        /// <summary>
        /// Rebuilds Data with one row for every ID from 0 to MaxChannel-1. IDs found in the config
        /// file copy that channel's settings and are enabled. Other IDs get a disabled default row:
        /// name "通道{ID}", a colorStr color, 1 byte, unsigned, little-endian, scale 1 and shift 0.
        /// </summary>
        void GetChannelData()
        {
            Data.Clear();

            ChannelCfgYamlFile cfgYamlFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
            ChannelCfg cfg = cfgYamlFile.Load();


            List<int> enabledId = new List<int>();
            foreach (Channel cell in cfg.ChannelList)
            {
                enabledId.Add(cell.ID);
            }

            for (int iRow = 0; iRow < SystemCfg.MaxChannel; iRow++)
            {
                if(enabledId.Contains(iRow))
                {
                    // If the file lists an ID more than once, the first matching channel is used.
                    var ch = cfg.ChannelList.Where(x => x.ID == iRow).ToList()[0];
                    
                    Data.Add(new ChannelDataObs
                    {
                        Enabled = true,
                        ID = iRow,
                        Name = ch.Name,
                        Color = ch.Color,
                        NumByteStr = ch.NumByte.ToString(),
                        BigEndian = ch.BigEndian,
                        HasSign = ch.HasSign,
                        Scale = ch.Scale,
                        Shift = ch.Shift
                    });
                } else
                {
                    Data.Add(new ChannelDataObs
                    {
                        Enabled = false,
                        ID = iRow,
                        Name = String.Format("通道{0}", iRow),
                        Color = colorStr(iRow),
                        NumByteStr = "1",
                        BigEndian = false,
                        HasSign = false,
                        Scale = 1.0,
                        Shift = 0.0
                    });
                }
            }
        }

        /// <summary>
        /// Enabled rows must form an unbroken run starting at 0. For example, enabling 0, 1 and 3
        /// fails at row 3, because idMax is 1 and only row 2 could follow. With no rows enabled it
        /// returns true.
        /// </summary>
        private bool checkChannelsContinuous()
        {
            int idMax = -1;
            for (int row = 0; row < SystemCfg.MaxChannel; row++)
            {
                if(Data[row].Enabled)
                {
                    if(row == idMax + 1)
                    {
                        idMax = row;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares names of enabled rows only, with exact, case-sensitive string equality;
        /// disabled rows may share names.
        /// </summary>
        private bool checkChannelsNameUnique()
        {
            List<String> nameList = new List<string>();
            for (int row = 0; row < SystemCfg.MaxChannel; row++)
            {
                if (Data[row].Enabled)
                {
                    if(nameList.Contains(Data[row].Name))
                    {
                        return false;
                    }
                    nameList.Add(Data[row].Name);
                }
            }
            return true;
        }
       
        /// <summary>
        /// Returns true when the edited form differs from the saved cfg in a way that changes how
        /// incoming bytes are framed, buffered or decoded.
        /// </summary>
        private bool checkNeedClearBuffer()
        {
            // 刷新了图表控制参数;
            if (this.BufferedPoints != this.cfg.BufferedPoints || this.FrameHead != this.cfg.FrameHead 
                || this.FrameTail != this.cfg.FrameTail)
            {
                return true;
            }

            // && binds tighter than ||, so each null test guards only its own clause. An empty
            // port or baud selection is not counted as a change.
            if (serialPortName.SelectedValue != null && serialPortName.SelectedValue.ToString() != this.cfg.SerialCfg.PortName
                || serialBaudRate.SelectedValue != null && Convert.ToInt32(serialBaudRate.SelectedValue) != this.cfg.SerialCfg.BaudRate
                || serialParity.SelectedIndex != this.cfg.SerialCfg.Parity
                || serialStopBits.SelectedIndex != this.cfg.SerialCfg.StopBits
                || serialHandshake.SelectedIndex != this.cfg.SerialCfg.Handshake
                || serialDataBits.Text != this.cfg.SerialCfg.DataBits.ToString())
            {
                return true;
            }

            int enabledCount = 0;
            // Data[row] is compared with cfg.ChannelList[row] by position. This works because
            // saveCfg writes channels in row order and checkChannelsContinuous makes enabled rows
            // start at 0 with no gaps. Name and Color are not compared, so renaming or recoloring
            // a channel never forces a clear.
            for (int row = 0; row < SystemCfg.MaxChannel; row++)
            {
                if (Data[row].Enabled)
                {
                    enabledCount++;
                    // An enabled row past the end of the saved list is a newly added channel.
                    if (row >= this.cfg.ChannelList.Count)
                    {
                        return true;
                    }
                    if (Data[row].HasSign != this.cfg.ChannelList[row].HasSign 
                        || Convert.ToInt32(Data[row].NumByteStr) != this.cfg.ChannelList[row].NumByte
                        || Data[row].BigEndian != this.cfg.ChannelList[row].BigEndian
                        || Data[row].Scale != this.cfg.ChannelList[row].Scale
                        || Data[row].Shift != this.cfg.ChannelList[row].Shift)
                    {
                        return true;
                    }
                }
            }
            // Catches channels that were disabled, since the loop above only visits enabled rows.
            if (enabledCount != this.cfg.ChannelList.Count)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false and keeps the window open when a check fails or the user cancels. Any
        /// message is shown before returning.
        /// </summary>
        bool saveCfg()
        {
            // 检查前台配置是否正确写入;
            if (!checkChannelsContinuous())
            {
                MessageBox.Show("通道的选择，请从0开始，连续增加，不要跳空！不然程序容易出bug, 简单是福.");
                return false;
            }
            if (!checkChannelsNameUnique())
            {
                MessageBox.Show("请确保通道名称唯一, 谢谢.");
                return false;
            }
            MainWindow win = (MainWindow)System.Windows.Application.Current.MainWindow;

            // A save that failed its checks below may already have changed cfg, so the baseline
            // is read again from the file before comparing.
            cfg = cfgYamlFile.Load();
            // 通道的配置有更改│删除所有缓存
            bool needClearBuffer = checkNeedClearBuffer();
            // Confirmation is only needed when a data view page already exists, because otherwise
            // there are no buffers to lose.
            if(needClearBuffer && win.dataViewPage != null)
            {
                if (MessageBox.Show("你修改了一些关键配置， 为确保数据一致, 需要清除所有缓存。你确定吗？", "请确认", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return false;
                }
            }

            // 写入配置到cfg
            this.cfg.ChannelList.Clear();
            // Rows are copied in order, so list position matches channel ID, which later
            // index-based comparisons rely on.
            for (int row = 0; row < SystemCfg.MaxChannel; row++)
            {
                if (!Data[row].Enabled)
                {
                    // Disabled channels are dropped from the view's checked set, so the view is
                    // not left tracking them.
                    if (win.dataViewPage != null)
                    {
                        if (win.dataViewPage.ChannelsIdChecked.Contains(row))
                        {
                            win.dataViewPage.ChannelsIdChecked.Remove(row);
                        }
                    }

                    continue;
                }
                // Signed values are only accepted at 1, 2 or 4 bytes; unsigned rows may use any
                // count, which is then clamped.
                if (Data[row].HasSign && Data[row].NumByteStr != "2" && Data[row].NumByteStr != "4" && Data[row].NumByteStr != "1")
                {
                    MessageBox.Show(String.Format("第{0}行, 有符号时，只支持 1,2,4 字节", row));
                    return false;
                }

                int numByte = Convert.ToInt32(Data[row].NumByteStr);
                // Clamps the byte count to 1..4, so "8" is stored as 4 and "0" as 1.
                if(numByte > 4)
                {
                    numByte = 4;
                } else if(numByte < 1)
                {
                    numByte = 1;
                }
                cfg.ChannelList.Add(new Channel
                {
                    ID = Data[row].ID,
                    Enabled = Data[row].Enabled,
                    Name = Data[row].Name,
                    Color = Data[row].Color,
                    BigEndian = Data[row].BigEndian,
                    NumByte = numByte,
                    HasSign = Data[row].HasSign,
                    Scale = Data[row].Scale,
                    Shift = Data[row].Shift
                });
            }

            if (serialPortName.SelectedValue == null)
            {
                cfg.SerialCfg.PortName = null;
            }
            else
            {
                cfg.SerialCfg.PortName = serialPortName.SelectedValue.ToString();
            }
            cfg.SerialCfg.BaudRate = Convert.ToInt32(serialBaudRate.SelectedValue);
            cfg.SerialCfg.StopBits = serialStopBits.SelectedIndex;
            cfg.SerialCfg.Parity = serialParity.SelectedIndex;
            cfg.SerialCfg.Handshake = serialHandshake.SelectedIndex;
            if (!int.TryParse(serialDataBits.Text, out int dataBits))
            {
                MessageBox.Show(String.Format("数据位: {0}, 不是整数. 请返回重试。", serialDataBits.Text));
                return false;
            }
            cfg.SerialCfg.DataBits = dataBits;

            cfg.FrameHead = FrameHead;
            cfg.FrameTail = FrameTail;
            cfg.BufferedPoints = BufferedPoints;
            cfg.MaxPointsWithValueLabel = MaxPointsWithValueLabel;
            cfg.RefreshUIIntervalMs = RefreshUIIntervalMs;
            cfg.MaxFrameHeadWrongAllowed = MaxFrameHeadWrongAllowed;

            if (this.XAsChannelStr.Trim() == "")
            {
                cfg.XAsChannel = -1;
            } else
            {
                // A non-blank entry must be an integer in 0..ChannelList.Count-1. With three
                // enabled channels, 2 is accepted and 3 is rejected. Because channels are
                // continuous from 0, this range is exactly the enabled IDs.
                if (!int.TryParse(this.XAsChannelStr, out int xAsChannel))
                {
                    MessageBox.Show(String.Format("指定为X轴的通道号: {0}, 不是整数. 请返回重试。", this.XAsChannelStr));
                    return false;
                }
                cfg.XAsChannel = xAsChannel;
                if (cfg.XAsChannel < 0)
                {
                    MessageBox.Show(String.Format("指定为X轴的通道号: {0}, 不可为负数。. 请返回重试。", cfg.XAsChannel));
                    return false;
                }
                else if (cfg.XAsChannel >= cfg.ChannelList.Count)
                {
                    MessageBox.Show(String.Format("指定为X轴的通道号: {0}, 超过通道数了. 请返回重试。", cfg.XAsChannel));
                    return false;
                }
            }
            // 保存配置到文件;
            cfgYamlFile.Save(cfg);

            // 重新显示;
            if (win.dataViewPage == null)
            {
                win.showDataViewPage();
            }
            else
            {
                if (needClearBuffer)
                {
                    if(win.dataViewPage.spChat != null)
                    {
                        win.dataViewPage.spChat.Close();
                    }
                    win.showDataViewPage();
                } else
                {
                    win.dataViewPage.spChat.ymlCfg = this.cfg;
                    win.dataViewPage.spChat.si = this.cfg.SerialCfg;
                    
                    win.dataViewPage.redraw(true);
                }
                // Reading is only allowed once a port is named and the baud rate is nonzero.
                if(String.IsNullOrEmpty(cfg.SerialCfg.PortName) || cfg.SerialCfg.BaudRate == 0)
                {
                    win.dataViewPage.btnReadSerial.IsEnabled = false;
                } else
                {
                    win.dataViewPage.btnReadSerial.IsEnabled = true;
                }
            }
            return true;
        }

        /// <summary>
        /// The window closes only after a successful save; on failure the form stays open for
        /// correction.
        /// </summary>
        private void saveButton_click(object sender, RoutedEventArgs e)
        {
            if(this.saveCfg())
            {
                this.Close();
                MainWindow win = (MainWindow)System.Windows.Application.Current.MainWindow;
                win.Focus();
            }
        }

        private void dataGrid_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            
            DependencyObject i;
            // Walks up the visual tree from the clicked element until it reaches the enclosing
            // DataGridCell, or null when the click was outside any cell.
            for (i = (DependencyObject)e.OriginalSource;
                i != null && !(i is DataGridCell);
                i = System.Windows.Media.VisualTreeHelper.GetParent(i)) ;

            if (i == null)
                return;

            // click 'color' column to change color
            if ((i as DataGridCell).Column.Header.ToString() != "颜色")
                return;

            // Continues up to the DataGridRow so its index can be used as the index into Data.
            while (i != null && !(i is DataGridRow))
                i = System.Windows.Media.VisualTreeHelper.GetParent(i);

            DataGridRow row = i as DataGridRow;
            if (row == null)
                return;

            int rowID = row.GetIndex();
            System.Windows.Media.Color color;

            if (ColorPickerWindow.ShowDialog(out color, ColorPickerWPF.Code.ColorPickerDialogOptions.None, null))
            {
                // Stores the chosen color as WPF's Color.ToString text, which is "#AARRGGBB".
                this.Data[rowID].Color = color.ToString();
            }
        }

        /// <summary>
        /// Sets a tooltip that estimates how many points fit in half of system memory at 8 bytes
        /// per value, split across the enabled channels, in millions. For example, 16 GiB with 2
        /// channels gives 17179869184 / 2 / 8 / 1024 / 1024 / 2 = 512.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 计算 可存数据点数量
            long mem = ChannelCfgYamlFile.GetSystemMemory();
            int  enabledChannel = 0;
            for (int i = 0; i < SystemCfg.MaxChannel; i++)
            {
                if (Data[i].Enabled)
                    enabledChannel++;
            }
            // Counts zero enabled channels as one, so the division by the channel count cannot be
            // by zero.
            if (enabledChannel == 0)
                enabledChannel = 1;
            
            this.bufferedPoints.ToolTip = String.Format("总内存 {0}MB, 若用一半, 对{1}通道, 可设{2}M个数据", mem / 1024 / 1024, enabledChannel, mem / 2 / (64/8) / 1024 / 1024 / enabledChannel);
        }

        /// <summary>
        /// Puts a byte-count cell into edit mode as soon as it is selected, so one click opens its
        /// editor; other columns keep the default behavior.
        /// </summary>
        private void DataGridCell_Selected(object sender, RoutedEventArgs e)
        {
            if( e.OriginalSource.GetType() != typeof(DataGridCell) )
            {
                return;
            }
            if ( ((DataGridCell)e.OriginalSource).Column.Header.ToString() != "字节数")
            {
                return;
            }

            // 字节数，强制进入编辑状态。!!!
            ((DataGrid)sender).BeginEdit(e);
            return;
        }
    }
}
