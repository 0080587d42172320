/*
 * Drives the manage page end to end with Browser requests and checks what each admin screen and
 * Handle job answers. Tests seed or inspect rows directly through site.Sql alongside the HTTP
 * calls, so page output is compared with stored values. Values built from Unique keep one run's
 * rows apart from earlier ones, and several tests that change a setting post the old value or the
 * untouched form back at the end. Form turns a fetched page into the field list a real form post
 * would send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Valretia.Tests
{
    /// <summary>
    /// Tests sharing this named collection run one after another rather than in parallel, which
    /// matters where a test expects its newest row to head a list or changes a site-wide setting.
    /// </summary>
    [Collection("Site")]
    public class AdminSystemTests
    {
        /// <summary>
        /// Every admin request goes to this page: the Action query value picks the screen, and
        /// Action=Handle with a Job value picks a small handler whose whole body is plain text.
        /// </summary>
        private const string M = "/Manage/Default.aspx";
        private readonly SiteFixture site;
        public AdminSystemTests(SiteFixture site) { this.site = site; }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; the first 8 are enough to keep
        /// captions, tags and filter words from matching rows written by other tests or earlier
        /// runs.
        /// </summary>
        private static string Unique() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>The fields a browser submits from the page's form, with the given name/value pairs changed.</summary>
        private static string[] Form(string html, params string[] changes)
        {
            Dictionary<string, string> f = new Dictionary<string, string>();
            // Matches only inputs whose attributes come in the order type, name, value. Text and
            // submit inputs are always kept, while radio buttons and checkboxes count only when
            // the attributes after value contain checked, as a browser sends only ticked ones.
            foreach (Match m in Regex.Matches(html, "<input type=\"(text|radio|checkbox|submit)\" name=\"(\\w+)\" value=\"([^\"]*)\"([^>]*)>"))
                if (m.Groups[1].Value == "text" || m.Groups[1].Value == "submit" || m.Groups[4].Value.Contains("checked")) f[m.Groups[2].Value] = WebUtility.HtmlDecode(m.Groups[3].Value);
            foreach (Match m in Regex.Matches(html, "<textarea name=\"(\\w+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                f[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            // Singleline lets the lazy match run across lines to the first option written with
            // selected after the select tag.
            foreach (Match m in Regex.Matches(html, "<select name=\"(\\w+)\">.*?<option value=\"([^\"]*)\" selected", RegexOptions.Singleline))
                f[m.Groups[1].Value] = m.Groups[2].Value;
            // Changes come as name, value pairs and override what the page showed; a trailing name
            // without a value is skipped because the loop needs i + 1 in range. For example
            // Form(page, "SettingICP", icp) sends every other field as shown and icp for
            // SettingICP.
            for (int i = 0; i + 1 < changes.Length; i += 2) f[changes[i]] = changes[i + 1];
            List<string> fields = new List<string>();
            foreach (KeyValuePair<string, string> p in f) { fields.Add(p.Key); fields.Add(p.Value); }
            return fields.ToArray();
        }

        /// <summary>
        /// The Label is "a" plus the caption, and the MixWizard test builds the article address
        /// from it; the result is the new row's ID as text, from SQLite's last_insert_rowid().
        /// </summary>
        private string NewArticle(string caption)
        {
            return site.Sql("INSERT INTO [Article] ([Caption],[Label],[Content],[Publish]) VALUES ('" + caption + "','a" + caption + "','x','2020-01-01 00:00:00'); SELECT last_insert_rowid();");
        }

        [Fact]
        public void LoginErrorsShowTheirOwnMessages()
        {
            Browser b = new Browser(site);
            // Each case is account, password and expected message: a missing account, a missing
            // password, and a wrong password made unique per run. No case may be answered with the
            // verification-code error.
            foreach (string[] c in new[] { new[] { "", "admin888", "管理员账号是必须的。" }, new[] { "admin", "", "管理员密码是必须的。" }, new[] { "admin", "wrong" + Unique(), "输入的信息不正确。" } })
            {
                string page = b.Login(c[0], c[1]);
                Assert.Contains(c[2], page);
                Assert.DoesNotContain("验证码不正确", page);
            }
            // Checked once after the loop, so the newest log row must be the failed-login entry
            // left by the last attempt, the wrong password.
            Assert.Contains("尝试登录后台，但输入的资料错误", site.Sql("SELECT [Message] FROM [OperateLog] ORDER BY [ID] DESC LIMIT 1;"));
            Assert.DoesNotContain("系统信息", b.Get(M));
        }

        [Fact]
        public void ExitClearsTheLogin()
        {
            Browser b = new Browser(site).Admin();
            Assert.Contains("系统信息", b.Get(M));
            // Exit answers with a script that sends the browser to Default.aspx; afterwards the
            // Setting screen shows the login form and a Handle job answers only with the
            // no-permission text.
            Assert.Contains("Href(\"Default.aspx\")", b.Get(M + "?Action=Exit"));
            Assert.Contains("管理员登录</h1>", b.Get(M + "?Action=Setting"));
            Assert.Equal("没有权限。", b.Get(M + "?Action=Handle&Job=SelectTags"));
        }

        [Fact]
        public void FrameShowsTheManagerTheMenuAndTheSkin()
        {
            Browser b = new Browser(site).Admin();
            string page = b.Get(M);
            Assert.Contains("<b>admin</b>", page);
            Assert.Contains("<a href=\"Default.aspx?Action=Filter\">垃圾过滤</a>", page);
            foreach (string file in new[] { "Style.css", "Script.js" })
            {
                Assert.Contains("\"/Common/Skin/" + file + "\"", page);
                b.Get("/Common/Skin/" + file);
                Assert.Equal(HttpStatusCode.OK, b.Last.StatusCode);
            }
        }

        [Fact]
        public void OverviewShowsTheCountsAndSetsTheStartDate()
        {
            Browser b = new Browser(site).Admin();
            string page = b.Get(M);
            Assert.Contains("<li><span>文章数量</span>共 <b>" + site.Sql("SELECT [ArticleCount] FROM [Statistics];") + "</b>", page);
            Assert.Contains("<h1>服务器信息</h1>", page);
            // Holds only when the test requests arrive from the loopback address.
            Assert.Contains("<li><span>客户机 IP</span>127.0.0.1</li>", page);
            // The old start time is kept so the final post can restore it for the tests that
            // follow.
            string old = site.Sql("SELECT [StartTime] FROM [Statistics];");
            Assert.Equal("更新日期完毕，刷新后显示最新结果。", b.Post(M + "?Action=Handle&Job=SetStartTime", "Value", "2001-02-03 04:05:06"));
            Assert.Contains("<li><span>建站日期</span>2001-02-03 04:05:06</li>", b.Get(M));
            b.Post(M + "?Action=Handle&Job=SetStartTime", "Value", old);
        }

        [Fact]
        public void VersionPageShowsTheVersionAndSetsTheSource()
        {
            Browser b = new Browser(site).Admin();
            Assert.Contains("<li><span>当前版本</span>" + Valretia.Base.Global.System + " v" + Valretia.Base.Global.Version + "</li>", b.Get(M + "?Action=Update"));
            string source = "http://update" + Unique() + ".example.org";
            Assert.Equal("更新地址完毕，刷新后显示最新结果。", b.Post(M + "?Action=Handle&Job=SetSource", "Value", source));
            string page = b.Get(M + "?Action=Update");
            Assert.Contains("<li><span>更新源</span>" + source + "</li>", page);
            Assert.Contains("src=\"" + source + "/Service.js\"", page);
        }

        [Fact]
        public void MixWizardWritesAScriptThatListsArticles()
        {
            string caption = "Mix" + Unique();
            NewArticle(caption);
            string page = new Browser(site).Admin().Get(M + "?Action=Mix");
            Assert.Contains("src=\\'" + site.BaseUrl + "/JS.aspx?Category='+this.form.MixCategory.value+'&Top='+this.form.MixNum.value+'&Cut='+this.form.MixCut.value+'&By='+this.form.MixBy.value+'&Order='+this.form.MixOrder.value+'&Author=", page);
            // A browser without a login fetches the script; with Top=10 ordered by ID descending,
            // the article just inserted has the highest ID and lands in the list, and its
            // 11-character caption is under Cut=20, so it prints whole.
            string script = new Browser(site).Get("/JS.aspx?Category=0&Top=10&Cut=20&By=ID&Order=DESC&Author=0&Publish=0");
            Assert.Contains("document.writeln(\"<li><a href='" + site.BaseUrl + "/Article/a" + caption + ".aspx'>" + caption + "</a></li>\");", script);
        }

        [Fact]
        public void BasicSettingsSaveAndReadBack()
        {
            Browser b = new Browser(site).Admin();
            string icp = "ICP" + Unique();
            // The whole form is posted back with only SettingICP changed, so every other setting
            // keeps its value.
            Assert.Contains("设置系统基本资料完毕。", b.Post(M + "?Action=Setting", Form(b.Get(M + "?Action=Setting"), "SettingICP", icp)));
            string page = b.Get(M + "?Action=Setting");
            Assert.Contains("name=\"SettingICP\" value=\"" + icp + "\"", page);
            Assert.Contains("name=\"SettingURL\" value=\"" + site.BaseUrl + "\"", page);
        }

        [Fact]
        public void ParametersSaveAndReadBack()
        {
            Browser b = new Browser(site).Admin();
            string form = b.Get(M + "?Action=Parameter");
            string ccid = new Random().Next(1000, 99999).ToString();
            Assert.Contains("更新系统参数成功。", b.Post(M + "?Action=Parameter", Form(form, "SettingCCID", ccid)));
            Assert.Contains("name=\"SettingCCID\" value=\"" + ccid + "\"", b.Get(M + "?Action=Parameter"));
            b.Post(M + "?Action=Parameter", Form(form));
        }

        [Fact]
        public void LanguageFolderSavesAndReadsBack()
        {
            Browser b = new Browser(site).Admin();
            string form = b.Get(M + "?Action=Language");
            string folder = "lang-" + Unique();
            Assert.Contains("更新语言包路径成功。", b.Post(M + "?Action=Language", "SettingLanguage", folder, "Submit", "1"));
            Assert.Contains("name=\"SettingLanguage\" value=\"" + folder + "\"", b.Get(M + "?Action=Language"));
            b.Post(M + "?Action=Language", Form(form));
        }

        [Fact]
        public void FilterWordStopsACommentAndAGuestBookEntry()
        {
            Browser b = new Browser(site).Admin();
            string word = "spam" + Unique(), clean = "clean" + Unique();
            Assert.Contains("成功设置了系统过滤语句。", b.Post(M + "?Action=Filter", "SettingFilter", "junk" + Unique() + "," + word, "Submit", "1"));
            Assert.Contains("," + word + "</textarea>", b.Get(M + "?Action=Filter"));
            string id = NewArticle("Filter" + Unique());
            foreach (string content in new[] { "buy " + word, clean })
            {
                new Browser(site).Post("/Handle.aspx?Action=AddComment&ArticleID=" + id, "CommentAuthor", "t", "CommentMail", "t@example.org", "CommentWebsite", "", "CommentContent", content);
                new Browser(site).Post("/Handle.aspx?Action=AddGuestBook", "GuestBookAuthor", "t", "GuestBookMail", "t@example.org", "GuestBookWebsite", "", "GuestBookContent", content);
            }
            // site.Sql returns one line per statement; joining them with | compares both counts at
            // once. No comment or guest book row may hold the filtered word.
            Assert.Equal("0|0", site.Sql("SELECT COUNT(*) FROM [Comment] WHERE [Content] LIKE '%" + word + "%'; SELECT COUNT(*) FROM [GuestBook] WHERE [Content] LIKE '%" + word + "%';").Replace("\n", "|"));
            Assert.Equal("1|1", site.Sql("SELECT COUNT(*) FROM [Comment] WHERE [Content] = '" + clean + "'; SELECT COUNT(*) FROM [GuestBook] WHERE [Content] = '" + clean + "';").Replace("\n", "|"));
        }

        [Fact]
        public void OperateLogListsAndClears()
        {
            Browser b = new Browser(site).Admin();
            Assert.Contains("[admin] 成功登录后台", b.Get(M + "?Action=OperateLog"));
            Assert.Contains("已删除所选的安全信息。", b.Post(M + "?Action=OperateLog", "Delete", "清空全部"));
            // Comparing the whole result requires exactly one row after clearing, the entry
            // recording the clear itself.
            Assert.Equal("清除了所有已纪录的安全日志", site.Sql("SELECT [Message] FROM [OperateLog];"));
        }

        [Fact]
        public void AutoSaveKeepsTheDraftForANewArticle()
        {
            Browser b = new Browser(site).Admin();
            string draft = "draft " + Unique();
            Assert.Equal("自动保存成功。", b.Post(M + "?Action=Handle&Job=AutoSave", "Content", draft));
            Assert.Contains(">" + draft + "</textarea>", b.Get(M + "?Action=ArticlePost"));
            File.Delete(Path.Combine(site.WebRoot, "Common", "Temp", "AutoSave.tmp"));
        }

        [Fact]
        public void SelectTagsSuggestsMatchingTags()
        {
            string tag = "tag" + Unique();
            site.Sql("INSERT INTO [Tag] ([Name],[ArticleCount]) VALUES ('" + tag + "',1);");
            // Substring(2) drops the leading "ta", so "tag1a2b3c4d" is searched as "g1a2b3c4d": a
            // fragment from inside the name must still return a link that inserts the full name.
            string answer = new Browser(site).Admin().Post(M + "?Action=Handle&Job=SelectTags", "Tag", tag.Substring(2));
            Assert.Contains("<a onClick=\"javascript:TagSelectInsert('" + tag + "');\">" + tag + "</a>", answer);
        }

        [Fact]
        public void SelectTagsHandsOnANameWithAQuote()
        {
            Browser b = new Browser(site).Admin();
            string tag = "it's" + Unique();
            Assert.Contains("标签设置成功", b.Post(M + "?Action=Tag", "TagName", tag, "Submit", "确认提交"));
            string click = WebUtility.HtmlDecode(Regex.Match(b.Post(M + "?Action=Handle&Job=SelectTags", "Tag", tag), "onClick=\"([^\"]*)\"").Groups[1].Value);
            // The argument may hold only non-quote, non-backslash characters or backslash escapes,
            // so a bare apostrophe fails the match. For "it's1a2b3c4d" the handler must write
            // TagSelectInsert('it\'s1a2b3c4d');, and Regex.Unescape turns \' back into ' to give
            // the tag name again.
            Match call = Regex.Match(click, @"^javascript:TagSelectInsert\('((?:[^'\\]|\\.)*)'\);$");
            Assert.True(call.Success, click);
            Assert.Equal(tag, Regex.Unescape(call.Groups[1].Value));
        }
    }
}
