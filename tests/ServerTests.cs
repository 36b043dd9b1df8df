/*
 * Runs end-to-end tests against the built ordering server. ServerFixture copies the newest
 * CSWebCGISvr.exe and the files beside it into a fresh temp folder, starts it under mono on the
 * fixed port 8080, and polls GET / until it answers. Tests drive the server through Post, which
 * form-encodes "name=value" strings and returns the response body, and through InstanceID values
 * scraped from each page, which tie later posts to one session. The class fixture shares one
 * server process across every test in the class, so each test logs in again to get its own
 * InstanceID. Dispose kills the process tree and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CSWebCGISvr.Tests
{
    // Starts the built CSWebCGISvr.exe under mono in a fresh working folder, once for all tests (the port is fixed)
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each run gets a folder name
        /// of its own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cswebcgisvr-" + Guid.NewGuid().ToString("N"));
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromSeconds(5) };
        public readonly Process Server;

        public ServerFixture()
        {
            // Climbs from the test output directory to the nearest ancestor that contains a src
            // folder.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src"))) dir = Path.GetDirectoryName(dir);
            // Searches every build configuration under src/bin and takes the exe written last.
            string exe = Directory.GetFiles(Path.Combine(dir, "src", "bin"), "CSWebCGISvr.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            Directory.CreateDirectory(Folder);
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe))) File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
            // Reuses login.jpg's bytes so that the 03.jpg picture on the menu page has a real file
            // behind it.
            File.Copy(Path.Combine(Folder, "login.jpg"), Path.Combine(Folder, "03.jpg"));
            Server = Process.Start(new ProcessStartInfo("mono", "CSWebCGISvr.exe") { WorkingDirectory = Folder });
            // LoginPageAnswersWithoutAction checks that a client without this Accept header gets
            // the same login page.
            Client.DefaultRequestHeaders.Accept.ParseAdd("text/html,*/*");
            // Retries every 500 ms. The exception filter swallows failures only while the 60 s
            // have not run out and the server is still running, so a timeout or a crashed server
            // makes the constructor throw.
            for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(500))
            {
                try { Client.GetAsync("/").Result.EnsureSuccessStatusCode(); return; }
                catch (Exception) when (DateTime.Now < end && !Server.HasExited) { }
            }
        }

        public string Post(params string[] fields)
        {
            // Split with a count of 2 keeps any later '=' in the value, so "a=b=c" gives key "a"
            // and value "b=c".
            var pairs = fields.Select(f => f.Split('=', 2)).Select(p => new KeyValuePair<string, string>(p[0], p[1]));
            return Client.PostAsync("/", new FormUrlEncodedContent(pairs)).Result.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Waiting for exit lets the server's files be
            // released before the folder is deleted.
            Server.Kill(true);
            Server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture app;

        public ServerTests(ServerFixture fixture)
        {
            app = fixture;
        }

        private string Login()
        {
            return app.Post("action=login", "usr=123", "pwd=456", "B2=登入");
        }

        private static string Id(string html)
        {
            // A failed match yields an empty group value, so this returns "" when a page carries
            // no InstanceID.
            return Regex.Match(html, "name=\"InstanceID\" value=\"([0-9a-f]+)\"").Groups[1].Value;
        }

        private static string Qty(string menu, string item)
        {
            // After the select named D_<item>, the pattern skips unselected options and whitespace
            // and captures the first selected option's number. For example,
            // <option>0</option><option>1</option><option selected>2< gives "2". It gives "" when
            // nothing is selected.
            return Regex.Match(menu, "name=\"D_" + item + "\"[^>]*>(?:<option>\\d+</option>|\\s)*<option selected>(\\d+)<").Groups[1].Value;
        }

        [Fact]
        public void LoginPageAnswersWithoutAction()
        {
            string html = app.Client.GetStringAsync("/").Result;
            Assert.Contains("<title>登入作業</title>", html);
            Assert.Contains("name=\"action\" value=\"login\"", html);
            using (var bare = new HttpClient { Timeout = app.Client.Timeout })
            {
                Assert.Contains("<title>登入作業</title>", bare.GetStringAsync(app.Client.BaseAddress).Result);
            }
        }

        [Fact]
        public void SignInGivesMenuOrLoginError()
        {
            string menu = Login();
            Assert.Contains("<title>菜單選擇</title>", menu);
            Assert.NotEqual("", Id(menu));
            foreach (string item in new[] { "01", "02", "03", "04", "05", "06" }) Assert.Equal("0", Qty(menu, item));
            Assert.Contains("<title>登入失敗</title>", app.Post("action=login", "usr=123", "pwd=457", "B2=登入"));
            Assert.Contains("<title>登入失敗</title>", app.Post("action=login", "usr=", "pwd=", "B2=登入"));
            // Forty logins are sent concurrently, and each must get a distinct, non-empty
            // InstanceID.
            Task<HttpResponseMessage>[] tables = Enumerable.Range(0, 40).Select(i => app.Client.PostAsync("/",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = "login", ["usr"] = "123", ["pwd"] = "456" }))).ToArray();
            Assert.Equal(40, tables.Select(t => Id(t.Result.Content.ReadAsStringAsync().Result)).Where(id => id != "").Distinct().Count());
        }

        [Fact]
        public void MenuPagesCancelsAndTotals()
        {
            string id = Id(Login());
            // Quantities sent along with the next-page button must stay in the session, as D_01
            // coming back selected at 2 shows.
            string next = app.Post("action=menu", "InstanceID=" + id, "PageID=1", "D_01=2", "D_05=1", "B2=菜單下頁");
            Assert.Contains("name=\"PageID\" value=1>", next);
            Assert.Equal("2", Qty(next, "01"));
            // D_05=3 replaces the earlier 1 rather than adding to it: 01 at 2 costs 80, 05 at 3
            // costs 120, and the subtotal is 80 + 120 = 200.
            string total = app.Post("action=menu", "InstanceID=" + id, "PageID=1", "D_01=2", "D_05=3", "B4=清單小計");
            Assert.Contains("<title>清單小計</title>", total);
            Assert.Contains("<td>01</td>            <td>浦燒鰻魚</td>            <td>2</td>            <td>80</td>", total);
            Assert.Contains("<td>05</td>            <td>烏賊</td>            <td>3</td>            <td>120</td>", total);
            Assert.Contains("value=\"小計：200\"", total);
            // Cancelling with no D_ fields must reset every quantity to 0.
            string cancelled = app.Post("action=menu", "InstanceID=" + id, "PageID=1", "B3=交易取消");
            Assert.Equal("0", Qty(cancelled, "01"));
            Assert.Equal("0", Qty(cancelled, "05"));
        }

        [Fact]
        public void SubtotalDeletesContinuesAndChecksOut()
        {
            string id = Id(Login());
            // The expected subtotals imply that 02 costs 40: 120 with both lines, then 80 once 02
            // is removed.
            app.Post("action=menu", "InstanceID=" + id, "PageID=1", "D_02=1", "D_04=2", "B4=清單小計");
            string total = app.Post("action=subtotal", "InstanceID=" + id, "C_02=on", "B1=小計：120");
            Assert.DoesNotContain("name=\"C_02\"", total);
            Assert.Contains("name=\"C_04\"", total);
            Assert.Contains("value=\"小計：80\"", total);
            string menu = app.Post("action=subtotal", "InstanceID=" + id, "B2=繼續點餐");
            Assert.Contains("<title>菜單選擇</title>", menu);
            Assert.Equal("2", Qty(menu, "04"));
            // Checking out returns to the menu with all quantities cleared.
            string paid = app.Post("action=subtotal", "InstanceID=" + id, "B4=結帳完成");
            Assert.Contains("<title>菜單選擇</title>", paid);
            Assert.Equal("0", Qty(paid, "04"));
        }

        [Fact]
        public void PicturesServedFromWorkingFolder()
        {
            HttpResponseMessage jpg = app.Client.GetAsync("/login.jpg").Result;
            Assert.Equal(HttpStatusCode.OK, jpg.StatusCode);
            Assert.Equal("image/jpg", jpg.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(app.Folder, "login.jpg")), jpg.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("<img src=\"03.jpg\"", Login());
            Assert.Equal(HttpStatusCode.NotFound, app.Client.GetAsync("/none.jpg").Result.StatusCode);
            // 16 << 20 makes a 16 MiB file of zeros. The client reads only the headers and then
            // disposes the response, breaking off the transfer. WaitForExit(2000) returning false
            // shows the server is still running 2 s later.
            File.WriteAllBytes(Path.Combine(app.Folder, "big.jpg"), new byte[16 << 20]);
            app.Client.GetAsync("/big.jpg", HttpCompletionOption.ResponseHeadersRead).Result.Dispose();
            Assert.False(app.Server.WaitForExit(2000));
        }

        [Fact]
        public void StartAndRequestsAreLoggedWithPasswordMasked()
        {
            Login();
            string fn = Path.Combine(app.Folder, "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string log;
            // FileShare.ReadWrite keeps the open from being refused while the server may still
            // have the log open for writing.
            using (var reader = new StreamReader(new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) log = reader.ReadToEnd();
            Assert.Contains("●程式啟動", log);
            // The password must appear in the log only as ***, never as the 456 that was sent.
            Assert.Contains("pwd=***", log);
            Assert.DoesNotContain("pwd=456", log);
        }
    }
}
