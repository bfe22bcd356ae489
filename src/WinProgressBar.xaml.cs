/*
 * Imports a CSV file into the main window's serial data buffers while showing progress. On load, a
 * BackgroundWorker reads the file and hands each row to the UI thread, which appends the time and
 * channel values, and it reports a percentage to the progress bar. Afterwards it may delete the
 * extracted files, then closes itself and asks the data page to redraw. If an exception occurs,
 * the import ends in worker_RunWorkerCompleted instead.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia {
	/// <summary>
	/// WinProgressBar.xaml 的交互逻辑
	/// </summary>
	public partial class WinProgressBar : Window {
		private string csvFileName;
		private string cfgFile;
		private bool cleanTmpFolder;

		public WinProgressBar(string _csvFileName, string _cfgFile, bool _cleanTmpFolder) {
			InitializeComponent();
			this.csvFileName = _csvFileName;
			this.cfgFile = _cfgFile;
			this.cleanTmpFolder = _cleanTmpFolder;
		}

		private void Window_Loaded(object sender, EventArgs e) {
			BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
			worker.DoWork += worker_DoWork;
			worker.ProgressChanged += worker_ProgressChanged;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			worker.RunWorkerAsync();
		}

		private void worker_DoWork(object sender, DoWorkEventArgs e) {
			var lines = File.ReadAllLines(csvFileName);
			int lineCount = lines.Length;

			// One hundredth of the data rows (the header excluded), at least 1: 501 lines report
			// every 5 rows, and 50 lines report every row.
			var millStep = (lines.Length - 1) / 100;
			if (millStep == 0) {
				millStep = 1;
			}
			using (StreamReader reader = File.OpenText(csvFileName)) {
				using (var csv = new CsvHelper.CsvReader(reader, CultureInfo.InvariantCulture, false)) {
					// This first Read takes the header row, whose fields are counted into
					// numChannel; data rows follow.
					csv.Read();
					int numChannel = 0;
					for (int i = 0; csv.TryGetField<string>(i, out string value); i += 1) {
						numChannel += 1;
					}

					int lineNumber = 0;
					while (csv.Read()) {
						csv.TryGetField<string>(0, out string value);
						// Invoke is synchronous, so the worker waits while each row is appended on
						// the UI thread. Column 0 is the time, and later columns go to channels 0
						// upward, cut off at MaxChannel.
						Application.Current.Dispatcher.Invoke(() => {
							var winMain = (MainWindow)Application.Current.MainWindow;

							winMain.dataViewPage.spChat.TimeList.Add(Convert.ToInt64(value));

							for (int iChnl = 0; csv.TryGetField<string>(iChnl + 1, out value); iChnl += 1) {
								if (iChnl >= SystemCfg.MaxChannel) {
									break;
								}
								winMain.dataViewPage.spChat.DataSeriesList[iChnl].Add(Convert.ToInt64(value));
							}
						});

						lineNumber += 1;
						// The percentage uses long arithmetic so large files do not overflow: row
						// 250 of 501 lines gives 25000 / 500 = 50.
						if (lineNumber % millStep == 0 && lineNumber != 0) {
							(sender as BackgroundWorker).ReportProgress((int)(lineNumber * 100L / (lineCount - 1)));
						}
					}
				}
			}

			if (cleanTmpFolder) {
				cleanExtractedFolder();
			}

			Application.Current.Dispatcher.BeginInvoke(new Action(() => {
				var winMain = (MainWindow)Application.Current.MainWindow;
				winMain.winProgBar.Close();
				winMain.dataViewPage.DataWasImported = true;
				winMain.dataViewPage.redraw(true);
				winMain.Focus();
			}));
		}

		/// <summary>
		/// The wrong-head list is found beside the config by replacing "cfg.yml" in its path, and
		/// the folder is removed only once nothing is left in it.
		/// </summary>
		private void cleanExtractedFolder() {
			File.Delete(csvFileName);
			if (cfgFile != null) {
				File.Delete(cfgFile);
				var wrongFrameheadTimesFile = cfgFile.Replace("cfg.yml", "wrongFrameHeadTimeList.txt");
				if (File.Exists(wrongFrameheadTimesFile)) {
					File.Delete(wrongFrameheadTimesFile);
				}
			}
			string extractFolderPath = Path.GetDirectoryName(csvFileName);
			var dirInfo = new DirectoryInfo(extractFolderPath);
			if (dirInfo.GetFileSystemInfos().Length == 0) {
				Directory.Delete(extractFolderPath);
			}
		}

		private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			progBar.Value = e.ProgressPercentage;
		}

		// An exception in worker_DoWork stops the import; the window is closed and the error shown.
		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				Close();
				MessageBox.Show("导入数据出错: " + e.Error.Message);
			}
		}

	}
}
