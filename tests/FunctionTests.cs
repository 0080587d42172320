/*
 * Calls the paging, HTML-closing, cutting, number-reading, tag-replacing and random-label helpers
 * of Function with fixed inputs and compares their output. Only the trackback test needs the
 * running site: it posts to its Trackback page and checks the resulting comment row through
 * site.Sql.
 */
using System.Text.RegularExpressions;
using Valretia.Base;
using Xunit;

namespace Valretia.Tests
{
    /// <summary>The rules of Valretia.Base.Function that the pages rest on.</summary>
    [Collection("Site")]
    public class FunctionTests
    {
        private readonly SiteFixture site;
        public FunctionTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void GetPagesLinksEveryOtherPageAndMarksTheCurrentOne()
        {
            // 95 items at 10 a page make 10 pages: page 1 is a span rather than a link, pages 2 to
            // 10 are links with the number put in place of {P}, and no page 11 appears.
            string first = Function.GetPages(95, 1, 10, "/List_{P}.aspx");
            Assert.Contains("<span class=\"PageNow\">1</span>", first);
            Assert.Contains("href=\"/List_2.aspx\"", first);
            Assert.Contains("href=\"/List_10.aspx\"", first);
            Assert.DoesNotContain("href=\"/List_1.aspx\"", first);
            Assert.DoesNotContain("List_11", first);

            // On page 10 of 20, links reach down to page 1 and up to page 20.
            string middle = Function.GetPages(200, 10, 10, "/List_{P}.aspx");
            Assert.Contains("<span class=\"PageNow\">10</span>", middle);
            Assert.Contains("href=\"/List_1.aspx\"", middle);
            Assert.Contains("href=\"/List_9.aspx\"", middle);
            Assert.Contains("href=\"/List_11.aspx\"", middle);
            Assert.Contains("href=\"/List_20.aspx\"", middle);

            // The pattern may be a script call; 20 items fill exactly 2 pages, so there is no page
            // 3.
            string last = Function.GetPages(20, 2, 10, "javascript:GetPhoto({P})");
            Assert.Contains("<span class=\"PageNow\">2</span>", last);
            Assert.Contains("href=\"javascript:GetPhoto(1)\"", last);
            Assert.DoesNotContain("GetPhoto(3)", last);

            // 3 items fit on one page, which gets no links at all.
            string only = Function.GetPages(3, 1, 10, "/List_{P}.aspx");
            Assert.Contains("<span class=\"PageNow\">1</span>", only);
            Assert.DoesNotContain("href", only);
        }

        [Fact]
        public void HTMLMatchClosesWhatTheCutLeftOpen()
        {
            // Tags left open are closed innermost first; the self-closed br needs no closing tag,
            // and a tag cut off at the end is dropped.
            Assert.Equal("<div><p>one <b>two</b> three<br /></p></div>", Function.HTMLMatch("<div><p>one <b>two</b> three<br />"));
            Assert.Equal("<p><a href=\"x\">link</a></p>", Function.HTMLMatch("<p><a href=\"x\">link</a><img src=\"a"));
            Assert.Equal("<p>done</p>", Function.HTMLMatch("<p>done</p>"));
        }

        [Fact]
        public void StringCutCutsOnlyLongerText()
        {
            // Text no longer than the limit is unchanged ("短文" has 2 characters, "12345" exactly
            // 5); longer text keeps 5 characters and gains "..." only when the third argument is
            // true.
            Assert.Equal("短文", Function.StringCut("短文", 5, true));
            Assert.Equal("12345", Function.StringCut("12345", 5, true));
            Assert.Equal("12345...", Function.StringCut("1234567", 5, true));
            Assert.Equal("12345", Function.StringCut("1234567", 5, false));
        }

        [Fact]
        public void IntvalReadsTheLeadingNumber()
        {
            // An optional sign and the digits at the start are read after leading spaces; no
            // leading number, the empty string and null all give 0.
            Assert.Equal(42, Function.Intval("42"));
            Assert.Equal(-7, Function.Intval(" -7"));
            Assert.Equal(12, Function.Intval("12abc"));
            Assert.Equal(0, Function.Intval("abc"));
            Assert.Equal(0, Function.Intval(""));
            Assert.Equal(0, Function.Intval(null));
        }

        [Fact]
        public void LotReplaceFillsEachTagWithTheValueAtItsIndex()
        {
            // Each {name} becomes the value at the same index of the second array; unlisted tags
            // such as {Other} stay as written.
            Assert.Equal("<a href=\"/Article/x.aspx\">Title</a> {Other}",
                Function.LotReplace("<a href=\"/Article/{Article.Label}.aspx\">{Article.Caption}</a> {Other}",
                    new[] { "Article.Label", "Article.Caption" }, new[] { "x", "Title" }));
        }

        [Fact]
        public void RandomLabelPassesTheArticleLabelCheck()
        {
            string label = Function.GetRandomString(20);
            Assert.Equal(20, label.Length);
            Assert.Matches(new Regex("^[a-zA-Z](.+?)$"), label);
            Assert.Matches(new Regex("^[a-zA-Z0-9]+$"), label);
        }

        [Fact]
        public void SendTrackbackReadsTheReceiversAnswer()
        {
            site.Sql("INSERT INTO [Article] ([Category],[Caption],[Label],[Content],[Publish]) VALUES (1,'Trackback target','TrackbackTarget','x','2026-01-01 00:00:00');");
            string id = site.Sql("SELECT [ID] FROM [Article] WHERE [Label] = 'TrackbackTarget';");

            // Fields go in already form-encoded, so "Other+blog" arrives as "Other blog", the
            // author the comment row is found by. An answer starting "0|" means accepted.
            string sent = Function.SendTrackback(site.BaseUrl + "/Trackback.aspx?ArticleID=" + id, "http%3a%2f%2fexample.org%2fa", "Other+blog", "Title", "Excerpt");
            Assert.StartsWith("0|", sent);
            Assert.Equal("1", site.Sql("SELECT [Trackback] FROM [Comment] WHERE [ArticleID] = " + id + " AND [Author] = 'Other blog';"));

            // An unknown article ID gives "1|" with the receiver's message, and a request to port
            // 1 on the loopback address also gives a "1|" answer instead of an exception.
            string refused = Function.SendTrackback(site.BaseUrl + "/Trackback.aspx?ArticleID=999999", "http%3a%2f%2fexample.org%2fa", "Other+blog", "Title", "Excerpt");
            Assert.Equal("1|文章编号错误。", refused);
            Assert.StartsWith("1|", Function.SendTrackback("http://127.0.0.1:1/none", "u", "b", "t", "e"));
        }
    }
}
