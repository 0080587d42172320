/*
 * Tests the admin area end to end. Each test logs a browser in as administrator, drives
 * Default.aspx actions with gets, form posts and uploads, checks the returned page for the Chinese
 * success or error text, then reads the database through the fixture's Sql to confirm rows, flags
 * and counters. Unique names from Name() keep tests that share one site and database from
 * colliding. Tests that change site-wide settings restore them in finally blocks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Valretia.Tests
{
    /// <summary>
    /// xunit runs classes in the same collection one after another and hands them the shared
    /// SiteFixture.
    /// </summary>
    [Collection("Site")]
    public class AdminContentTests
    {
        /// <summary>
        /// The admin Action name is appended to this prefix: M + "Category" gives
        /// "/Manage/Default.aspx?Action=Category".
        /// </summary>
        private const string M = "/Manage/Default.aspx?Action=";
        private readonly SiteFixture site;
        public AdminContentTests(SiteFixture site) { this.site = site; }

        private static string Name()
        {
            // Ten hex chars of a Guid, with digits 0–9 mapped to the letters g–p ('3' becomes
            // 'j'). Behind the "t", the name is letters only, so it passes the label check that
            // rejects "1bad" and can sit in quoted SQL.
            return "t" + new string(Guid.NewGuid().ToString("N").Substring(0, 10).Select(c => char.IsDigit(c) ? (char)('g' + c - '0') : c).ToArray());
        }

        private string Category(Browser b)
        {
            string name = Name();
            // The add row of the batch category form. The page does not return the new id, so it
            // is looked up by caption.
            Assert.Contains("设置分类资料完毕", b.Post(M + "Category", "CategoryCaptionAdd", name, "CategoryLabelAdd", name, "CategorySortingAdd", "1", "Submit", "批量提交"));
            return site.Sql("SELECT ID FROM Category WHERE Caption = '" + name + "';");
        }

        private string Article(Browser b, string category, string tags, string label)
        {
            // The smallest article the form accepts; the label doubles as caption and content, and
            // the new id is looked up by label.
            Assert.Contains("文章发布成功", b.Post(M + "ArticlePost", "ArticleCaption", label, "ArticleCategory", category, "ArticleTag", tags, "ArticleLabel", label, "ArticleContent", "<p>" + label + "</p>", "ArticleClosed", "0", "ArticlePub", "0", "Submit", "确认发布"));
            return site.Sql("SELECT ID FROM Article WHERE Label = '" + label + "';");
        }

        private string Count(string table, string where)
        {
            // The where text is inserted as given; the result is the count as text.
            return site.Sql("SELECT COUNT(*) FROM [" + table + "] WHERE " + where + ";");
        }

        [Fact]
        public void ArticleIsWrittenAndEditedWithCountsFollowing()
        {
            Browser b = new Browser(site).Admin();
            string c1 = Category(b), c2 = Category(b), label = Name(), t1 = Name(), t2 = Name(), t3 = Name();
            // [CutLine] sits inside <b>. The expected Explain below is the text before it with b
            // and p closed, as HTMLMatch produces.
            Assert.Contains("文章发布成功", b.Post(M + "ArticlePost", "ArticleCaption", label, "ArticleCategory", c1, "ArticleTag", t1 + "," + t2, "ArticleLabel", label,
                "ArticleContent", "<p>头<b>粗[CutLine]尾</b></p>", "ArticlePublish", "2020-01-02 03:04:05", "ArticleClosed", "1", "ArticlePub", "1", "ArticlePassword", "abc123", "Submit", "确认发布"));
            string id = site.Sql("SELECT ID FROM Article WHERE Label = '" + label + "';");
            // The assertions read Sql results as columns joined by "|".
            Assert.Equal("<p>头<b>粗</b></p>|2020-01-02 03:04:05|1|1|abc123|" + t1 + "," + t2, site.Sql("SELECT Explain, Publish, Closed, Pub, Password, Tag FROM Article WHERE ID = " + id + ";"));
            // The first publish brings the category and first tag counters to 1.
            Assert.Equal("1", site.Sql("SELECT ArticleCount FROM Category WHERE ID = " + c1 + ";"));
            Assert.Equal("1", site.Sql("SELECT ArticleCount FROM Tag WHERE Name = '" + t1 + "';"));

            // The edit form must show the stored tags, the selected category and the raw content
            // with [CutLine] intact.
            string form = b.Get(M + "ArticlePost&ID=" + id);
            Assert.Contains("value=\"" + t1 + "," + t2 + "\"", form);
            Assert.Contains("<option value=\"" + c1 + "\" selected=\"selected\">", form);
            Assert.Contains("粗[CutLine]尾", form);
            Assert.Contains("文章发布成功", b.Post(M + "ArticlePost&ID=" + id, "ArticleCaption", label + "x", "ArticleCategory", c2, "ArticleTag", t2 + "," + t3, "ArticleLabel", label,
                "ArticleContent", "new", "ArticlePublish", "2020-01-02 03:04:05", "ArticleClosed", "0", "ArticlePub", "0", "ArticlePassword", "", "Submit", "确认发布"));
            // The empty password is saved as empty, so the row ends in "|".
            Assert.Equal(label + "x|" + c2 + "|0|0|", site.Sql("SELECT Caption, Category, Closed, Pub, Password FROM Article WHERE ID = " + id + ";"));
            // Moving the article lowers the old category's count and raises the new one's.
            Assert.Equal("0|1", site.Sql("SELECT (SELECT ArticleCount FROM Category WHERE ID = " + c1 + "), (SELECT ArticleCount FROM Category WHERE ID = " + c2 + ");"));
            // t1 dropped gives 0, t2 kept stays 1, t3 added becomes 1.
            Assert.Equal("0|1|1", site.Sql("SELECT (SELECT ArticleCount FROM Tag WHERE Name = '" + t1 + "'), (SELECT ArticleCount FROM Tag WHERE Name = '" + t2 + "'), (SELECT ArticleCount FROM Tag WHERE Name = '" + t3 + "');"));
        }

        [Fact]
        public void ArticleChecksShowTheirMessages()
        {
            Browser b = new Browser(site).Admin();
            // One bad post must list every failed check on the same page: category 0, empty
            // caption, a label starting with a digit, empty content, and a password with a space
            // and "!".
            string page = b.Post(M + "ArticlePost", "ArticleCaption", "", "ArticleCategory", "0", "ArticleLabel", "1bad", "ArticleContent", "", "ArticlePassword", "a b!", "Submit", "确认发布");
            foreach (string message in new[] { "所选分类有错误。", "标题是必须的。", "地址标签错误或为空。", "内容是必须的。", "密码中不能存在特殊字符且必须 10 位数内。" })
                Assert.Contains(message, page);
            string label = Name();
            Article(b, Category(b), "", label);
            // Reusing the caption and label under a new category must report both duplicates and
            // add no second row.
            page = b.Post(M + "ArticlePost", "ArticleCaption", label, "ArticleCategory", Category(b), "ArticleLabel", label, "ArticleContent", "x", "Submit", "确认发布");
            Assert.Contains("<li><span>&nbsp;</span>此文章已经存在。</li>", page);
            Assert.Contains("<li><span>&nbsp;</span>地址标签已经存在。</li>", page);
            Assert.Equal("1", Count("Article", "Label = '" + label + "'"));
        }

        [Fact]
        public void ArticleListHidesShowsPinsUnpinsAndDeletes()
        {
            Browser b = new Browser(site).Admin();
            string tag = Name(), cat = Category(b);
            string a = Article(b, cat, tag, Name()), c = Article(b, cat, tag, Name());
            // Closed || Pub joins the two flags per article (for example "10" is hidden and not
            // pinned), and group_concat joins the articles with commas.
            Func<string> state = () => site.Sql("SELECT group_concat(Closed || Pub) FROM Article WHERE ID IN (" + a + "," + c + ");");
            Assert.Contains("更改文章可见状态成功", b.Post(M + "Article", "SelectBox", a, "SelectBox", c, "Closed", "隐藏"));
            Assert.Equal("10,10", state());
            Assert.Contains("更改文章可见状态成功", b.Post(M + "Article", "SelectBox", a, "SelectBox", c, "UnClose", "可见"));
            Assert.Equal("00,00", state());
            Assert.Contains("置顶文章成功", b.Post(M + "Article", "SelectBox", a, "SelectBox", c, "PubOn", "设置置顶"));
            Assert.Equal("01,01", state());
            // Only a is unpinned here, so c stays "01".
            Assert.Contains("取消置顶文章成功", b.Post(M + "Article", "SelectBox", a, "PubOff", "取消置顶"));
            Assert.Equal("00,01", state());
            // A raw comment row lets the test check that deleting the article also removes its
            // comments.
            site.Sql("INSERT INTO Comment (ArticleID, Content) VALUES (" + a + ", 'x');");
            Assert.Contains("删除文章及下属评论成功", b.Post(M + "Article", "SelectBox", a, "Delete", "删除所选"));
            // Article and comment are gone; the tag and category counts fall from 2 to 1 because c
            // remains.
            Assert.Equal("0|0|1|1", site.Sql("SELECT (SELECT COUNT(*) FROM Article WHERE ID = " + a + "), (SELECT COUNT(*) FROM Comment WHERE ArticleID = " + a + "), (SELECT ArticleCount FROM Tag WHERE Name = '" + tag + "'), (SELECT ArticleCount FROM Category WHERE ID = " + cat + ");"));
        }

        [Fact]
        public void AutoSavedDraftOpensInANewArticle()
        {
            Browser b = new Browser(site).Admin();
            string draft = Name();
            // AutoSave answers with the bare message. The next new-article form must show the
            // draft HTML-encoded inside the textarea.
            Assert.Equal("自动保存成功。", b.Post(M + "Handle&Job=AutoSave", "Content", "<p>" + draft + "</p>"));
            Assert.Contains("&lt;p&gt;" + draft + "&lt;/p&gt;</textarea>", b.Get(M + "ArticlePost"));
            Article(b, Category(b), "", Name());
            // Publishing an article clears the saved draft from later new-article forms.
            Assert.DoesNotContain(draft, b.Get(M + "ArticlePost"));
        }

        [Fact]
        public void UploadFromTheArticleFormInsertsIntoTheEditor()
        {
            Browser b = new Browser(site).Admin();
            // The upload frame's src carries the editor and status element ids, with & written as
            // &amp;.
            Assert.Contains("src=\"Default.aspx?Action=Upload&amp;EditorID=ArticleContent&amp;StateID=ArticleUploadState\"", b.Get(M + "ArticlePost"));
            string name = Name() + ".png";
            string page = b.Upload(M + "Upload&EditorID=ArticleContent&StateID=ArticleUploadState", "File", name, new byte[] { 1, 2, 3 }, "Submit", "上传");
            Assert.Contains("getElementById('ArticleUploadState')", page);
            // The reply script escapes its quotes with backslashes and inserts an image tag into
            // ArticleContent.
            Assert.Contains("AddHTML(\\'ArticleContent\\',GetImgHTML(\\'/Attach/", page);
            Assert.Contains("上传成功", page);
            // The stored FileName is matched by suffix, since only its end is the uploaded name;
            // FilePath is site-relative and starts with "/".
            string path = site.Sql("SELECT FilePath FROM Attach WHERE FileName LIKE '%" + name + "';");
            Assert.True(File.Exists(site.WebRoot + path));
        }

        [Fact]
        public void UploadRefusesAnExtensionNotAllowed()
        {
            Browser b = new Browser(site).Admin();
            string name = Name() + ".exe";
            // A disallowed extension must be refused with no Attach row written.
            Assert.Contains("文件类型错误", b.Upload(M + "Upload", "File", name, new byte[] { 1 }, "Submit", "上传"));
            Assert.Equal("0", Count("Attach", "FileName LIKE '%" + name + "'"));
        }

        private string SendTrackback(Browser b, string from, string to)
        {
            // Sends a ping from article "from" to this same site's Trackback.aspx for article
            // "to", so one request exercises both sending and receiving.
            return b.Post(M + "SendTrackback&ID=" + from, "TrackbackTBUrl", site.BaseUrl + "/Trackback.aspx?ArticleID=" + to, "TrackbackTitle", "标题",
                "TrackbackURL", site.BaseUrl + "/View.aspx?ID=" + from, "TrackbackBlogName", "博客", "TrackbackExcerpt", "摘要", "Submit", "发送引用");
        }

        [Fact]
        public void TrackbackToTheSitesOwnArticleIsStoredListedAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string cat = Category(b), from = Article(b, cat, "", Name()), to = Article(b, cat, "", Name());
            Assert.Contains("name=\"TrackbackTBUrl\"", b.Get(M + "SendTrackback&ID=" + from));
            Assert.Contains("发送 Trackback 成功。", SendTrackback(b, from, to));
            // The received ping is stored as a comment with Trackback = 1 and the blog name as
            // author.
            Assert.Equal("1", Count("Comment", "ArticleID = " + to + " AND Trackback = 1 AND Author = '博客'"));
            string id = site.Sql("SELECT ID FROM Trackback WHERE ArticleID = " + from + " AND Success = 1;");
            // Removing </font> lets one Contains span the status text and the checkbox that
            // follows it.
            Assert.Contains("发送成功 <input type=\"checkbox\" name=\"SelectBox\" value=\"" + id + "\"", b.Get(M + "Trackback").Replace("</font>", ""));
            Assert.Contains("删除 Trackback 成功", b.Post(M + "Trackback", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Trackback", "ID = " + id));
        }

        [Fact]
        public void RefusedTrackbackShowsTheMessageAndIsListedAsFailed()
        {
            Browser b = new Browser(site).Admin();
            string cat = Category(b), from = Article(b, cat, "", Name()), to = Article(b, cat, "", Name());
            // With TBSwitch at 0 the receiving side refuses. The finally restores it even if the
            // assertion fails, so later trackback tests still get through.
            site.Sql("UPDATE Setting SET TBSwitch = 0;");
            try
            {
                Assert.Contains("抱歉，暂不接收 Trackback 信息。", SendTrackback(b, from, to));
            }
            finally
            {
                site.Sql("UPDATE Setting SET TBSwitch = 1;");
            }
            // A refused send is still logged, with Success = 0, and no comment is created on the
            // target.
            string id = site.Sql("SELECT ID FROM Trackback WHERE ArticleID = " + from + " AND Success = 0;");
            Assert.Contains("发送失败 <input type=\"checkbox\" name=\"SelectBox\" value=\"" + id + "\"", b.Get(M + "Trackback").Replace("</font>", ""));
            Assert.Equal("0", Count("Comment", "ArticleID = " + to));
        }

        [Fact]
        public void PageIsWrittenEditedHiddenAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string label = Name();
            Assert.Contains("提交页成功", b.Post(M + "PagePost", "PageCaption", label, "PageLabel", label, "PageContent", "<p>内容" + label + "</p>", "PageSorting", "1", "PageNavSwitch", "1", "PageSwitch", "1", "Submit", "确认提交"));
            string id = site.Sql("SELECT ID FROM Page WHERE Label = '" + label + "';");
            // A fresh Browser is not logged in, so this is the public view.
            string view = new Browser(site).Get("/Page/" + label + ".aspx");
            Assert.Contains("<p>内容" + label + "</p>", view);
            // The link must appear before the Main div, which with NavSwitch 1 is the site
            // navigation.
            Assert.Contains("Page/" + label + ".aspx\"", view.Substring(0, view.IndexOf("<div id=\"Main\"") + 1));
            Assert.Contains("value=\"" + label + "\"", b.Get(M + "PagePost&ID=" + id));
            Assert.Contains("提交页成功", b.Post(M + "PagePost&ID=" + id, "PageCaption", label + "x", "PageLabel", label, "PageContent", "<p>改" + label + "</p>", "PageSorting", "2", "PageNavSwitch", "0", "PageSwitch", "0", "Submit", "确认提交"));
            Assert.Equal(label + "x|<p>改" + label + "</p>|2|0|0", site.Sql("SELECT Caption, Content, Sorting, NavSwitch, Switch FROM Page WHERE ID = " + id + ";"));
            // With Switch 0, the public URL no longer shows the edited content.
            Assert.DoesNotContain("改" + label, new Browser(site).Get("/Page/" + label + ".aspx"));
            // The list shows the closed state, the sorting value 2 and then the caption.
            Assert.Contains("关闭</font> 2. " + label + "x", b.Get(M + "Page"));
            Assert.Contains("删除页成功", b.Post(M + "Page", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Page", "ID = " + id));
        }

        [Fact]
        public void CategoryIsAddedRenamedReorderedAndDeletedWithItsArticles()
        {
            Browser b = new Browser(site).Admin();
            string id = Category(b), name = Name();
            Assert.Contains("name=\"CategoryID\" value=\"" + id + "\"", b.Get(M + "Category"));
            // Posting the batch form with the existing CategoryID edits that row instead of adding
            // one.
            Assert.Contains("设置分类资料完毕", b.Post(M + "Category", "CategoryID", id, "CategorySorting", "7", "CategoryCaption", name, "CategoryLabel", name, "Submit", "批量提交"));
            Assert.Equal(name + "|" + name + "|7", site.Sql("SELECT Caption, Label, Sorting FROM Category WHERE ID = " + id + ";"));
            string article = Article(b, id, "", Name());
            site.Sql("INSERT INTO Comment (ArticleID, Content) VALUES (" + article + ", 'x');");
            Assert.Contains("删除所选分类成功", b.Post(M + "Category", "SelectBox", id, "Delete", "删除所选"));
            // Deleting a category removes its articles and their comments as well.
            Assert.Equal("0|0|0", site.Sql("SELECT (SELECT COUNT(*) FROM Category WHERE ID = " + id + "), (SELECT COUNT(*) FROM Article WHERE ID = " + article + "), (SELECT COUNT(*) FROM Comment WHERE ArticleID = " + article + ");"));
        }

        [Fact]
        public void CategoryBatchSavesEachRowAsPosted()
        {
            Browser b = new Browser(site).Admin();
            string one = Category(b), two = Category(b), name = Name();
            // Two rows are posted as repeated field groups, paired by position. The caption "甲, 乙"
            // must survive whole, so a comma inside a value does not split it.
            Assert.Contains("设置分类资料完毕", b.Post(M + "Category", "CategoryID", one, "CategorySorting", "3", "CategoryCaption", "甲, 乙" + name, "CategoryLabel", "a" + name,
                "CategoryID", two, "CategorySorting", "4", "CategoryCaption", "丙" + name, "CategoryLabel", "b" + name, "Submit", "批量提交"));
            Assert.Equal("甲, 乙" + name + "|a" + name + "|3\n丙" + name + "|b" + name + "|4", site.Sql("SELECT Caption, Label, Sorting FROM Category WHERE ID IN (" + one + "," + two + ") ORDER BY ID;"));
            // An empty label is saved as empty rather than kept from before.
            Assert.Contains("设置分类资料完毕", b.Post(M + "Category", "CategoryID", one, "CategorySorting", "5", "CategoryCaption", "丁" + name, "CategoryLabel", "", "Submit", "批量提交"));
            Assert.Equal("丁" + name + "||5", site.Sql("SELECT Caption, Label, Sorting FROM Category WHERE ID = " + one + ";"));
        }

        [Fact]
        public void LotMoveMovesAllArticlesOfACategory()
        {
            Browser b = new Browser(site).Admin();
            string from = Category(b), to = Category(b);
            Article(b, from, "", Name());
            Article(b, from, "", Name());
            Assert.Contains("<option value=\"" + to + "\">", b.Get(M + "LotMove"));
            Assert.Contains("批量搬移文章成功", b.Post(M + "LotMove", "CategoryOldID", from, "CategoryNewID", to, "Submit", "批量搬移"));
            // After the move, the source count is 0 and both articles are in the target.
            Assert.Equal("0|2", site.Sql("SELECT (SELECT ArticleCount FROM Category WHERE ID = " + from + "), (SELECT COUNT(*) FROM Article WHERE Category = " + to + ");"));
            // Source 0 counts as no selection and gives the error message.
            Assert.Contains("您没有选择源分类或目标分类", b.Post(M + "LotMove", "CategoryOldID", "0", "CategoryNewID", to, "Submit", "批量搬移"));
        }

        [Fact]
        public void TagsAreAddedRenamedAndDeletedWithArticlesFollowing()
        {
            Browser b = new Browser(site).Admin();
            string t1 = Name(), t2 = Name(), t3 = Name(), renamed = Name();
            // A comma-separated TagName adds each tag separately.
            Assert.Contains("标签设置成功", b.Post(M + "Tag", "TagName", t1 + "," + t2, "Submit", "确认提交"));
            Assert.Equal("2", Count("Tag", "Name IN ('" + t1 + "','" + t2 + "')"));
            string article = Article(b, Category(b), t1 + "," + t2 + "," + t3, Name());
            Assert.Contains("value=\"" + t1 + "\"", b.Get(M + "Tag&Name=" + t1));
            // Renaming a tag rewrites it inside each article's Tag string in place.
            Assert.Contains("标签设置成功", b.Post(M + "Tag&Name=" + t1, "TagName", renamed, "Submit", "确认提交"));
            Assert.Equal(renamed + "," + t2 + "," + t3, site.Sql("SELECT Tag FROM Article WHERE ID = " + article + ";"));
            Assert.Contains("name=\"SelectBox\" value=\"" + t2 + "\"", b.Get(M + "Tag"));
            Assert.Contains("删除标签成功", b.Post(M + "Tag", "SelectBox", t2, "Delete", "删除所选"));
            Assert.Equal(renamed + "," + t3, site.Sql("SELECT Tag FROM Article WHERE ID = " + article + ";"));
            // The deleted tag row is gone, and the renamed tag still counts its one article.
            Assert.Equal("0|1", site.Sql("SELECT (SELECT COUNT(*) FROM Tag WHERE Name = '" + t2 + "'), (SELECT ArticleCount FROM Tag WHERE Name = '" + renamed + "');"));
        }

        [Fact]
        public void TagRenameAndDeleteTouchOnlyTheWholeItem()
        {
            Browser b = new Browser(site).Admin();
            // other contains t as a substring, comma holds a comma, and quote holds an apostrophe
            // stored as "&#39;" by HTMLEncode's rule.
            string t = Name(), other = "z" + t, c = Name(), renamed = Name(), comma = Name() + ",逗号", quote = Name() + "'s", stored = quote.Replace("'", "&#39;");
            string article = Article(b, Category(b), other + "," + c + "," + t, Name());
            Assert.Contains("标签设置成功", b.Post(M + "Tag&Name=" + t, "TagName", renamed, "Submit", "确认提交"));
            // Only the whole item t changes; the "z"-prefixed other keeps its text.
            Assert.Equal(other + "," + c + "," + renamed, site.Sql("SELECT Tag FROM Article WHERE ID = " + article + ";"));
            // Tag names in SelectBox are URL-escaped, and the delete must still match the whole
            // item.
            Assert.Contains("删除标签成功", b.Post(M + "Tag", "SelectBox", Uri.EscapeDataString(renamed), "Delete", "删除所选"));
            Assert.Equal(other + "," + c, site.Sql("SELECT Tag FROM Article WHERE ID = " + article + ";"));
            // Renaming to a name with a comma must still be accepted.
            Assert.Contains("标签设置成功", b.Post(M + "Tag&Name=" + c, "TagName", comma, "Submit", "确认提交"));
            Assert.Contains("标签设置成功", b.Post(M + "Tag", "TagName", quote, "Submit", "确认提交"));
            // The edit page for the apostrophe tag is addressed by its stored, encoded name.
            Assert.Contains("value=\"" + stored + "\"", b.Get(M + "Tag&Name=" + Uri.EscapeDataString(stored)));
            Assert.Contains("删除标签成功", b.Post(M + "Tag", "SelectBox", Uri.EscapeDataString(comma), "SelectBox", Uri.EscapeDataString(stored), "Delete", "删除所选"));
            // Both awkward names delete cleanly, leaving only other on the article and no Tag
            // rows.
            Assert.Equal(other + "|0", site.Sql("SELECT (SELECT Tag FROM Article WHERE ID = " + article + "), (SELECT COUNT(*) FROM Tag WHERE Name IN ('" + comma + "','" + stored + "'));"));
        }

        [Fact]
        public void CommentIsVerifiedUnverifiedRepliedAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string label = Name(), text = Name();
            string article = Article(b, Category(b), "", label);
            // Inserted directly so the verify, unverify and reply steps start from a known row.
            site.Sql("INSERT INTO Comment (ArticleID, Author, Content, Publish) VALUES (" + article + ", '访客', '" + text + "', '2020-01-01 00:00:00');");
            string id = site.Sql("SELECT ID FROM Comment WHERE Content = '" + text + "';");
            Assert.Contains("审核评论成功", b.Post(M + "Comment", "SelectBox", id, "VerifyOn", "审核评论"));
            Assert.Equal("1", site.Sql("SELECT Verify FROM Comment WHERE ID = " + id + ";"));
            Assert.Contains("取消审核评论成功", b.Post(M + "Comment", "SelectBox", id, "VerifyOff", "取消审核"));
            Assert.Equal("0", site.Sql("SELECT Verify FROM Comment WHERE ID = " + id + ";"));
            b.Post(M + "Comment", "SelectBox", id, "VerifyOn", "审核评论");
            // The reply page links to the article's public address by label.
            Assert.Contains("../Article/" + label + ".aspx", b.Get(M + "CommentReply&ID=" + id));
            Assert.Contains("提交评论回复成功", b.Post(M + "CommentReply&ID=" + id, "CommentReply", "<b>回" + text + "</b>", "Submit", "确认回复"));
            // Reply HTML must appear unencoded on the public article page.
            Assert.Contains("<b>回" + text + "</b>", new Browser(site).Get("/Article/" + label + ".aspx"));
            Assert.Contains("删除评论成功", b.Post(M + "Comment", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Comment", "ID = " + id));
        }

        [Fact]
        public void GuestBookEntryIsVerifiedUnverifiedRepliedAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string text = Name();
            site.Sql("INSERT INTO GuestBook (Author, Content, Publish) VALUES ('留客', '" + text + "', '2099-01-01 00:00:00');");
            string id = site.Sql("SELECT ID FROM GuestBook WHERE Content = '" + text + "';");
            Assert.Contains("审核留言成功", b.Post(M + "GuestBook", "SelectBox", id, "VerifyYes", "审核确认"));
            Assert.Equal("1", site.Sql("SELECT Verify FROM GuestBook WHERE ID = " + id + ";"));
            Assert.Contains("取消留言审核成功", b.Post(M + "GuestBook", "SelectBox", id, "VerifyNo", "取消审核"));
            Assert.Equal("0", site.Sql("SELECT Verify FROM GuestBook WHERE ID = " + id + ";"));
            b.Post(M + "GuestBook", "SelectBox", id, "VerifyYes", "审核确认");
            Assert.Contains("提交留言回复成功", b.Post(M + "GuestBookReply&ID=" + id, "GuestBookReply", "<i>回" + text + "</i>", "Submit", "确认回复"));
            // The reply must show, unencoded, on the public guest book.
            Assert.Contains("<i>回" + text + "</i>", new Browser(site).Get("/GuestBook.aspx"));
            Assert.Contains("删除留言成功", b.Post(M + "GuestBook", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("GuestBook", "ID = " + id));
        }

        [Fact]
        public void LinkIsAddedEditedFlaggedAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string name = Name(), url = "http://" + name + ".example/";
            Assert.Contains("友情链接设置成功", b.Post(M + "Fellow", "FellowCaption", name, "FellowURL", url, "FellowExplain", "说明", "FellowSorting", "1", "FellowPut", "0", "FellowIsSupport", "0", "Submit", "确认提交"));
            string id = site.Sql("SELECT ID FROM Fellow WHERE Caption = '" + name + "';");
            string page = new Browser(site).Get("/Fellow.aspx");
            // With Put 0, the link must appear in the main part of the page, before the Side div.
            Assert.Contains(url, page.Substring(0, page.IndexOf("<div id=\"Side\"")));
            Assert.Contains("value=\"" + url + "\"", b.Get(M + "Fellow&ID=" + id));
            Assert.Contains("友情链接设置成功", b.Post(M + "Fellow&ID=" + id, "FellowCaption", name + "x", "FellowURL", url, "FellowExplain", "说明", "FellowSorting", "1", "FellowPut", "1", "FellowIsSupport", "1", "Submit", "确认提交"));
            Assert.Equal(name + "x|1|1", site.Sql("SELECT Caption, Put, IsSupport FROM Fellow WHERE ID = " + id + ";"));
            page = new Browser(site).Get("/Fellow.aspx");
            // Put 1 with IsSupport 1 moves the link out of the main list and into the part from
            // the "支持" heading on.
            Assert.DoesNotContain(url, page.Substring(0, page.IndexOf("<div id=\"Side\"")));
            Assert.Contains(url, page.Substring(page.IndexOf("<h3>支持")));
            Assert.Contains("删除链接成功", b.Post(M + "Fellow", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Fellow", "ID = " + id));
        }

        [Fact]
        public void MembersAreAddedEditedDeletedAndOnlyEditorsLogIn()
        {
            Browser b = new Browser(site).Admin();
            string editor = Name(), reader = Name();
            Assert.Contains("成员增加成功", b.Post(M + "Member", "MemberUserName", editor, "MemberPassword", "pw1", "MemberGrade", "1", "Submit", "确认提交"));
            Assert.Contains("成员增加成功", b.Post(M + "Member", "MemberUserName", reader, "MemberPassword", "pw0", "MemberGrade", "0", "Submit", "确认提交"));
            string id = site.Sql("SELECT ID FROM Member WHERE UserName = '" + editor + "';");
            Assert.Contains("value=\"" + editor + "\"", b.Get(M + "Member&ID=" + id));
            // An empty password on edit keeps the old one, as the later login with pw1 shows.
            Assert.Contains("更新成员资料成功", b.Post(M + "Member&ID=" + id, "MemberUserName", editor + "x", "MemberPassword", "", "MemberGrade", "1", "Submit", "确认提交"));
            // A successful login answers with an Href script to Default.aspx.
            Assert.Contains("Href(\"Default.aspx\")", new Browser(site).Login(editor + "x", "pw1"));
            // A grade 0 member is refused the admin login.
            Assert.Contains("输入的信息不正确", new Browser(site).Login(reader, "pw0"));
            Assert.Contains("删除成员成功", b.Post(M + "Member", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Member", "ID = " + id));
        }

        [Fact]
        public void AttachmentIsListedMovedIntoAndOutOfTheAlbumAndDeleted()
        {
            Browser b = new Browser(site).Admin();
            string name = Name() + ".png";
            Assert.Contains("上传成功", b.Upload(M + "Upload", "File", name, new byte[] { 1, 2, 3 }, "Submit", "上传"));
            string id = site.Sql("SELECT ID FROM Attach WHERE FileName LIKE '%" + name + "';");
            string path = site.Sql("SELECT FilePath FROM Attach WHERE ID = " + id + ";");
            site.Sql("UPDATE Attach SET Publish = '2999-01-01 00:00:00' WHERE ID = " + id + ";");
            // The list shows that the file exists on disk beside its checkbox.
            Assert.Contains("文件存在</font> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + id + "\"", b.Get(M + "Attach"));
            Assert.Contains("移动相册文件成功", b.Post(M + "Attach", "SelectBox", id, "IsPhoto", "放入相册"));
            // Moving the file into the album makes it appear on the public photo page.
            Assert.Contains(path, new Browser(site).Get("/Photo.aspx"));
            Assert.Contains("移动相册文件成功", b.Post(M + "Attach", "SelectBox", id, "UnPhoto", "移出相册"));
            Assert.DoesNotContain(path, new Browser(site).Get("/Photo.aspx"));
            Assert.Contains("删除所选文件成功", b.Post(M + "Attach", "SelectBox", id, "Delete", "删除所选"));
            Assert.Equal("0", Count("Attach", "ID = " + id));
            // Deleting an attachment also removes its file from disk.
            Assert.False(File.Exists(site.WebRoot + path));
        }

        [Fact]
        public void DatabaseIsBackedUpAndRestoredByName()
        {
            Browser b = new Browser(site).Admin();
            string backup = Path.Combine(site.WebRoot, "App_Data", "Backup");
            // Existing backups are captured first, so the new one is found by difference; Single
            // asserts exactly one was made.
            string[] before = Directory.Exists(backup) ? Directory.GetFiles(backup, "*.bak", SearchOption.AllDirectories) : new string[0];
            Assert.Contains("数据库已成功备份", b.Get(M + "Database&Job=Backup"));
            string file = Directory.GetFiles(backup, "*.bak", SearchOption.AllDirectories).Except(before).Single();
            string name = Name();
            site.Sql("INSERT INTO Category (Caption) VALUES ('" + name + "');");
            // The name passed is relative to the Backup folder. Restoring drops the category
            // inserted after the backup.
            Assert.Contains("数据库恢复完毕", b.Get(M + "Database&Job=Reset&DatabaseName=" + Uri.EscapeDataString(file.Substring(backup.Length + 1))));
            Assert.Equal("0", Count("Category", "Caption = '" + name + "'"));
            // A restore removes the backup file it used.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void RecountStatisticsUpdatesTheCounts()
        {
            Browser b = new Browser(site).Admin();
            // Counters are set to impossible values so the recount must visibly change them.
            site.Sql("UPDATE Statistics SET ArticleCount = -5, CategoryCount = -5;");
            Assert.Contains("统计数量成功", b.Get(M + "Database&Job=ReStatistics"));
            // The concatenation builds the same "a|b" shape that Sql returns for two columns.
            Assert.Equal(site.Sql("SELECT (SELECT COUNT(*) FROM Article) || '|' || (SELECT COUNT(*) FROM Category);"), site.Sql("SELECT ArticleCount, CategoryCount FROM Statistics;"));
        }

        [Fact]
        public void RecountAttachmentsListsTheFilesOnDisk()
        {
            Browser b = new Browser(site).Admin();
            // A file placed on disk with no Attach row; the expected total counts every file one
            // folder deep under Attach.
            string dir = Path.Combine(site.WebRoot, "Attach", "190001"), name = Name() + ".txt";
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), "x");
            int files = Directory.GetDirectories(Path.Combine(site.WebRoot, "Attach")).Sum(d => Directory.GetFiles(d).Length);
            Assert.Contains("统计 " + files + " 份附件成功", b.Get(M + "Database&Job=LoopCountAttach"));
            // The recount registers the file, with its site-relative path built from folder and
            // name.
            Assert.Equal("/Attach/190001/" + name, site.Sql("SELECT FilePath FROM Attach WHERE FileName = '" + name + "';"));
        }

        [Fact]
        public void SqlRunsAndABadStatementShowsItsError()
        {
            Browser b = new Browser(site).Admin();
            string name = Name();
            Assert.Contains("执行成功", b.Post(M + "Database", "SQL", "INSERT INTO Category (Caption) VALUES ('" + name + "')", "Submit", "执行语句"));
            Assert.Equal("1", Count("Category", "Caption = '" + name + "'"));
            // A malformed statement must show an error and not the success text.
            string page = b.Post(M + "Database", "SQL", "SELEC nothing", "Submit", "执行语句");
            Assert.Contains("error", page);
            Assert.DoesNotContain("执行成功", page);
        }

        private string InstallTheme(Browser b)
        {
            // Builds a theme zip whose single top folder is the theme name, holding
            // MainPage.config, Sub/View_Page.config and Preview.png.
            string name = Name(), dir = Path.Combine(Path.GetTempPath(), Name()), zip = dir + ".theme";
            foreach (string file in new[] { "MainPage.config", "Sub/View_Page.config", "Preview.png" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name, file)));
                File.WriteAllText(Path.Combine(dir, name, file), "{Display}");
            }
            ZipFile.CreateFromDirectory(dir, zip);
            byte[] bytes = File.ReadAllBytes(zip);
            // The temp folder and zip are removed once the bytes are read, so only the upload
            // carries them.
            Directory.Delete(dir, true);
            File.Delete(zip);
            Assert.Contains("安装主题完毕", b.Upload(M + "ThemeInstall", "File", name + ".theme", bytes, "Submit", "安装"));
            return name;
        }

        [Fact]
        public void ThemeInstalledFromAZipAppearsInTheList()
        {
            Browser b = new Browser(site).Admin();
            string name = InstallTheme(b);
            // Installing keeps the zip's folder layout under Theme.
            Assert.True(File.Exists(Path.Combine(site.WebRoot, "Theme", name, "Sub", "View_Page.config")));
            Assert.Contains("<option value=\"" + name + "\">", b.Get(M + "Theme"));
        }

        [Fact]
        public void ThemeIsChosenAndItsFilesListedAndEdited()
        {
            Browser b = new Browser(site).Admin();
            string name = InstallTheme(b);
            try
            {
                // The selected theme is saved in Setting; the finally switches back to Default so
                // other tests render the usual theme.
                Assert.Contains("更新主题样式路径成功", b.Post(M + "Theme", "SettingTheme", name, "Submit", "更新主题"));
                Assert.Equal(name, site.Sql("SELECT Theme FROM Setting;"));
                string list = b.Get(M + "ThemeEdit");
                // .config files get an edit link, while the png is marked as not editable.
                Assert.Contains("<a href=\"?Action=ThemePost&amp;FileName=MainPage.config\">编辑</a></span>Theme/" + name + "/MainPage.config", list);
                Assert.Contains("不可编辑</font></span>Theme/" + name + "/Preview.png", list);
                Assert.Contains("Theme/" + name + "/Sub/View_Page.config", list);
                // Mode=2 with View_Page.config addresses the file under Sub, as the disk check
                // after saving confirms.
                Assert.Contains("{Display}</textarea>", b.Get(M + "ThemePost&FileName=View_Page.config&Mode=2"));
                Assert.Contains("更新主题文件代码完毕", b.Post(M + "ThemePost&FileName=View_Page.config&Mode=2", "ThemeCode", "<p>{Page.Content}</p>", "Submit", "提交保存"));
                Assert.Equal("<p>{Page.Content}</p>", File.ReadAllText(Path.Combine(site.WebRoot, "Theme", name, "Sub", "View_Page.config")));
            }
            finally
            {
                b.Post(M + "Theme", "SettingTheme", "Default", "Submit", "更新主题");
            }
            // Checked after the finally, so the Default theme is confirmed restored.
            Assert.Equal("Default", site.Sql("SELECT Theme FROM Setting;"));
        }
    }
}
