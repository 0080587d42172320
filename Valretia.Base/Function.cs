/*
 * Static helpers shared by the site: reading query, form, cookie and session values from the
 * current request; one-call database wrappers; text work such as encoding, summary repair,
 * cutting, template filling, paging links and hashing; disk access by virtual path; and sending a
 * trackback ping. The request, cookie, session and file helpers go through HttpContext.Current, so
 * they need a live request. Text helpers turn a null input into "" before working on it, so
 * callers need no null checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Valretia.Base
{
    /// <summary>
    /// Function 各部分共用的方法：请求与状态、数据、文本、文件和网络
    /// </summary>
    public class Function
    {
        //请求与状态
        public static string GET(string name)
        {
            // A missing key gives "" rather than null, so the result can go straight into
            // comparisons or Intval.
            return HttpContext.Current.Request.QueryString[name] ?? "";
        }
        public static string POST(string name)
        {
            return HttpContext.Current.Request.Form[name] ?? "";
        }
        public static string CookieGet(string name)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[name];
            // The decoding undoes the UrlEncode in CookieSet, so a value round-trips unchanged; a
            // cookie with no value reads as "".
            return cookie == null ? "" : HttpUtility.UrlDecode(cookie.Value ?? "");
        }
        public static void CookieSet(string name, string value)
        {
            // Zero days skips the Expires branch below, which gives a session cookie.
            CookieSet(name, value, 0);
        }
        public static void CookieSet(string name, string value, int days)
        {
            // Values are URL-encoded so that Chinese text survives; one path serves the admin
            // area and the public pages alike. No days gives a session cookie. The request's
            // cookies take it as well, so that the rest of this request reads the new value.
            HttpCookie cookie = new HttpCookie(name, HttpUtility.UrlEncode(value ?? ""));
            cookie.Path = Global.ConfigAppPath;
            if (days > 0)
            {
                // For example, days = 7 sets expiry seven days from the server's local time.
                cookie.Expires = DateTime.Now.AddDays(days);
            }
            HttpContext.Current.Response.Cookies.Set(cookie);
            HttpContext.Current.Request.Cookies.Set(cookie);
        }
        public static string SessionGet(string name)
        {
            object value = HttpContext.Current.Session[name];
            // Any stored object comes back through ToString; an absent key gives "".
            return value == null ? "" : value.ToString();
        }
        public static void SessionSet(string name, string value)
        {
            HttpContext.Current.Session[name] = value;
        }
        public static string GetIPAddress()
        {
            // A null address becomes "", so callers can store the result without a check.
            return HttpContext.Current.Request.UserHostAddress ?? "";
        }

        //数据
        public static DataSet GetDS(string sql, string table)
        {
            // Each database wrapper builds a fresh Provider.Database, so no state carries from one
            // call to the next.
            return new Provider.Database().GetDS(sql, table);
        }
        public static DataSet GetDS(string sql, long start, long rows, string table)
        {
            return new Provider.Database().GetDS(sql, start, rows, table);
        }
        public static void ExecuteNonQuery(string sql)
        {
            new Provider.Database().ExecuteNonQuery(sql);
        }
        public static object ExecuteScalar(string sql)
        {
            return new Provider.Database().ExecuteScalar(sql);
        }
        public static string GetField(string table, string field, string where)
        {
            // Field and table are wrapped in brackets, while the where text goes in as given. The
            // start and rows arguments are 0 and 1.
            DataSet ds = GetDS("SELECT [" + field + "] FROM [" + table + "] WHERE " + where, 0, 1, table);
            string s = "";
            // The loop keeps the last row it sees, so an empty result leaves "".
            foreach (DataRow dr in ds.Tables[table].Rows)
            {
                s = dr[field].ToString();
            }
            ds.Dispose();
            return s;
        }

        //文本
        public static long Intval(string text)
        {
            // The leading whole number of the text; anything else, or a number out of range, is 0.
            long value;
            // Trace: " 42abc" matches " 42", trims to "42" and gives 42; "+7" gives 7; "abc"
            // matches nothing and gives 0; twenty nines overflow long, TryParse fails and the
            // result is 0.
            return long.TryParse(Regex.Match(text ?? "", @"^\s*[-+]?\d+").Value.Trim(), out value) ? value : 0;
        }
        public static string URLEncode(string text)
        {
            // HttpUtility.UrlEncode writes a space as "+", not "%20".
            return HttpUtility.UrlEncode(text ?? "");
        }
        public static string HTMLEncode(string text)
        {
            // The single quote is encoded as well, so callers may put the result inside a SQL
            // string literal.
            return HttpUtility.HtmlEncode(text ?? "").Replace("'", "&#39;");
        }
        public static string HTMLDecode(string text)
        {
            return HttpUtility.HtmlDecode(text ?? "");
        }
        public static string WYSIWYGEncode(string text)
        {
            // The HTML is kept; only the single quote, which would end the SQL literal, becomes
            // its character reference.
            return (text ?? "").Replace("'", "&#39;");
        }
        public static string HTMLMatch(string html)
        {
            // A summary cut at [CutLine] may end inside a tag or leave elements open: the broken
            // tag is dropped and the open elements are closed in order.
            html = Regex.Replace(html ?? "", @"<[^>]*$", "");
            // The first step drops a trailing unfinished tag: "<p>a<b" becomes "<p>a".
            List<string> open = new List<string>();
            // Group 1 is "/" for a closing tag, group 2 the tag name, group 3 "/" for a
            // self-closed tag.
            foreach (Match m in Regex.Matches(html, @"<(/?)([a-zA-Z][a-zA-Z0-9]*)[^>]*?(/?)>"))
            {
                string name = m.Groups[2].Value.ToLower();
                // Void elements and self-closed tags never open anything, so they are not tracked.
                if (m.Groups[3].Value == "/" || Regex.IsMatch(name, "^(area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr)$"))
                {
                    continue;
                }
                if (m.Groups[1].Value == "")
                {
                    open.Add(name);
                }
                else if (open.LastIndexOf(name) >= 0)
                {
                    // A closing tag pops back to the latest open element of that name and drops
                    // any elements opened after it. For example, [p, b, i] with "</b>" leaves [p].
                    // A closing tag with no opener is ignored.
                    int at = open.LastIndexOf(name);
                    open.RemoveRange(at, open.Count - at);
                }
            }
            // Open elements close innermost first: "<p>头<b>粗" becomes "<p>头<b>粗</b></p>".
            for (int i = open.Count - 1; i >= 0; i--)
            {
                html += "</" + open[i] + ">";
            }
            return html;
        }
        public static string StringCut(string text, int length, bool more)
        {
            text = text ?? "";
            // Length counts UTF-16 chars, and it must not be negative, or Substring throws.
            if (text.Length <= length)
            {
                return text;
            }
            // The "..." is added after the cut, so the result can be three chars longer:
            // ("abcdef", 4, true) gives "abcd...".
            return text.Substring(0, length) + (more ? "..." : "");
        }
        public static string LotReplace(string template, string[] tags, string[] values)
        {
            // Tags and values pair by index, so values needs at least as many entries as tags.
            // Replacements run in order, so a value holding a later "{tag}" is replaced as well.
            for (int i = 0; i < tags.Length; i++)
            {
                template = template.Replace("{" + tags[i] + "}", values[i]);
            }
            return template;
        }
        public static string GetPages(long total, long page, long pageSize, string url)
        {
            // Links to the first and last page, and to up to four pages on each side of the
            // current one, which is marked and not linked.
            pageSize = Math.Max(1, pageSize);
            // Ceiling division: total 25 with size 10 gives (25 + 9) / 10 = 3; total 0 gives 0,
            // which Max raises to 1.
            long count = Math.Max(1, (total + pageSize - 1) / pageSize);
            // An out-of-range page is clamped into 1..count before anything is marked.
            page = Math.Min(Math.Max(1, page), count);
            string ret = "<span class=\"PageCount\">" + page + "/" + count + "</span>";
            // Trace for count 20, page 10: pages 1, 6–9, 11–14 and 20 are links, 10 is marked, and
            // "..." appears at 5 and 15. With page 6, i = 1 is five away but hits the link branch
            // first, so no "..." is written there.
            for (long i = 1; i <= count; i++)
            {
                if (i == page)
                {
                    ret += "<span class=\"PageNow\">" + i + "</span>";
                }
                else if (i == 1 || i == count || Math.Abs(i - page) <= 4)
                {
                    // The url is a pattern in which "{P}" becomes the page number.
                    ret += "<a href=\"" + url.Replace("{P}", i.ToString()) + "\">" + i + "</a>";
                }
                else if (Math.Abs(i - page) == 5)
                {
                    ret += "<span>...</span>";
                }
            }
            return ret;
        }
        public static string GetNow()
        {
            // The fixed 24-hour, zero-padded form makes these strings sort in time order as plain
            // text.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        public static string GetRandomString(int length)
        {
            // Starts with a letter, so the result passes the article label check.
            const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // Seeding from a new Guid's hash keeps calls made close together from getting the same
            // sequence, which a clock-based seed could give.
            Random random = new Random(Guid.NewGuid().GetHashCode());
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                // The first char comes from the 52 letters, the rest from 62 letters and digits; a
                // length of 0 gives "".
                string chars = i == 0 ? letters : letters + "0123456789";
                sb.Append(chars[random.Next(chars.Length)]);
            }
            return sb.ToString();
        }
        public static string GetGravatarID(string mail)
        {
            return Hex(MD5.Create(), (mail ?? "").Trim().ToLower());
        }
        public static string StringEncryption(string password)
        {
            // The result is 64 lowercase hex chars, so a stored password is compared as text
            // against this hash.
            return Hex(SHA256.Create(), password ?? "");
        }
        private static string Hex(HashAlgorithm algorithm, string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in algorithm.ComputeHash(Encoding.UTF8.GetBytes(text)))
            {
                // "x2" writes each byte as two lowercase hex digits: 16 MD5 bytes give 32 chars.
                sb.Append(b.ToString("x2"));
            }
            // Hex disposes the algorithm it was given, so each caller passes a new instance and
            // must not reuse it.
            algorithm.Dispose();
            return sb.ToString();
        }
        public static string GetGrade(long grade)
        {
            // 2 is administrator and 1 is editor; every other value, including 0 and negatives, is
            // an ordinary member.
            switch (grade)
            {
                case 2:
                    return "管理员";
                case 1:
                    return "编辑";
                default:
                    return "普通会员";
            }
        }
        public static string GetGrade(string grade)
        {
            // Non-numeric text parses to 0 and so reads as an ordinary member.
            return GetGrade(Intval(grade));
        }
        /// <summary>
        /// An empty width gives 100%, and an empty height sets no height.
        /// </summary>
        public static string GetEditor(string name, string value, string width, string height, string toolbar, bool flag)
        {
            // The plainest editor: a textarea that the admin script fills and saves by its id.
            return "<textarea name=\"" + name + "\" id=\"" + name + "\" rows=\"10\" cols=\"80\" style=\"" +
                (width != "" ? "width:" + width + "px;" : "width:100%;") + (height != "" ? "height:" + height + "px;" : "") + "\">" + value + "</textarea>";
        }
        public static string GetServerRunTime()
        {
            // This measures the uptime of the hosting process. Only the Days, Hours, Minutes and
            // Seconds parts are shown.
            TimeSpan t = DateTime.Now - Process.GetCurrentProcess().StartTime;
            return t.Days + " 天 " + t.Hours + " 小时 " + t.Minutes + " 分 " + t.Seconds + " 秒";
        }

        //文件
        private static string MapPath(string path)
        {
            // Paths resolve against the current request, so "~/..." and "/..." both map under the
            // site root.
            return HttpContext.Current.Server.MapPath(path);
        }
        public static string GetFileContent(string path)
        {
            // A missing file reads as "" rather than throwing.
            return File.Exists(MapPath(path)) ? File.ReadAllText(MapPath(path)) : "";
        }
        public static void FileWrite(string path, string content, bool overwrite)
        {
            // With overwrite false, an existing file is left as it is and the content is dropped.
            if (overwrite || !File.Exists(MapPath(path)))
            {
                File.WriteAllText(MapPath(path), content);
            }
        }
        public static bool FileCopy(string from, string to)
        {
            try
            {
                // The target folder is created first, so a copy into a new folder works. The
                // target is overwritten, and any exception gives false.
                Directory.CreateDirectory(Path.GetDirectoryName(MapPath(to)));
                File.Copy(MapPath(from), MapPath(to), true);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static void FileDelete(string path)
        {
            // File.Delete ignores a missing file but throws if the folder itself is missing.
            File.Delete(MapPath(path));
        }
        public static string[] GetFiles(string folder)
        {
            // The names returned are full physical paths, not virtual ones; a missing folder gives
            // an empty array.
            return Directory.Exists(MapPath(folder)) ? Directory.GetFiles(MapPath(folder)) : new string[0];
        }
        public static string GetBaseName(string path)
        {
            // Trailing separators go first, so "Theme/Default/" gives "Default".
            path = (path ?? "").TrimEnd('/', '\\');
            // With no separator, LastIndexOfAny returns -1 and the +1 keeps the whole string.
            return path.Substring(path.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        }
        public static bool ZipSetFree(string zip, string folder)
        {
            try
            {
                // The two-argument ExtractToDirectory throws if a file already exists, so
                // extracting over an existing folder gives false.
                ZipFile.ExtractToDirectory(MapPath(zip), MapPath(folder));
                return true;
            }
            catch
            {
                return false;
            }
        }

        //网络
        public static string SendTrackback(string tbUrl, string url, string blogName, string title, string excerpt)
        {
            // Answers "0|message" when the receiver accepts the ping, "1|message" otherwise.
            try
            {
                // The fields are the standard trackback form names, joined as given.
                byte[] data = Encoding.UTF8.GetBytes("title=" + title + "&url=" + url + "&excerpt=" + excerpt + "&blog_name=" + blogName);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tbUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                // ContentLength is the byte count, which differs from the string length once
                // Chinese text is UTF-8 encoded.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                XmlDocument xml = new XmlDocument();
                using (WebResponse response = request.GetResponse())
                {
                    xml.Load(response.GetResponseStream());
                }
                // The reply's error element holds "0" on success. A missing element or any other
                // value counts as refused; for example, <error>1</error><message>closed</message>
                // gives "1|closed".
                XmlNode error = xml.SelectSingleNode("//error");
                XmlNode message = xml.SelectSingleNode("//message");
                return (error != null && error.InnerText.Trim() == "0" ? "0|" : "1|") + (message != null ? message.InnerText : "");
            }
            catch (Exception ex)
            {
                // Network, HTTP and XML failures all fold into "1|" plus the exception message.
                return "1|" + ex.Message;
            }
        }
    }
}
