/*
 * Creates a project folder from the template tree at rsc/Project1 beside the program. GenPrj
 * copies the tree byte for byte, but only into an existing, empty folder, and reports a refusal
 * through the log and a false result. SelectFolder, a routed-event handler, lets the user pick a
 * folder and instead runs the text-substituting copy, which fills ProjectName placeholders in each
 * file without checking whether the folder is empty. Both copies recurse through subfolders and
 * create target folders as they go.
 */
using log4net;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using FormatWith;

namespace BranoNia
{
    public class KeilPrj
    {
        /// <summary>
        /// Named logger genKeil; GenPrj writes its refusals here.
        /// </summary>
        public ILog log = log4net.LogManager.GetLogger("genKeil");

        /// <summary>
        /// Template folder rsc/Project1, copied beside the program.
        /// </summary>
        string projectTemplateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rsc", "Project1");

        /// <summary>
        /// Returns false, after logging why, when the folder is missing or holds any file or
        /// subfolder; otherwise copies the template and returns true.
        /// </summary>
        public bool GenPrj(string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                log.Error("Folder does not exist: " + targetDir);
                return false;
            }
            if (!DirIsEmpty(targetDir))
            {
                log.Error("Folder is not empty: " + targetDir);
                return false;
            }

            CopyDir(projectTemplateDir, targetDir);

            return true;
        }

        private bool DirIsEmpty(string aDir)
        {
            return (Directory.GetFiles(aDir).Length == 0 &&
                Directory.GetDirectories(aDir).Length == 0);
        }

        public static void SelectFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            // A cancelled dialog leaves everything as it was.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                var folder = dialog.FileName;
                MessageBox.Show("Got folder: " + folder);

                var prj = new KeilPrj();
                prj.CopyTemplates(folder);
            }
        }

        private void CopyDir(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyDirInfo(diSource, diTarget);
        }

        private void CopyTemplates(string targetDir)
        {
            DirectoryInfo diSource = new DirectoryInfo(projectTemplateDir);
            DirectoryInfo diTarget = new DirectoryInfo(targetDir);

            CopyTemplatesInDirInfo(diSource, diTarget);
        }

        private void CopyDirInfo(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                // Overwrite is enabled, so an existing file of the same name is replaced.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyDirInfo(diSourceSubDir, nextTargetSubDir);
            }
        }
        private void CopyTemplatesInDirInfo(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);
            // Every file gets the same substitution value, aa, for ProjectName.
            var dict = new { ProjectName = "aa" };

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                var dstFile = Path.Combine(target.FullName, fi.Name);
                var contents = File.ReadAllText(fi.FullName);
                try
                {
                    // Placeholders for keys other than ProjectName are left as written; a file
                    // that fails to format or write shows its message, and the loop goes on to the
                    // next file.
                    File.WriteAllText(dstFile, contents.FormatWith(dict, MissingKeyBehaviour.Ignore));
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyTemplatesInDirInfo(diSourceSubDir, nextTargetSubDir);
            }
        }
    }
}
