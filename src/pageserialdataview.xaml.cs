/*
 * Plots buffered serial-port data on mainCanvas, drawing one polyline per channel along with
 * draggable per-channel handle buttons, dashed grid lines, tick labels, value labels and red
 * crosses at samples flagged as bad frame heads. Samples come from spChat. The read offset of its
 * series and its TimeList is set through setXCircularList. The sliders, drag-zoom and Ctrl+wheel
 * change xPage, xOffset and XScale and then call redraw or UpdatePolylines. redraw(clearAll: true)
 * wipes the canvas and rebuilds the axes, handle buttons and channel checkboxes before
 * drawDataLines regenerates each curve through GetPolylinePoints. That method also fills
 * polylineValueDict and RedCrossPointDict, which later label and cross drawing read. Per-channel
 * drawing is positioned from the channel's handle-button top, and setBasicData must run first
 * because it builds the dictionaries that the other methods index by channel ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using ColorPickerWPF;
using log4net;

namespace BranoNia
{
    /// <summary>
    /// PageSerialDataView.xaml 的交互逻辑
    /// </summary>
    public partial class PageSerialDataView : Page
    {
        public log4net.ILog log = log4net.LogManager.GetLogger("PageSerialDataView");

        /// <summary>
        /// Dashed grid lines and tick labels currently on the canvas; they are kept so the next
        /// axis redraw can remove exactly these elements before adding new ones.
        /// </summary>
        List<MyDashedLine> hDashedLines = new List<MyDashedLine>();
        List<MyDashedLine> vDashedLines = new List<MyDashedLine>();
        List<Label> yTickLabels = new List<Label>();
        List<Label> xTickLabels = new List<Label>();

        /// <summary>
        /// Non-null once the X axis has been drawn; drawXAxis treats it as the sign that old ticks,
        /// vertical lines and the mode button must be removed first, and redraw(clearAll) resets it
        /// to null after clearing all children.
        /// </summary>
        private System.Windows.Shapes.Path xaxis_path;
        /// <summary>
        /// When false the X ticks count samples; when true they show either the time list or the
        /// XAsChannel values, and GetPolylinePoints places points by those values instead of by
        /// index.
        /// </summary>
        private bool xTickShowTime;
        /// <summary>
        /// Stroke thickness of every polyline, set from the combo box as index plus one; ellipse
        /// size in drawEllipses scales with it.
        /// </summary>
        private int polylineWidth = 1;
        /// <summary>
        /// Samples per horizontal pixel: one screen shows XMaxPoints * XScale samples, and sample i
        /// is drawn at x = i / XScale. On 800 pixels, 2 shows 1600 samples and 0.25 shows 200
        /// samples spaced four pixels apart.
        /// </summary>
        public double XScale = 1;

        /// <summary>
        /// When true, the mouse wheel and the Y scale box change every checked channel's YScaleDict
        /// entry; otherwise they change only the selected channel's entry.
        /// </summary>
        public bool YScaleOnAllChannels { get; set; }

        /// <summary>
        /// True pins the Y baseline at zero (symmetric around 0 for signed channels, 0 at the
        /// bottom for unsigned ones); false centres each curve on the midpoint of its visible min
        /// and max.
        /// </summary>
        public bool YBaseLineFix0 { get; set; } = true;
        /// <summary>
        /// When false, setXCircularList moves only the selected channel's read offset, so one curve
        /// can be shifted against the others; starting a serial read forces it back to true.
        /// </summary>
        public bool XShiftAllChannels { get; set; } = true;
        public bool SplitScreenWhenReading { get; set; }

        /// <summary>
        /// Time in seconds of the last Ctrl+wheel event, or -1 before the first; wheelOnX uses it
        /// to drop events closer together than 0.1 s.
        /// </summary>
        private double lastXWheelTime = -1;
        private MyDashedLine hLineAtMouse, vLineAtMouse;

        /// <summary>
        /// Mouse Y, button top and polyline top captured when a handle-button drag starts; each
        /// later move offsets the button and the polyline by the same delta from these.
        /// </summary>
        double btnTop = -1;
        double mouseTop = -1;
        double lineTop = -1;
        /// <summary>
        /// Curves use 95% of their channel height; the Y tick labels divide by the same factor.
        /// </summary>
        private double yHeightAdjust = 0.95;
        Point startPos = new Point();
        private bool mouseDraggingOnCanvas;
        Rectangle mouseRect;

        private VisualCollection visuals;

        /// <summary>
        /// BufferedPoints is the configured sample capacity handed to SerialPortChat; XMaxPoints
        /// and YMaxPoints are the canvas width and height in whole pixels, re-read whenever the
        /// canvas size changes.
        /// </summary>
        public int BufferedPoints;
        public int XMaxPoints;
        public int YMaxPoints;
        /// <summary>
        /// Vertical zoom per channel ID, starting at 1; it multiplies the channel height used to
        /// map values to pixels.
        /// </summary>
        public Dictionary<int, double> YScaleDict;

        public SerialPortChat spChat;
        public bool DataWasImported = false;

        /// <summary>
        /// ID of the channel whose handle button was last clicked or dragged, or -1 when none is;
        /// the Y ticks, the Y scale box and single-channel shifts follow it.
        /// </summary>
        int iChannelSelected = -1;
        /// <summary>
        /// Handle buttons keyed by channel ID, together with their names and first top positions;
        /// the click and move handlers find the channel of the sending button through the name
        /// dictionary.
        /// </summary>
        Dictionary<int, Button> handleButtons = new Dictionary<int, Button>();
        Dictionary<int, String> handleButtonNames = new Dictionary<int, String>();
        Dictionary<int, int> handleButtonOriginTop = new Dictionary<int, int>();

        /// <summary>
        /// Set on the first mouse move with the left button down over a handle button, and cleared
        /// on the first move after release.
        /// </summary>
        bool moving = false;
        Dictionary<int, Polyline> polylines = new Dictionary<int, Polyline>();
        /// <summary>
        /// Raw sample value behind each polyline vertex, in the same order as the points, so a
        /// vertex index gives the value to print.
        /// </summary>
        Dictionary<int, List<long>> polylineValueDict = new Dictionary<int, List<long>>();
        private Label pointValueLabel;

        private bool mouseOnPolyline;

        /// <summary>
        /// IDs of the channels shown, kept sorted; their order fixes each channel's vertical slot,
        /// and their count divides the canvas height.
        /// </summary>
        public List<int> ChannelsIdChecked = new List<int>();

        /// <summary>
        /// Bad-frame-head times inside the current screen, the matching vertex positions per
        /// channel, and the RedCross shapes drawn at those positions.
        /// </summary>
        private List<long> RedCrossTimeList;
        private Dictionary<int, List<RedCross>> RedCrossDict;
        private Dictionary<int, List<Point>> RedCrossPointDict;

        /// <summary>
        /// Ellipses and value labels per channel; setBasicData keys these by list index 0..Count-1
        /// rather than by channel ID.
        /// </summary>
        private Dictionary<int, List<Ellipse>> ellipses;
        private Dictionary<int, List<TextBlock>> ellipseLabels;
        /// <summary>
        /// Sets the page as its own DataContext so that bindings on the page resolve against its
        /// public properties.
        /// </summary>
        public PageSerialDataView()
        {
            InitializeComponent();
            this.DataContext = this;
            visuals = new VisualCollection(this);
        }

        /// <summary>
        /// Reads the channel configuration and the canvas size, then rebuilds the per-channel
        /// state, with all channels checked, Y scale 1 and empty red-cross lists. It must run after
        /// layout has given mainCanvas a size, because the slider limits come from ActualWidth: for
        /// 100000 buffered points on an 800-pixel canvas, the page slider runs 0..125 and the begin
        /// slider 0..799.
        /// </summary>
        public void setBasicData()
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            XMaxPoints = (int)mainCanvas.ActualWidth;
            YMaxPoints = (int)mainCanvas.ActualHeight;
            BufferedPoints = cfg.BufferedPoints;
            slider_xbegin.Maximum = XMaxPoints - 1;
            slider_xpage.Maximum = BufferedPoints / XMaxPoints;
            

            ChannelsIdChecked.Clear();

            RedCrossDict = new Dictionary<int, List<RedCross>>();
            RedCrossPointDict = new Dictionary<int, List<Point>>();
            YScaleDict = new Dictionary<int, double>();
            // Channel IDs serve as keys here and later as indexes into ChannelList and
            // DataSeriesList, so the code relies on each ID equalling its list position.
            foreach (var chan in cfg.ChannelList)
            {
                ChannelsIdChecked.Add(chan.ID);
                YScaleDict[chan.ID] = 1;

                RedCrossDict[chan.ID] = new List<RedCross>();
                RedCrossPointDict[chan.ID] = new List<Point>();
            }

            ellipses = new Dictionary<int, List<Ellipse>>();
            for (int iChan=0; iChan < cfg.ChannelList.Count; iChan++)
            {
                ellipses[iChan] = new List<Ellipse>();
            }

            ellipseLabels = new Dictionary<int, List<TextBlock>>();
            for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
            {
                ellipseLabels[iChan] = new List<TextBlock>();
            }
            mainCanvas.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cfg.CanvasBackground));
            canvasBackgroundPicker.Background = mainCanvas.Background;

            // Without a port name or a baud rate there is nothing to connect to, so reading stays
            // disabled.
            if (String.IsNullOrEmpty(cfg.SerialCfg.PortName) || cfg.SerialCfg.BaudRate == 0)
            {
                btnReadSerial.IsEnabled = false;
            }

            // Slider Delay and Interval are the repeat timings in milliseconds used while a slider
            // track is held down; they limit how often the ValueChanged handlers redraw.
            slider_xpage.Interval = 100;
            slider_xbegin.Interval = 100;
            slider_xpage.Delay = 100;
            slider_xbegin.Delay = 100;
        }

        /// <summary>
        /// Order matters: setBasicData builds the dictionaries; the SerialPortChat must exist
        /// before redraw, because drawXAxis stops early while spChat is null; and command-line
        /// arguments run only after the page is drawn.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            setBasicData();

            spChat = new SerialPortChat(BufferedPoints);

            redraw(clearAll: true);

            ((MainWindow)Application.Current.MainWindow).executeCmdLineArgs();
        }

        private void DrawGuideLines()
        {
            mainCanvas.Children.Add(newLine(0, 50, 0, 150, Brushes.Red));
            mainCanvas.Children.Add(newLine(100, 0, 200, 200, Brushes.Green));
        }

        private Line newLine(double x1, double y1, double x2, double y2, Brush brush)
        {
            Line line = new Line
            {
                X1 = x1,
                X2 = x2,
                Y1 = y1,
                Y2 = y2,
                StrokeThickness = 1,
                Stroke = brush
            };
            line.StrokeDashArray = new DoubleCollection { 5, 5, 1, 5 };
            line.SnapsToDevicePixels = true;
            line.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
            return line;
        }

        private void SerialCmd_click(object sender, RoutedEventArgs e)
        {
            WinSerialCmd win = new WinSerialCmd
            {
                Top = Application.Current.MainWindow.Top + 200,
                Left = Application.Current.MainWindow.Left + 200,
                BorderThickness = new Thickness(1)
            };
            win.Show();
        }

        /// <summary>
        /// Rebuilds the bottom X axis, the vertical dashed grid lines and their tick labels,
        /// removing the old elements first. Tick labels show sample numbers, time divided by 1000,
        /// or XAsChannel values, matching the placement that GetPolylinePoints uses in the same
        /// mode.
        /// </summary>
        private void drawXAxis()
        {
            LineGeometry geometry = new LineGeometry(new Point(0, 0), new Point(XMaxPoints, 0));

            if (xaxis_path != null)
            {
                mainCanvas.Children.Remove(xaxis_path);
                foreach (Label label in xTickLabels)
                {
                    mainCanvas.Children.Remove(label);
                }
                xTickLabels.Clear();

                foreach (MyDashedLine line in vDashedLines)
                {
                    mainCanvas.Children.Remove(line);
                }
                vDashedLines.Clear();

                if (btnXSwitchPointsOrTime != null)
                {
                    mainCanvas.Children.Remove(btnXSwitchPointsOrTime);
                }
            }

            //绘制X轴
            xaxis_path = new System.Windows.Shapes.Path()
            {
                StrokeThickness = 1,
                Stroke = Brushes.Black,
                Data = geometry
            };
            mainCanvas.Children.Add(xaxis_path);
            
            // The axis sits on the bottom row of pixels; the tick code below needs spChat, so
            // before spChat exists only the line is drawn.
            Canvas.SetTop(xaxis_path, YMaxPoints - 1);
            if (this.spChat == null)
                return;

            //绘制虚线框标注
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            CircularList<long> lstX = spChat.TimeList;
            long maxX = 0, minX = 0, offsetX = 0;
            // XAsChannel selects a data channel to serve as the X values; any out-of-range value,
            // such as a negative one, keeps the time list. offsetX is the inclusive range, so
            // values 100..899 give 800.
            if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
            {
                lstX = spChat.DataSeriesList[cfg.XAsChannel];
                var arr = getDataMaxMin(cfg.XAsChannel);
                maxX = arr[0];
                minX = arr[1];
            }
            offsetX = maxX - minX + 1;


            // Visible sample count: the samples left after the read offset, capped at one screen
            // of XMaxPoints * XScale.
            int count = Math.Min(lstX.Count - lstX.iOffset, (int)(XMaxPoints * XScale));


            long deltaTime = 0;
            if (count > 0)
            {
                deltaTime = (lstX.OffsetGet(count - 1) - lstX.OffsetGet(0)) + 1;
            }
            // Ten ticks by default, one every tenth of the width. In sample mode with fewer than
            // 20 samples on screen there is one tick per sample instead: 800 pixels at XScale 0.01
            // show 8 samples, so the step is 800 / 8.001, about 100 pixels, giving 8 ticks. The
            // 0.001 keeps the divisor above zero.
            double tickStep = XMaxPoints / 10.0;
            if (XMaxPoints * XScale < 20 && !xTickShowTime)
            {
                tickStep = XMaxPoints / Math.Min(XMaxPoints * XScale + 0.001, 20.0);
            }
            for (double xx = tickStep; xx <= XMaxPoints; xx += tickStep)
            {
                MyDashedLine dashedLine = new MyDashedLine(new Point(0, 0), new Point(0, YMaxPoints), "", 1);
                mainCanvas.Children.Add(dashedLine);
                vDashedLines.Add(dashedLine);
                Canvas.SetTop(dashedLine, 0);
                Canvas.SetLeft(dashedLine, xx);

                Label xTickLabel = new Label
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Content = "",
                };

                if (xTickShowTime)
                {
                    if (count > 0)
                    {
                        if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
                        {
                            // Linear interpolation over the X channel's range: with min 100,
                            // offsetX 800 and a width of 800, the tick at x 80 reads 180.
                            xTickLabel.Content = ((int)(xx * offsetX / XMaxPoints) + minX).ToString();
                        }
                        else
                        {
                            // The time at this tick is the first visible time plus the fraction xx
                            // / width of deltaTime, divided by 1000 and printed with one decimal.
                            xTickLabel.Content = ((spChat.TimeList.OffsetGet(0) + xx * deltaTime / XMaxPoints) / 1000).ToString("F1");
                        }

                    }
                }
                else
                {
                    // Sample number at this tick: pixels times samples per pixel, plus the
                    // absolute start xPage * XMaxPoints + xOffset. At XScale 2 on page 1 of an
                    // 800-pixel canvas with offset 0, the tick at x 80 reads 160 + 800 = 960.
                    xTickLabel.Content = ((int)(xx * XScale) + XMaxPoints * xPage + xOffset).ToString();
                }
                
                xTickLabels.Add(xTickLabel);
                mainCanvas.Children.Add(xTickLabel);

                Canvas.SetTop(xTickLabel, mainCanvas.ActualHeight - 15);
                Canvas.SetLeft(xTickLabel, xx);
            }

            showXSwitchPointsOrTimeButton();
        }

        /// <summary>
        /// Sets the mode button text from xTickShowTime and XAsChannel: channel number, time or
        /// sample count.
        /// </summary>
        private void showXSwitchPointsOrTimeButton()
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            if (xTickShowTime)
            {
                if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
                {
                    btnXSwitchPointsOrTime.Content = string.Format("X轴: 通道{0}", cfg.XAsChannel);
                }
                else
                {
                    btnXSwitchPointsOrTime.Content = "X轴: 时间(毫秒)";
                }
            }
            else
            {
                btnXSwitchPointsOrTime.Content = "X轴: 数据个数";
            }
        }

        private void drawYAxisLine()
        {
            LineGeometry yAxGeometry = new LineGeometry(new Point(0, 0), new Point(0, YMaxPoints));

            var yAxisPath = new System.Windows.Shapes.Path()
            {
                StrokeThickness = 1,
                Stroke = Brushes.Black,
                Data = yAxGeometry
            };
            mainCanvas.Children.Add(yAxisPath);
            Canvas.SetTop(yAxisPath, mainCanvas.ActualHeight - YMaxPoints);
        }

        private void cleanYGuideLinesAndYTicks()
        {
            foreach (var hLine in hDashedLines)
            {
                mainCanvas.Children.Remove(hLine);
            }
            foreach (var label in yTickLabels)
            {
                mainCanvas.Children.Remove(label);
            }
            hDashedLines.Clear();
            yTickLabels.Clear();
        }

        /// <summary>
        /// Draws horizontal dashed lines and Y tick labels for one channel, positioned from the top
        /// of its handle button, after clearing the previous set so only one channel's ticks show
        /// at a time. It applies the same max, min, avg and offset rules as GetPolylinePoints, so
        /// the labels follow the drawn curve's scale. It needs at least one checked channel,
        /// because getEachChannelHeight divides by that count.
        /// </summary>
        private void drawHLineAndYTicks(Button srcBtn, int iChan)
        {
            cleanYGuideLinesAndYTicks();

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            double eachChannelHeight = getEachChannelHeight() * YScaleDict[iChan];
            long[] maxMin = getDataMaxMin(iChan);
            long max = maxMin[0];
            long min = maxMin[1];
            long offset = max - min;
            double avg = (max + min) / 2.0;
            // Baseline rules: a signed channel with max 300 and min -500 becomes ±500 around 0
            // with a range of 1000; an unsigned channel gets min 0 and a range equal to max.
            if (YBaseLineFix0)
            {
                if (cfg.ChannelList[iChan].HasSign)
                {
                    max = Math.Max(Math.Abs(max), Math.Abs(min));
                    min = -max;
                    avg = 0;
                    offset = max * 2;
                }
                else
                {
                    min = 0;
                    offset = max;
                    avg = max / 2.0;
                }
            }

            // A flat signal gives a range of 0; setting it to 1 keeps the label formulas from
            // dividing by zero.
            if (offset == 0)
            {
                offset = 1;
            }

            var step = 50;
            if (offset == 0)
            {
                step = YMaxPoints;
            }
            // Tick positions are counted in pixels upward from the button top, which is the
            // vertical centre of the channel's curve.
            int srcTop = (int)Canvas.GetTop(srcBtn);

            // Unsigned channels start half a channel below the button, where value 0 sits; with a
            // channel height of 200, the first line is 100 pixels below the button and is drawn
            // thick in the baseline colour.
            int y_raw_start = -(int)(eachChannelHeight / 2);
            if (cfg.ChannelList[iChan].HasSign)
            {
                // Signed channels start at the canvas bottom, rounded toward zero to a multiple of
                // 50. For a button at 250 on a 600-pixel canvas this gives -350, so the lines run
                // from the bottom up to the top, and the i == 0 line through the button is the
                // baseline.
                y_raw_start = (srcTop - YMaxPoints) / step * step;
            }


            for (int i = y_raw_start; i <= srcTop; i += step)
            {
                MyDashedLine dashedLine;
                if ((cfg.ChannelList[iChan].HasSign && i == 0) || (!cfg.ChannelList[iChan].HasSign && i == y_raw_start))
                {
                    dashedLine = new MyDashedLine(new Point(0, 0), new Point(XMaxPoints, 0), cfg.YBaseLineColor, 2);
                }
                else
                {
                    dashedLine = new MyDashedLine(new Point(0, 0), new Point(XMaxPoints, 0), "", 1);
                }



                string yTickLabelContent = "";
                if (cfg.ChannelList[iChan].HasSign)
                {
                    // Signed label: the value at the centre plus this pixel offset scaled by range
                    // per channel height, divided by the 0.95 factor.
                    yTickLabelContent = ((int)(avg + (offset * i / eachChannelHeight) / yHeightAdjust)).ToString("D");
                }
                else
                {
                    yTickLabelContent = ((int)(max * (i - y_raw_start) / eachChannelHeight / yHeightAdjust)).ToString("D");
                }

                mainCanvas.Children.Add(dashedLine);

                // Canvas Y grows downward, so a positive i places the line above the button top.
                Canvas.SetTop(dashedLine, srcTop - i);

                Canvas.SetLeft(dashedLine, 0);
                hDashedLines.Add(dashedLine);
                Label yTickLlabel = new Label
                {
                    Content = yTickLabelContent,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                mainCanvas.Children.Add(yTickLlabel);
                Canvas.SetTop(yTickLlabel, Canvas.GetTop(srcBtn) - i - 5);
                Canvas.SetLeft(yTickLlabel, 0);
                yTickLabels.Add(yTickLlabel);
            }
        }

        /// <summary>
        /// Toggles between the sample-count axis and the time or channel axis and redraws
        /// everything, because point placement in GetPolylinePoints changes with the mode.
        /// </summary>
        private void btnXSwitchPointsOrTime_click(object sender, RoutedEventArgs e)
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            xTickShowTime = !xTickShowTime;

            if (xTickShowTime)
            {
                if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
                {
                    btnXSwitchPointsOrTime.Content = string.Format("X轴: 通道{0}", cfg.XAsChannel);
                }
                else
                {
                    btnXSwitchPointsOrTime.Content = "X轴: 时间(毫秒)";
                }
            }
            else
            {
                btnXSwitchPointsOrTime.Content = "X轴: 数据个数";
            }

            redraw(clearAll: true);
        }

        /// <summary>
        /// Keeps both lines in fields so OnMouseLeaveAtPolyline can remove them; they use the
        /// polyline's brush text as their colour.
        /// </summary>
        private void drawCrossLinesAtMouse(Polyline pLine, Point curPos)
        {
            hLineAtMouse = new MyDashedLine(new Point(0, curPos.Y), new Point(XMaxPoints, curPos.Y), pLine.Stroke.ToString(), 1);
            vLineAtMouse = new MyDashedLine(new Point(curPos.X, 0), new Point(curPos.X, YMaxPoints), pLine.Stroke.ToString(), 1);

            mainCanvas.Children.Add(hLineAtMouse);
            mainCanvas.Children.Add(vLineAtMouse);
        }


        /// <summary>
        /// Mouse moves on the canvas drive drag-zoom. With the left button up, any drag in progress
        /// finishes here. With it down, the first move records the start point, and later moves
        /// stretch the red rectangle between the start and the current point.
        /// </summary>
        private void Canvas_MouseDragZoom(object sender, MouseEventArgs e)
        {
            if (spChat.DataSeriesList.Count == 0 || spChat.DataSeriesList[0].Count == 0)
            {
                return;
            }

            Control control = sender as Control;

            Point currentPos = e.GetPosition(mainCanvas);

            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                drawZoomedView(currentPos.X);
                return;
            }

            //shortcut for the next drag
            if (control != null)
            {
                // Capturing keeps move events coming to the sender even when the pointer leaves
                // it, so the rectangle keeps following.
                e.MouseDevice.Capture(control);
            }

            if (!mouseDraggingOnCanvas)
            {
                makeNewRect(e);
            }
            else
            {
                if (mouseRect == null)
                {
                    mouseRect = new Rectangle()
                    {
                        Stroke = Brushes.Red,
                        StrokeThickness = 1,
                    };
                    mainCanvas.Children.Add(mouseRect);
                }
                mouseRect.Width = Math.Max(0, Math.Abs(currentPos.X - startPos.X));
                mouseRect.Height = Math.Max(0, Math.Abs(currentPos.Y - startPos.Y));
                Canvas.SetLeft(mouseRect, Math.Min(currentPos.X, startPos.X));
                Canvas.SetTop(mouseRect, Math.Min(currentPos.Y, startPos.Y));
            }
        }

        /// <summary>
        /// Mouse-up ends the drag at the release point through the same path as a move with the
        /// button up.
        /// </summary>
        private void Canvas_MouseDragLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point currentPos = e.GetPosition(mainCanvas);

            drawZoomedView(currentPos.X);
        }

        /// <summary>
        /// Ends a drag: releases mouse capture, removes the rectangle and, unless the drag spanned
        /// fewer than 40 pixels horizontally, rescales X from the drag width. Only the horizontal
        /// extent matters; the rectangle's height is ignored.
        /// </summary>
        private void drawZoomedView(double currentX)
        {
            if (spChat.DataSeriesList.Count == 0 || spChat.DataSeriesList[0].Count == 0)
            {
                return;
            }

            if (mouseDraggingOnCanvas)
            {
                Mouse.Capture(null);
            }

            if (mouseDraggingOnCanvas)
            {
                mouseDraggingOnCanvas = false;
                mainCanvas.Children.Remove(mouseRect);
                mouseRect = null;

                if (Math.Abs(currentX - startPos.X) < 40)
                {
                    //很短的拖动区域，忽略掉。避免误拖动导致紧张。
                    return;
                }

                resetXScaleAndReDraw(currentX);
            }
        }

        /// <summary>
        /// Turns a horizontal drag into a new XScale and start offset. Dragging right zooms in so
        /// the selected width fills the screen; dragging left zooms out by the inverse ratio. With
        /// 800 pixels at XScale 1, dragging right from 100 to 300 gives 200/800 = 0.25 and moves
        /// the start 100 samples forward, so the 200 selected samples fill the screen. Dragging
        /// left over 200 pixels gives 1 / 0.25 = 4.
        /// </summary>
        private void resetXScaleAndReDraw(double curX)
        {
            // Absolute index of the first visible sample before the change.
            int originOffset = xPage * XMaxPoints + xOffset;

            int newOffset = 0;

            double dragX = curX - startPos.X;

            CircularList<long> lstX = spChat.DataSeriesList[0];
            if (lstX.Count == 0)
            {
                return;
            }

            var oldXScale = this.XScale;

            if (dragX == 0) {
                return;
            }
            if (dragX < 0)
            {
                XScale /= Math.Abs(dragX) / XMaxPoints;
            }
            else
            {
                XScale *= dragX/ XMaxPoints;
            }


            // Snapping: above 1.8 the value is rounded to a whole number (2.5 becomes 2, 2.7
            // becomes 3), between 0.85 and 1.8 it becomes 1, and it never goes below 0.001. The
            // stride loop in GetPolylinePoints steps by (int)XScale, so whole values above 1 lose
            // nothing to truncation.
            if (this.XScale > 1.8)
            {
                this.XScale = (int)(this.XScale + 0.3);
            }
            else if (this.XScale > 0.85)
            {
                this.XScale = 1;
            }
            else if (this.XScale < 0.001)
            {
                this.XScale = 0.001;
            }


            // Caps the zoom-out at all samples on one screen, and keeps at least three samples on
            // screen when zooming in: 3 / 800 = 0.00375 on an 800-pixel canvas.
            if (this.XScale >= lstX.Count * 1.0 / XMaxPoints)
            {
                this.XScale = lstX.Count * 1.0 / XMaxPoints;
            }
            else if (this.XScale < 3.0 / XMaxPoints)
            {
                this.XScale = 3.0 / XMaxPoints;
            }



            // The new start is measured with the old samples-per-pixel: the drag's left end when
            // zooming in, the mouse-up point when zooming out, floored at 0.
            if (dragX > 0)
            {
                newOffset = originOffset + (int)(startPos.X * oldXScale);
            }
            else
            {
                newOffset = originOffset + (int)(curX * oldXScale);
                if (newOffset < 0)
                {
                    newOffset = 0;
                }
            }

            // When every sample fits on one screen, the view starts at sample 0.
            if (this.XScale >= lstX.Count * 1.0 / XMaxPoints)
            {
                newOffset = 0;
            }

            // showXPageXBegin moves the sliders, and their ValueChanged handlers update the read
            // offsets.
            showXPageXBegin(newOffset);
            xScaleTextBox.Text = (XScale).ToString("F3");
            redraw();
        }

        /// <summary>
        /// Starts a drag at the pointer; a press left of the canvas origin, where the handle
        /// buttons sit, begins no drag.
        /// </summary>
        private void makeNewRect(MouseEventArgs e)
        {
            startPos = e.GetPosition(mainCanvas);
            if (startPos.X < 0)
            {
                return;
            }
            mouseDraggingOnCanvas = true;
            mouseRect = new Rectangle()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 1,
            };
            Canvas.SetLeft(mouseRect, startPos.X);
            Canvas.SetTop(mouseRect, startPos.Y);
            mainCanvas.Children.Add(mouseRect);
        }

        /// <summary>
        /// Moving the begin slider changes the start within the current page. If the canvas width
        /// has changed, everything resets to the first sample instead. A start beyond the data is
        /// pulled back to the last sample: with 5000 samples, page 6 of 800 pixels and a request of
        /// 300, the start becomes 5000 - 4800 - 1 = 199.
        /// </summary>
        private void slider_xbegin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            e.Handled = true;
            if (XMaxPoints != (int)this.mainCanvas.ActualWidth)
            {
                XMaxPoints = (int)this.mainCanvas.ActualWidth;
                resetXPageXBeginCircularList();
                redraw();
                return;
            }

            if ((int)e.NewValue + XMaxPoints * (int)slider_xpage.Value >= spChat.DataSeriesList[0].Count)
            {  //实际数据的总数量会非常大: SplitScreenWhenReading==true
                //要设置的值，跨上了屏幕底线。参考Photoshop，它也会自动把滑块，放到底部。
                slider_xbegin.Value = Math.Max(0, spChat.DataSeriesList[0].Count - XMaxPoints * (int)slider_xpage.Value - 1);
                // Assigning Value raises ValueChanged again when the value changes; that nested
                // call takes the else branch, because the clamped start lies inside the data.
                xOffset = (int)slider_xbegin.Value;
            }
            else
            {
                xOffset = (int)e.NewValue;
                slider_xbegin.Value = xOffset;
            }


            // The absolute start passed to the series is page * width + begin.
            setXCircularList(xPage * XMaxPoints + xOffset);
            redraw();
        }

        /// <summary>
        /// Returns the view to sample 0 by zeroing page, begin and both sliders, then sets every
        /// read offset to 0.
        /// </summary>
        private void resetXPageXBeginCircularList()
        {
            xPage = 0;
            xOffset = 0;
            slider_xpage.Value = 0;
            slider_xbegin.Value = 0;
            setXCircularList(0);
        }

        /// <summary>
        /// Applies the absolute start to the read offsets: of every channel, or only of the
        /// selected one when XShiftAllChannels is false. The time list always moves, so the time
        /// axis and the red-cross matching follow the shifted position.
        /// </summary>
        private void setXCircularList(int numShift)
        {
            if (spChat != null)
            {
                ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
                for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
                {
                    if (XShiftAllChannels || iChan == iChannelSelected)
                    {
                        spChat.DataSeriesList[iChan].SetOffsetForGet(numShift);
                    }
                }
                spChat.TimeList.SetOffsetForGet(numShift);
            }
        }

        /// <summary>
        /// Paging jumps by whole canvas widths and resets the begin slider to 0. A page past the
        /// data is clamped to Count / XMaxPoints; for 5000 samples on 800 pixels that allows pages
        /// 0..6. Assigning the clamped value raises ValueChanged again, and that nested call does
        /// the redraw.
        /// </summary>
        private void slider_xpage_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            e.Handled = true;

            if (XMaxPoints != (int)this.mainCanvas.ActualWidth)
            {
                XMaxPoints = (int)this.mainCanvas.ActualWidth;
                resetXPageXBeginCircularList();
                redraw();
                return;
            }

            if ((int)e.NewValue > spChat.DataSeriesList[0].Count / XMaxPoints)
            {
                slider_xpage.Value = spChat.DataSeriesList[0].Count / XMaxPoints;
                slider_xbegin.Value = 0;
                setXCircularList((int)slider_xpage.Value * XMaxPoints);
                return;
            }

            xPage = (int)e.NewValue;
            xOffset = 0;
            slider_xpage.Value = xPage;
            slider_xbegin.Value = 0;

            setXCircularList(xPage * XMaxPoints);

            redraw();
        }

        /// <summary>
        /// Ctrl+wheel zooms X. A plain wheel zooms Y by 10% per event in the wheel direction, for
        /// all channels or only for the selected checked one; with no channel selected and
        /// YScaleOnAllChannels off, nothing changes.
        /// </summary>
        private void canvas_mouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                wheelOnX(sender, e);
                return;
            }

            const double sizeMulti = 1.1;

            if (YScaleOnAllChannels)
            {
                ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
                for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
                {
                    if (e.Delta > 0)
                    {
                        YScaleDict[iChan] *= sizeMulti;
                    }
                    else if (e.Delta < 0)
                    {
                        YScaleDict[iChan] /= sizeMulti;
                    }
                }
                // Ticks are redrawn only for a selected channel that is still checked, since
                // handleButtons holds only checked channels.
                if (iChannelSelected >= 0)
                {
                    if (ChannelsIdChecked.Contains(iChannelSelected))
                    {
                        yScaleTextBox.Text = YScaleDict[iChannelSelected].ToString("F3");
                        drawHLineAndYTicks(handleButtons[iChannelSelected], iChannelSelected);
                    }
                }
                UpdatePolylines();
            }
            else
            {
                if (iChannelSelected >= 0)
                {
                    if (ChannelsIdChecked.Contains(iChannelSelected))
                    {
                        if (e.Delta > 0)
                        {
                            YScaleDict[iChannelSelected] *= sizeMulti;
                        }
                        else if (e.Delta < 0)
                        {
                            YScaleDict[iChannelSelected] /= sizeMulti;
                        }
                        yScaleTextBox.Text = YScaleDict[iChannelSelected].ToString("F3");
                        drawHLineAndYTicks(handleButtons[iChannelSelected], iChannelSelected);
                        UpdatePolylines();
                    }
                }
            }
        }

        /// <summary>
        /// Seconds since 1970 by the local clock; only differences between calls are used.
        /// </summary>
        public double unixTime()
        {
            DateTime timeStamp = new DateTime(1970, 1, 1); //得到1970年的时间戳 

            return (DateTime.Now - timeStamp).TotalSeconds; //获取当前时间的时间戳并转换为Double类型 
        }

        /// <summary>
        /// Ctrl+wheel X zoom. Zooming in grows XScale by at least 1, or by 10% above 1 (1 to 2, 20
        /// to 22), and by 25% below 1 (0.5 to 0.625), truncating to whole values once above 1.
        /// Zooming out reverses this: 22 becomes 19 (22 - 2.2, truncated), values in (1, 2] drop to
        /// 1, and smaller values divide by 1.25 down to 0.001.
        /// </summary>
        private void wheelOnX(object sender, MouseWheelEventArgs e)
        {
            // An event within 0.1 s of the previous one is dropped and also restarts the window,
            // so continuous fast scrolling zooms again only after a 0.1 s pause.
            if (lastXWheelTime > 0 && unixTime() - lastXWheelTime < 0.1)
            {
                lastXWheelTime = unixTime();
                return;
            }
            lastXWheelTime = unixTime();

            if (e.Delta > 0)
            {
                if (XScale >= 1)
                {
                    XScale += Math.Max(1, XScale * 0.1);
                    XScale = (int)XScale;
                }
                else
                {
                    XScale *= 1.25;
                    if (XScale > 1)
                    {
                        XScale = (int)XScale;
                    }
                }
                // The upper limit is one more than the number of whole screens at XScale 1, so
                // 5000 samples on 800 pixels allow up to 7; reaching the limit also jumps the view
                // back to sample 0.
                int xMaxScale = spChat.DataSeriesList[0].Count / XMaxPoints + 1;
                if (XScale > xMaxScale)
                {
                    XScale = xMaxScale;
                    resetXPageXBeginCircularList();
                }
            }
            else if (e.Delta < 0)
            {
                if (XScale > 2)
                {
                    XScale -= Math.Max(1, XScale * 0.1);
                    XScale = (int)XScale;
                }
                else if (XScale > 1)
                {
                    XScale = 1;
                }
                else
                {
                    XScale /= 1.25;
                    if (XScale < 0.001)
                    {
                        XScale = 0.001;
                    }
                }
            }

            xScaleTextBox.Text = XScale.ToString("F3");
            redraw();
            drawXAxis();
        }

        /// <summary>
        /// Applies a typed X scale on Enter, clamped to 0.001 .. Count / width + 1. Only a
        /// FormatException is reported, and the typed value is kept without the whole-number
        /// snapping that drag and wheel zoom apply.
        /// </summary>
        private void setXScale_keydown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                try
                {
                    XScale = Convert.ToDouble(xScaleTextBox.Text);
                    int xMaxScale = spChat.DataSeriesList[0].Count / XMaxPoints + 1;
                    if (XScale > xMaxScale)
                    {
                        XScale = xMaxScale;
                    }
                    if (XScale <= 0.001)
                    {
                        XScale = 0.001;
                    }

                }
                catch (FormatException ee)
                {
                    MessageBox.Show(string.Format("格式不正确,{0}, 请重试。 详细错误：{1}", xScaleTextBox.Text, ee));
                    return;
                }

                UpdatePolylines();
            }
        }

        private void resetXScale_click(object sender, RoutedEventArgs e)
        {
            XScale = 1;

            xScaleTextBox.Text = "1";
            UpdatePolylines();
            drawXAxis();
        }

        private void setYScale_keydown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            double yScale = -1;
            try
            {
                yScale = Convert.ToDouble(this.yScaleTextBox.Text);
            }
            catch (FormatException ee)
            {
                MessageBox.Show(string.Format("格式不正确,{0}, 请重试。 详细错误：{1}", this.yScaleTextBox.Text, ee));
                return;
            }
            setYScale(yScale);

        }

        /// <summary>
        /// Sets the scale on every checked channel when YScaleOnAllChannels is on, otherwise only
        /// on the selected channel if it is checked; the condition reduces to checked and (all or
        /// selected). The selected channel's ticks are redrawn before the curves.
        /// </summary>
        private void setYScale(double newYScale)
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            for (int chanID = 0; chanID < cfg.ChannelList.Count; chanID++)
            {
                if (ChannelsIdChecked.Contains(chanID) && (YScaleOnAllChannels || iChannelSelected >= 0) && (YScaleOnAllChannels || chanID == iChannelSelected))
                {
                    YScaleDict[chanID] = newYScale;
                }
            }

            if (iChannelSelected >= 0)
            {
                drawHLineAndYTicks(handleButtons[iChannelSelected], iChannelSelected);

            }
            UpdatePolylines();
        }

        /// <summary>
        /// Reset applies only when a checked channel is selected, and it goes through setYScale, so
        /// with YScaleOnAllChannels on every checked channel returns to 1.
        /// </summary>
        private void resetYScale_click(object sender, RoutedEventArgs e)
        {
            if (iChannelSelected < 0)
            {
                return;
            }
            if (!ChannelsIdChecked.Contains(iChannelSelected))
            {
                return;
            }

            yScaleTextBox.Text = "1.0";

            setYScale(1);
        }

        /// <summary>
        /// Starting a read after an import first asks to discard the imported data; declining
        /// leaves everything as it is. On a successful connect the buttons switch to the reading
        /// state, and XShiftAllChannels is forced on with its toggle checked, so every series gets
        /// the same read offset.
        /// </summary>
        public void btnReadSerial_click(object sender, RoutedEventArgs e)
        {
            if (DataWasImported)
            {                
                if (MessageBox.Show("重新读取数据前，会删除之前导入的所有数据。你确定？", "请确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;                
                }
                clearAllData();
                redraw(clearAll: true);
                DataWasImported = false;
            }

            if (spChat.Connect())
            {
                btnReadSerial.IsEnabled = false;
                btnStopSerial.IsEnabled = true;
                btnCloseSerial.IsEnabled = true;

                this.XShiftAllChannels = true;
                this.btnXShiftAllChannels.IsChecked = true;
            }
        }

        /// <summary>
        /// Pauses reading, waits 300 ms on the calling thread, then redraws with a nonzero
        /// readRoundWithinInterval so the sliders jump to the last screen of data. Any exception is
        /// shown in a message box.
        /// </summary>
        private void btnStopSerial_click(object sender, RoutedEventArgs e)
        {
            try
            {
                pauseSerialAndGrayButtons();

                Thread.Sleep(300);
                UpdatePolylines(readRoundWithinInterval: 1);
            }
            catch (Exception ee)
            {
                MessageBox.Show("出错了，请把以下信息，发送给开发维护人员:\n" + ee.ToString());
            }
        }

        /// <summary>
        /// After a pause, Read stays available to resume and Close stays enabled.
        /// </summary>
        private void pauseSerialAndGrayButtons()
        {
            btnReadSerial.IsEnabled = true;
            btnStopSerial.IsEnabled = false;
            btnCloseSerial.IsEnabled = true;

            spChat.Pause();
        }

        private void btnCloseSerial_click(object sender, RoutedEventArgs e)
        {
            btnReadSerial.IsEnabled = true;
            btnStopSerial.IsEnabled = false;
            btnCloseSerial.IsEnabled = false;

            spChat.Close();
        }

        /// <summary>
        /// Applies the picked background at once and writes it to the project configuration file;
        /// cancelling the picker changes nothing.
        /// </summary>
        private void chooseCanvasBackground_click(object sender, RoutedEventArgs e)
        {
            Color defaultColor = new System.Windows.Media.Color();
            if (ColorPickerWindow.ShowDialog(out defaultColor))
            {
                // if chosen set default color of wpf color picker control to chosen color and set the colorPickerControlDefaultColor property which is used for painting
                canvasBackgroundPicker.Background = new SolidColorBrush(defaultColor);
                mainCanvas.Background = new SolidColorBrush(defaultColor);

                ChannelCfgYamlFile cfgFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
                ChannelCfg cfg = cfgFile.Load();
                cfg.CanvasBackground = defaultColor.ToString();
                cfgFile.Save(cfg);
            }
        }

        /// <summary>
        /// Shows the picked baseline colour on its picker and saves it to the project
        /// configuration; cancelling changes nothing.
        /// </summary>
        private void chooseYBaseLineColor_click(object sender, RoutedEventArgs e)
        {
            Color defaultColor = new System.Windows.Media.Color();
            if (ColorPickerWindow.ShowDialog(out defaultColor))
            {
                // if chosen set default color of wpf color picker control to chosen color and set the colorPickerControlDefaultColor property which is used for painting
                yBaseLineColorPicker.Background = new SolidColorBrush(defaultColor);

                ChannelCfgYamlFile cfgFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
                ChannelCfg cfg = cfgFile.Load();
                cfg.YBaseLineColor = defaultColor.ToString();
                cfgFile.Save(cfg);
            }
        }

        /// <summary>
        /// A resize invalidates every pixel-based position, so the limits are recomputed from the
        /// new size, the view returns to sample 0, and the page is rebuilt from scratch. The page
        /// limit uses integer division: 100000 points on 700 pixels allow pages 0..142.
        /// </summary>
        private void OnCanvasSizeChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            XMaxPoints = (int)this.mainCanvas.ActualWidth;
            YMaxPoints = (int)this.mainCanvas.ActualHeight;


            slider_xbegin.Maximum = XMaxPoints - 1;
            slider_xpage.Maximum = BufferedPoints / XMaxPoints;

            resetXPageXBeginCircularList();

            if (spChat != null)
            {
                if (spChat.DataSeriesList.Count > 0)
                {
                    setXCircularList(0);
                }
            }

            redraw(clearAll: true);
        }

        /// <summary>
        /// Combo index 0 means width 1, index 1 means width 2, and so on.
        /// </summary>
        private void onPolylineWidthChanged(object sender, RoutedEventArgs e)
        {
            polylineWidth = comboBoxPolylineWidth.SelectedIndex + 1;
            redraw();
        }

        private void resetAllHandleButtons_click(object sender, RoutedEventArgs e)
        {
            redraw(clearAll: true);
        }

        private void btnClearAllData_click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确信要删除所有数据?", "请确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            clearAllData();
            redraw(clearAll: true);
        }

        /// <summary>
        /// Empties every channel series, the time list and the bad-frame-head list, and resets the
        /// view to sample 0; the -1 values reset spChat's thread-start tick markers. Callers redraw
        /// afterwards.
        /// </summary>
        public void clearAllData()
        {
            {
                xPage = 0;
                xOffset = 0;
                slider_xpage.Value = 0;
                slider_xbegin.Value = 0;
            }

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
            {
                spChat.DataSeriesList[iChan].Clear();
            }
            spChat.TimeList.Clear();
            spChat.WrongFrameHeadTimeList.Clear();
            spChat.lastThreadStartTicks = -1;
            spChat.thisThreadStartTicks = -1;
        }

        private void xShiftTo0_click(object sender, RoutedEventArgs e)
        {
            resetXPageXBeginCircularList();
        }

        private void btnWrongFrameHeadCount_click(object sender, RoutedEventArgs e)
        {
            if (dataViewPage.spChat.WrongFrameHeadTimeList.Count == 0)
            {
                return;
            }

            MessageBox.Show("找帧首出错的时间(离第一个数据时间的微秒数): \n" + String.Join(", ", dataViewPage.spChat.WrongFrameHeadTimeList));
        }

        /// <summary>
        /// Flips the baseline mode, relabels the button and redraws from scratch; reselecting the
        /// channel restores its ticks, which the full redraw removed.
        /// </summary>
        private void btnYBaseLineFix0_click(object sender, RoutedEventArgs e)
        {
            if (YBaseLineFix0)
            {
                YBaseLineFix0 = false;
                btnYBaseLineFix0.Content = "Y基线: 中值";
            }
            else
            {
                YBaseLineFix0 = true;
                btnYBaseLineFix0.Content = "Y基线: 0";
            }

            redraw(clearAll: true);
            if (iChannelSelected >= 0)
            {
                selectOneChannel(iChannelSelected);
            }
        }

        /// <summary>
        /// The view start as a page of XMaxPoints samples plus an offset within that page; xPage *
        /// XMaxPoints + xOffset is the absolute index of the first visible sample.
        /// </summary>
        public int xPage { get; set; }
        public int xOffset { get; set; }


        private double getButtonTop(Control b)
        {
            return Canvas.GetTop(b);
        }

        /// <summary>
        /// Finds the channel of the clicked handle button by comparing its name against every
        /// stored name, then selects it; a name that is not found is logged and ignored.
        /// </summary>
        private void OnHandleButtonClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Control control = sender as Control;

            int iChan = -1;
            foreach (KeyValuePair<int, String> kv in this.handleButtonNames)
            {
                if (control.Name == kv.Value)
                {
                    iChan = kv.Key;
                }
            }

            if (iChan == -1)
            {
                log.Error("Unable to find button name: " + control.Name);

                return;
            }

            selectOneChannel(iChan);
        }

        /// <summary>
        /// Makes iChan the selected channel: fills the name and scale boxes, moves the sliders to
        /// this channel's read offset, shows forced value labels if that option is on, and draws
        /// its Y ticks. The channel must be checked, because its handle button is read from
        /// handleButtons.
        /// </summary>
        private void selectOneChannel(int iChan)
        {
            iChannelSelected = iChan;

            String channelName = "";
            foreach (Channel ch in ChannelCfgYamlFile.GetChannelCfg().ChannelList)
            {
                if (ch.ID == iChan)
                {
                    channelName = ch.Name;
                    break;
                }
            }
            this.xScaleTextBox.Text = XScale.ToString("F3");
            yScaleTextBox.Text = YScaleDict[iChan].ToString("F3");
            currentChannel.Text = channelName;

            // The sliders follow this channel's own read offset, which can differ from the other
            // channels' offsets after single-channel shifts.
            showXPageXBegin(spChat.DataSeriesList[iChan].iOffset);

            checkForceShowValueLabels(iChannelSelected);

            drawHLineAndYTicks(handleButtons[iChan], iChan);
        }

        /// <summary>
        /// Drag handler for a handle button, run as a small state machine on the moving flag. The
        /// first move with the left button down captures the mouse and records the pointer, button
        /// and curve tops. Later moves shift the button and the curve by the same delta, then
        /// redraw this channel's ticks and ellipses and every channel's red crosses. The first move
        /// after release ends the drag, re-reads the tops and selects the channel.
        /// </summary>
        private void OnMouseMoveAtHandleButton(object sender, MouseEventArgs e)
        {
            e.Handled = true;

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            Control control = sender as Control;

            int iChan = -1;
            foreach (KeyValuePair<int, String> kv in this.handleButtonNames)
            {
                if (control.Name == kv.Value)
                {
                    iChan = kv.Key;
                }
            }

            if (iChan == -1)
            {
                log.Error("Unable to find button name: " + control.Name);
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {                
                Mouse.Capture(null);
                if (moving)
                {
                    moving = false;
                    Point currentPos = e.GetPosition(mainCanvas);
                    mouseTop = currentPos.Y;
                    btnTop = getButtonTop(control);
                    lineTop = Canvas.GetTop(polylines[iChan]);

                    iChannelSelected = iChan;

                    xScaleTextBox.Text = XScale.ToString("F3");
                    yScaleTextBox.Text = YScaleDict[iChan].ToString("F3");

                    String channelName = "";
                    foreach (Channel ch in cfg.ChannelList)
                    {
                        if (ch.ID == iChan)
                        {
                            channelName = ch.Name;
                            break;
                        }
                    }

                    currentChannel.Text = channelName;
                }
                return;
            }

            e.MouseDevice.Capture(control);

            if (!moving)
            {
                Point currentPos = e.GetPosition(mainCanvas);
                mouseTop = currentPos.Y;
                btnTop = getButtonTop(control);
                lineTop = Canvas.GetTop(polylines[iChan]);

                moving = true;
                return;
            }

            // Moves outside the canvas height are ignored, so a button cannot be dragged off the
            // plot.
            Point currentPos1 = e.GetPosition(mainCanvas);
            double y = currentPos1.Y;
            if (y < 0 || y > YMaxPoints)
            {
                return;
            }
            // The delta is measured from the drag start, not from the previous move: with a button
            // top of 200 and a mouse start of 210, a mouse at 260 puts the button at 250.
            double deltaY = y - mouseTop;
            double originTop = handleButtonOriginTop[iChan];
            double newTop = btnTop + deltaY;
            double newLineTop = lineTop + deltaY;
            Canvas.SetTop(control, newTop);
            Canvas.SetTop(polylines[iChan], newLineTop);

            // Ellipses are cleared on all channels but redrawn only for this channel at its new
            // top.
            clearAllChannelEllipsesFromCanvas();
            this.drawHLineAndYTicks((Button)control, iChan);
            this.drawEllipses(iChan, polylines[iChan].Stroke.ToString(), polylines[iChan].Points, (int)newTop);
            drawAllChannelRedCross();
        }


        /// <summary>
        /// Central repaint. With clearAll, every canvas child is removed and the axis, handle
        /// buttons and channel checkboxes are rebuilt, putting each button back in its default
        /// slot; without it, existing buttons keep their dragged positions. Both paths then redraw
        /// the X axis and the curves and refresh the counters. The per-screen count gets +0.3 below
        /// XScale 1, so 800 * 0.2499 still reads 200.
        /// </summary>
        public void redraw(bool clearAll = false)
        {
            if (mainCanvas == null)
            {
                return;
            }

            if (clearAll)
            {
                if (mainCanvas.Children != null)
                {
                    mainCanvas.Children.Clear();
                    handleButtons.Clear();
                    handleButtonNames.Clear();
                    handleButtonOriginTop.Clear();

                    clearAllRedCrossDataAndUI();

                    // Null tells drawXAxis there is nothing left to remove, since Clear already
                    // took the old axis elements.
                    xaxis_path = null;
                }

                drawYAxisLine();
                drawAllHandleButtons();

                genAllChannelSelector();
            }

            drawXAxis();
            drawDataLines();

            if (spChat != null)
            {
                labelDataCount.Content = spChat.TimeList.Count.ToString();
                labelBufferedPoints.Content = spChat.BufferedPoints.ToString();
            }

            labelCanvasWidth.Content = ((int)mainCanvas.ActualWidth).ToString();
            if (XScale < 1)
            {
                labelDataCountPerScreen.Content = ((int)(mainCanvas.ActualWidth * XScale + 0.3)).ToString();
            }
            else
            {
                labelDataCountPerScreen.Content = ((int)(mainCanvas.ActualWidth * XScale)).ToString();
            }

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();            
            yBaseLineColorPicker.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cfg.YBaseLineColor));

            updateWrongFrameHeadCount();
        }

        private void updateWrongFrameHeadCount()
        {
            if (spChat != null)
            {
                btnWrongFrameHeadCount.Content = string.Format("异常数据: {0}", spChat.WrongFrameHeadTimeList.Count);
            }

            drawAllChannelRedCross();
        }

        /// <summary>
        /// Pixels per channel slot: the canvas height minus the space kept for value labels at the
        /// top, split evenly over the checked channels. It requires at least one checked channel,
        /// which drawAllHandleButtons and drawDataLines check before calling.
        /// </summary>
        private int getEachChannelHeight()
        {
            return ((int)this.mainCanvas.ActualHeight - SystemCfg.topCanvasSpaceForValueLabel) / this.ChannelsIdChecked.Count;
        }

        /// <summary>
        /// Builds one channel's polyline points for the visible window, relative to its
        /// handle-button top, or returns null for an empty series. Y maps the value's distance from
        /// avg onto the channel height times its Y scale times 0.95, pointing upward. X is the
        /// index divided by XScale, or in time or channel mode the value's position within the
        /// visible X range. Above one sample per pixel, only every (int)XScale-th sample is kept.
        /// The same pass fills polylineValueDict and RedCrossPointDict.
        /// </summary>
        private PointCollection GetPolylinePoints(int iChan)
        {
            CircularList<long> curDataList = spChat.DataSeriesList[iChan];
            if (curDataList.Count == 0)
            {
                return null;
            }


            this.polylineValueDict[iChan] = new List<long>();

            double xMaxPointsExt = this.mainCanvas.ActualWidth;

            // Truncated to whole pixels before the Y mapping.
            int eachChannelHeight = (int)(getEachChannelHeight() * YScaleDict[iChan]);

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            long[] maxMin = getDataMaxMin(iChan);
            long max = maxMin[0];
            long min = maxMin[1];
            long offset = max - min;
            double avg = (max + min)/2.0;
            // Same baseline rules as drawHLineAndYTicks, so the curve and its ticks agree on avg
            // and range.
            if (YBaseLineFix0) {
                if (cfg.ChannelList[iChan].HasSign)
                {
                    max = Math.Max(Math.Abs(max), Math.Abs(min));
                    min = -max;
                    avg = 0;
                    offset = max * 2;
                }
                else 
                {
                    min = 0;
                    offset = max;
                    avg = max / 2.0;
                }
            }

            if (offset == 0)
            {
                offset = 1;
            }

            PointCollection pp = new PointCollection();

            // Red-cross positions are rebuilt on every call, matched against RedCrossTimeList as
            // filled by getRedCrossTimeList.
            this.RedCrossPointDict[iChan].Clear();

            CircularList<long> lstX = spChat.TimeList;

            long maxX = 0, minX = 0, offsetX = 0;
            if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
            {
                lstX = spChat.DataSeriesList[cfg.XAsChannel];
                var arr = getDataMaxMin(cfg.XAsChannel);
                maxX = arr[0];
                minX = arr[1];
            }
            // offsetX is the inclusive X range used to place points in channel-as-X mode.
            offsetX = maxX - minX + 1;

            //用户可能指使用了标签导致拿不到最后一个点。所以我们预留了1个点
            int count = Math.Min(Math.Min(curDataList.Count - curDataList.iOffset, lstX.Count - lstX.iOffset),
                                 (int)(xMaxPointsExt * XScale + 1.1));

            // count can be zero here when either series has no data past its read offset, so
            // deltaTime is only read when there is a sample. The time-axis branches divide by
            // deltaTime, which is the span of the visible x values plus one, so two samples at
            // 1000 and 1500 give 501 and a point at 1250 lands at about 250/501 of the width.
            long deltaTime = 0;
            if (count > 0)
            {
                deltaTime = (lstX.OffsetGet(count - 1) - lstX.OffsetGet(0)) + 1;
            }
            // At up to one sample per pixel, every sample gets a vertex. Unsigned example with max
            // 1000 (so avg 500 and range 1000) and a channel height of 200: value 1000 gives -(500
            // * 200 / 1000 * 0.95) = -95 and value 0 gives 95, so the curve spans 95 pixels above
            // and below the button top.
            if (XScale <= 1)
            {
                for (int iPts = 0; iPts < count; iPts++)
                {
                    this.polylineValueDict[iChan].Add(curDataList.OffsetGet(iPts));

                    int yRaw = -(int)((curDataList.OffsetGet(iPts) - avg) * eachChannelHeight / offset * yHeightAdjust);

                    if (xTickShowTime)
                    {
                        if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
                        {
                            pp.Add(new Point((int)((lstX.OffsetGet(iPts) - minX) * xMaxPointsExt / offsetX),
                                 yRaw));
                        }
                        else
                        {
                            pp.Add(new Point((int)((lstX.OffsetGet(iPts) - lstX.OffsetGet(0)) * xMaxPointsExt / deltaTime),
                        yRaw));
                        }

                    }
                    else
                    {
                        // In sample mode, points are 1 / XScale pixels apart, for example 4 pixels
                        // at XScale 0.25.
                        pp.Add(new Point((int)(iPts / XScale),
                                 yRaw));
                    }

                    // A vertex is flagged when the time at the same index is one of the bad-frame
                    // times on screen.
                    if (RedCrossTimeList.Contains(spChat.TimeList.OffsetGet(iPts)))
                    {
                        RedCrossPointDict[iChan].Add(pp[pp.Count - 1]);
                    }
                }
            }
            else
            {
                // Above one sample per pixel, the loop strides by (int)XScale and keeps the first
                // sample of each group: at XScale 3, samples 0, 3 and 6 land at x 0, 1 and 2. The
                // value is computed without the minus sign and negated when the point is added,
                // giving the same orientation as the branch above.
                for (int iPts = 0; iPts < count; iPts += (int)XScale)
                {                    
                    this.polylineValueDict[iChan].Add(curDataList.OffsetGet(iPts));

                    int yRaw = (int)((curDataList.OffsetGet(iPts) - avg) * eachChannelHeight / offset * yHeightAdjust);

                    if (xTickShowTime)
                    {
                        if (cfg.XAsChannel >= 0 && cfg.XAsChannel < cfg.ChannelList.Count)
                        {
                            pp.Add(new Point((int)((lstX.OffsetGet(iPts) - minX) * xMaxPointsExt / offsetX),
                                            -yRaw));
                        }
                        else
                        {
                            pp.Add(new Point((int)((lstX.OffsetGet(iPts) - lstX.OffsetGet(0)) * xMaxPointsExt / deltaTime),
                                            -yRaw));
                        }

                    }
                    else
                    {
                        pp.Add(new Point((int)(iPts / XScale),
                                            -yRaw));
                    }

                    // A group is marked if any of its samples has a bad-frame time, so a flagged
                    // sample skipped by the stride still gets a cross on its group's vertex.
                    for (int i = iPts; i < Math.Min(count, iPts + XScale); i++)
                    {
                        if (RedCrossTimeList.Contains(spChat.TimeList.OffsetGet(i)))
                        {
                            RedCrossPointDict[iChan].Add(pp[pp.Count - 1]);
                            break;
                        }
                    }
                }
            }


            return pp;
        }

        /// <summary>
        /// Removes the checked channels' polylines, all ellipses and all value labels from the
        /// canvas, and empties the polyline dictionary before drawDataLines refills it.
        /// </summary>
        public void clearDataLines()
        {
            clearAllChannelEllipsesFromCanvas();

            foreach (int iChan in ChannelsIdChecked)
            {
                if (polylines.ContainsKey(iChan))
                {
                    mainCanvas.Children.Remove(polylines[iChan]);
                }
            }
            polylines.Clear();
        }

        /// <summary>
        /// Redraws the axis and curves without rebuilding the buttons, so dragged positions remain;
        /// a nonzero readRoundWithinInterval first moves the sliders to the newest data.
        /// </summary>
        public void UpdatePolylines(int readRoundWithinInterval = 0)
        {
            if (readRoundWithinInterval != 0)
            {
                setXBeginXPageSlidersToLastScreen();
            }

            drawXAxis();
            drawDataLines();

            if (spChat != null)
            {
                labelDataCount.Content = spChat.TimeList.Count.ToString();
                labelBufferedPoints.Content = spChat.BufferedPoints.ToString();
                updateWrongFrameHeadCount();
            }
        }

        /// <summary>
        /// Creates the draggable button that anchors one channel: its top is the curve's centre
        /// line, and its name btn&lt;ID&gt; is how the handlers find the channel. Buttons shrink
        /// from 25 to 18 pixels tall as more channels are checked.
        /// </summary>
        private Button createHandleButton(int iChan, string channelName, string channelColor, int yBaseHeight)
        {
            Button b = new Button();
            b.Height = 25;
            if (ChannelsIdChecked.Count > 15)
            {
                b.Height = 18;
            }
            else if (ChannelsIdChecked.Count > 10)
            {
                b.Height = 20;
            }
            else if (ChannelsIdChecked.Count > 5)
            {
                b.Height = 22;
            }
            b.Width = 80;
            b.Content = channelName;
            b.HorizontalAlignment = HorizontalAlignment.Right;
            b.Name = string.Format("btn{0}", iChan);
            b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(channelColor));
            mainCanvas.Children.Add(b);
            Canvas.SetTop(b, yBaseHeight);
            // The 80-pixel button sits 90 pixels left of the canvas origin, outside the plot area,
            // where makeNewRect starts no drag-zoom.
            Canvas.SetLeft(b, -90);


            this.handleButtons[iChan] = b;
            this.handleButtonNames[iChan] = b.Name;
            this.handleButtonOriginTop[iChan] = yBaseHeight;


            b.PreviewMouseMove += OnMouseMoveAtHandleButton;

            b.Click += OnHandleButtonClicked;

            return b;
        }

        /// <summary>
        /// Places a button for each checked channel that lacks one, in slot order: with a slot
        /// height of 150, slots 0 and 1 are centred 75 and 225 pixels below the label space.
        /// Existing buttons still use up their slot but are not moved.
        /// </summary>
        private void drawAllHandleButtons()
        {
            if (ChannelsIdChecked.Count == 0)
                return;
            int eachChannelHeight = getEachChannelHeight();
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            //刷新. eachChannelHeight 变了
            int iSlot = 0;
            foreach (int iChan in ChannelsIdChecked)
            {
                if (handleButtons.ContainsKey(iChan))
                {
                    iSlot++;
                }
                else
                {
                    int yBaseHeight = (int)(eachChannelHeight * (iSlot + 0.5) + SystemCfg.topCanvasSpaceForValueLabel);
                    createHandleButton(iChan, cfg.ChannelList[iChan].Name, cfg.ChannelList[iChan].Color, yBaseHeight);
                    iSlot++;
                }
            }
        }

        /// <summary>
        /// Redraws every curve from the current data and offsets. The red-cross time list is
        /// computed first because GetPolylinePoints matches against it. Only channels with a handle
        /// button get a curve, and a channel without data gets a polyline with no points. Each
        /// curve then receives either forced value labels or ellipses with per-point labels.
        /// </summary>
        private void drawDataLines()
        {
            if (ChannelsIdChecked.Count == 0)
                return;

            clearDataLines();

            getRedCrossTimeList();

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            //重新绘制所有的
            foreach (int iChan in ChannelsIdChecked)
            {
                if (this.handleButtons.ContainsKey(iChan))
                {
                    //每次绘制。会画出新的股线出来，放到最上面的层。
                    Polyline polyLine = createPolyline(iChan, cfg);
                    if (polyLine == null)
                    {
                        continue;
                    }
                    // Points are relative to the button top, so the polyline is placed there.
                    Canvas.SetTop(polyLine, Canvas.GetTop(handleButtons[iChan]));

                    if (cbxForceShowValueLabels.IsChecked == true)
                    {
                        checkForceShowValueLabels(iChan);
                    }
                    else
                    {
                        this.drawEllipses(iChan, cfg.ChannelList[iChan].Color, polyLine.Points, (int)Canvas.GetTop(handleButtons[iChan]));
                    }
                }
            }


        }

        /// <summary>
        /// The Uid polyline&lt;ID&gt; lets getPointYValueAtMouse recover the channel; the mouse
        /// handlers provide the hover value label and crosshair.
        /// </summary>
        private Polyline createPolyline(int iChan, ChannelCfg cfg)
        {
            PointCollection pp = GetPolylinePoints(iChan);
            Polyline pLine = new Polyline();
            pLine.Uid = string.Format("polyline{0}", iChan);
            pLine.StrokeThickness = polylineWidth;
            pLine.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cfg.ChannelList[iChan].Color));
            pLine.Points = pp;

            pLine.PreviewMouseMove += OnMouseMoveAtPolyline;
            pLine.MouseEnter += OnMouseEnterAtPolyline;
            pLine.MouseLeave += OnMouseLeaveAtPolyline;

            polylines[iChan] = pLine;
            this.mainCanvas.Children.Add(pLine);
            return pLine;
        }

        /// <summary>
        /// Rebuilds the checkbox list for every configured channel, each one checked if its channel
        /// is shown.
        /// </summary>
        private void genAllChannelSelector()
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            topRightChannelsPanel.Children.Clear();
            for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
            {
                topRightChannelsPanel.Children.Add(genOneChannelSelector(cfg.ChannelList[iChan]));
            }
        }

        private WrapPanel genOneChannelSelector(Channel chan)
        {
            WrapPanel wp = new WrapPanel
            {
                Focusable = false
            };
            Border border = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Height = 15,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Width = 15,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(chan.Color)),
                Focusable = false
            };
            wp.Children.Add(border);

            CheckBox chk = new CheckBox
            {
                Name = string.Format("channelChkBox{0}", chan.ID),
                Background = null,
                Width = 80,
                Content = chan.Name,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Height = 25
            };
            chk.IsChecked = false;
            if (ChannelsIdChecked.Contains(chan.ID))
            {
                chk.IsChecked = true;
            }
            chk.Checked += OnChannelCheckedChanged;
            chk.Unchecked += OnChannelCheckedChanged;
            wp.Children.Add(chk);

            return wp;
        }

        /// <summary>
        /// Checkbox names are channelChkBox&lt;ID&gt;, so the ID starts after the 13-character
        /// prefix. Checking adds the ID and sorts the list so slots follow ID order; unchecking
        /// drops the ID and its button entries. Either way the page is rebuilt, checkboxes
        /// included. An event for an ID already in the requested state does nothing.
        /// </summary>
        private void OnChannelCheckedChanged(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            int iChan = Convert.ToInt32(chk.Name.Substring(13));

            if (chk.IsChecked == true)
            {
                if (!ChannelsIdChecked.Contains(iChan))
                {
                    ChannelsIdChecked.Add(iChan);
                    ChannelsIdChecked.Sort();
                    redraw(clearAll: true);
                }
            }
            else
            {
                if (ChannelsIdChecked.Contains(iChan))
                {
                    ChannelsIdChecked.Remove(iChan);
                    this.handleButtons.Remove(iChan);
                    this.handleButtonOriginTop.Remove(iChan);
                    redraw(clearAll: true);
                }
            }
        }

        private int getChannelInitialTop(int iChan)
        {

            if (!ChannelsIdChecked.Contains(iChan))
            {
                return -1;
            }

            int eachChannelHeight = (int)this.mainCanvas.ActualHeight;
            return eachChannelHeight * (ChannelsIdChecked.IndexOf(iChan) + 1) / ChannelsIdChecked.Count;
        }

        /// <summary>
        /// Largest and smallest values, returned as {max, min}, over the visible window: up to
        /// XMaxPoints * XScale + 1 samples after the read offset, so the scale follows what is on
        /// screen. For an empty window the starting sentinels come back, with max below min.
        /// </summary>
        private long[] getDataMaxMin(int iChan)
        {
            long max = -999999999999999;
            long min = 999999999999999;

            var tempDatas = spChat.DataSeriesList[iChan];

            for (int i = 0; i < Math.Min(tempDatas.Count - tempDatas.iOffset, (int)(XMaxPoints * XScale + 1)); i++)
            {
                if (min > tempDatas.OffsetGet(i))
                {
                    min = tempDatas.OffsetGet(i);
                }
                if (max < tempDatas.OffsetGet(i))
                {
                    max = tempDatas.OffsetGet(i);
                }
            }
            return new long[] { max, min };
        }


        private long getYOffsetFromButton(int iChan, int data)
        {
            var maxMin = getDataMaxMin(iChan);
            long max = maxMin[0];
            long min = maxMin[1];
            CircularList<long> dataSeries = spChat.DataSeriesList[iChan];
            if (ChannelsIdChecked.Count == 0)
            {
                return 0;
            }
            if ((ChannelsIdChecked.Count == 0) || (max == min))
            {
                return 0;
            }

            return ((data - dataSeries.OffsetGet(0)) / (max - min)) * (int)(this.mainCanvas.ActualHeight) / ChannelsIdChecked.Count;
        }

        /// <summary>
        /// Moves the sliders so the newest samples are on screen; their ValueChanged handlers then
        /// set the offsets. Nothing happens when there is no series or when the series holds
        /// exactly BufferedPoints samples. Split mode jumps to the page holding the newest data.
        /// Otherwise the view ends at the newest sample with 40 pixels spare: 5000 samples on 800
        /// pixels at XScale 1 start at 5000 - 760 = 4240, which is page 5, begin 240.
        /// </summary>
        private void setXBeginXPageSlidersToLastScreen()
        {
            if (spChat.DataSeriesList.Count == 0 ||
                BufferedPoints == spChat.DataSeriesList[0].Count)
            {
                return;
            }

            if (this.SplitScreenWhenReading)
            {
                // Count / XMaxPoints is integer division before the XScale terms: 5000 samples on
                // 800 pixels give page 6 for XScale 1 or 0.5.
                this.slider_xpage.Value = (int)((int)(spChat.DataSeriesList[0].Count / XMaxPoints / this.XScale) * this.XScale);
                this.slider_xbegin.Value = 0;
                if (this.XScale < 1)
                {
                    // Below one sample per pixel a screen holds fewer than XMaxPoints samples, so
                    // the begin is snapped down to a multiple of one screen: at XScale 0.1 on 800
                    // pixels with 200 samples past the page, the begin becomes 200 - 200 % 80 =
                    // 160.
                    int tmpT = spChat.DataSeriesList[0].Count - XMaxPoints * (int)this.slider_xpage.Value;
                    this.slider_xbegin.Value = tmpT - tmpT % Math.Max(1, (int)(XMaxPoints * this.XScale));
                }
            }
            else
            {
                int tmpT = spChat.DataSeriesList[0].Count - (int)((this.XMaxPoints - 40) * this.XScale);
                if (tmpT < 0)
                {
                    tmpT = 0;
                }

                this.slider_xpage.Value = tmpT / XMaxPoints;
                this.slider_xbegin.Value = tmpT % XMaxPoints;
            }
        }

        /// <summary>
        /// Splits an absolute start into page and begin, for example 4240 on 800 pixels into page 5
        /// and begin 240; the slider assignments fire their handlers, which set the read offsets.
        /// </summary>
        private void showXPageXBegin(int iOffset)
        {
            this.slider_xpage.Value = iOffset / XMaxPoints;
            this.xPage = (int)this.slider_xpage.Value;
            this.slider_xbegin.Value = iOffset % XMaxPoints;
            xOffset = (int)this.slider_xbegin.Value;
        }

        private void adjustXPageXBegin(int xpageManual, int xbeginManual)
        {
            int overallOffset = xpageManual * XMaxPoints + xbeginManual;
            adjustXPageXBeginByOverallOffset(overallOffset);
        }

        /// <summary>
        /// A start at or beyond the end is pulled back to show the last screen, never below 0.
        /// </summary>
        private void adjustXPageXBeginByOverallOffset(int overallOffset)
        {
            if (overallOffset >= spChat.DataSeriesList[0].Count)
            {
                overallOffset = Math.Max(0, spChat.DataSeriesList[0].Count - (int)(XMaxPoints * XScale));
            }

            showXPageXBegin(overallOffset);
            setXCircularList(overallOffset);
        }

        /// <summary>
        /// Shows the value of the nearest vertex next to the pointer and a crosshair in the curve's
        /// colour. Entries outside the canvas are ignored, and a lookup failure is logged rather
        /// than raised.
        /// </summary>
        private void OnMouseEnterAtPolyline(object sender, MouseEventArgs e)
        {       
            mouseOnPolyline = true;
            Point pp = e.GetPosition(mainCanvas);

            if (pp.X < 0 || pp.X > XMaxPoints || pp.Y < 0 || pp.Y > YMaxPoints)
            {
                return;
            }

            try
            {
                long latestData = getPointYValueAtMouse(sender as Polyline, (int)pp.X, (int)pp.Y);
                showPointValueLabelOnMouseHover(e, latestData, (sender as Polyline).Stroke);
                drawCrossLinesAtMouse(sender as Polyline, pp);
            }
            catch (Exception ee)
            {
                log.Info("Mouse enter from polyline tail, index exceeds Count?\n" + ee.ToString());
            }
        }

        /// <summary>
        /// Removes the hover label and, together with it, the crosshair lines.
        /// </summary>
        private void OnMouseLeaveAtPolyline(object sender, MouseEventArgs e)
        {
            mouseOnPolyline = false;
            if (pointValueLabel != null)
            {
                mainCanvas.Children.Remove(pointValueLabel);
                pointValueLabel = null;

                if (hLineAtMouse != null)
                {
                    mainCanvas.Children.Remove(hLineAtMouse);
                    hLineAtMouse = null;
                }
                if (vLineAtMouse != null)
                {
                    mainCanvas.Children.Remove(vLineAtMouse);
                    vLineAtMouse = null;
                }
            }
        }

        /// <summary>
        /// Marks moves over a curve as handled so they stop routing further.
        /// </summary>
        private void OnMouseMoveAtPolyline(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Finds the vertex nearest the pointer by squared distance over all points of that
        /// channel's polyline and returns its stored raw value; polylineValueDict holds one value
        /// per vertex in the same order. Throws when the polyline has no points.
        /// </summary>
        private long getPointYValueAtMouse(Polyline sender, int mouseX, int mouseY)
        {
            // The Uid is polyline<ID>, so the ID begins after the 8-character prefix.
            int iChan = Convert.ToInt16(sender.Uid.Substring(8));

            double xyMin = 99999999999;
            int xyMin_idx = -1;
            for (int i = 0; i < polylines[iChan].Points.Count; i++)
            {
                double temp = Math.Pow(polylines[iChan].Points[i].X - mouseX, 2) + Math.Pow(polylines[iChan].Points[i].Y - mouseY, 2);
                if (temp < xyMin)
                {
                    xyMin = temp;
                    xyMin_idx = i;
                }
            }

            if (xyMin_idx < 0)
            {
                throw new Exception("Failed to get nearest point on polyline");
            }

            return polylineValueDict[iChan][xyMin_idx];
        }

        /// <summary>
        /// A press outside the plot's X range deselects the channel and removes its Y ticks.
        /// </summary>
        private void grid_mouseDown(object sender, MouseEventArgs e)
        {
            Point pp = e.GetPosition(mainCanvas);

            if (pp.X < 0 || pp.X > XMaxPoints)
            {
                this.iChannelSelected = -1;
                currentChannel.Text = "";
                cleanYGuideLinesAndYTicks();
            }
        }

        /// <summary>
        /// Draws labels only when the option is checked, aligned to the channel's button top.
        /// </summary>
        private void checkForceShowValueLabels(int chanID)
        {
            if (cbxForceShowValueLabels.IsChecked == true)
            {
                forceShowValueLabels(chanID, (int)Canvas.GetTop(handleButtons[chanID]));
            }
        }
        /// <summary>
        /// Turning forced labels on replaces the ellipses with evenly spaced labels on every
        /// checked channel; turning them off only clears, and the ellipses return on the next curve
        /// redraw.
        /// </summary>
        private void cbxForceShowValueLabels_CheckedChanged(object sender, EventArgs e)
        {
            clearAllChannelEllipsesFromCanvas();

            if (cbxForceShowValueLabels.IsChecked == true)
            {
                foreach (int chanID in ChannelsIdChecked)
                {
                    forceShowValueLabels(chanID, (int)Canvas.GetTop(handleButtons[chanID]));
                }
            }
        }

        private void drawAllChannelRedCross()
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            foreach (Channel chan in cfg.ChannelList)
            {
                drawRedCrossByChannel(chan.ID);
            }
        }

        /// <summary>
        /// Recreates one channel's red crosses at the vertices found by GetPolylinePoints, shifted
        /// down by the button top because those points are relative to it. Channels without a
        /// button or without a red-cross entry are skipped.
        /// </summary>
        private void drawRedCrossByChannel(int chanID)
        {
            if (RedCrossDict == null || !RedCrossDict.ContainsKey(chanID))
            {
                return;
            }

            if (!handleButtons.ContainsKey(chanID))
            {
                return;
            }

            int yShift = (int)Canvas.GetTop(handleButtons[chanID]);

            foreach (RedCross p in this.RedCrossDict[chanID])
            {
                mainCanvas.Children.Remove(p);
            }
            this.RedCrossDict[chanID].Clear();

            foreach (var pp in this.RedCrossPointDict[chanID])
            {



                RedCross cross = new RedCross(new Point(pp.X, pp.Y + yShift), "", 1);
                RedCrossDict[chanID].Add(cross);
                mainCanvas.Children.Add(cross);
            }
        }

        /// <summary>
        /// Collects bad-frame-head times between the first visible time and the last time
        /// ScreenLastData reports for one screen, so crosses are sought only for visible samples.
        /// </summary>
        private void getRedCrossTimeList()
        {
            RedCrossTimeList = new List<long>();

            if (this.spChat.TimeList.Count == 0)
            {
                return;
            }

            long startTime = this.spChat.TimeList.OffsetGet(0);
            long endTime = this.spChat.TimeList.ScreenLastData(XMaxPoints, XScale);

            foreach (long t in this.spChat.WrongFrameHeadTimeList)
            {
                if (t < startTime || t > endTime)
                { //如果信号量只有几千个，也会比屏幕宽度大很多。
                    //只拿一屏幕里面的数据。
                    continue;
                }

                RedCrossTimeList.Add(t);
            }
        }

        /// <summary>
        /// Clears the red-cross times, and the shapes and positions of every channel that has
        /// red-cross lists.
        /// </summary>
        public void clearAllRedCrossDataAndUI()
        {
            if (this.RedCrossTimeList != null)
            {
                this.RedCrossTimeList.Clear();
            }

            if (this.RedCrossPointDict != null)
            {
                foreach (int chanID in RedCrossPointDict.Keys)
                {
                    clearOneChannelRedCrossUI(chanID);
                }
            }
        }

        private void clearOneChannelRedCrossUI(int chanID)
        {
            foreach (RedCross p in this.RedCrossDict[chanID])
            {
                mainCanvas.Children.Remove(p);
            }
            this.RedCrossDict[chanID].Clear();

            this.RedCrossPointDict[chanID].Clear();
        }

        /// <summary>
        /// Draws a filled dot and a value label at each vertex when the curve is sparse enough. It
        /// is skipped when forced labels are on, or when the point count exceeds both the system
        /// limit and the configured limit. The dot diameter is four times the line width, for
        /// example 8 pixels centred on the vertex at width 2.
        /// </summary>
        private void drawEllipses(int iChan, String channelColor, PointCollection points, int yShift = 0)
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            if (points == null)
            {
                return;
            }
            if (cbxForceShowValueLabels.IsChecked == true)
            {
                return;
            }
            if (points.Count > SystemCfg.maxPointsWithValueLabel && points.Count > cfg.MaxPointsWithValueLabel)
            {
                return;
            }

            int ellipseWidth = 4 * polylineWidth;
            int radius = ellipseWidth / 2;
            //draw ellipses
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(channelColor));
            int iPoint = -1;
            foreach (Point p in points)
            {
                iPoint++;
                Ellipse ellipse = new Ellipse();
                Canvas.SetLeft(ellipse, p.X - radius);
                Canvas.SetTop(ellipse, p.Y - radius + yShift);
                ellipse.Fill = brush;
                ellipse.Stroke = brush;
                ellipse.StrokeThickness = polylineWidth;
                ellipse.Width = ellipseWidth;
                ellipse.Height = ellipseWidth;
                this.ellipses[iChan].Add(ellipse);
                mainCanvas.Children.Add(ellipse);

                drawOnePointValueLabel(iChan, points, iPoint, brush, yShift);
            }
        }

        /// <summary>
        /// iPoint is a vertex index, which is valid here because polylineValueDict is filled in the
        /// same pass as the points.
        /// </summary>
        private double getPointValueFromDataSeriesList(int iChan, int iPoint)
        {
            return this.polylineValueDict[iChan][iPoint];
        }

        /// <summary>
        /// Creates the hover label once per hover, with the value at that moment; later calls only
        /// move it 5 pixels right of and 25 pixels above the pointer.
        /// </summary>
        private void showPointValueLabelOnMouseHover(MouseEventArgs e, long data, System.Windows.Media.Brush brush)
        {
            Point pp = e.GetPosition(mainCanvas);
            if (pointValueLabel == null)
            {
                pointValueLabel = new Label
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Content = string.Format("{0}", data),
                    Foreground = brush,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };
                mainCanvas.Children.Add(pointValueLabel);
            }
            Canvas.SetLeft(pointValueLabel, pp.X + 5);
            Canvas.SetTop(pointValueLabel, pp.Y - 25);
        }

        /// <summary>
        /// Places one value label just above a vertex, offset by yShift like the points; vertex
        /// indexes at or beyond the canvas width are skipped.
        /// </summary>
        private void drawOnePointValueLabel(int iChan, PointCollection points, int iPoint, System.Windows.Media.Brush channelBrush, int yShift)
        {
            Point p = points[iPoint];

            if (iPoint >= XMaxPoints)
            {
                //label画到canvas上。默认情况下，显示不出来。
                return;
            }

            var adjLabel = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = string.Format("{0}", getPointValueFromDataSeriesList(iChan, iPoint)),
                Foreground = channelBrush,
            };
            this.ellipseLabels[iChan].Add(adjLabel);
            mainCanvas.Children.Add(adjLabel);
            Canvas.SetLeft(adjLabel, p.X);
            Canvas.SetTop(adjLabel, p.Y - 18 + yShift);
        }

        /// <summary>
        /// Clears ellipses and labels for indexes 0..Count-1 of the channel list.
        /// </summary>
        private void clearAllChannelEllipsesFromCanvas()
        {
            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();
            for (int iChan = 0; iChan < cfg.ChannelList.Count; iChan++)
            {
                clearOneChannelEllipsesFromCanvas(iChan);
            }
        }

        private void clearOneChannelEllipsesFromCanvas(int iChan)
        {
            if (ellipses == null || ellipses.Count == 0)
            {
                return;
            }

            if (!ellipses.ContainsKey(iChan))
            {
                return;
            }

            if (ellipses.ContainsKey(iChan))
            {
                foreach (Ellipse ellipse in ellipses[iChan])
                {
                    mainCanvas.Children.Remove(ellipse);
                }
                ellipses[iChan].Clear();
            }

            cleanOneChannelAllValueLabels(iChan);
        }

        private void cleanOneChannelAllValueLabels(int iChan)
        {
            if (ellipseLabels.ContainsKey(iChan))
            {
                foreach (TextBlock label in ellipseLabels[iChan])
                {
                    mainCanvas.Children.Remove(label);
                }
                ellipseLabels[iChan].Clear();
            }
        }

        /// <summary>
        /// Picks vertices for value labels: the first point, then peaks and troughs (or every point
        /// on curves within the configured limit), skipping peaks within 10 pixels of the last
        /// label and limiting runs in one direction, and finally the last point if it is more than
        /// 10 pixels from the last label. Interior points are examined only while reading is paused
        /// or when there are fewer than 100 points.
        /// </summary>
        private void showValueLabelAtVertex(int iChan, int yShift = 0)
        {
            //label自动挑选作为标注
            PointCollection points = polylines[iChan].Points;
            if (points == null || points.Count == 0)
            {
                return;
            }

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            cleanOneChannelAllValueLabels(iChan);

            var channelBrush = polylines[iChan].Stroke;
            drawOnePointValueLabel(iChan, points, 0, channelBrush, yShift);

            double thisValue;

            int lastShownLabelPoint = 0;
            // Minimum index gap between two labels turning the same way: 1000 points with a limit
            // of 50 give 40.
            int space = points.Count / cfg.MaxPointsWithValueLabel * 2;
            int numLblsShown = 0;

            int direction = 0;

            if (this.spChat.PleasePause || points.Count < 100)
            {
                for (int iPoint = 1; iPoint < points.Count - 1; iPoint++)
                {
                    thisValue = getPointValueFromDataSeriesList(iChan, iPoint);
                    // A vertex is a local peak or trough: for values 3, 5, 4 the product
                    // (5-3)*(5-4) = 2 is positive, while for 3, 5, 7 it is negative.
                    bool isVertex = (thisValue - getPointValueFromDataSeriesList(iChan, iPoint - 1)) *
                                (thisValue - getPointValueFromDataSeriesList(iChan, iPoint + 1)) > 0;

                    if (points.Count <= cfg.MaxPointsWithValueLabel || isVertex)
                    {

                        if (isVertex)
                        {
                            // A squared distance below 100 means the points are closer than 10
                            // pixels.
                            if (pointDistanceSquare(points[iPoint], points[lastShownLabelPoint]) < 100)
                            {  //前面一次显示值的地方太近。就跳过。
                                continue;
                            }

                            if (thisValue - getPointValueFromDataSeriesList(iChan, iPoint - 1) > 0)
                            {
                                // direction counts the rises and falls of labelled vertices;
                                // another peak after a peak, or trough after a trough, needs the
                                // space gap first.
                                if (direction >= 1 && iPoint < (lastShownLabelPoint + space))
                                {
                                    continue;
                                }

                                direction++;
                            }
                            else
                            {
                                if (direction <= -1 && iPoint < (lastShownLabelPoint + space))
                                {
                                    continue;
                                }
                                direction--;
                            }
                        }

                        drawOnePointValueLabel(iChan, points, iPoint, channelBrush, yShift);
                        lastShownLabelPoint = iPoint;

                        numLblsShown++;
                        if (numLblsShown > cfg.MaxPointsWithValueLabel)
                        {
                            break;
                        }
                    }
                }

            }

            //结尾
            if (pointDistanceSquare(points[points.Count - 1], points[lastShownLabelPoint]) > 100)
            {
                drawOnePointValueLabel(iChan, points, points.Count - 1, channelBrush, yShift);
            }
        }

        double pointDistanceSquare(Point p, Point q)
        {
            return (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y);
        }

        /// <summary>
        /// Labels one channel at evenly spaced vertices: every point when there are at most
        /// MaxPointsWithValueLabel, otherwise every Count / limit-th point, so 1000 points with a
        /// limit of 50 label indexes 0, 20, 40 and so on.
        /// </summary>
        private void forceShowValueLabels(int iChan, int yShift = 0)
        {
            PointCollection points = polylines[iChan].Points;
            if (points == null || points.Count == 0)
            {
                return;
            }

            ChannelCfg cfg = ChannelCfgYamlFile.GetChannelCfg();

            cleanOneChannelAllValueLabels(iChan);

            var channelBrush = polylines[iChan].Stroke;

            int space = 1;
            if(points.Count > cfg.MaxPointsWithValueLabel)
            {
                space = points.Count / cfg.MaxPointsWithValueLabel;
            }            
            for (int iPoint = 0; iPoint < points.Count; iPoint += space)
            {
                drawOnePointValueLabel(iChan, points, iPoint, channelBrush, yShift);
            }
        }

    }
}
