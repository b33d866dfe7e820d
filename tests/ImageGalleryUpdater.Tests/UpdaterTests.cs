/*
 * These tests run ImageGalleryUpdater.exe and a DwgGrillTool process under mono in a fresh
 * temporary directory, which is also their HOME, against a local HttpListener that serves
 * update.xml and p.zip and counts every request. Setup must run before Start or Run. It copies the
 * output directory into the temporary one, writes both config files and builds a package whose
 * only entry replaces DwgGrillTool.exe with the text "new". Run waits for the updater to exit with
 * code 0, and the tests then check the result through that file's text and the request count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace ImageGalleryUpdater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test case, so each case gets the next port (8590,
        /// 8591, …) and its own listener prefix.
        /// </summary>
        static int port = 8590;
        string url = "http://127.0.0.1:" + port++ + "/";
        string dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
        /// <summary>
        /// The listener thread increments this and the test thread reads it. It counts every
        /// request, including ones answered 404 and ones held unanswered.
        /// </summary>
        int requests;

        /// <summary>
        /// 复制程序到临时目录（也是 HOME），写配置，启动更新服务器（hold 时不回答）
        /// </summary>
        void Setup(string version, string package, string pingHost = "127.0.0.1", bool hold = false)
        {
            // Start runs the executables relative to dir, so they must be among these copied
            // files.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var settings = "<configuration><appSettings><add key=\"{0}\" value=\"{1}\" /></appSettings></configuration>";
            File.WriteAllText(dir + "/DwgGrillTool.exe.config", string.Format(settings, "UpdateUrl", url + "update.xml"));
            File.WriteAllText(dir + "/ImageGalleryUpdater.exe.config", string.Format(settings, "PingHost", pingHost));

            var zip = new MemoryStream();
            // Disposing the archive writes the zip's central directory, so it must happen before
            // zip.ToArray runs. ToArray still works after the MemoryStream is disposed.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("DwgGrillTool.exe").Open()))
                writer.Write("new");
            var info = "<UpdateInfo><AppVersion>" + version + "</AppVersion><Package>" + package + "</Package></UpdateInfo>";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = server.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    // Only these two paths have data. Any other path, such as missing.zip, gets a
                    // 404.
                    var data = path == "/update.xml" ? Encoding.UTF8.GetBytes(info) : path == "/p.zip" ? zip.ToArray() : null;
                    // The request is counted before the hold check, so a held request counts even
                    // though its response is never closed and the client keeps waiting.
                    requests++;
                    if (hold)
                        continue;
                    if (data == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        Process Start(string exe, string program = "mono")
        {
            // Copying mono-sgen under the given name gives the started process that executable
            // name, for example DwgGrillTool.
            if (program != "mono")
                File.Copy("/usr/bin/mono-sgen", program = Path.Combine(dir, program));
            var info = new ProcessStartInfo(program, exe) { UseShellExecute = false, WorkingDirectory = dir };
            // With HOME set to dir, mono reads the registry files that OfflineUnlessIEProxyIsOn
            // writes under dir/.mono.
            info.EnvironmentVariables["HOME"] = dir;
            return Process.Start(info);
        }

        string Run()
        {
            var updater = Start("ImageGalleryUpdater.exe");
            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(0, updater.ExitCode);
            // An untouched copy still holds the original program, so only an applied update yields
            // "new".
            return File.ReadAllText(dir + "/DwgGrillTool.exe");
        }

        [Fact]
        public void UpdateClosesDwgGrillToolAndReplacesIt()
        {
            Setup("2.0.0.0", "p.zip");
            var tool = Start("DwgGrillTool.exe", "DwgGrillTool");
            Assert.Equal("new", Run());
            Assert.True(tool.WaitForExit(5000));
        }

        [Theory]
        [InlineData("1.0.0.0", "p.zip", 1)]
        [InlineData("2.0.0.0", "missing.zip", 2)]
        public void UpToDateOrFailedDownloadLeavesDwgGrillTool(string version, string package, int count)
        {
            Setup(version, package);
            Assert.NotEqual("new", Run());
            Assert.Equal(count, requests);
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 2)]
        public void OfflineUnlessIEProxyIsOn(int proxy, int count)
        {
            Setup("2.0.0.0", "p.zip", "0.0.0.0");
            var registry = Directory.CreateDirectory(dir + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings");
            File.WriteAllText(registry.FullName + "/values.xml", "<values><value name=\"ProxyEnable\" type=\"int\">" + proxy
                + "</value><value name=\"ProxyServer\" type=\"string\">127.0.0.1:9</value></values>");
            Assert.Equal(proxy == 1, Run() == "new");
            Assert.Equal(count, requests);
        }

        [Fact]
        public void SecondUpdaterExitsAtOnce()
        {
            // With hold set, the first updater stays blocked on its unanswered request. The second
            // updater must then exit with code 0 within Run's timeout without ever reaching the
            // server, so the count stays 1.
            Setup("2.0.0.0", "p.zip", hold: true);
            var first = Start("ImageGalleryUpdater.exe", "ImageGalleryUpdater");
            SpinWait.SpinUntil(() => requests > 0, 30000);
            Run();
            first.Kill();
            Assert.Equal(1, requests);
        }
    }
}
