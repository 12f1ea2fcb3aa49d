/*
 * Downloads an update file over HTTPS into the per-user application data folder, shows its
 * progress, and on window close ends any running processes named "CC" and starts the downloaded
 * file. Window_Loaded takes the URL from the first command-line argument and starts an
 * asynchronous WebClient download. Its completion handler sets the downloaded flag and closes the
 * window, which hands control to MainWindow_Closed. A separate packaging path turns dropped files
 * or folders into a gzip-compressed BinaryFormatter list of name and content records, and
 * Decompress reverses it, limiting deserialization to a fixed set of types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Update
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Added to BytesReceived before dividing by the total when the progress percentage is
        /// computed.
        /// </summary>
        private long upsize;
        /// <summary>
        /// Set in Window_Loaded before the download starts; MainWindow_Closed starts this path only
        /// if a file exists there.
        /// </summary>
        private string downloadpath = string.Empty;
        /// <summary>
        /// Set only by a download that completes without error, so closing the window before then
        /// skips the install step.
        /// </summary>
        private bool downloaded;
        public MainWindow()
        {
            InitializeComponent();
            // Closing the window is how a finished download hands off to the install step in
            // MainWindow_Closed.
            this.Closed += new EventHandler(MainWindow_Closed);
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            if (!downloaded)
            {
                return;
            }
            // The message box is modal, so the process list is taken again after the user
            // dismisses it, and only the processes still running are killed.
            var processes = Process.GetProcesses().ToList();
            var list = processes.FindAll(m => m.ProcessName == "CC");
            if (list.Count > 0)
            {
                System.Windows.MessageBox.Show(this, "升级程序检测到CC正在运行，请先关闭CC软件。", "软件升级", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            // ProcessName has no ".exe" extension, so only processes named exactly "CC" match.
            processes = Process.GetProcesses().ToList();
            list = processes.FindAll(m => m.ProcessName == "CC");
            foreach (var item in list)
            {
                item.Kill();
            }
            if (File.Exists(downloadpath))
            {
                Process.Start(downloadpath);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();

                // args[0] is the program itself, so without a URL argument the window stays idle
                // and shows no message.
                if (args.Length < 2)
                {
                    return;
                }
                // A malformed URL makes the Uri constructor throw, and the outer catch shows the
                // failure text.
                Uri uri = new Uri(args[1]);
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    Msg.Text = "下载失败";
                    return;
                }
                // The file name is fixed, so each run writes over the previous download.
                downloadpath = Path.Combine(System.Windows.Forms.Application.UserAppDataPath, "CCUpdate.exe");
                WebClient wc = new WebClient();
                wc.DownloadProgressChanged += (wcsender, progress) =>
                {
                    // The empty catch means an error while updating one progress event does not
                    // stop the download.
                    try
                    {
                        Msg.Text = "正在下载:";
                        Msg2.Text = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", ConvertSize(progress.BytesReceived), ConvertSize(progress.TotalBytesToReceive));
                        // A zero total would divide by zero, so the bar is left as is; for
                        // example, with upsize 0 and 512 of 2048 bytes, v is 0.25 and the bar
                        // shows 25.
                        if (progress.TotalBytesToReceive != 0)
                        {
                            float v = (float)(upsize + progress.BytesReceived) / progress.TotalBytesToReceive;
                            Prog.Value = Convert.ToInt32(v * 100);
                        }
                    }
                    catch
                    {
                    }
                };

                wc.DownloadFileCompleted += (wcsender, completed) =>
                {
                    // A failed download leaves downloaded false, so closing the window later does
                    // not kill CC or start the file.
                    if (completed.Error != null)
                    {
                        Msg.Text = "下载失败";
                        return;
                    }
                    downloaded = true;
                    // BeginInvoke queues the Close, so it runs after this handler returns rather
                    // than inside it.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                    }));
                };

                ////下载文件
                wc.DownloadFileAsync(uri, downloadpath);
            }
            catch
            {
                // Only failures before the download starts land here; errors during the download
                // arrive through completed.Error.
                Msg.Text = "下载失败";
            }
        }
        #region 打包调试
        public void Decompress(string filePath, string DirPath)
        {
            // The trailing backslash makes DirPath a folder prefix that entry names are appended
            // to.
            DirPath = Path.GetFullPath(DirPath + "\\");
            using (Stream fs = File.OpenRead(filePath))
            {
                using (Stream fsOut = new MemoryStream())
                {
                    // The whole decompressed payload is buffered in memory before any file is
                    // written.
                    using (GZipStream gzipStreamDecompress = new GZipStream(fs, CompressionMode.Decompress, true))
                    {
                        if (!Directory.Exists(DirPath))
                        {
                            Directory.CreateDirectory(DirPath);
                        }

                        byte[] byteData = new byte[4096];

                        int size;

                        while ((size = gzipStreamDecompress.Read(byteData, 0, byteData.Length)) != 0)

                            fsOut.Write(byteData, 0, size);
                    }

                    fsOut.Flush();

                    // Rewound so the deserializer reads from the start of the buffered payload.
                    fsOut.Position = 0;

                    DeSerializeFiles(fsOut, DirPath);

                }
            }
        }

        private void DeSerializeFiles(Stream s, string dirPath)
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = new FileListBinder();

            // The root object must be an ArrayList; any other root type makes this cast throw.
            ArrayList obj = (ArrayList)formatter.Deserialize(s);

            foreach (SerializeFileInfo file in obj)
            {
                // Entry names from GetFileList begin with a backslash, for example "\pkg\a.txt"
                // appended to the target folder.
                string fileName = dirPath + file.FileName;

                // Nested entries need their parent folders created before the file can be opened.
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                }

                // FileMode.Create overwrites an existing file of the same name.
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(file.FileBuffer, 0, file.FileBuffer.Length);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Matches on the type name alone, ignoring the assembly name, and binds only the five
        /// listed types; any other type name throws and stops deserialization.
        /// </summary>
        private sealed class FileListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(SerializeFileInfo).FullName)
                {
                    return typeof(SerializeFileInfo);
                }
                if (typeName == typeof(ArrayList).FullName)
                {
                    return typeof(ArrayList);
                }
                if (typeName == typeof(object[]).FullName)
                {
                    return typeof(object[]);
                }
                if (typeName == typeof(byte[]).FullName)
                {
                    return typeof(byte[]);
                }
                if (typeName == typeof(string).FullName)
                {
                    return typeof(string);
                }
                throw new SerializationException("不允许的类型: " + typeName);
            }
        }

        public void Compress(string filePath, params string[] fileList)
        {
            ArrayList arrayList = new ArrayList();

            foreach (TempFileName file in GetFileList(fileList))
            {
                // Every file is read fully into memory, so the whole package is held in RAM before
                // it is compressed.
                var content = File.ReadAllBytes(file.FullName);

                SerializeFileInfo fileInfo = new SerializeFileInfo(file.Name, content);

                arrayList.Add(fileInfo);
            }

            IFormatter formatter = new BinaryFormatter();

            using (Stream s = new MemoryStream())
            {
                formatter.Serialize(s, arrayList);

                // Rewound so CreateCompressFile copies the serialized bytes from the start.
                s.Position = 0;

                CreateCompressFile(s, filePath);
            }
        }

        /// <summary>
        /// BinaryFormatter needs the Serializable attribute; the two private fields are what gets
        /// stored for each entry.
        /// </summary>
        [Serializable]
        private class SerializeFileInfo
        {
            public SerializeFileInfo(string name, byte[] buffer)
            {
                fileName = name;

                fileBuffer = buffer;
            }

            private string fileName;

            public string FileName
            {
                get { return fileName; }
            }

            private byte[] fileBuffer;

            public byte[] FileBuffer
            {
                get { return fileBuffer; }
            }
        }

        private void CreateCompressFile(Stream source, string destinationName)
        {
            using (Stream destination = new FileStream(destinationName, FileMode.Create, FileAccess.Write))
            {
                // The GZipStream is disposed before the file stream, so the gzip trailer is
                // written before the file closes.
                using (GZipStream output = new GZipStream(destination, CompressionMode.Compress))
                {
                    byte[] byteData = new byte[4096];

                    int size;

                    while ((size = source.Read(byteData, 0, byteData.Length)) != 0)

                        output.Write(byteData, 0, size);
                }
            }
        }

        private List<TempFileName> GetFileList(string[] fileList)
        {
            List<TempFileName> tempFileList = new List<TempFileName>();

            foreach (string path in fileList)
            {
                // For example, "C:\data\pkg" gives oldPath "C:\data", so "C:\data\pkg\sub\a.txt"
                // is stored as "\pkg\sub\a.txt", which keeps the dropped folder's own name.
                string fullPath = Path.GetFullPath(path);

                // The trailing backslash is removed first so GetDirectoryName returns the parent
                // folder rather than the folder itself.
                string oldPath = Path.GetDirectoryName(fullPath.EndsWith("\\") ? fullPath.Substring(0, fullPath.Length - 1) : fullPath);

                if (Directory.Exists(fullPath))
                {
                    foreach (var file in Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories))
                    {
                        // Replace removes every occurrence of oldPath, not only the leading one.
                        tempFileList.Add(new TempFileName(file.Replace(oldPath, ""), file));
                    }
                }
                else
                {
                    tempFileList.Add(new TempFileName(fullPath.Replace(oldPath, ""), fullPath));
                }
            }
            return tempFileList;
        }

        private class TempFileName
        {
            public TempFileName(string Name, string FullName)
            {
                this.Name = Name;

                this.FullName = FullName;
            }

            public string Name { get; set; }

            public string FullName { get; set; }
        }

        /// <summary>
        /// Thresholds are strictly greater than 1024: 1024 gives "1024B", 1536 gives "1.50KB",
        /// 3145728 gives "3.00MB".
        /// </summary>
        private string ConvertSize(long byteSize)
        {
            string str;
            float tempf = byteSize;
            if (tempf / 1024f > 1f)
            {
                if (tempf / 1024f / 1024f > 1f)
                {
                    str = (tempf / 1024f / 1024f).ToString("##0.00", CultureInfo.InvariantCulture) + "MB";
                }
                else
                {
                    str = (tempf / 1024f).ToString("##0.00", CultureInfo.InvariantCulture) + "KB";
                }
            }
            else
            {
                str = tempf.ToString(CultureInfo.InvariantCulture) + "B";
            }
            return str;
        }


        #endregion
        /// <summary>
        /// Each drag-over event opens a folder dialog and packs the dropped paths into ccupdate.upd
        /// in the chosen folder; any exception shows the packaging failure text.
        /// </summary>
        private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                string[] paths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                FolderBrowserDialog fbd = new FolderBrowserDialog();
                fbd.Description = "请选择要保存的文件夹。";
                fbd.RootFolder = Environment.SpecialFolder.Desktop;
                fbd.SelectedPath = Environment.CurrentDirectory;
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Compress(Path.Combine(fbd.SelectedPath, "ccupdate.upd"), paths);


                }
            }
            catch
            {
                Msg.Text = "打包失败";
            }
        }


    }
}
