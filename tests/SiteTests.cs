/*
 * Runs against the shared site: checks the sitemap and feed output, and exercises the login form
 * with a correct code, a wrong code and a code reused after a failed try, using the live database
 * to confirm the login was logged.
 */
using Xunit;

namespace Valretia.Tests
{
    [Collection("Site")]
    public class SiteTests
    {
        private readonly SiteFixture site;
        public SiteTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void SitemapListsTheSeededAddress()
        {
            string xml = new Browser(site).Get("/Sitemap.aspx");
            Assert.Contains("<urlset", xml);
            Assert.Contains("<loc>" + site.BaseUrl + "/</loc>", xml);
        }

        [Fact]
        public void FeedCarriesTheSiteName()
        {
            Assert.Contains("<title><![CDATA[我的博客]]></title>", new Browser(site).Get("/Feed.aspx"));
        }

        [Fact]
        public void LoginWithTheRightCodeEntersTheAdminArea()
        {
            Browser b = new Browser(site);
            Assert.Contains("Href(\"Default.aspx\")", b.Login("admin", "admin888"));
            // GetValues throws when no Set-Cookie header exists, so this also requires the login
            // reply to set a cookie.
            Assert.DoesNotContain("admin888", string.Join("; ", b.Last.Headers.GetValues("Set-Cookie")));
            Assert.Contains("成功登录后台", site.Sql("SELECT [Message] FROM [OperateLog] ORDER BY [ID] DESC LIMIT 1;"));
            Assert.Contains("系统信息", b.Get("/Manage/Default.aspx"));
        }

        [Fact]
        public void LoginWithAWrongCodeIsRefused()
        {
            Browser b = new Browser(site);
            string code = b.ReadCode();
            // Changes only the first digit: '1' becomes '2', anything else becomes '1', e.g.
            // "1734" gives "2734" and "5734" gives "1734".
            string wrong = (code[0] == '1' ? "2" : "1") + code.Substring(1);
            string page = b.Post("/Manage/Default.aspx", "ManageUserName", "admin", "ManagePassword", "admin888", "ManageVC", wrong, "Submit", "登录");
            Assert.Contains("验证码不正确", page);
            Assert.DoesNotContain("系统信息", b.Get("/Manage/Default.aspx"));
        }

        [Fact]
        public void ACodeCountsForOneTryOnly()
        {
            Browser b = new Browser(site);
            string code = b.ReadCode();
            // The first post spends the code on a wrong password; the second reuses it with the
            // right password and is refused for the code, and a new Browser that sends an empty
            // code is refused the same way.
            Assert.Contains("输入的信息不正确", b.Post("/Manage/Default.aspx", "ManageUserName", "admin", "ManagePassword", "wrong", "ManageVC", code, "Submit", "登录"));
            Assert.Contains("验证码不正确", b.Post("/Manage/Default.aspx", "ManageUserName", "admin", "ManagePassword", "admin888", "ManageVC", code, "Submit", "登录"));
            Assert.Contains("验证码不正确", new Browser(site).Post("/Manage/Default.aspx", "ManageUserName", "admin", "ManagePassword", "admin888", "ManageVC", "", "Submit", "登录"));
        }
    }
}
