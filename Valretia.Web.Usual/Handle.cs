/*
 * Dispatches requests by the Action query value to private handlers and writes each handler's
 * string result to the response; an unmatched Action writes nothing. The two posting handlers read
 * form fields and store the poster's details in cookies. They then truncate the text, check it
 * against the comma-separated Filter setting and insert a row with HTML-encoded values and doubled
 * quotes. Finally they refresh statistics and return a rendered listing. The read handlers
 * delegate to Comment, GuestBook and Photo rendering. Each handler runs its database and rendering
 * work inside a catch that discards exceptions, so a failure yields an empty string.
 */
using Valretia.Base;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Data;

namespace Valretia.Web.Usual
{
    /// <summary>
    /// 请求处理类
    /// </summary>
    public class Handle
    {
        /// <summary>
        /// 根据请求显示结果
        /// </summary>
        public static void Display()
        {
            switch (Function.GET("Action"))
            {
                case "PasswordArticle":
                    HttpContext.Current.Response.Write(GetPasswordArticle());
                    break;
                case "AddComment":
                    HttpContext.Current.Response.Write(AddComment());
                    break;
                case "GetComment":
                    HttpContext.Current.Response.Write(GetComment());
                    break;
                case "AddGuestBook":
                    HttpContext.Current.Response.Write(AddGuestBook());
                    break;
                case "GetGuestBook":
                    HttpContext.Current.Response.Write(GetGuestBook());
                    break;
                case "GetPhoto":
                    HttpContext.Current.Response.Write(GetPhoto());
                    break;
                case "Vote":
                    HttpContext.Current.Response.Write(Vote());
                    break;
            }
        }

