/*
 * Launches the site as a child process on a private copy of its web root and gives tests ways to
 * reach it over HTTP and through its database. The constructor finds the folder holding start.sh,
 * copies the web root into a temporary folder, picks a free port, starts the script with that port
 * and those folders in its environment, then polls the sitemap until it answers. Browser objects
 * built from the fixture use its BaseUrl, and Sql opens the database file under the same WebRoot.
 * CodeReader lets a Browser read the login image by redrawing candidate digits and counting
 * mismatched pixels. Dispose stops the process and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Valretia.Tests
{
    /// <summary>
    /// Starts the built site with the README's start script on a copy of the web root with a fresh
    /// database, and talks HTTP to it. Every test class of the "Site" collection shares one site.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly string Root;
        public readonly string WebRoot;
        public readonly string BaseUrl;
        private readonly Process server;
        private readonly string work;

        public SiteFixture()
        {
            // Walks up from the test binaries' folder one parent at a time until a folder contains
            // start.sh; if no ancestor has it, GetDirectoryName eventually yields null or fails
            // and the constructor ends in an exception rather than looping forever.
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "start.sh")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            // A new GUID per fixture keeps separate runs apart; the web copy and the run folder
            // both live here, so Dispose removes everything with one recursive delete.
            work = Path.Combine(Path.GetTempPath(), "valretia-test-" + Guid.NewGuid().ToString("N"));
            WebRoot = Path.Combine(work, "web");
            // Database files are left out of the copy, so the site does not start from the
            // repository's own data.
            Copy(Path.Combine(Root, "Valretia.Page"), WebRoot);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            // UseShellExecute must be false for the output redirects and the EnvironmentVariables
            // set below to take effect.
            ProcessStartInfo start = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["WEBROOT"] = WebRoot;
            start.EnvironmentVariables["RUNDIR"] = Path.Combine(work, "run");
            start.EnvironmentVariables["NOBUILD"] = "1";
            server = Process.Start(start);
            // Both streams are read asynchronously and discarded so the child never blocks on a
            // full pipe buffer.
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Up to 240 tries with a 500 ms pause between them, about two minutes plus request
            // time; refused connections are swallowed and a reply without "urlset" also counts as
            // not ready.
            for (int i = 0; i < 240; i++)
            {
                try
                {
                    if (new Browser(this).Get("/Sitemap.aspx").Contains("urlset")) return;
                }
                catch { }
                Thread.Sleep(500);
            }
            throw new Exception("the site did not start at " + BaseUrl);
        }

        /// <summary>
        /// Recursive copy that skips every file ending in ".db" at any depth and any folder named
        /// exactly obj, Attach, Temp or Backup; the anchors make it a whole-name match, so "Temp"
        /// is skipped but "Templates" is copied.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                if (!f.EndsWith(".db")) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (!Regex.IsMatch(Path.GetFileName(d), "^(obj|Attach|Temp|Backup)$")) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Picks a random port in 20000–39999 and returns it only when both it and the next port
        /// can be bound on loopback; a failed bind throws SocketException and another random port
        /// is tried.
        /// </summary>
        private static int FreePort()
        {
            Random random = new Random();
            while (true)
            {
                int port = random.Next(20000, 40000);
                try
                {
                    TcpListener a = new TcpListener(IPAddress.Loopback, port), b = new TcpListener(IPAddress.Loopback, port + 1);
                    a.Start(); b.Start(); a.Stop(); b.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        /// <summary>Runs SQL on the site's live database with the sqlite3 shell and returns its output.</summary>
        public string Sql(string sql)
        {
            // The database path is quoted so it reaches sqlite3 as one argument; the SQL is fed
            // over standard input rather than the command line.
            ProcessStartInfo p = new ProcessStartInfo("sqlite3", "\"" + Path.Combine(WebRoot, "App_Data", "Valretia.db") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process proc = Process.Start(p))
            {
                proc.StandardInput.Write(sql);
                // Closing standard input ends the shell's input so it runs the statements and
                // exits; output is read to the end before WaitForExit so a full pipe cannot
                // deadlock the two processes.
                proc.StandardInput.Close();
                string output = proc.StandardOutput.ReadToEnd().Trim();
                proc.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command, then gives the server up to 20 seconds to
            // exit before its folder is deleted.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(20000);
            Directory.Delete(work, true);
        }
    }

    /// <summary>
    /// xUnit builds one SiteFixture for every test class marked [Collection("Site")] and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>One visitor: its own cookies, so its own session.</summary>
    public class Browser
    {
        private readonly SiteFixture site;
        private readonly HttpClient client;
        /// <summary>
        /// The most recent response, kept so tests can inspect status and headers after Get, Post
        /// or Upload.
        /// </summary>
        public HttpResponseMessage Last;

        public Browser(SiteFixture site)
        {
            this.site = site;
            // Redirects are not followed, so a redirect response and its cookies are returned as
            // they are; each Browser's own CookieContainer keeps its session apart from others.
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(site.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        }

        public string Get(string path)
        {
            Last = client.GetAsync(path).Result;
            return Last.Content.ReadAsStringAsync().Result;
        }

        public byte[] GetBytes(string path)
        {
            Last = client.GetAsync(path).Result;
            return Last.Content.ReadAsByteArrayAsync().Result;
        }

        public string Post(string path, params string[] fields)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            // Fields are alternating name and value; an odd trailing entry is ignored, so ("a",
            // "1", "b") posts only a=1.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            Last = client.PostAsync(path, new FormUrlEncodedContent(form)).Result;
            return Last.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Posts a multipart form with one file field named by fileField.</summary>
        public string Upload(string path, string fileField, string fileName, byte[] content, params string[] fields)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form.Add(new StringContent(fields[i + 1]), fields[i]);
            form.Add(new ByteArrayContent(content), fileField, fileName);
            Last = client.PostAsync(path, form).Result;
            return Last.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Reads the login form's verification code off its image, as a person would.</summary>
        public string ReadCode()
        {
            // The image is fetched with this Browser's cookies, the same ones the following login
            // post sends.
            using (Bitmap image = new Bitmap(new MemoryStream(GetBytes("/Manage/Default.aspx?Action=VC"))))
                return CodeReader.Read(image);
        }

        /// <summary>Logs in through the login form; returns the page that the form answers.</summary>
        public string Login(string userName, string password)
        {
            // ReadCode runs while the arguments are evaluated, so the image is requested before
            // the form is posted.
            return Post("/Manage/Default.aspx", "ManageUserName", userName, "ManagePassword", password, "ManageVC", ReadCode(), "Submit", "登录");
        }

        public Browser Admin()
        {
            // Logs in with the default credentials, asserts the admin-area marker is in the reply
            // and returns the same Browser for chaining.
            Assert.Contains("Href(\"Default.aspx\")", Login("admin", "admin888"));
            return this;
        }
    }

    /// <summary>
    /// Reads the four digits of the verification image: each dark glyph cell is compared with the
    /// digits drawn the same way, and the closest one wins.
    /// </summary>
    public static class CodeReader
    {
        /// <summary>
        /// Position i covers the 13 pixel columns from 4 + 13i, e.g. i = 2 covers x 30 to 42,
        /// clipped at the image width. Each digit 0–9 is drawn there at heights 2, 3 and 4 on a
        /// white bitmap, and the score counts pixels in that column range, over the full height,
        /// whose darkness differs from the real image; the lowest score wins, with ties keeping the
        /// earlier digit.
        /// </summary>
        public static string Read(Bitmap image)
        {
            StringBuilder code = new StringBuilder();
            using (Font font = new Font(FontFamily.GenericSansSerif, 13, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                for (int i = 0; i < 4; i++)
                {
                    int best = -1, bestScore = int.MaxValue;
                    for (int d = 0; d < 10; d++)
                        for (int y = 2; y < 5; y++)
                            using (Bitmap glyph = new Bitmap(image.Width, image.Height))
                            using (Graphics g = Graphics.FromImage(glyph))
                            {
                                g.Clear(Color.White);
                                g.DrawString(d.ToString(), font, Brushes.DarkBlue, 4 + i * 13, y);
                                int score = 0;
                                for (int x = 4 + i * 13; x < Math.Min(image.Width, 4 + i * 13 + 13); x++)
                                    for (int yy = 0; yy < image.Height; yy++)
                                        if (Dark(glyph.GetPixel(x, yy)) != Dark(image.GetPixel(x, yy))) score++;
                                if (score < bestScore) { bestScore = score; best = d; }
                            }
                    code.Append(best);
                }
            }
            return code.ToString();
        }

        private static bool Dark(Color c)
        {
            // True only when blue exceeds both red and green by more than 60, which DarkBlue (0,
            // 0, 139) meets, while white, grey and black do not.
            return c.B > c.R + 60 && c.B > c.G + 60;
        }
    }
}
