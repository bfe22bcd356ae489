/*
 * Main window of the app: it picks the start page from the command line, moves captured channel
 * data out to CSV or .snz files and back in, and manages the project config file. The constructor
 * only reads the arguments and picks a page; executeCmdLineArgs must be called later, once
 * dataViewPage exists, to do the import or start reading. Export runs
 * getExportFullFileNameAndFormat, then changeFileNames for snz, then a CSV writer, then
 * zipExportedFiles, all passing paths through the shared path fields. Import of a .snz unpacks it
 * into a temp folder, then importCsvFile rebuilds the channel config through initChannelCfgForCsv
 * and hands the CSV to a progress window.
 */
namespace BranoNia {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.IO.Ports;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using log4net;
    using CsvHelper;

    public partial class MainWindow : Window {
        /// <summary>
        /// Set only when there are three arguments and one of them is "--run"; executeCmdLineArgs
        /// then presses the read button for a .yml file.
        /// </summary>
        private bool cfgThenRun;
        private string argFile = "";
        /// <summary>
        /// Kept so executeCmdLineArgs can repeat the same argument-count check that
        /// checkCmdLineArgs used.
        /// </summary>
        private string[] args;
        /// <summary>
        /// Expected values are "csv" or "snz". This class never assigns it, and it is read after
        /// the export-format dialog closes, so an empty value counts as no choice.
        /// </summary>
        public string ExportFileFormat = "";
        /// <summary>
        /// Path the CSV writers write to; for snz export, changeFileNames points it at data.csv
        /// inside the temp folder.
        /// </summary>
        private string exportFullFileName = "";
        /// <summary>
        /// Folder that receives the cfg.yml copy during zipping; for snz it equals tmpDirForZip.
        /// </summary>
        private string exportDirName = "";
        private string shortFileName = "";
        /// <summary>
        /// The user's chosen .snz path, filled by changeFileNames.
        /// </summary>
        private string zipFullFileName = "";
        private string shortZipFileName = "";
        /// <summary>
        /// Shared by export (changeFileNames) and import (importZipFile);
        /// importWrongFrameHeadTimeList reads from whatever folder it last held.
        /// </summary>
        private string tmpDirForZip = "";
        /// <summary>
        /// Version text read from an imported cfg file; it only changes the wording of the
        /// load-error message in initChannelCfgForCsv.
        /// </summary>
        private string softwareVersionInCfgFile = "";
        public ILog log = log4net.LogManager.GetLogger("MainWindow");
        public WinProgressBar winProgBar;
        public PageSerialDataView dataViewPage;

        /// <summary>
        /// Holds the startup default path, because checkCmdLineArgs may replace
        /// SystemCfg.ProjectCfgFile with a .yml argument right after.
        /// </summary>
        private string defaultCfgFile;

        public MainWindow() {
            InitializeComponent();
            this.DataContext = this;
            defaultCfgFile = SystemCfg.ProjectCfgFile;
            // This only chooses the page; loading the file waits for executeCmdLineArgs.
            checkCmdLineArgs();
        }

        // 根据命令行参数，决定初始页面显示哪个页面。
        private void checkCmdLineArgs() {
            // Element 0 is the executable, so Length 1 means no arguments; more than two arguments
            // also falls back to the ad page.
            args = Environment.GetCommandLineArgs();
            if (args.Length == 1 || args.Length > 3) {
                showMotorChipAd();
                return;
            }
            // "--run" may come before or after the file, e.g. "app --run a.yml" and "app a.yml
            // --run" both give argFile "a.yml". If neither argument is "--run", argFile stays "",
            // its extension is empty and the ad page is shown.
            if (args.Length == 3) {
                if (args[1] == "--run") {
                    cfgThenRun = true;
                    argFile = args[2];
                } else if (args[2] == "--run") {
                    cfgThenRun = true;
                    argFile = args[1];
                }
            } else {
                // Two elements means a single argument, taken as the file, with cfgThenRun left
                // false.
                argFile = args[1];
            }
            string ext = Path.GetExtension(argFile).ToLower();
            log.Info("checkCmdLineArgs, argFile=" + argFile + ", ext=" + ext);
            // A .yml path becomes the project config before the data page is built, so the new
            // page uses it; .csv and .snz only open an empty data page here.
            if (ext == ".csv" || ext == ".yml" || ext == ".snz") {
                if (ext == ".yml") {
                    SystemCfg.ProjectCfgFile = argFile;
                }
                showDataViewPage();
                return;
            }
            showMotorChipAd();
        }

