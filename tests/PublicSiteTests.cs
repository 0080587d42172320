/*
 * Drives the public pages through new Browser instances and checks the rendered HTML, scripts,
 * sitemap and feeds against rows inserted straight into the database with site.Sql. Each test
 * builds its labels and captions from U(), so text it searches for can only come from its own
 * rows. Category and Article insert rows and return their IDs, Num reads a page size from Setting
 * so list tests can insert one row more than a page holds, and Time spreads rows over distinct
 * seconds of a day so their order is fixed. Main cuts a page to its main column so side lists
 * cannot satisfy a check meant for the body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Valretia.Tests
{
    [Collection("Site")]
    public class PublicSiteTests
    {
        private readonly SiteFixture site;
        public PublicSiteTests(SiteFixture site) { this.site = site; }

        /// <summary>
        /// A letter followed by 10 hex digits, so the value works as a label starting with a
        /// letter, and its first character is always "t".
        /// </summary>
        private static string U() { return "t" + Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>
        /// long.Parse needs the query to return a single value, so Setting must hold exactly one
        /// row.
        /// </summary>
        private long Num(string field) { return long.Parse(site.Sql("SELECT [" + field + "] FROM [Setting];")); }

        /// <summary>
        /// Turns a count of seconds into a time on the given day: i = 75 gives " 00:01:15". Minutes
        /// never carry into hours, so the time stays valid only while i is below 3600.
        /// </summary>
        private static string Time(string day, long i) { return day + " 00:" + (i / 60).ToString("00") + ":" + (i % 60).ToString("00"); }

        private string Get(string path) { return new Browser(site).Get(path); }

        private static string Main(string page)
        {
            // Slices from the SubPage div up to the Side div; if either marker is missing, IndexOf
            // gives -1 and Substring throws, failing the test.
            int start = page.IndexOf("<div id=\"SubPage\">");
            return page.Substring(start, page.IndexOf("<div id=\"Side\">") - start);
        }

        private string Sub(string path) { return Main(Get(path)); }

        private long Category(string label)
        {
            return long.Parse(site.Sql("INSERT INTO [Category] ([Caption],[Label]) VALUES ('分类" + label + "','" + label + "'); SELECT last_insert_rowid();"));
        }

        private long Article(long category, string label, string caption, string publish, string tag = "", string password = "", int pub = 0)
        {
            // Explain and Content are both marked with the label, so a test can tell which of the
            // two a page shows.
            return long.Parse(site.Sql("INSERT INTO [Article] ([Category],[Tag],[Caption],[Label],[Explain],[Content],[Publish],[Author],[Password],[Pub]) VALUES (" +
                category + ",'" + tag + "','" + caption + "','" + label + "','摘要" + label + "','内容" + label + "','" + publish + "','admin','" + password + "'," + pub + "); SELECT last_insert_rowid();"));
        }

        private void Comment(long article, string author, string content, string publish)
        {
            site.Sql("INSERT INTO [Comment] ([ArticleID],[Author],[Mail],[URL],[Content],[Publish],[Verify]) VALUES (" + article + ",'" + author + "','a@b.c','http://a.example','" + content + "','" + publish + "',1);");
        }

        [Fact]
        public void CategoryByLabelListsPinnedFirstAndPages()
        {
            string u = U();
            long c = Category(u);
            long n = Num("ArticleNum");
            // One article more than a page holds, each a second after the last, forces a second
            // page. With ArticleNum 10, page 1 holds the pinned article and articles 10 down to 2,
            // and page 2 holds 1 and 0.
            for (long i = 0; i <= n; i++) Article(c, u + "n" + i, u + "第" + i + "篇", Time("2020-01-01", i));
            // Older than every other article, yet it must appear before the newest, so Pub 1
            // outranks publish-time order.
            Article(c, u + "pin", u + "置顶", "2019-01-01 00:00:00", pub: 1);
            string page1 = Get("/Category/" + u + ".aspx");
            Assert.Contains("<title>分类" + u, page1);
            Assert.True(page1.IndexOf(u + "置顶") < page1.IndexOf(u + "第" + n + "篇"));
            Assert.Contains("/Category/" + u + "_2.aspx", page1);
            // Only the main column is checked; u + "第1篇" cannot match "第10篇" because 篇 must follow
            // the 1 directly.
            Assert.DoesNotContain(u + "第1篇", Main(page1));
            string page2 = Sub("/Category/" + u + "_2.aspx");
            Assert.Contains(u + "第1篇", page2);
            Assert.Contains(u + "第0篇", page2);
            Assert.DoesNotContain(u + "第" + n + "篇", page2);
        }

        [Fact]
        public void CategoryByIdAndHomeListTheArticle()
        {
            string u = U();
            long c = Category(u);
            Article(c, u, u + "标题", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), pub: 1);
            Assert.Contains(u + "标题", Get("/Category/" + c + ".aspx"));
            string home = Get("/");
            Assert.Contains(u + "标题", home);
            Assert.Contains("<a href=\"Category/" + c + ".aspx\">分类" + u + "</a>", home);
        }

        [Fact]
        public void SearchFindsByKey()
        {
            string u = U();
            string other = U();
            Article(0, u, "找到" + u, "2020-02-01 00:00:00");
            Article(0, other, "别的" + other, "2020-02-01 00:00:00");
            // Both articles carry a U() value; the search page for the first must list it and not
            // the other, and the Key query on Default.aspx must find it too.
            string page = Sub("/Search/" + u + ".aspx");
            Assert.Contains("找到" + u, page);
            Assert.DoesNotContain("别的" + other, page);
            Assert.Contains("找到" + u, Get("/Default.aspx?Key=" + u));
        }

        [Fact]
        public void ArticleByLabelAndByIdShowsContentTagsAndCountsReaders()
        {
            string u = U();
            // The Tag field is comma-separated, and each tag becomes its own relative link.
            long id = Article(0, u, u + "正文", "2020-03-01 00:00:00", tag: u + "x," + u + "y");
            string page = Get("/Article/" + u + ".aspx");
            Assert.Contains("<title>" + u + "正文 - ", page);
            Assert.Contains("内容" + u, page);
            Assert.Contains("<a href=\"Tag/" + u + "x.aspx\">" + u + "x</a>", page);
            Assert.Contains("<a href=\"Tag/" + u + "y.aspx\">", page);
            Assert.Contains("Trackback.aspx?ArticleID=" + id, page);
            Assert.Contains("Feed.aspx?Action=Comment&amp;ArticleID=" + id, page);
            Assert.Contains("内容" + u, Get("/Article/" + id + ".aspx"));
            Assert.Contains("内容" + u, Get("/View.aspx?ID=" + id));
            // The label route, the ID route and View.aspx each add one reader, giving 3.
            Assert.Equal("3", site.Sql("SELECT [Reader] FROM [Article] WHERE [ID] = " + id + ";"));
        }

        [Fact]
        public void ArticleLinksPreviousAndNext()
        {
            string u = U();
            // One second apart, so the middle article's neighbours by publish time are the other
            // two unless another row shares one of those exact times.
            Article(0, u + "a", "前" + u, "1971-03-01 00:00:01");
            Article(0, u + "b", "中" + u, "1971-03-01 00:00:02");
            Article(0, u + "c", "后" + u, "1971-03-01 00:00:03");
            string page = Get("/Article/" + u + "b.aspx");
            Assert.Contains("<a href=\"/Article/" + u + "a.aspx\" title=\"前" + u + "\">上一篇</a>", page);
            Assert.Contains("<a href=\"/Article/" + u + "c.aspx\" title=\"后" + u + "\">下一篇</a>", page);
        }

        [Fact]
        public void ArticleShowsCommentsAndTheHandlePagesThem()
        {
            string u = U();
            long id = Article(0, u, u, "2020-04-01 00:00:00");
            long n = Num("CommentNum");
            // The article page shows the newest CommentNum comments, so comment n appears and
            // comment 0 is left for page 2, fetched from the Handle page as the GetComment link
            // would.
            for (long i = 0; i <= n; i++) Comment(id, "评者", u + "评论" + i, Time("2020-04-02", i));
            string page = Sub("/Article/" + id + ".aspx");
            Assert.Contains(u + "评论" + n, page);
            Assert.DoesNotContain(u + "评论0", page);
            Assert.Contains("javascript:GetComment(" + id + ", 2);", page);
            Assert.Contains("onsubmit=\"return PostComment(" + id + ", this);\"", page);
            string page2 = new Browser(site).Get("/Handle.aspx?Action=GetComment&ArticleID=" + id + "&Page=2");
            Assert.Contains("id=\"Comment_", page2);
            Assert.Contains(u + "评论0", page2);
            Assert.DoesNotContain(u + "评论" + n, page2);
        }

        [Fact]
        public void PasswordArticleShowsTheFormUntilTheRightPassword()
        {
            string u = U();
            long c = Category(u);
            // The password is "pw" plus six hex characters of U(), skipping its leading t.
            long id = Article(c, u, u, "2020-05-01 00:00:00", password: "pw" + u.Substring(1, 6));
            string list = Sub("/Category/" + u + ".aspx");
            Assert.Contains("ArticlePasswordCheck(" + id + ",", list);
            Assert.DoesNotContain("摘要" + u, list);
            string view = Sub("/Article/" + u + ".aspx");
            Assert.Contains("ArticlePasswordCheck_PWDInput_" + id, view);
            Assert.DoesNotContain("内容" + u, view);
            Browser b = new Browser(site);
            string url = "/Handle.aspx?Action=PasswordArticle&ArticleID=" + id;
            // A wrong password gives an empty body; the right one returns Content when IsContent
            // is 1 and Explain when it is 0.
            Assert.Equal("", b.Post(url, "Password", "wrong", "IsContent", "1"));
            Assert.Equal("内容" + u, b.Post(url, "Password", "pw" + u.Substring(1, 6), "IsContent", "1"));
            Assert.Equal("摘要" + u, b.Post(url, "Password", "pw" + u.Substring(1, 6), "IsContent", "0"));
        }

        [Fact]
        public void PageShowsByLabel()
        {
            string u = U();
            site.Sql("INSERT INTO [Page] ([Caption],[Label],[Content],[NavSwitch],[Switch]) VALUES ('单页" + u + "','" + u + "','单页内容" + u + "',0,1);");
            string page = Get("/Page/" + u + ".aspx");
            Assert.Contains("<title>单页" + u + " - ", page);
            Assert.Contains("单页内容" + u, page);
        }

        [Fact]
        public void TagCloudSizesTagsAndATagListsItsArticles()
        {
            string u = U();
            site.Sql("INSERT INTO [Tag] ([Name],[ArticleCount]) VALUES ('" + u + "',3);");
            Article(0, u, "标签文" + u, "2020-06-01 00:00:00", tag: "x," + u);
            // With ArticleCount 3 the cloud must render the tag at 12px; the article lists it
            // second in its Tag field, after x.
            Assert.Contains("<a href=\"Tag/" + u + ".aspx\" style=\"font-size:12px\"", Get("/Tag.aspx"));
            string list = Get("/Tag/" + u + ".aspx");
            Assert.Contains("<title>" + u + " - ", list);
            Assert.Contains("标签文" + u, list);
            Assert.Contains("标签文" + u, Get("/Tag/" + u + "_1.aspx"));
        }

        [Fact]
        public void LinksPageListsTheLinks()
        {
            string u = U();
            site.Sql("INSERT INTO [Fellow] ([Caption],[URL],[Explain],[Put]) VALUES ('链接" + u + "','http://" + u + ".example/','说明" + u + "',0);");
            string page = Get("/Fellow.aspx");
            Assert.Contains("<a href=\"http://" + u + ".example/\">链接" + u + "</a> 说明" + u, page);
        }

        [Fact]
        public void AlbumShowsPhotosAndTheHandlePagesThem()
        {
            string u = U();
            StringBuilder sql = new StringBuilder();
            long n = Num("PhotoNum");
            // The test expects these publish times to be the newest of all photos, so page 1 shows
            // photo n but not photo 0, which the GetPhoto handler returns for page 2.
            for (long i = 0; i <= n; i++)
                sql.Append("INSERT INTO [Attach] ([FileName],[FilePath],[IsPhoto],[Publish]) VALUES ('p.png','/Attach/" + u + "/p" + i + ".png',1,'" + Time("2099-01-01", i) + "');");
            site.Sql(sql.ToString());
            string page = Get("/Photo.aspx");
            Assert.Contains("<img class=\"Photo\" src=\"/Attach/" + u + "/p" + n + ".png\"", page);
            Assert.DoesNotContain("/Attach/" + u + "/p0.png", page);
            Assert.Contains("javascript:GetPhoto(2);", page);
            Assert.Contains("/Attach/" + u + "/p0.png", new Browser(site).Get("/Handle.aspx?Action=GetPhoto&Page=2"));
        }

        [Fact]
        public void GuestBookListsEntriesAndTheHandlePagesThem()
        {
            string u = U();
            long n = Num("GuestBookNum");
            StringBuilder sql = new StringBuilder();
            // These entries are expected to be the oldest, so entry 0 lands on the last page.
            for (long i = 0; i <= n; i++)
                sql.Append("INSERT INTO [GuestBook] ([Author],[Mail],[Content],[Reply],[Publish],[Verify]) VALUES ('访客','g@b.c','" + u + "留言" + i + "','回复" + u + "','" + Time("1971-01-01", i) + "',1);");
            site.Sql(sql.ToString());
            // The last page is the count of entries with nonzero Verify divided by the page size,
            // rounded up: 23 entries at 10 a page give (23 + 9) / 10 = 3.
            long last = (long.Parse(site.Sql("SELECT COUNT(*) FROM [GuestBook] WHERE [Verify] <> 0;")) + n - 1) / n;
            string page = Get("/GuestBook.aspx");
            Assert.Contains("javascript:GetGuestBook(2);", page);
            Assert.Contains("onsubmit=\"return PostGuestBook(this);\"", page);
            string lastPage = new Browser(site).Get("/Handle.aspx?Action=GetGuestBook&Page=" + last);
            Assert.Contains(u + "留言0", lastPage);
            Assert.Contains("回复" + u, lastPage);
        }

        [Fact]
        public void PostingToTheGuestBookAddsTheEntry()
        {
            string u = U();
            string answer = new Browser(site).Post("/Handle.aspx?Action=AddGuestBook", "GuestBookAuthor", u, "GuestBookMail", "m@b.c", "GuestBookWebsite", "w.example", "GuestBookContent", "你好" + u);
            Assert.Contains("你好" + u, answer);
            Assert.Contains("你好" + u, Get("/GuestBook.aspx"));
            Assert.Equal("http://w.example", site.Sql("SELECT [URL] FROM [GuestBook] WHERE [Author] = '" + u + "';"));
        }

        [Fact]
        public void PostingToTheGuestBookWithAnEmptyFieldAddsNothing()
        {
            string u = U();
            // An empty mail field makes the handler answer with an empty body and store nothing
            // for this author.
            Assert.Equal("", new Browser(site).Post("/Handle.aspx?Action=AddGuestBook", "GuestBookAuthor", u, "GuestBookMail", "", "GuestBookWebsite", "", "GuestBookContent", "你好"));
            Assert.Equal("0", site.Sql("SELECT COUNT(*) FROM [GuestBook] WHERE [Author] = '" + u + "';"));
        }

        [Fact]
        public void PostingACommentAddsItToTheList()
        {
            string u = U();
            long id = Article(0, u, u, "2020-07-01 00:00:00");
            string answer = new Browser(site).Post("/Handle.aspx?Action=AddComment&ArticleID=" + id, "CommentAuthor", u, "CommentMail", "m@b.c", "CommentWebsite", "", "CommentContent", "评论" + u);
            Assert.Contains("评论" + u, answer);
            Assert.Contains("评论" + u, Get("/Article/" + id + ".aspx"));
            Assert.Equal("1", site.Sql("SELECT COUNT(*) FROM [Comment] WHERE [ArticleID] = " + id + ";"));
        }

        [Fact]
        public void VotingCountsUp()
        {
            string u = U();
            long id = Article(0, u, u, "2020-08-01 00:00:00");
            Assert.Contains("<span id=\"Vote_" + id + "\">0</span>", Get("/Article/" + id + ".aspx"));
            Browser b = new Browser(site);
            // Each vote returns the new total as the whole body, and a second vote from the same
            // browser still counts.
            Assert.Equal("1", b.Get("/Handle.aspx?Action=Vote&ArticleID=" + id));
            Assert.Equal("2", b.Get("/Handle.aspx?Action=Vote&ArticleID=" + id));
        }

        [Fact]
        public void EverySideListIsFilled()
        {
            string u = U();
            long c = Category(u);
            long id = Article(c, u, "热门" + u, "2020-09-01 00:00:00");
            // One batch seeds every side list: a reader count meant to top the most-read list, a
            // page with NavSwitch 1, two links differing only in IsSupport, and a guest book entry
            // and comment with publish times the test expects to be newest.
            site.Sql("UPDATE [Article] SET [Reader] = 99999999 WHERE [ID] = " + id + ";" +
                "INSERT INTO [Page] ([Caption],[Label],[NavSwitch],[Switch]) VALUES ('导航" + u + "','" + u + "',1,1);" +
                "INSERT INTO [Fellow] ([Caption],[URL],[Put],[IsSupport]) VALUES ('侧链" + u + "','http://l.example/',1,0),('支持" + u + "','http://s.example/',1,1);" +
                "INSERT INTO [GuestBook] ([Author],[Mail],[Content],[Publish],[Verify]) VALUES ('访客','g@b.c','侧留" + u + "','2099-12-31 00:00:00',1);");
            Comment(id, "评者", "侧评" + u, "2099-12-31 00:00:00");
            string page = Get("/");
            Assert.Contains("<a href=\"Page/" + u + ".aspx\">导航" + u + "</a>", page);
            Assert.Contains("<a href=\"Category/" + u + ".aspx\">分类" + u + "</a>", page);
            Assert.Contains("<a href=\"Article/" + id + ".aspx\" title=\"热门" + u + "\">", page);
            Assert.Contains("Article/" + id + ".aspx#Comment_", page);
            Assert.Contains("侧评" + u, page);
            Assert.Contains("侧留" + u, page);
            Assert.Contains(">侧链" + u + "</a>", page);
            Assert.Contains(">支持" + u + "</a>", page);
            // The random-article block is the text from its heading up to the latest-comments
            // heading, so that heading must come first, and the block must hold at least one
            // article link.
            string random = page.Substring(page.IndexOf("随机文章"));
            Assert.Contains("<li><a href=\"Article/", random.Substring(0, random.IndexOf("最新评论")));
            Assert.Contains("Raldabex v", page);
        }

        [Fact]
        public void JSListWritesItsLines()
        {
            string u = U();
            long c = Category(u);
            Article(c, u, "脚本调用的文章标题" + u, "2020-10-01 00:00:00");
            // Cut=10 cuts the 20-character caption, 9 Chinese characters plus the 11 of u, to its
            // first 10 characters, the 9 plus "t", and appends "..."; Author=1 and Publish=1 add
            // the author and time spans.
            string js = Get("/JS.aspx?Category=" + c + "&Top=5&Cut=10&By=ID&Order=DESC&Author=1&Publish=1");
            Assert.Contains("document.writeln(\"<li><a href='", js);
            Assert.Contains("/Article/" + u + ".aspx'>脚本调用的文章标题" + u.Substring(0, 1) + "...</a><span class='Author'>admin</span><span class='Publish'>2020-10-01 00:00:00</span></li>\");", js);
            // This caption is exactly 10 characters, &quot; counting as six, so it is not cut;
            // with the highest ID in the category it is the only line Top=1 writes.
            Article(c, u + "q", "引&quot;号\\反", "2020-10-02 00:00:00");
            string line = new Browser(site).Get("/JS.aspx?Category=" + c + "&Top=1&Cut=10&By=ID&Order=DESC").Split('\n')[0];
            // The line must be a single writeln call whose argument is a double-quoted string with
            // every quote and backslash escaped; unescaping it must give the caption back
            // unchanged.
            Match call = Regex.Match(line, @"^document\.writeln\(""((?:[^""\\]|\\.)*)""\);$");
            Assert.True(call.Success, line);
            Assert.Contains(">引&quot;号\\反</a>", Regex.Unescape(call.Groups[1].Value));
        }

        [Fact]
        public void SitemapLinksATagAndAPageByWellFormedAddresses()
        {
            string u = U();
            // The tag name and page label start with non-ASCII characters and contain a space, so
            // their addresses need percent-encoding.
            site.Sql("INSERT INTO [Tag] ([Name],[ArticleCount]) VALUES ('标 签" + u + "',1); INSERT INTO [Page] ([Caption],[Label],[Content],[Switch]) VALUES ('单页" + u + "','页 " + u + "','单页内容" + u + "',1);");
            Article(0, u, "标签文" + u, "2020-06-01 00:00:00", tag: "标 签" + u);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(Get("/Sitemap.aspx"));
            List<string> locs = new List<string>();
            foreach (XmlNode loc in xml.GetElementsByTagName("loc"))
            {
                // Every loc may hold only characters allowed in a URI, so a raw space or non-ASCII
                // text fails.
                Assert.Matches(@"^http://[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+$", loc.InnerText);
                if (loc.InnerText.Contains(u)) locs.Add(loc.InnerText);
            }
            // The tag and page addresses have % right after the folder because their first
            // character is encoded; PathAndQuery keeps that encoding, and the request must still
            // reach the right tag list and page.
            Assert.Contains("标签文" + u, Get(new Uri(locs.Find(l => l.Contains("/Tag/%"))).PathAndQuery));
            Assert.Contains("单页内容" + u, Get(new Uri(locs.Find(l => l.Contains("/Page/%"))).PathAndQuery));
        }

        [Fact]
        public void CommentFeedCarriesTheComment()
        {
            string u = U();
            long id = Article(0, u, "订阅" + u, "2020-11-01 00:00:00");
            Comment(id, "评者", "订评" + u, "2020-11-02 00:00:00");
            string xml = Get("/Feed.aspx?Action=Comment&ArticleID=" + id);
            // Both the article title and the comment text must arrive inside CDATA sections.
            Assert.Contains("<title><![CDATA[订阅" + u + "]]></title>", xml);
            Assert.Contains("<description><![CDATA[订评" + u + "]]></description>", xml);
        }
    }
}