        /// <summary>
        /// 发表评论
        /// </summary>
        private static string AddComment()
        {
            string strResult = ""; //发表结果
            // With CommentSwitch at 0, nothing is read or stored and the result is empty.
            if (Function.Intval(Valretia.Base.Global.GetSetting("CommentSwitch")) != 0)  //判断是否允许发表评论
            {
                // The AutoVerifyComment value is written directly as the Verify column of the new
                // row.
                long lngAutoVerify = Function.Intval(Valretia.Base.Global.GetSetting("AutoVerifyComment")); //自动审核
                long lngArticleID = Function.Intval(Function.GET("ArticleID"));
                string strAuthor = Function.POST("CommentAuthor");
                string strMail = Function.POST("CommentMail");
                string strWebsite = Function.POST("CommentWebsite");
                if (!Regex.IsMatch(strWebsite, "^(http|https|ftp|file)://(.*)$", RegexOptions.IgnoreCase))
                {
                    strWebsite = "http://" + strWebsite;
                }
                string strContent = Function.POST("CommentContent");
                // The cookies are written before validation, so author, mail and URL are
                // remembered even when the post is rejected.
                Function.CookieSet("GuestAuthor", Function.HTMLEncode(strAuthor), 365);
                Function.CookieSet("GuestMail", Function.HTMLEncode(strMail), 365);
                Function.CookieSet("GuestURL", Function.HTMLEncode(strWebsite), 365);
                // Author, mail and content must all be non-empty; the website may be blank.
                if (strAuthor != "" && strMail != "" && strContent != "")
                {
                    try
                    {
                        // Inserts only for an existing article ID; an unknown or 0 ID returns an
                        // empty string.
                        if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [ID] = " + lngArticleID).ToString()) > 0)
                        {
                            string strFilter = Valretia.Base.Global.GetSetting("Filter"); //过滤字符
                            // Truncation comes before filtering and encoding: a 250-character
                            // comment keeps its first 200 characters plus "...", so 203 characters
                            // are checked and stored.
                            if (strContent.Length > 200)  //评论限长 200 字符
                            {
                                strContent = strContent.Remove(200) + "...";
                            }
                            bool isFilter = false;  //判断是否包含非法字符
                            if (strFilter != "")
                            {
                                string[] arrFilter = strFilter.Split(',');
                                if (arrFilter.Length > 0)
                                {
                                    foreach (string strFilterItem in arrFilter)
                                    {
                                        // StartsWith covers a match at index 0, which IndexOf > 0
                                        // misses, so together they catch the word anywhere. Empty
                                        // items from doubled or trailing commas are skipped.
                                        if (strFilterItem != "" && (strContent.StartsWith(strFilterItem) || strContent.IndexOf(strFilterItem) > 0))
                                        {
                                            isFilter = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // A filtered comment is dropped silently, and the method returns an
                            // empty string.
                            if (!isFilter)
                            {
                                // Each text value is HTML-encoded and then has single quotes
                                // doubled to sit inside an SQL string literal; ArticleID and
                                // Verify go in unquoted as numbers.
                                Function.ExecuteNonQuery(
                                    "INSERT INTO [" + Valretia.Base.Global.TableName_Comment + "] ([ArticleID],[Author],[Mail],[URL],[Content],[Publish],[Verify]) VALUES (" +
                                    lngArticleID + ",'" + Function.HTMLEncode(strAuthor).Replace("'", "''") +
                                    "','" + Function.HTMLEncode(strMail).Replace("'", "''") +
                                    "','" + Function.HTMLEncode(strWebsite).Replace("'", "''") +
                                    "','" + Function.HTMLEncode(strContent).Replace("'", "''") + "','" + Function.GetNow() + "'," + lngAutoVerify + ")"
                                );
                                // Statistics are recalculated after the insert. The reply is page
                                // 1 of this article's comment list.
                                Valretia.Base.Global.ReStatistics(false);
                                strResult = strResult + Comment.List(lngArticleID, 1);
                            }
                        }
                    }
                    catch
                    {
                        ;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// 获得某文章的评论列表
        /// </summary>
        private static string GetComment()
        {
            string strResult = "";
            long lngArticleID = Function.Intval(Function.GET("ArticleID"));
            // The page number is passed on as converted; no lower bound is applied here.
            long lngPage = Function.Intval(Function.GET("Page"));
            // An ArticleID of 0 returns an empty string without any query.
            if (lngArticleID != 0)
            {
                try
                {
                    strResult = strResult + Comment.List(lngArticleID, lngPage);
                }
                catch
                {
                    ;
                }
            }
            return strResult;
        }

        /// <summary>
        /// 发表留言
        /// </summary>
        private static string AddGuestBook()
        {
            string strResult = ""; //发表结果
            // Guest book posting is switched by the same CommentSwitch as comments, but uses its
            // own AutoVerifyGuestBook value for Verify.
            if (Function.Intval(Valretia.Base.Global.GetSetting("CommentSwitch")) != 0)  //判断是否允许发表评论
            {
                long lngAutoVerify = Function.Intval(Valretia.Base.Global.GetSetting("AutoVerifyGuestBook")); //自动审核
                string strAuthor = Function.POST("GuestBookAuthor");
                string strMail = Function.POST("GuestBookMail");
                string strWebsite = Function.POST("GuestBookWebsite");
                if (!Regex.IsMatch(strWebsite, "^(http|https|ftp|file)://(.*)$", RegexOptions.IgnoreCase))
                {
                    strWebsite = "http://" + strWebsite;
                }
                string strContent = Function.POST("GuestBookContent");
                Function.CookieSet("GuestAuthor", Function.HTMLEncode(strAuthor), 365);
                Function.CookieSet("GuestMail", Function.HTMLEncode(strMail), 365);
                Function.CookieSet("GuestURL", Function.HTMLEncode(strWebsite), 365);
                // Unlike AddComment, no article check is made; only the three required fields and
                // the filter decide whether the row is inserted.
                if (strAuthor != "" && strMail != "" && strContent != "")
                {
                    try
                    {
                        string strFilter = Valretia.Base.Global.GetSetting("Filter"); //过滤字符
                        // The limit is 500 here against 200 for comments; 600 characters become
                        // the first 500 plus "...".
                        if (strContent.Length > 500)  //留言限长 500 字符
                        {
                            strContent = strContent.Remove(500) + "...";
                        }
                        bool isFilter = false;  //判断是否包含非法字符
                        if (strFilter != "")
                        {
                            string[] arrFilter = strFilter.Split(',');
                            if (arrFilter.Length > 0)
                            {
                                foreach (string strFilterItem in arrFilter)
                                {
                                    if (strFilterItem != "" && (strContent.StartsWith(strFilterItem) || strContent.IndexOf(strFilterItem) > 0))
                                    {
                                        isFilter = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!isFilter)
                        {
                            Function.ExecuteNonQuery(
                                "INSERT INTO [" + Valretia.Base.Global.TableName_GuestBook + "] ([Author],[Mail],[URL],[Content],[Publish],[Verify]) VALUES ('" +
                                Function.HTMLEncode(strAuthor).Replace("'", "''") + "','" + Function.HTMLEncode(strMail).Replace("'", "''") + "','" + Function.HTMLEncode(strWebsite).Replace("'", "''") +
                                "','" + Function.HTMLEncode(strContent).Replace("'", "''") + "','" + Function.GetNow() + "'," + lngAutoVerify + ")"
                            );
                            Valretia.Base.Global.ReStatistics(false);
                            // After a successful insert, page 1 of the guest book is returned.
                            strResult = strResult + GuestBook.Display(1);
                        }
                    }
                    catch
                    {
                        ;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// 获得留言列表
        /// </summary>
        private static string GetGuestBook()
        {
            string strResult = "";
            // The page goes straight to GuestBook.Display; an exception there yields empty output.
            long lngPage = Function.Intval(Function.GET("Page"));
            try
            {
                strResult = strResult + GuestBook.Display(lngPage);
            }
            catch
            {
                ;
            }
            return strResult;
        }

        /// <summary>
        /// 获得相册
        /// </summary>
        private static string GetPhoto()
        {
            string strResult = "";
            long lngPage = Function.Intval(Function.GET("Page"));
            try
            {
                // Same pattern as the guest book: the converted page goes to Photo.List, and
                // failures return an empty string.
                strResult = strResult + Photo.List(lngPage);
            }
            catch
            {
                ;
            }
            return strResult;
        }

        /// <summary>
        /// 赞文投票
        /// </summary>
        private static string Vote()
        {
            string strResult = "";
            long lngArticleID = Function.Intval(Function.GET("ArticleID"));
            // An ArticleID of 0 does nothing and returns an empty string.
            if (lngArticleID != 0)
            {
                try
                {
                    // The increment and the read-back are two statements; the returned text is the
                    // Vote value read after the update, so 7 becomes 8 and "8" is written.
                    Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Article + "] SET [Vote] = [Vote] + 1 WHERE [ID] = " + lngArticleID);
                    strResult = strResult + Function.GetField(Valretia.Base.Global.TableName_Article, "Vote", "[ID] = " + lngArticleID);
                }
                catch
                {
                    ;
                }
            }
            return strResult;
        }

        /// <summary>
        /// 获得加密文章
        /// </summary>
        private static string GetPasswordArticle()
        {
            string strResult = "";
            long lngArticleID = Function.Intval(Function.GET("ArticleID"));
            // A non-zero IsContent selects the full Content; otherwise the Explain summary is
            // returned.
            long lngIsContent = Function.Intval(Function.POST("IsContent"));
            string strPassword = Function.POST("Password");
            try
            {
                string strExplain = string.Empty; //说明 or 内容
                // A row matches only when the article's Password is non-empty and equals the
                // HTML-encoded submitted password; a wrong password gives no rows and an empty
                // reply.
                DataSet objDS = Function.GetDS(
                    "SELECT * FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Password] <> '' AND [Password] = '" + Function.HTMLEncode(strPassword).Replace("'", "''") + "' AND [ID] = " + lngArticleID,
                    0, 1, Valretia.Base.Global.TableName_Article
                );
                // Rows are read from the table named after the article table, the same name passed
                // to GetDS.
                foreach (DataRow objDR in objDS.Tables[Valretia.Base.Global.TableName_Article].Rows)
                {
                    // The Sys_CutLine marker is removed from Content, so the full text comes back
                    // without it.
                    strExplain = lngIsContent != 0 ? objDR["Content"].ToString().Replace(Valretia.Base.Global.Sys_CutLine, "") : objDR["Explain"].ToString();
                }
                strResult = strResult + strExplain;
                objDS.Dispose();
            }
            catch
            {
                ;
            }
            return strResult;
        }
    }
}