        /// <summary>
        /// Must run after checkCmdLineArgs and after dataViewPage is set; any extension other than
        /// the three known ones does nothing.
        /// </summary>
        public void executeCmdLineArgs() {
            if (args.Length == 1 || args.Length > 3) {
                return;
            }
            string ext = Path.GetExtension(argFile).ToLower();
            log.Info(String.Format("executeCmdLineArgs, argFile={0}, ext={1}, cfgThenRun={2}", argFile, ext, cfgThenRun));
            if (ext == ".csv") {
                log.Info("executeCmdLineArgs, import csv");
                importCsvFile(argFile);
                return;
            } else if (ext == ".snz") {
                log.Info("executeCmdLineArgs, import snz");
                importZipFile(argFile);
                return;
            } else if (ext == ".yml") {
                log.Info("executeCmdLineArgs, yml");
                if (cfgThenRun) {  // 启动后，自动按 按读取按钮
                    dataViewPage.btnReadSerial_click(null, null);
                }
                return;
            }
        }

        private void showMotorChipAd() {
            contentFrm.Navigate(new Uri("ad.xaml", UriKind.RelativeOrAbsolute));
            // Appends the version to the current title, so each call adds it again.
            Title = Title + " v" + SystemCfg.Version;
            // The import/export menus need dataViewPage, so they stay off while the ad page shows.
            switchImportExportMenu(false);
        }

        private void usage_click(object sender, RoutedEventArgs e) {
            ChannelCfgYamlFile.GetChannelCfg(); // 确保当前cfg已经保存到 channelCfg.yml
            showHtmFile("rsc/readMe.htm");
        }

        private void about_click(object sender, RoutedEventArgs e) {
            ChannelCfgYamlFile.GetChannelCfg(); // 确保当前cfg已经保存到 channelCfg.yml
            MessageBox.Show("晟矽微电子 无刷电机工作台, 版本 " + SystemCfg.Version + ".\n" +
                            String.Format("\n        版权所有, 2021 - {0}年。\n", DateTime.Now.Year) +
                            "\n          http://www.mcu-vendor.example");
        }

        private void changelog_click(object sender, RoutedEventArgs e) {
            ChannelCfgYamlFile.GetChannelCfg(); // 确保当前cfg已经保存到 channelCfg.yml
            showHtmFile("rsc/changeLog.htm");
        }

        private void showHtmFile(string htmFile) {
            // Non-modal help window, offset 100 pixels from this window.
            var winHelp = new WinHelp(htmFile) {
                Owner = this,
                Top = this.Top + 100,
                Left = this.Left + 100
            };
            winHelp.Show();
        }

        /// <summary>
        /// 确定导出文件，以及文件格式
        /// </summary>
        /// <returns>true：确定导出文件及格式; false：取消 </returns>
        private bool getExportFullFileNameAndFormat() {
            // Modal dialog, placed relative to the application's main window.
            var winResult = new WinExportFormat() {
                Top = System.Windows.Application.Current.MainWindow.Top + 200,
                Left = System.Windows.Application.Current.MainWindow.Left + 200,
            };
            winResult.ShowDialog();
            if (winResult.DialogResult != true || ExportFileFormat == "") {           // 选择取消，或者没有选择→没有修改cfg.yml
                return false;
            }

            ChannelCfg cfgNow = ChannelCfgYamlFile.GetChannelCfg();  // 从原有cfg.yml的 DataExportFile 得来的
            string filter = "";
            // The proposed name starts from the cfg's DataExportFile.
            string fileName = cfgNow.DataExportFile;
            if (this.ExportFileFormat == "csv") {
                filter = "CSV文本文件|*.csv|所有文件|*.*";
                // If the fourth character from the end is '.', the last three characters are taken
                // as the extension and swapped: "run1.txt" becomes "run1.csv", "run1" becomes
                // "run1.csv", and "a.yaml" becomes "a.yaml.csv".
                if (fileName[fileName.Length - 4] == '.') {
                    fileName = fileName.Substring(0, fileName.Length - 3) + "csv";
                } else {
                    fileName = fileName + ".csv";
                }
            } else if (ExportFileFormat == "snz") {
                filter = "ZIP文本文件(.snz)|*.snz|所有文件|*.*";
                if (fileName[fileName.Length - 4] == '.') {
                    fileName = fileName.Substring(0, fileName.Length - 3) + "snz";
                } else {
                    fileName = fileName + ".snz";
                }
            } else {
                MessageBox.Show("不确定如何处理文件格式: " + ExportFileFormat);
                return false;
            }

            // The path fields are filled only when the user confirms; on cancel they keep their
            // previous values.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog() {
                Filter = filter,
                FileName = fileName
            };
            bool? saved = saveFileDialog.ShowDialog();
            if (saved != true) {           // 选择取消
                return false;
            }
            // For snz these three values are rewritten by changeFileNames before anything is
            // written.
            this.exportFullFileName = saveFileDialog.FileName;
            this.exportDirName = Path.GetDirectoryName(exportFullFileName);
            this.shortFileName = Path.GetFileName(exportFullFileName);
            return true;
        }

