/*
 * Runs a single-instance updater for the DwgGrillTool program whose executable and config file sit
 * beside it in the base directory. When the network check passes, it reads an UpdateUrl override
 * from that program's config, attaches updater event handlers, sets the current version from the
 * executable's file version, and starts an update check. Error, no-update, cancel and
 * failed-download events end the process. Download, progress and external-update events set
 * startedUpdate, and the external-start handler also kills running DwgGrillTool processes. Main
 * then sleeps in a loop, so the process stays alive until a handler calls Environment.Exit.
 */
using FSLib.App.SimpleUpdater;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;

namespace ImageGalleryUpdater
{
    class Program
    {
        /// <summary>
        /// 自动更新的url
        /// </summary>
        static string updateUrl = "https://update.example:8585/Updates/ImageGallery/update.xml";

        /// <summary>
        /// Set to true by the download, progress and external-update handlers.
        /// </summary>
        static bool startedUpdate = false;
        /// <summary>
        /// 入口方法
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            try
            {
                //启动的进程名称
                string baseAppName = Process.GetCurrentProcess().ProcessName;

                //判断当前程序是否已经启动，查询是否有和程序名称一样的进程启动
                //如果已经启动,则退出,关闭当前应用程序
                if (Process.GetProcessesByName(baseAppName).Length > 1)
                {
                    // The current process matches its own name, so more than one match means
                    // another copy is already running.
                    Environment.Exit(0);
                }

                if (IsConnected())
                {
                    //网络正常才执行更新
                    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DwgGrillTool.exe.config");
                    // The config is read as plain XML. If the file is missing or malformed, Load
                    // throws, and the outer catch prints the error before exiting.
                    System.Xml.XmlDocument oXml = new System.Xml.XmlDocument();
                    oXml.Load(file);

                    // Scans every add element. The first one whose key is UpdateUrl replaces the
                    // default URL, and that element must also carry a value attribute, or reading
                    // .Value on null throws.
                    foreach (System.Xml.XmlNode node in oXml.SelectNodes("//add"))
                    {
                        if (node.SelectSingleNode("@key") != null)
                        {
                            string key = node.SelectSingleNode("@key").Value;
                            if (key == "UpdateUrl")
                            {
                                updateUrl = node.SelectSingleNode("@value").Value;
                                break;
                            }
                        }
                    }

                    //执行更新
                    var updater = Updater.Instance;
                    // These outcomes end the process. Without them, the wait loop below would keep
                    // it running forever.
                    updater.Error += new EventHandler((s, e) =>
                    {
                        Environment.Exit(0);
                    });

                    updater.NoUpdatesFound += new EventHandler((s, e) =>
                    {
                        Environment.Exit(0);
                    });
                    updater.UpdateCancelled += new EventHandler((s, e) =>
                    {
                        Environment.Exit(0);
                    });
                    updater.PackageDownloadFailed += new EventHandler<PackageEventArgs>((s, e) =>
                    {
                        Environment.Exit(0);
                    });

                    updater.PackageDownload += new EventHandler<PackageEventArgs>((s, e) =>
                    {
                        startedUpdate = true;
                    });
                    updater.DownloadProgressChanged += new EventHandler<PackageDownloadProgressChangedEventArgs>((s, e) =>
                    {
                        startedUpdate = true;
                    });

                    updater.ExternalUpdateStarted += new EventHandler((s, e) =>
                    {
                        startedUpdate = true;
                    });

                    // Names are lowercased before comparing, so "DwgGrillTool" matches. The try
                    // wraps the whole loop, so the first Kill that throws silently stops the
                    // remaining kills.
                    updater.ExternalUpdateStart += new EventHandler((s, e) =>
                    {
                        startedUpdate = true;
                        //尝试结束在运行的进程，不结束的话更新程序启动不了
                        try
                        {
                            foreach (Process tempProcess in Process.GetProcesses())
                            {
                                if (tempProcess.ProcessName.ToLower() == "dwggrilltool")
                                {
                                    tempProcess.Kill();
                                }
                            }
                        }
                        catch
                        {

                        }
                    });

                    updater.Context.AutoKillProcesses = true;

                    var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DwgGrillTool.exe"));
                    updater.Context.CurrentVersion = new Version(versionInfo.FileVersion);

                    // Every handler is attached before this call, so each one is in place when the
                    // check reports its outcome.
                    Updater.CheckUpdateSimple(updateUrl);

                    while (true)
                    {
                        // The loop never exits on its own. The process ends only through
                        // Environment.Exit in a handler, or through an exception reaching the
                        // catch.
                        Thread.Sleep(1000);
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {

                // Also reached when IsConnected returns false, so an offline run exits with code 0
                // without attempting an update.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 获取IE默认代理
        /// </summary>
        /// <returns></returns>
        public static string GetIEProxy()
        {
            string IEProxy = "";
            try
            {
                // If the key is missing, internetSettings is null and the call below throws. The
                // empty catch then makes the method return "".
                RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
                // Any ProxyEnable value other than "0" counts as enabled, and the method then
                // returns the ProxyServer string.
                if (internetSettings.GetValue("ProxyEnable").ToString() != "0")
                    IEProxy = internetSettings.GetValue("ProxyServer").ToString();
            }
            catch { }
            return IEProxy;
        }

        /// <summary>
        /// 判断网络是否畅通
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected()
        {
            try
            {
                // With a proxy configured, the ping is skipped and the network counts as
                // connected. Otherwise it pings the PingHost app setting, or the fallback address
                // when that setting is absent.
                if (string.IsNullOrEmpty(GetIEProxy()))
                {
                    Ping ping = new Ping();
                    PingReply reply = ping.Send(System.Configuration.ConfigurationManager.AppSettings["PingHost"] ?? "114.114.114.114");
                    if (reply.Status != IPStatus.Success)
                    {
                        return false;
                    }
                    return true;
                }
                return true;

            }
            catch
            {
                // A ping that throws, for example on an unresolvable host, is treated as no
                // connection.
                return false;
            }
        }
    }
}
