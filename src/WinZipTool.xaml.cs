/*
 * Packs a chosen folder into a zip archive at a chosen path. toZipDir and zipFile are set by the
 * two browse handlers, and the generate handler uses both. An existing target is confirmed for
 * overwrite when it is picked and deleted just before writing. Any error is shown and the window
 * stays open.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace BranoNia
{
    /// <summary>
    /// WinZipTool.xaml 的交互逻辑
    /// </summary>
    public partial class WinZipTool : Window
    {
        string toZipDir = "";
        string zipFile = "";

        public WinZipTool()
        {
            InitializeComponent();
        }

        private void btnBrowseDir_click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
                return;
            
            toZipDir = dialog.FileName;
            toZipDirTextBox.Text = dialog.FileName;
        }

        private void btnBrowseZipFile_click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Zip文件(*.snz)|*.snz|所有文件|*.*";
            // Allows naming a file that does not exist yet, since this dialog picks the output
            // path.
            openFileDialog.CheckFileExists = false;
            if (openFileDialog.ShowDialog() != true)
                return;

            if (File.Exists(openFileDialog.FileName))
            {
                if (MessageBox.Show(openFileDialog.FileName + " 已存在，你确定要覆盖它吗？", "请确认", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
            }
            zipFile = openFileDialog.FileName;
            zipFileTextBox.Text = openFileDialog.FileName;
        }

        /// <summary>
        /// Empty or invalid paths make the zip call throw, so the error is shown and the window is
        /// kept open for a new choice.
        /// </summary>
        private void btnGenZipFile_click(object sender, RoutedEventArgs e)
        {
            try
            {
                zipFolderToFile(zipFile, toZipDir);
            }
            catch (System.Exception ee)
            {
                MessageBox.Show("Zip生成失败, 请先选好目录与Zip文件. 详细错误: " + ee.Message);
                return;
            }
            // The window closes before the success message, so the message is not tied to it.
            Close();
            MessageBox.Show("已Zip生成:\n" + zipFile);
        }

        private void btnCancelZipFile_click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // 将文件夹压缩为zip文件
        private void zipFolderToFile(string zipFile, string toZipDir)
        {
            // ZipFile.CreateFromDirectory fails if the target file already exists, so the old file
            // is removed first; the user confirmed this when choosing the path.
            if (File.Exists(zipFile))
                File.Delete(zipFile);

            ZipFile.CreateFromDirectory(toZipDir, zipFile);
        }
    }
}