        // window 窗口的数据，长度是动态的。舍弃[0..offset-1], [offset+XScale*MaxPoints..尾]
        private void saveWindowDataToCsv() {
            ChannelCfg cfgNow = ChannelCfgYamlFile.GetChannelCfg();
            using (StreamWriter sw = File.CreateText(exportFullFileName)) {
                // The header is "Time(us)" plus one column per channel, with commas in names
                // turned into spaces so a name cannot split into two columns.
                sw.WriteLine("Time(us)," + string.Join(",", cfgNow.ChannelList.Select(x => x.Name.Replace(",", " "))));
                // Rows = smaller of the window capacity and the points left after the window
                // start. Example: XMaxPoints 1000, XScale 2, xPage 3, xOffset 50, 5000 points
                // gives min(2000, 5000-3000-50) = 1950 rows. A zero or negative count writes only
                // the header.
                double count = Math.Min(dataViewPage.XMaxPoints * dataViewPage.XScale,
                                        dataViewPage.spChat.DataSeriesList[0].Count - dataViewPage.xPage * dataViewPage.XMaxPoints - dataViewPage.xOffset);
                for (int i = 0; i < count; i++) {
                    List<long> values = new List<long>();
                    values.Add(dataViewPage.spChat.TimeList.OffsetGet(i));
                    // Series are taken by position in ChannelList order, so series j fills header
                    // column j+1.
                    for (int j = 0; j < cfgNow.ChannelList.Count; j++) {
                        values.Add(dataViewPage.spChat.DataSeriesList[j].OffsetGet(i));
                    }
                    sw.WriteLine(string.Join(",", values.Select(x => x.ToString())));
                }
            }
        }

        private void saveAllDataToCsv() {
            ChannelCfg cfgNow = ChannelCfgYamlFile.GetChannelCfg();
            // A length mismatch is only logged; the export goes on with the shorter length.
            if (dataViewPage.spChat.DataSeriesList[0].Count != dataViewPage.spChat.TimeList.Count) {
                log.Debug("dataViewPage.spChat.DataSeriesList[0].Count (" + $"{dataViewPage.spChat.DataSeriesList[0].Count}) != " +
                          $"dataViewPage.spChat.TimeList.Count ({dataViewPage.spChat.TimeList.Count})");
            }
            using (StreamWriter sw = File.CreateText(exportFullFileName)) {
                sw.WriteLine("Time(us)," + string.Join(",", cfgNow.ChannelList.Select(x => x.Name.Replace(",", " "))));
                // The row count is capped by channel 0 and the time list only; the other series
                // are read at the same indexes.
                for (int i = 0; i < Math.Min(dataViewPage.spChat.DataSeriesList[0].Count, dataViewPage.spChat.TimeList.Count); i++) {
                    List<long> values = new List<long>();
                    values.Add(dataViewPage.spChat.TimeList.Get(i));
                    for (int j = 0; j < cfgNow.ChannelList.Count; j++) {
                        values.Add(dataViewPage.spChat.DataSeriesList[j].Get(i));
                    }
                    sw.WriteLine(string.Join(",", values.Select(x => x.ToString())));
                }
            }
        }

