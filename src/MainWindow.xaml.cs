/*
 * Repackages a firmware archive in two steps. The user picks a .tar.md5 file, which a background
 * worker unpacks into C:\Samsung. The extracted images are then regrouped into BOOTLOADER_, PDA_,
 * CSC_ and MODEM_ archives named after the source, each given an md5 line by sfk.exe and renamed
 * to .tar.md5. Static fields carry the chosen path, base name and open stream from the open
 * handler to the later steps, so Open must run before Unpack, and Unpack before Make. SetAppState
 * disables the buttons while a worker runs, and the completion handlers restore them. checkFiles
 * shows which expected images exist in C:\Samsung.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CustomControls;
using System.IO;
using ICSharpCode.SharpZipLib.Tar;
using System.ComponentModel;
using Microsoft.Win32;

namespace Samsung_Full_Firmware_Maker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : CustomWindow
    {
        /// <summary>
        /// Holds the most recent BackgroundWorker; each unpack or make run replaces it with a new
        /// one that has its own handlers wired.
        /// </summary>
        BackgroundWorker _worker = null;
        /// <summary>
        /// Current directory captured at startup; it becomes the open dialog's starting folder.
        /// </summary>
        public static string getCurDir;
        public static string getFileName;
        /// <summary>
        /// Stream of the chosen firmware; it stays open after selection until the next selection
        /// closes it, and the unpack worker reads it from the start.
        /// </summary>
        public static Stream getFileStream;
        /// <summary>
        /// Chosen file name without its ".tar.md5" text, e.g. "ABC.tar.md5" becomes "ABC"; it forms
        /// the middle of every output archive name.
        /// </summary>
        public static string getSafeFileName;

        /// <summary>
        /// TarArchive wrapped around the chosen stream and passed as the worker argument, while
        /// extraction itself reads the stream through ExtractTarTo.
        /// </summary>
        TarArchive getCurTar;

        public MainWindow()
        {
            InitializeComponent();
            progBar.Foreground = Brushes.Orange;
            // Starts with the Open, Generate and Make buttons enabled.
            SetAppState(AppStates.Idle);
            getCurDir = Directory.GetCurrentDirectory();
            // Both helper executables are looked up relative to the current directory; a missing
            // one only produces a warning, and the window still opens.
            if (File.Exists("sfk.exe") && File.Exists("bsdtar.exe"))
            { //do nothing
            }
            else 
            {
                MessageBox.Show("Cant find sfk.exe or tar.exe in current directory.");
            }
        }

        enum AppStates
        {
            Idle,
            Processing
        }

        /// <summary>
        /// Processing resets the bar to 0 and disables Open, Generate and Make so no second worker
        /// can start while one runs; Idle re-enables them.
        /// </summary>
        void SetAppState(AppStates appStates)
        {
            switch (appStates)
            {
                case AppStates.Idle:
                    btnGenerate.IsEnabled = true;
                    btnMake.IsEnabled = true;
                    btnOpen.IsEnabled = true;
                    break;
                case AppStates.Processing:
                    progBar.Value = 0;
                    btnGenerate.IsEnabled = false;
                    btnOpen.IsEnabled = false;
                    btnMake.IsEnabled = false;
                    break;

                default:
                    break;
            }
        }

        private void OnOfficeButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("OfficeButton notification received in derived Window class!");
        }

        private void OnHelp(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("Display Help file!");
        }

        /// <summary>
        /// Although named Checked, this handler opens the file picker; cancelling leaves the
        /// previous selection and its stream untouched.
        /// </summary>
        private void btnOpen_Checked(object sender, RoutedEventArgs e)
        {
            OpenFileDialog getOpenDialog = new OpenFileDialog();
            getOpenDialog.InitialDirectory = getCurDir;
            getOpenDialog.Filter = "Samsung MD5 Files (*.md5)|*.md5";
            getOpenDialog.FilterIndex = 0;
            getOpenDialog.Multiselect = false;

            // Call the ShowDialog method to show the dialog box.
            bool? userClickedOK = getOpenDialog.ShowDialog();
            // Process input if the user clicked OK.
            if (userClickedOK == true)
            {
                txtFileDir.Text = getOpenDialog.FileName;
                getFileName = getOpenDialog.FileName;
                // Every occurrence of ".tar.md5" is removed, so a file named "ABC.md5" keeps its
                // whole name as the base.
                getSafeFileName = getOpenDialog.SafeFileName.Replace(".tar.md5", "");
                // Closes the previous selection's stream before replacing it, so its file handle
                // is released.
                if (getFileStream != null)
                {
                    getFileStream.Close();
                }
                getFileStream = getOpenDialog.OpenFile();
                lblStatus.Content = "Click Unpack...";
            }
        }

        private void btnGenerate_Checked(object sender, RoutedEventArgs e)
        {
            // Unpacking needs the stream opened by the open handler; before any selection it is
            // null.
            if (getFileStream == null)
            {
                MessageBox.Show("Please choose firmware first.");
            }
            else
            {
                lblStatus.Content = "Unpacking.. Please wait....";
                SetAppState(AppStates.Processing);
                getCurTar = TarArchive.CreateInputTarArchive(getFileStream);
                //prepare output folder.
                try
                {
                    // Clears any earlier extraction so files from another firmware do not remain;
                    // a failed delete is ignored, and CreateDirectory then reuses whatever is
                    // left.
                    if (Directory.Exists(@"C:\Samsung"))
                    {
                        Directory.Delete(@"C:\Samsung", true);
                    }
                }
                catch
                { //do nothing
                }
                Directory.CreateDirectory(@"C:\Samsung");

                try
                {
                    // A new worker runs for each unpack; its DoWork runs on a thread-pool thread,
                    // while the completion and progress handlers come back on the UI thread.
                    _worker = new BackgroundWorker();
                    _worker.DoWork +=
                        new DoWorkEventHandler(bgWorker_doExtract);
                    _worker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(bgWorker_Completed);
                    _worker.WorkerReportsProgress = true;
                    _worker.ProgressChanged +=
                        new ProgressChangedEventHandler( bgWorker_ProgressChanged);
                    _worker.RunWorkerAsync(getCurTar);
                }
                catch
                {
                    // Only an exception raised while setting up or starting the worker lands here;
                    // failures inside the extraction arrive in bgWorker_Completed as e.Error.
                    SetAppState(AppStates.Idle);
                }
            }

            
        }

        /// <summary>
        /// Fires only when DoWork calls ReportProgress; the extraction does not, so the bar stays
        /// at 0 until the completion handler sets it to 100.
        /// </summary>
        private void bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread; the finally block restores the buttons and refreshes the
        /// checklist even when the worker failed.
        /// </summary>
        private void bgWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                    System.Windows.MessageBox.Show(e.Error.Message, "Error");
            }
            finally
            {
                SetAppState(AppStates.Idle);
                // The bar is set to 100 and the completion text is shown whether or not an error
                // was reported.
                progBar.Value = 100;
                lblStatus.Content = "Unpacking Completed. Click Make button";
                checkFiles();
            }
        }

        /// <summary>
        /// Runs on the worker thread and reads the shared static stream rather than the argument
        /// passed to RunWorkerAsync.
        /// </summary>
        private void bgWorker_doExtract(object sender, DoWorkEventArgs e)
        {
            ExtractTarTo(getFileStream, @"C:\Samsung");
        }

        /// <summary>
        /// Does the same extraction as bgWorker_doExtract, but synchronously on the calling thread.
        /// </summary>
        private void extract()
        {
            ExtractTarTo(getFileStream, @"C:\Samsung");
        }

        /// <summary>
        /// Writes each regular entry of the tar stream under destDir and recreates its folder
        /// structure; any entry whose resolved path falls outside destDir is skipped.
        /// </summary>
        private static void ExtractTarTo(Stream source, string destDir)
        {
            string root = Path.GetFullPath(destDir);
            // The trailing separator makes the prefix test exact: without it, "C:\SamsungX\a"
            // would also start with "C:\Samsung".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Rewinds so reading begins at the first tar header even if the stream was read
            // before; this needs a seekable stream.
            source.Seek(0, SeekOrigin.Begin);
            TarInputStream tarIn = new TarInputStream(source);
            TarEntry entry;
            while ((entry = tarIn.GetNextEntry()) != null)
            {
                // Tar names use '/', so they are converted before combining; GetFullPath then
                // resolves ".." parts, e.g. "a/b.img" gives C:\Samsung\a\b.img while "../x.img"
                // gives C:\x.img.
                string name = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                string target = Path.GetFullPath(Path.Combine(root, name));
                // Entries resolving outside root are skipped silently, with no message.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                // A file can appear without an earlier directory entry, so its parent folder is
                // created here; CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Create overwrites an existing file; CopyEntryContents copies only the
                // current entry's data before the loop reads the next header.
                using (FileStream fs = File.Create(target))
                {
                    tarIn.CopyEntryContents(fs);
                }
            }
        }

        private void btnCheck_Checked(object sender, RoutedEventArgs e)
        {
            checkFiles();
        }

        /// <summary>
        /// Checks eight expected files in C:\Samsung; each box is ticked and black when its file
        /// exists, and unticked and red when it does not.
        /// </summary>
        private void checkFiles()
        {
            if (File.Exists(@"C:\Samsung\boot.img"))
            {
                chkBoot.Foreground = Brushes.Black;
                chkBoot.IsChecked = true;
            }
            else
            {
                chkBoot.Foreground = Brushes.Red;
                chkBoot.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\cache.img"))
            {
                chkCache.IsChecked = true;
                chkCache.Foreground = Brushes.Black;
            }
            else
            {
                chkCache.IsChecked = false;
                chkCache.Foreground = Brushes.Red;
            }

            if (File.Exists(@"C:\Samsung\hidden.img"))
            {
                chkHidden.IsChecked = true;
                chkHidden.Foreground = Brushes.Black;
            }
            else
            {
                chkHidden.Foreground = Brushes.Red;
                chkHidden.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\param.bin"))
            {
                chkParam.IsChecked = true;
                chkParam.Foreground = Brushes.Black;
            }
            else
            {
                chkParam.Foreground = Brushes.Red;
                chkParam.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\recovery.img"))
            {
                chkRecovery.IsChecked = true;
                chkRecovery.Foreground = Brushes.Black;
            }
            else
            {
                chkRecovery.Foreground = Brushes.Red;
                chkRecovery.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\system.img"))
            {
                chkSystem.IsChecked = true;
                chkSystem.Foreground = Brushes.Black;
            }
            else
            {
                chkSystem.Foreground = Brushes.Red;
                chkSystem.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\sboot.bin"))
            {
                chkSboot.IsChecked = true;
                chkSboot.Foreground = Brushes.Black;
            }
            else
            {
                chkSboot.Foreground = Brushes.Red;
                chkSboot.IsChecked = false;
            }

            if (File.Exists(@"C:\Samsung\modem.bin"))
            {
                chkModem.IsChecked = true;
                chkModem.Foreground = Brushes.Black;
            }
            else
            {
                chkModem.IsChecked = false;
                chkModem.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Refreshes the checklist first, so the decision uses the files currently on disk.
        /// </summary>
        private void btnMake_Click(object sender, RoutedEventArgs e)
        {
            checkFiles();
            // Only boot.img and system.img are required; the other images may be missing and are
            // still named on the bsdtar command lines.
            if (chkBoot.IsChecked == false || chkSystem.IsChecked == false) //not supported firmware
            {
                MessageBox.Show("Sorry. We dont support this type of firmware yet.\nPlease wait for update.\nThanks.", "Samsung Firmware Full Maker Tool");
            }
            else {
                lblStatus.Content = "Making 4Firmwares.. Please wait....";
                SetAppState(AppStates.Processing);
                try
                {
                    // Uses the same worker pattern as unpacking, but DoWork runs
                    // bgWorker_doMaking.
                    _worker = new BackgroundWorker();
                    _worker.DoWork +=
                        new DoWorkEventHandler(bgWorker_doMaking);
                    _worker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(bgWorker_MakingCompleted);
                    _worker.WorkerReportsProgress = true;
                    _worker.ProgressChanged +=
                        new ProgressChangedEventHandler(bgWorker_MakingProgressChanged);
                    _worker.RunWorkerAsync(getCurTar);
                }
                catch
                {
                    SetAppState(AppStates.Idle);
                }
            }
        }

        private void bgWorker_MakingProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Like bgWorker_Completed, the finally block restores the buttons and reports completion
        /// even after an error, but it does not refresh the checklist.
        /// </summary>
        private void bgWorker_MakingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                    System.Windows.MessageBox.Show(e.Error.Message, "Error");
            }
            finally
            {
                SetAppState(AppStates.Idle);
                progBar.Value = 100;
                lblStatus.Content = "Generating 4Firmware Completed";
            }
        }

        /// <summary>
        /// Builds the four output archives in the current directory in three ordered stages: bsdtar
        /// packs the images, sfk.exe appends an md5 line to each tar, then each tar is renamed to
        /// .tar.md5 and C:\Samsung is removed. Any exception stops the remaining steps and reaches
        /// bgWorker_MakingCompleted as e.Error.
        /// </summary>
        private void bgWorker_doMaking(object sender, DoWorkEventArgs e)
        {
            // One Process object is reused: its arguments are replaced before each Start, and
            // WaitForExit keeps the runs sequential, so each archive is complete before the next
            // step.
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "bsdtar.exe";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.EnableRaisingEvents = false;
            // For base name ABC this creates BOOTLOADER_ABC.tar holding boot.img, param.bin and
            // sboot.bin in ustar format.
            p.StartInfo.Arguments = string.Format(@"-cf ""BOOTLOADER_{0}.tar"" --format=ustar C:\Samsung\boot.img C:\Samsung\param.bin C:\Samsung\sboot.bin", getSafeFileName);
            p.Start();
            p.WaitForExit();
            // PDA repeats the three bootloader images and adds recovery.img and system.img.
            p.StartInfo.Arguments = string.Format(@"-cf ""PDA_{0}.tar"" --format=ustar C:\Samsung\boot.img C:\Samsung\param.bin C:\Samsung\sboot.bin C:\Samsung\recovery.img C:\Samsung\system.img", getSafeFileName);
            p.Start();
            p.WaitForExit();
            p.StartInfo.Arguments = string.Format(@"-cf ""CSC_{0}.tar"" --format=ustar C:\Samsung\cache.img C:\Samsung\hidden.img", getSafeFileName);
            p.Start();
            p.WaitForExit();
            p.StartInfo.Arguments = string.Format(@"-cf ""MODEM_{0}.tar"" --format=ustar C:\Samsung\modem.bin", getSafeFileName);
            p.Start();
            p.WaitForExit();

            //run md5 appending
            System.Diagnostics.Process p2 = new System.Diagnostics.Process();
            // cmd.exe is used because the ">>" redirection is a shell feature that Process does
            // not perform by itself.
            p2.StartInfo.FileName = "cmd.exe";
            p2.StartInfo.CreateNoWindow = true;
            p2.StartInfo.UseShellExecute = false;
            p2.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            p2.StartInfo.RedirectStandardOutput = true;
            p2.StartInfo.RedirectStandardError = true;
            p2.EnableRaisingEvents = false;
            // With base ABC this runs sfk.exe md5 "BOOTLOADER_ABC.tar" >> "BOOTLOADER_ABC.tar",
            // appending sfk's output to the end of the archive it read; the extra outer quotes are
            // there because cmd /C strips the first and last quote character.
            p2.StartInfo.Arguments = string.Format(@"/C ""sfk.exe md5 ""BOOTLOADER_{0}.tar"" >> ""BOOTLOADER_{1}.tar""""", getSafeFileName, getSafeFileName);
            p2.Start();
            p2.WaitForExit();
            p2.StartInfo.Arguments = string.Format(@"/C ""sfk.exe md5 ""PDA_{0}.tar"" >> ""PDA_{1}.tar""""", getSafeFileName, getSafeFileName);
            p2.Start();
            p2.WaitForExit();
            p2.StartInfo.Arguments = string.Format(@"/C ""sfk.exe md5 ""CSC_{0}.tar"" >> ""CSC_{1}.tar""""", getSafeFileName, getSafeFileName);
            p2.Start();
            p2.WaitForExit();
            p2.StartInfo.Arguments = string.Format(@"/C ""sfk.exe md5 ""MODEM_{0}.tar"" >> ""MODEM_{1}.tar""""", getSafeFileName, getSafeFileName);
            p2.Start();
            p2.WaitForExit();

            //rename tar files to *.tar.md5
            File.Delete(string.Format("BOOTLOADER_{0}.tar.md5", getSafeFileName));
            // File.Move throws when the target exists, so an older .tar.md5 of the same name is
            // deleted first; File.Delete does not throw for a missing file.
            File.Move(string.Format("BOOTLOADER_{0}.tar", getSafeFileName), string.Format("BOOTLOADER_{0}.tar.md5", getSafeFileName));
            File.Delete(string.Format("PDA_{0}.tar.md5", getSafeFileName));
            File.Move(string.Format("PDA_{0}.tar", getSafeFileName), string.Format("PDA_{0}.tar.md5", getSafeFileName));
            File.Delete(string.Format("CSC_{0}.tar.md5", getSafeFileName));
            File.Move(string.Format("CSC_{0}.tar", getSafeFileName), string.Format("CSC_{0}.tar.md5", getSafeFileName));
            File.Delete(string.Format("MODEM_{0}.tar.md5", getSafeFileName));
            File.Move(string.Format("MODEM_{0}.tar", getSafeFileName), string.Format("MODEM_{0}.tar.md5", getSafeFileName));
            // The extracted images are removed after packing; a failed delete is ignored, so the
            // run still ends without an error.
            try
            {
                if (Directory.Exists(@"C:\Samsung"))
                {
                    Directory.Delete(@"C:\Samsung", true);
                }
            }
            catch
            { //do nothing
            }
        }

        /// <summary>
        /// Runs only the bsdtar packing stage of bgWorker_doMaking, on the calling thread, without
        /// the md5 or rename steps.
        /// </summary>
        private void make()
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "bsdtar.exe";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.EnableRaisingEvents = false;
            p.StartInfo.Arguments = string.Format(@"-cf ""BOOTLOADER_{0}.tar"" --format=ustar C:\Samsung\boot.img C:\Samsung\param.bin C:\Samsung\sboot.bin", getSafeFileName);
            p.Start();
            p.WaitForExit();
            p.StartInfo.Arguments = string.Format(@"-cf ""PDA_{0}.tar"" --format=ustar C:\Samsung\boot.img C:\Samsung\param.bin C:\Samsung\sboot.bin C:\Samsung\recovery.img C:\Samsung\system.img", getSafeFileName);
            p.Start();
            p.WaitForExit();
            p.StartInfo.Arguments = string.Format(@"-cf ""CSC_{0}.tar"" --format=ustar C:\Samsung\cache.img C:\Samsung\hidden.img", getSafeFileName);
            p.Start();
            p.WaitForExit();
            p.StartInfo.Arguments = string.Format(@"-cf ""MODEM_{0}.tar"" --format=ustar C:\Samsung\modem.bin", getSafeFileName);
            p.Start();
            p.WaitForExit();
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            About aboutWin = new About();
            // Shows About modally; this call blocks until that window closes.
            aboutWin.ShowDialog();
        }
    }
}
