/*
 * Dialog for picking an export format, kept directly in the main window's ExportFileFormat.
 * Clicking a radio button copies its Tag there, and on load the button matching "csv" or "snz" is
 * checked. Confirming is refused while ExportFileFormat is empty; otherwise DialogResult tells the
 * caller whether to go ahead.
 */
using BranoNia;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia {
	/// <summary>
	/// WinExportFormat.xaml 的交互逻辑
	/// </summary>
	public partial class WinExportFormat : Window {

		public WinExportFormat() {
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			var winMain = (MainWindow)Application.Current.MainWindow;
			switch (winMain.ExportFileFormat) {
				case "csv":
					this.btn1.IsChecked = true;
					break;
				case "snz":
					this.btn2.IsChecked = true;
					break;
				default:
					break;
			}
		}

		private void cancelExportFormat_click(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
			this.Close();
		}

		private void chooseExportFormat_click(object sender, RoutedEventArgs e) {
			var winMain = (MainWindow)Application.Current.MainWindow;
			if (winMain.ExportFileFormat == "") {
				MessageBox.Show("您还没选择一个输出格式");
				return;
			}
			this.DialogResult = true;
			this.Close();
		}

		private void btn_click(object sender, RoutedEventArgs e) {
			var rbt = sender as RadioButton;
			var winMain = (MainWindow)Application.Current.MainWindow;
			// The button's Tag holds the format string used by the caller.
			winMain.ExportFileFormat = rbt.Tag.ToString();
		}
	}
}