        // 本项目目前只定义了两个格式: csv and snz(zip内的csv)，将窗口的数据保存起来
        private void exportWindowData_click(object sender, RoutedEventArgs e) {
            // For snz the order matters: changeFileNames must move exportFullFileName into the
            // temp folder before the CSV is written, and zipping comes last.
            if (!getExportFullFileNameAndFormat()) {
                return;
            }
            if (this.ExportFileFormat == "" || exportFullFileName == "") {
                return;   
            }
            if (this.ExportFileFormat == "csv") {
                saveWindowDataToCsv();
                MessageBox.Show("已导出到: " + exportFullFileName);
                return;
            }
            if (this.ExportFileFormat == "snz") {
                // Returns false when the chosen name does not end in ".snz" (possible through the
                // "all files" filter), and the export then stops without a message.
                if (!changeFileNames()) {
                    return;
                }
                saveWindowDataToCsv();
                zipExportedFiles();
                MessageBox.Show("已导出到: " + zipFullFileName);
                return;
            }
        }

        // 本项目目前只定义了两个格式: csv and snz(zip内的csv)，将所有数据保存起来
        private void exportAllData_click(object sender, RoutedEventArgs e) {
            if (!getExportFullFileNameAndFormat()) {
                return;
            }
            if (this.ExportFileFormat == "" || exportFullFileName == "") {
                return;
            }
            if (this.ExportFileFormat == "csv") {
                saveAllDataToCsv();
                MessageBox.Show("已导出到: " + exportFullFileName);
                return;
            }
            if (this.ExportFileFormat == "snz") {
                if (!changeFileNames()) {
                    return;
                }
                saveAllDataToCsv();
                // Only the all-data export adds the wrong-frame-head list to the zip; the window
                // export leaves it out.
                exportWrongFrameHeadTimeList();
                zipExportedFiles();
                MessageBox.Show("已导出到: " + zipFullFileName);
            }
        }

        private bool changeFileNames() {
            // Example: picking D:\x\run.snz sets zipFullFileName to that path and
            // exportFullFileName to <temp>\<guid>\data.csv. The inner name is always data.csv, the
            // name importZipFile looks for.
            if (exportFullFileName.Substring(exportFullFileName.Length - 4).ToLower() == ".snz") {
                tmpDirForZip = Path.GetTempPath() + Guid.NewGuid().ToString();
                Directory.CreateDirectory(tmpDirForZip);
                shortZipFileName = shortFileName;
                shortFileName = "data.csv";
                exportDirName = tmpDirForZip;
                zipFullFileName = exportFullFileName;
                exportFullFileName = tmpDirForZip + "\\" + shortFileName;
                return true;
            } 
            return false;
        }

        // 不知为何，使用ZipFile.CreateFromDirectory(sourceDirectory, snzFileName) 。
        // 有时候需要过一会文件才生成完成。
        // 这总线程阻止客户端程序的线程，停一会，看看文件是否写完成
        private void checkZipFileDone(string zipFileName) {
            // Polls the file size every 500 ms until two reads match, then waits 500 ms more.
            // lastSize starts at -1, so there is always at least one sleep, about 1 s in total.
            // The calling thread, here the UI thread, is blocked for the whole time.
            long lastSize = -1, currSize = -1;
            while (true) {
                currSize = new FileInfo(zipFileName).Length;
                if (currSize == lastSize) {
                    break;
                }
                lastSize = currSize;
                Thread.Sleep(500);
            }
            Thread.Sleep(500);
        }

        private void zipExportedFiles() {
            // cfg.yml sits next to data.csv so the zip holds both names importZipFile requires.
            File.Copy(SystemCfg.ProjectCfgFile, exportDirName + "\\cfg.yml");
            // ZipFile.CreateFromDirectory throws if the target already exists, so any old file is
            // removed first.
            if (File.Exists(zipFullFileName)) {
                File.Delete(zipFullFileName);
            }
            ZipFile.CreateFromDirectory(tmpDirForZip, zipFullFileName);
            checkZipFileDone(zipFullFileName);
            // Directory.Delete without recursion needs an empty folder, so each known file is
            // removed before it.
            File.Delete(exportFullFileName);
            File.Delete(tmpDirForZip + "\\cfg.yml");
            string wrongFrameHeadTimeListFile = tmpDirForZip + "\\wrongFrameHeadTimeList.txt";
            if (File.Exists(wrongFrameHeadTimeListFile)) {
                File.Delete(wrongFrameHeadTimeListFile);
            }         
            Directory.Delete(tmpDirForZip);
        }

