/*
 * Builds an RSS 2.0 XML document as one string and writes it to the current HTTP response. Display
 * reads the Action query value: "Comment" selects the comment feed, and any other value selects
 * the article feed. Both paths set the text/xml content type before the single write. Each feed
 * writes a channel header from site settings and fetches rows newest first through Function.GetDS,
 * passing the RSSNum setting. It then appends one item per row, calling Function.GetField once per
 * item for a category name or article title.
 */
using Valretia.Base;
using System;
using System.Web;
using System.Data;

namespace Valretia.Web.Usual
{
    /// <summary>
    /// RSS2.0 Feed 处理类
    /// </summary>
    public class Feed
    {
        /// <summary>
        /// 输出 RSS 聚合内容
        /// </summary>
        public static void Display()
        {
            string str = "";
            // Any Action other than "Comment", including an absent one, falls to the default
            // branch and yields the article feed.
            switch (Function.GET("Action"))
            {
                case "Comment":
                    str = str + CommentRSS();
                    HttpContext.Current.Response.ContentType = "text/xml";
                    break;
                default:
                    str = str + ArticleRSS();
                    HttpContext.Current.Response.ContentType = "text/xml";
                    break;
            }
            HttpContext.Current.Response.Write(str);
        }

        /// <summary>
        /// 返回文章 RSS 内容
        /// </summary>
        private static string ArticleRSS()
        {
            string str = ""; //RSS 读取结果
            // A Category that converts to 0 or less drops the category condition, so all open
            // articles are listed; Category=5 adds " AND ([Category] = 5)".
            long lngCategory = Function.Intval(Function.GET("Category"));
            str += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
            str += "<rss version=\"2.0\">\n";
            str += "<channel>\n";
            str += "<title><![CDATA[" + Valretia.Base.Global.GetSetting("Caption") + "]]></title>\n";
            str += "<link>" + Valretia.Base.Global.GetSetting("URL") + "</link>\n";
            str += "<description><![CDATA[" + Valretia.Base.Global.GetSetting("Explain") + "]]></description>\n";
            // The "u" pattern with invariant culture gives a sortable form ending in Z that does
            // not depend on the server's culture.
            str += "<pubDate>" + DateTime.Now.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "</pubDate>\n";
            // Only rows with Closed = 0 are read; the result is taken from Tables[0] below.
            DataSet objDataSet = Function.GetDS(
                "SELECT * FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Closed] = 0" + (lngCategory > 0 ? " AND ([Category] = " + lngCategory + ")" : "") + " ORDER BY [Publish] DESC",
                0, Function.Intval(Valretia.Base.Global.GetSetting("RSSNum")), Valretia.Base.Global.TableName_Article
            );
            foreach (DataRow objDataRow in objDataSet.Tables[0].Rows)
            {
                str += "<item>\n";
                str += "<title><![CDATA[" + objDataRow["Caption"].ToString() + "]]></title>\n";
                // An article with a non-empty Label links to Article/{Label}.aspx under
                // ConfigAppPath, otherwise to View.aspx?ID={ID}; Label "hello" gives URL +
                // ConfigAppPath + "Article/hello.aspx".
                str += "<link>" + Valretia.Base.Global.GetSetting("URL") + Valretia.Base.Global.ConfigAppPath +
                    (objDataRow["Label"].ToString() != "" ? "Article/" + objDataRow["Label"].ToString() + ".aspx" : "View.aspx?ID=" + objDataRow["ID"].ToString()) + "</link>\n";
                // The category caption is looked up per row from the category table by the row's
                // numeric Category value.
                str += "<category><![CDATA[" + Function.GetField(Valretia.Base.Global.TableName_Category, "Caption", "[ID]=" + Function.Intval(objDataRow["Category"].ToString())) + "]]></category>\n";
                str += "<author>" + objDataRow["Author"].ToString() + "</author>\n";
                str += "<pubDate>";
                // A Publish value that DateTime.Parse rejects does not abort the feed; that item
                // gets the current time instead.
                try
                {
                    str += DateTime.Parse(objDataRow["Publish"].ToString()).ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                catch
                {
                    str += DateTime.Now.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                str += "</pubDate>\n";
                str += "<description><![CDATA[" + objDataRow["Explain"].ToString() + "]]></description>\n";
                str += "</item>\n";
            }
            // Disposed once all rows are written, before the closing channel and rss tags are
            // appended.
            objDataSet.Dispose();
            str += "</channel>\n";
            str += "</rss>";
            return str;
        }

        /// <summary>
        /// 返回评论 RSS 内容
        /// </summary>
        private static string CommentRSS()
        {
            string str = "";
            // An ArticleID of 0 or less omits the WHERE clause, so the feed lists comments across
            // all articles.
            long lngArticleID = Function.Intval(Function.GET("ArticleID"));
            str += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
            str += "<rss version=\"2.0\">\n";
            str += "<channel>\n";
            str += "<title><![CDATA[" + Valretia.Base.Global.GetSetting("Caption") + "]]></title>\n";
            str += "<link>" + Valretia.Base.Global.GetSetting("URL") + "</link>\n";
            str += "<description><![CDATA[" + Valretia.Base.Global.GetSetting("Explain") + "]]></description>\n";
            str += "<pubDate>" + DateTime.Now.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "</pubDate>\n";
            DataSet objDataSet = Function.GetDS(
                "SELECT * FROM [" + Valretia.Base.Global.TableName_Comment + "]" + (lngArticleID > 0 ? " WHERE [ArticleID] = " + lngArticleID : "") + " ORDER BY [Publish] DESC",
                0, Function.Intval(Valretia.Base.Global.GetSetting("RSSNum")), Valretia.Base.Global.TableName_Comment
            );
            foreach (DataRow objDataRow in objDataSet.Tables[0].Rows)
            {
                str += "<item>\n";
                // The item title is the parent article's caption, looked up per comment by its
                // ArticleID.
                str += "<title><![CDATA[" + Function.GetField(Valretia.Base.Global.TableName_Article, "Caption", "[ID]=" + objDataRow["ArticleID"].ToString()) + "]]></title>\n";
                // Links to the comment's anchor on the article page; article 12, comment 40 gives
                // URL + "/Article/12.aspx#Comment_40".
                str += "<link>" + Valretia.Base.Global.GetSetting("URL") + "/Article/" + objDataRow["ArticleID"].ToString() + ".aspx#Comment_" + objDataRow["ID"].ToString() + "</link>\n";
                // The category text comes from the article table's CategoryName column, not from
                // the category table.
                str += "<category><![CDATA[" + Function.GetField(Valretia.Base.Global.TableName_Article, "CategoryName", "[ID]=" + objDataRow["ArticleID"].ToString()) + "]]></category>\n";
                str += "<author>" + objDataRow["Author"].ToString() + "</author>\n";
                str += "<pubDate>";
                try
                {
                    str += DateTime.Parse(objDataRow["Publish"].ToString()).ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                catch
                {
                    str += DateTime.Now.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                str += "</pubDate>\n";
                str += "<description><![CDATA[" + objDataRow["Content"].ToString() + "]]></description>\n";
                str += "</item>\n";
            }
            objDataSet.Dispose();
            str += "</channel>\n";
            str += "</rss>";
            return str;
        }
    }
}
