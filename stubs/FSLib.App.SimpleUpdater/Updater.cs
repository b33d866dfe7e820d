// FSLib.App.SimpleUpdater 库的替身，没有界面
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Xml;

namespace FSLib.App.SimpleUpdater
{
    public class UpdateContext
    {
        public bool AutoKillProcesses { get; set; }

        public Version CurrentVersion { get; set; }
    }

    public class PackageEventArgs : EventArgs
    {
    }

    public class PackageDownloadProgressChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// 更新器：下载更新描述和更新包，解压到程序目录
    /// </summary>
    public class Updater
    {
        public static Updater Instance { get; } = new Updater();

        public UpdateContext Context { get; } = new UpdateContext();

        //替身没有能取消更新的对话框，不引发 UpdateCancelled
        public event EventHandler Error, NoUpdatesFound, UpdateCancelled, ExternalUpdateStart, ExternalUpdateStarted;

        public event EventHandler<PackageEventArgs> PackageDownload, PackageDownloadFailed;

        public event EventHandler<PackageDownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// 在后台线程检查更新，立即返回
        /// </summary>
        public static void CheckUpdateSimple(string url)
        {
            new Thread(() => Instance.Check(new Uri(url))).Start();
        }

        void Check(Uri url)
        {
            try
            {
                var client = new WebClient();
                var xml = new XmlDocument();
                xml.LoadXml(client.DownloadString(url));
                if (new Version(xml.SelectSingleNode("//AppVersion").InnerText) <= Context.CurrentVersion)
                {
                    NoUpdatesFound?.Invoke(this, EventArgs.Empty);
                    return;
                }

                var packages = new List<byte[]>();
                foreach (XmlNode node in xml.SelectNodes("//Package"))
                {
                    PackageDownload?.Invoke(this, new PackageEventArgs());
                    try
                    {
                        packages.Add(client.DownloadData(new Uri(url, node.InnerText)));
                    }
                    catch (WebException)
                    {
                        PackageDownloadFailed?.Invoke(this, new PackageEventArgs());
                        return;
                    }
                    DownloadProgressChanged?.Invoke(this, new PackageDownloadProgressChangedEventArgs());
                }

                ExternalUpdateStart?.Invoke(this, EventArgs.Empty);
                foreach (var package in packages)
                    foreach (var entry in new ZipArchive(new MemoryStream(package)).Entries)
                        entry.ExtractToFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, entry.FullName), true);
                ExternalUpdateStarted?.Invoke(this, EventArgs.Empty);

                //真正的库由外部更新程序结束进程，替身结束自己
                if (Context.AutoKillProcesses)
                    Environment.Exit(0);
            }
            catch
            {
                Error?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