        private void importData_click(object sender, RoutedEventArgs e) {
            // The page is reset before the file dialog opens, so cancelling the dialog still
            // leaves the page empty.
            if (dataViewPage == null) {
                showDataViewPage();
            } else {
                dataViewPage.clearAllData();
                dataViewPage.UpdatePolylines(1);  // 让仿真重新一起运行
            }
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog() {
                Filter = "ZIP文件(*.snz)|*.snz|CSV文本文件|*.csv|所有文件|*.*"
            };
            if (true != openFileDlg.ShowDialog()) {
                return;
            }
            // The type is judged only by the last four characters, ignoring case.
            if (openFileDlg.FileName.Substring(openFileDlg.FileName.Length - 4).ToLower() == ".csv") {
                importCsvFile(openFileDlg.FileName);
                return;
            }
            if (openFileDlg.FileName.Substring(openFileDlg.FileName.Length - 4).ToLower() == ".snz") {
                importZipFile(openFileDlg.FileName);
                return;
            }
            MessageBox.Show("不知如何导入这种类型的文件: " + openFileDlg.FileName);
        }

        private void importSampleData_click(object sender, RoutedEventArgs e) {
            if (MessageBox.Show("导入样例数据，会清空数据与配置。你确定吗？", "请确定", MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                return;
            }
            if (dataViewPage == null) {
                showDataViewPage();
            } else {
                dataViewPage.clearAllData();
                dataViewPage.UpdatePolylines(1);  // 让仿真重新一起运行
            }
            // This relative path is resolved against the current working directory.
            importZipFile("rsc\\sampleData.snz");
        }

        private void setReadSerialButtons(ChannelCfg cfg) {
            // Reading is enabled only with a port name and a non-zero baud rate; stop and close
            // are always reset to disabled.
            if (String.IsNullOrEmpty(cfg.SerialCfg.PortName) || cfg.SerialCfg.BaudRate == 0) {
                dataViewPage.btnReadSerial.IsEnabled = false;
            } else {
                dataViewPage.btnReadSerial.IsEnabled = true;
            }
            dataViewPage.btnStopSerial.IsEnabled = false;
            dataViewPage.btnCloseSerial.IsEnabled = false;
        }

        private List<string> getCsvColumns(string csvFileName) {
            List<String> columns = new List<string>();
            using (var reader = File.OpenText(csvFileName)) {
                // The third argument is leaveOpen = false. Only the first record, the header line,
                // is read, and TryGetField is stepped until it fails. An empty file gives an empty
                // list.
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture, false)) {
                    csv.Read();
                    for (int col = 0; csv.TryGetField<string>(col, out string col0); col++) {
                        columns.Add(col0);
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// With cfgFile null (plain CSV) the current project cfg is loaded and its channel list is
        /// rebuilt from the CSV header. With a cfgFile (from a zip) that file's channels are kept
        /// and only BufferedPoints comes from the current cfg. In both cases the result is saved to
        /// the project cfg path and the chart is reset.
        /// </summary>
        private bool initChannelCfgForCsv(string csvFileName, string cfgFile = null) {
            List<String> column = getCsvColumns(csvFileName);

            // 尝试解析 csv 头一行的列名
            if (column.Count < 1 || column[0] != "Time(us)") {
                MessageBox.Show("csv文件 " + csvFileName + " 的第一行的开头，不是 Time(us) , 不识别这种格式.");
                return false;
            }

            var ymlFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
            ChannelCfg cfgNow;
            ChannelCfgYamlFile cfgYamlFile;
            ChannelCfg cfg;
            try {
                cfgNow = ymlFile.Load();
                if (cfgFile == null) {
                    cfgYamlFile = ymlFile;
                    cfg = cfgNow;
                } else {
                    cfgYamlFile = new ChannelCfgYamlFile(cfgFile);
                    cfg = cfgYamlFile.Load();
                    cfg.BufferedPoints = cfgNow.BufferedPoints;
                }
            } catch (Exception exp) {
                String prefix = "";
                // The version comparison only changes the message; the load fails either way.
                if (softwareVersionInCfgFile == SystemCfg.Version) {
                    prefix = "";
                } else {
                    prefix = "zip文件中的配置文件的版本 (" + softwareVersionInCfgFile + ") 不匹配. 你可以试试 unzip 出里面的 csv 文件， 单独导入. 详细错误:\n";
                }
                MessageBox.Show(prefix + exp.ToString());
                return false; // 提前配置的yml文件，可能格式过时，反序列化出错。则放弃
            }

            // When exactly one serial port exists it is chosen, overriding the cfg; with none or
            // several the cfg's port stays.
            string[] names = SerialPort.GetPortNames();
            if (names.Length == 1) {
                cfg.SerialCfg.PortName = names[0];
            }

            if (cfgFile == null) {
                dataViewPage.ChannelsIdChecked.Clear();
                cfg.ChannelList.Clear();
                // One channel per column after the time column: "Time(us),Ia,Ib" gives channel 0
                // "Ia" and channel 1 "Ib", each one signed byte with scale 1, shift 0, enabled and
                // checked.
                for (int i = 0; i < column.Count - 1; i++) {
                    Channel ch = new Channel();
                    ch.ID = i;
                    ch.Enabled = true;
                    ch.Color = WinSerialCfg.colorStr(i);
                    ch.Name = column[i + 1];
                    ch.NumByte = 1;
                    ch.HasSign = true;
                    ch.Scale = 1.0;
                    ch.Shift = 0.0;
                    cfg.ChannelList.Add(ch);
                    dataViewPage.ChannelsIdChecked.Add(ch.ID);
                }
            }
            // The target is switched to the project path, so a zip's cfg is saved over the current
            // project cfg, not into the temp folder.
            cfgYamlFile.yamlFile = SystemCfg.ProjectCfgFile;
            cfgYamlFile.Save(cfg);
            // The chart is closed before it gets the new cfg, and setDataPool runs only after
            // ymlCfg and si are assigned.
            dataViewPage.spChat.Close();
            dataViewPage.setBasicData();
            dataViewPage.spChat.ymlCfg = cfg;
            dataViewPage.spChat.si = cfg.SerialCfg;
            dataViewPage.spChat.setDataPool();
            setReadSerialButtons(cfg);
            return true;
        }

        // 我们不能怀疑用户，把另一个软件版本导出的配置文件，导入进来用。
        private string getSoftwareVersionInCfgFile(string cfgFile) {
            String[] lines = File.ReadAllLines(cfgFile);
            foreach (String line in lines) {
                // The prefix is 17 characters long: "SoftwareVersion: 1.2 " gives "1.2". With no
                // such line the result is "".
                if (line.StartsWith("SoftwareVersion: ")) {
                    return line.Substring(17).Trim();
                }
            }
            return "";
        }

        private void importCsvFile(string csvFileName, string cfgFile = null, bool cleanTmpFolder = false) {
            if (cfgFile == null || !File.Exists(cfgFile)) {
                softwareVersionInCfgFile = "";
            } else {
                softwareVersionInCfgFile = getSoftwareVersionInCfgFile(cfgFile);
            }
            if (!initChannelCfgForCsv(csvFileName, cfgFile)) {
                // cleanTmpFolder is true only for zip imports. On failure it removes the extracted
                // csv and cfg, then the folder if nothing else is left in it.
                if (cleanTmpFolder) {
                    File.Delete(csvFileName);
                    if (cfgFile != null) {
                        File.Delete(cfgFile);
                    }
                    string dirName = Path.GetDirectoryName(csvFileName);
                    DirectoryInfo di = new DirectoryInfo(dirName);
                    if (di.GetFileSystemInfos().Length == 0) {
                        Directory.Delete(dirName);
                    }
                }
                return;    // 文件格式有错误
            }
            // Old marks are cleared and the wrong-frame list from tmpDirForZip is loaded before
            // the CSV rows start loading.
            dataViewPage.clearAllRedCrossDataAndUI();
            importWrongFrameHeadTimeList();
            // Non-modal progress window that receives the file paths and the clean-up flag; this
            // method returns at once.
            winProgBar = new WinProgressBar(csvFileName, cfgFile, cleanTmpFolder) {
                Owner = this,
                Top = this.Top + 250,
                Left = this.Left + 250,
            };
            winProgBar.Show();
        }

        private void importZipFile(string FileName) {
            // Each import gets a fresh GUID folder, and any extraction error removes it
            // recursively.
            tmpDirForZip = Path.GetTempPath() + Guid.NewGuid().ToString();
            Directory.CreateDirectory(tmpDirForZip);
            try {
                ZipFile.ExtractToDirectory(FileName, tmpDirForZip); // 如果目标已经存在，就报错
            } catch (Exception exp) {
                MessageBox.Show("解开zip包 (" + FileName + ") 有问题，详细原因:\n" + exp.ToString());
                if (Directory.Exists(tmpDirForZip)) {
                    Directory.Delete(tmpDirForZip, true);
                }
                return;
            }
            // Both files must be at the zip root under the names that changeFileNames and
            // zipExportedFiles use.
            string csvFile = tmpDirForZip + "\\data.csv";
            string cfgFile = tmpDirForZip + "\\cfg.yml";
            if (!File.Exists(csvFile) || !File.Exists(cfgFile)) {
                MessageBox.Show(FileName + " 里没有 data.csv, 或者 cfg.yml, 不象是我熟知的导出zip包");
                if (Directory.Exists(tmpDirForZip)) {
                    Directory.Delete(tmpDirForZip, true);
                }
                return;
            }
            importCsvFile(csvFile, cfgFile, true);
        }

        private void exportWrongFrameHeadTimeList() {
            // An empty list writes no file; on import a missing file means an empty list.
            if (dataViewPage.spChat.WrongFrameHeadTimeList.Count == 0) {
                return;
            }
            // Written as comma-joined integers, e.g. "120,4580".
            File.WriteAllText(tmpDirForZip + "\\wrongFrameHeadTimeList.txt", string.Join(",", dataViewPage.spChat.WrongFrameHeadTimeList));
        }

        private void importWrongFrameHeadTimeList() {
            // "120,4580" becomes [120, 4580]. A blank file leaves the current list untouched, and
            // any non-numeric item makes Convert.ToInt64 throw.
            string wrongFrameHeadTimeListFile = tmpDirForZip + "\\wrongFrameHeadTimeList.txt";
            if (File.Exists(wrongFrameHeadTimeListFile)) {
                string values = File.ReadAllText(wrongFrameHeadTimeListFile);
                if (values.Trim() == "") {
                    return;
                }
                dataViewPage.spChat.WrongFrameHeadTimeList = values.Split(new char [] {','}).Select(x => Convert.ToInt64(x)).ToList();
            }
        }

        /// <summary>
        /// All four import/export menu items are switched together.
        /// </summary>
        private void switchImportExportMenu(bool isEnabled) {
            menuExportWindowData.IsEnabled = isEnabled;
            menuExportAllData.IsEnabled = isEnabled;
            menuImportData.IsEnabled = isEnabled;
            menuImportSampleData.IsEnabled = isEnabled;
        }

        private void motorChip_click(object sender, RoutedEventArgs e) {
             // Opens a bundled PDF under rsc through the shell, with backslashes turned into
             // forward slashes.
             Process.Start((AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/")) + "rsc/ms32f031.pdf");
        }


        private void moreProducts_click(object sender, RoutedEventArgs e) {
            // Opens a web page in the system's default handler.
            Process.Start("http://www.mcu-vendor.example/product");
        }

        private void detailed_usage_click(object sender, RoutedEventArgs e) {
            // Opens the bundled usage PDF under doc through the shell.
            Process.Start((AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/")) + "doc/晟矽无刷电机工作台使用说明.pdf");
        }

        public void showDataViewPage() {
            // The old page's chart is closed before a brand-new page replaces it, so data on the
            // old page is dropped.
            if (dataViewPage != null) {
                dataViewPage.spChat.Close();
            }

            dataViewPage = new PageSerialDataView();
            contentFrm.Navigate(dataViewPage);
            switchImportExportMenu(true);
        }

        private void PageSerialDataView_click(object sender, RoutedEventArgs e) {
            // Clicking while the data page already shows does nothing, so its data is not reset.
            if (dataViewPage != null && contentFrm.Content == dataViewPage) {
                return;
            }
            showDataViewPage();
        }

        private void PageChipCfg_click(object sender, RoutedEventArgs e) {
            // A new page is assigned straight to Content each click, without Navigate.
            var pg = new PageChipCfg();
            contentFrm.Content = pg;
        }

        private void PageMotorCfg_click(object sender, RoutedEventArgs e) {
            var pg = new PageMotorCfg();
            contentFrm.Content = pg;
        }

        private void SerialCfg_click(object sender, RoutedEventArgs e) {
            // Non-modal serial-settings window, offset 60 pixels.
            var winCfg = new WinSerialCfg {
                Owner = this,
                Top = this.Top + 60,
                Left = this.Left + 60
            };
            winCfg.Show();
        }

        private void genKeilPrj_click(object sender, RoutedEventArgs e) {
            KeilPrj.SelectFolder(sender, e);
        }

        private void newProjectCfg_click(object sender, RoutedEventArgs e) {
            if (File.Exists(SystemCfg.ProjectCfgFile)) {
                if (MessageBox.Show("当前配置文件 " + SystemCfg.ProjectCfgFile + " 已存在，你确定要清空, 重新生成吗？", "请确认", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
                    return;
                }
                // Load runs after the delete, so the saved content is whatever Load gives for a
                // missing file.
                File.Delete(SystemCfg.ProjectCfgFile);
            }
            var channelCfgYamlFile = new ChannelCfgYamlFile(SystemCfg.ProjectCfgFile);
            channelCfgYamlFile.Save(channelCfgYamlFile.Load());
            showDataViewPage();
        }

        private void openProjectCfg_click(object sender, RoutedEventArgs e) {
            ChannelCfgYamlFile.GetChannelCfg();  // 确保当前cfg已经保存到 channelCfg.yml
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog() {
                Filter = "YAML文件(*.yml,*.yaml)|*.yml;*.yaml|所有文件|*.*"
            };
            if (true == openFileDlg.ShowDialog()) {
                // Only the path changes; the rebuilt data page picks it up.
                SystemCfg.ProjectCfgFile = openFileDlg.FileName;
                showDataViewPage();
            }
        }

        private void saveProjectCfgAs_click(object sender, RoutedEventArgs e) {
            ChannelCfgYamlFile.GetChannelCfg();  // 确保当前cfg已经保存到 channelCfg.yml
            // An open dialog with CheckFileExists off lets the user type a new file name.
            var saveFileDlg = new Microsoft.Win32.OpenFileDialog() {
                Filter = "YAML文件(*.yml, *.yaml)|*.yml;*.yaml|所有文件|*.*",
                CheckFileExists = false
            };
            if (true == saveFileDlg.ShowDialog()) {
                if (File.Exists(saveFileDlg.FileName)) {
                    // Compared ignoring case, so the current file is refused even when typed in a
                    // different case.
                    if (saveFileDlg.FileName.ToLower() == SystemCfg.ProjectCfgFile.ToLower()) {
                        MessageBox.Show(SystemCfg.ProjectCfgFile + ", 就是当前正在使用的配置文件，请返回另选.");
                        return;
                    }
                    if (MessageBox.Show(saveFileDlg.FileName + " 已存在，你确定要覆盖它吗？", "请确认", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
                        return;
                    }
                    File.Delete(saveFileDlg.FileName);
                }
                // After copying, the copy becomes the current project cfg.
                File.Copy(SystemCfg.ProjectCfgFile, saveFileDlg.FileName);
                MessageBox.Show("已将当前配置文件, " + SystemCfg.ProjectCfgFile + ",\n复制到\n" + saveFileDlg.FileName);
                SystemCfg.ProjectCfgFile = saveFileDlg.FileName;
            }
        }

        private void saveAsDefaultCfg_click(object sender, RoutedEventArgs e) {
            // Exact string compare with the startup default path.
            if (SystemCfg.ProjectCfgFile == defaultCfgFile) {
                MessageBox.Show("当前已经是缺省配置文件: " + SystemCfg.ProjectCfgFile + ".");
                return;
            }
            // File.Copy without overwrite throws if the target exists, so the old default is
            // deleted first.
            if (File.Exists(defaultCfgFile)) {
                File.Delete(defaultCfgFile);
            }
            File.Copy(SystemCfg.ProjectCfgFile, defaultCfgFile);
            SystemCfg.ProjectCfgFile = defaultCfgFile;
            MessageBox.Show("已保存到缺省配置文件: " + SystemCfg.ProjectCfgFile + ".");
        }

        private void zipDir_click(object sender, RoutedEventArgs e) {
            // Non-modal zip tool window, offset 100 pixels.
            var winZip = new WinZipTool {
                Owner = this,
                Top = this.Top + 100,
                Left = this.Left + 100
            };
            winZip.Show();
        }


    }
}
