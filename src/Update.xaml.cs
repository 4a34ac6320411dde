/*
 * Self-updater window that reads an XML manifest over HTTP, compares each listed file's required
 * version with the assembly version of the local copy, and downloads files that are missing or
 * older. The constructor hides the window and runs checkUpdate, which fills DownloadArr and the
 * base URL in download, then decides whether to show progress or exit. Download takes the first
 * queued entry, removes it and starts an asynchronous WebClient transfer. That transfer's
 * completion handler calls Download again, so files arrive one at a time until the queue is empty.
 * The first command-line argument, kept in Type, decides whether the app relaunches the client and
 * exits when done.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using System.Collections.Generic;



namespace Update
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Queue of relative file paths still to fetch, filled by checkUpdate and drained from the
        /// front by Download.
        /// </summary>
        List<DownloadData> DownloadArr = new List<DownloadData>();
        /// <summary>
        /// First command-line argument; the value "Close" makes the updater exit, relaunching
        /// lipinqb.exe after an update, instead of staying open.
        /// </summary>
        string Type;
        bool isUpdate;
        /// <summary>
        /// Base URL from the manifest's DownLoad node; each file name is appended to it directly,
        /// so it needs its own trailing separator.
        /// </summary>
        string download;
        /// <summary>
        /// The manifest must have an Update root whose children are a DownLoad node and Soft nodes,
        /// each with a Name attribute and a Verson child.
        /// </summary>
        const string updateUrl = "http://update-server.example/upfile/update/QQ/Update.xml";
        public MainWindow()
        {
            // args[0] is the executable path, so a mode argument exists only when there are at
            // least two entries.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Count() > 1)
            {
                Type = args[1];
            }
            InitializeComponent();
            this.Hide();
            // 获取更新XML数据
            string result = checkUpdate();
            if (isUpdate)
            {
                this.Show();
                // Running lipinqb processes are ended and waited for before any file is written.
                Process[] pro = Process.GetProcessesByName("lipinqb");
                foreach (Process p in pro)
                {
                    p.Kill();
                    p.WaitForExit();
                }
                //开始更新
                Download();
            }
            else
            {
                // result is "" when the check succeeded with nothing queued; on failure it holds
                // the exception message, and checkUpdate has already shown an error.
                if (result == "")
                {
                    msg.Text = "没有需要更新的数据！";
                }
                // In Close mode the process exits without showing the window when nothing was
                // queued or the check failed.
                if (Type == "Close")
                {
                    System.Windows.Application.Current.Shutdown();
                    Environment.Exit(0);
                }
                else
                {
                    this.Show();
                }
            }
        }

        /// <summary>
        /// 执行下载
        /// </summary>
        public void Download()
        {
            int count = DownloadArr.Count;
            string url = "";
            string name = "";
            string fileName = "";
            // The count is taken before the dequeue, so lblNum includes the file about to start.
            lblNum.Text = count.ToString();
            if (count > 0)
            {
                name = DownloadArr[0].name;
                url = download + name;
                //检查下载文件路径是否存在
                string path = Path.GetDirectoryName(name);

                // GetDirectoryName returns "" for a bare file name, and then no folder is created;
                // paths are relative to the current directory.
                if (!Directory.Exists(path) && path != "")
                {
                    Directory.CreateDirectory(path);
                }
                //从URL中获取文件名
                fileName = name.LastIndexOf("/") > 0 ? name.Substring(name.LastIndexOf("/") + 1) : name;
                // For name "plugins/a.dll" the label shows "a.dll"; a name with no slash after its
                // first character is shown whole.
                lblName.Text = fileName;
                // The entry leaves the queue before its transfer starts, so the next Download call
                // picks up the following file.
                DownloadArr.RemoveAt(0);

                //开始下载文件
                WebClient client = new WebClient();
                // Each file gets its own WebClient, which the completion handler disposes.
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                // The file is saved under its relative name, and fileName travels as user state
                // for the completion handler to check.
                client.DownloadFileAsync(new Uri(url), name, fileName);
            }
            else
            {
                if (Type == "Close")
                {
                    msg.Text = "更新完成，3秒后启动客户端！";
                    // Delay pumps the dispatcher while waiting, so the message is drawn before the
                    // relaunch.
                    Delay(3);
                    Process.Start("lipinqb.exe", "Update");
                    System.Windows.Application.Current.Shutdown();
                    Environment.Exit(0);
                }
                else
                {
                    msg.Text = "更新已完成！";
                }
            }
        }
        /// <summary>
        /// 延时执行任务
        /// </summary>
        /// <param name="delayTime">延时</param>
        public bool Delay(int delayTime)
        {
            // Loops calling DoEvent so the UI keeps responding, comparing the Seconds component of
            // the elapsed span with delayTime; it always returns true.
            DateTime now = DateTime.Now;
            int s;
            do
            {
                TimeSpan span = DateTime.Now - now;
                s = span.Seconds;
                DoEvent();
            } while (s < delayTime);
            return true;
        }
        // DispatcherFrame的使用方法，可以使用此方法刷新界面或改变文本信息
        public void DoEvent()
        {
            // ExitFrame is queued at Background priority and a nested frame is pushed, so pending
            // higher-priority work such as rendering runs before the frame ends.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }
        /// <summary>
        /// Setting Continue to false makes PushFrame in DoEvent return.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }
        /// <summary>
        /// 更新下载完成后处理
        /// </summary>
        /// <param name="sender">事件来源</param>
        /// <param name="e">事件参数</param>
        private void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // On error the chain stops and any files still queued are not downloaded.
            if (e.Error != null)
            {
                msg.Text = "更新出现错误，请确认网络连接无误后重试！";
                return;
            }
            // UserState is the non-null file name passed by Download, so every successful transfer
            // continues the chain.
            if (e.UserState != null)
            {
                Download();
            }
        }
        /// <summary>
        /// 更新下载进度变化后处理，用于更新进度条
        /// </summary>
        /// <param name="sender">事件来源</param>
        /// <param name="e">事件参数</param>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The range is reset on every event, so the bar restarts for each file.
            proBarDownLoad.Minimum = 0;
            proBarDownLoad.Maximum = (int)e.TotalBytesToReceive;
            proBarDownLoad.Value = (int)e.BytesReceived;
            lblPercent.Text = e.ProgressPercentage + "%";
        }



        /// <summary>
        /// 检查更新，成功返回空字符串，失败返回异常消息
        /// </summary>
        public string checkUpdate()
        {
            try
            {
                XmlDocument docXml = new XmlDocument();
                // The manifest is read synchronously on the UI thread, before the window is shown.
                using (WebClient wClient = new WebClient())
                using (Stream stream = wClient.OpenRead(updateUrl))
                {
                    //设置XML数据源
                    docXml.Load(stream);
                }

                #region 版本检查
                foreach (XmlNode item in docXml.SelectSingleNode("Update"))
                {
                    if (item.Name == "DownLoad")
                    {
                        download = item.InnerText;
                    }
                    else if (item.Name == "Soft")//检查提示软件更新信息
                    {

                        // A Soft entry with empty version text is ignored.
                        XmlNode vMin = item.SelectSingleNode("Verson");
                        //vMin为空时跳过
                        if (!string.IsNullOrEmpty(vMin.InnerText))
                        {
                            string version = vMin.InnerText.ToLower();
                            // The lowercased name serves as both the local path and the suffix of
                            // the download URL.
                            string filename = item.Attributes["Name"].Value.ToLower();
                            // A name that resolves outside the current directory, such as
                            // "../x.dll", is skipped.
                            if (!IsWithinBaseFolder(filename))
                            {
                                continue;
                            }
                            // Missing files are always queued, and existing ones only when the
                            // manifest version is higher; a non-assembly file makes
                            // GetAssemblyName throw, which ends the whole check through the catch
                            // below.
                            if (File.Exists(filename))
                            {
                                //获取目录下文件程序集版本
                                string assemblyVersion = AssemblyName.GetAssemblyName(filename).Version.ToString();
                                if (CompareVersion(version, assemblyVersion))
                                {
                                    DownloadArr.Add(new DownloadData
                                    {
                                        name = filename
                                    });
                                }
                            }
                            else
                            {
                                DownloadArr.Add(new DownloadData
                                {
                                    name = filename
                                });
                            }
                        }

                    }
                }
                if (DownloadArr.Count > 0)
                {
                    isUpdate = true;
                }
                else
                {
                    isUpdate = false;
                }
                return "";
                #endregion
            }
            catch (Exception e)
            {
                msg.Text = "更新出现错误，请确认网络连接无误后重试！";
                return e.Message;
            }
        }



        /// <summary>
        /// 版本检查更新
        /// </summary>
        /// <param name="new_version">要做检查的新版本号</param>
        /// <param name="old_version">旧版本号</param>
        public static bool CompareVersion(string new_version, string old_version)
        {
            try
            {
                // An empty version on either side means no update.
                if (string.IsNullOrEmpty(new_version) || string.IsNullOrEmpty(old_version))
                {
                    return false;
                }
                Version v1 = new Version(new_version);
                Version v2 = new Version(old_version);
                if (v1 > v2)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        public class DownloadData
        {
            public string name { get; set; }
        }

        private static bool IsWithinBaseFolder(string name)
        {
            try
            {
                // The base gets a trailing separator so that, with base "C:\app\", the name
                // "..\app2\a.dll" resolving to "C:\app2\a.dll" fails the prefix test.
                string baseDir = Path.GetFullPath(Environment.CurrentDirectory);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                // Combine returns a rooted name unchanged, so absolute paths are tested as given.
                string full = Path.GetFullPath(Path.Combine(baseDir, name));
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that cannot be resolved counts as outside.
                return false;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            // Exit ends the process even while a download is running.
            Environment.Exit(0);
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing on the grid.
            this.DragMove();
        }


    }
    public delegate void UpdateState();
}
