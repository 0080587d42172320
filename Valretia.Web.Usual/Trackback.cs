/*
 * Receives a Trackback ping and answers with a small XML response. Post checks the target article
 * and the posted title, excerpt, url and blog_name fields, and appends each failure message to one
 * string. It inserts a comment row marked as a trackback only when that string stays empty.
 * Display turns an empty result into error 0 with a success message, and any other text into error
 * 1 carrying that text.
 */
using Valretia.Base;
using System;
using System.Web;

namespace Valretia.Web.Usual
{
    /// <summary>
    /// Trackback 处理类
    /// </summary>
    public class Trackback
    {
        /// <summary>
        /// 显示结果
        /// </summary>
        public static void Display()
        {
            string str = "";
            string strPost = Post();
            HttpContext.Current.Response.ContentType = "text/xml";
            str = str + "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            str = str + "<response>\n";
            // The error flag and the message both depend only on whether Post returned an empty
            // string.
            str = str + "<error>" + ((strPost == "") ? "0" : "1") + "</error>\n";
            str = str + "<message>" + ((strPost == "") ? "发送 Trackback 成功！" : strPost) + "</message>\n";
            str = str + "</response>";
            HttpContext.Current.Response.Write(str);
        }

        /// <summary>
        /// 发送 Trackback 信息
        /// </summary>
        private static string Post()
        {
            string strResult = ""; //检测结果
            // With TBSwitch at 0, nothing is checked or stored, and the refusal text becomes the
            // error message.
            if (Function.Intval(Valretia.Base.Global.GetSetting("TBSwitch")) == 0)
            {
                strResult = strResult + "抱歉，暂不接收 Trackback 信息。";
            }
            else
            {
                // Trackbacks reuse the AutoVerifyComment setting for their Verify value.
                long lngAutoVerify = Function.Intval(Valretia.Base.Global.GetSetting("AutoVerifyComment")); //自动审核
                string strLabel = Function.GET("ArticleLabel");  //文章标签
                // ArticleLabel takes precedence: when given, the ID is looked up by Label and
                // ArticleID is ignored. The check below rejects a result of 0 or an ID that does
                // not exist.
                long lngArticleID = strLabel != "" ? Function.Intval(Function.GetField(Valretia.Base.Global.TableName_Article, "ID", "[Label] = '" + Function.HTMLEncode(strLabel).Replace("'", "''") + "'")) : Function.Intval(Function.GET("ArticleID")); //文章编号
                string strTitle = Function.POST("title"); //链接文章标题
                string strExcerpt = Function.POST("excerpt"); //摘要内容
                string strURL = Function.POST("url"); //永久链接地址
                string strBlogName = Function.POST("blog_name"); //博客名称
                // A missing title falls back to the URL, so the title is not validated on its own.
                if (strTitle == "")
                {
                    strTitle = strURL;
                }
                // The checks add up instead of returning early, so several messages can be joined
                // into one reply.
                if (lngArticleID == 0 || Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [ID] = " + lngArticleID).ToString()) < 1)
                {
                    strResult = strResult + "文章编号错误。";
                }
                if (strExcerpt == "")
                {
                    strResult = strResult + "摘要内容不可为空。";
                }
                if (strURL == "")
                {
                    strResult = strResult + "永久链接地址不可为空。";
                }
                if (strBlogName == "")
                {
                    strResult = strResult + "博客名称不可为空。";
                }
                #region 过滤
                string strFilter = Valretia.Base.Global.GetSetting("Filter"); //过滤字符
                if (strFilter != "")
                {
                    string strFilterResult = string.Empty;//过滤检测结果
                    string[] arrFilter = strFilter.Split(',');
                    foreach (string strFilterItem in arrFilter)
                    {
                        // Prefixing "." moves a match at the start of the excerpt to index 1, so
                        // IndexOf > 0 finds the item anywhere. An empty item matches at 0 and is
                        // ignored.
                        if (("." + strExcerpt).IndexOf(strFilterItem) > 0)
                        {
                            strFilterResult = "摘要中包含非法字符。";
                            if (strFilterResult != "")
                            {
                                break;
                            }
                        }
                    }
                    strResult = strResult + strFilterResult;
                }
                #endregion
                if (strResult == "")
                {
                    // The blog name is stored as Author, a fixed placeholder as Mail, and
                    // Trackback = 1 marks the row. An excerpt over 100 characters is cut to 100
                    // plus "..." (150 becomes 103), after the filter checked the full text.
                    Function.ExecuteNonQuery(
                        "INSERT INTO [" + Valretia.Base.Global.TableName_Comment + "] ([ArticleID],[Author],[Title],[Mail],[URL],[Content],[Trackback],[Publish],[Verify]) VALUES (" +
                        lngArticleID + ",'" + Function.HTMLEncode(strBlogName).Replace("'", "''") +
                        "','" + Function.HTMLEncode(strTitle).Replace("'", "''") +
                        "','none@domain.com','" + Function.HTMLEncode(strURL).Replace("'", "''") +
                        "','" + Function.HTMLEncode(strExcerpt.Length > 100 ? strExcerpt.Substring(0, 100) + "..." : strExcerpt).Replace("'", "''") + "',1,'" + Function.GetNow() + "'," + lngAutoVerify + ")"
                    );
                }
            }
            // An empty string tells Display that the ping succeeded.
            return strResult;
        }
    }
}
