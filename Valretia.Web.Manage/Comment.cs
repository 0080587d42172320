/*
 * Builds the HTML for the comment management screens as strings. It reads posted form fields and
 * query values through Function and writes changes with SQL built by string concatenation. List
 * either applies a bulk action (delete, mark verified, clear verified) to the checked rows or,
 * when no action button was posted, renders one page of comments with checkboxes and paging links.
 * Reply loads one comment joined to its article, then either stores the posted reply text or shows
 * an editor form. Both methods route checked IDs through SafeIDList and author links through
 * LinkURL, and each successful write is recorded with Global.OperateMessage.
 */
#region Using

using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using Valretia.Base;

#endregion

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 评论控制页面
    /// </summary>
    public class Comment
    {
        /// <summary>
        /// Returns the reply page for one comment. The form it renders has no action attribute, so
        /// it posts back to the same URL, and the Submit check below decides between saving and
        /// showing the form.
        /// </summary>
        public static string Reply(long CommentID)
        {
            string strText = "";
            strText += "<div id=\"ManageCommentReply\">\n";
            strText += "<h1>评论回复</h1>\n";
            // The join on ArticleID means a comment whose article row is gone returns no row,
            // which leaves every field below at its default. The call passes start 0 and count 1,
            // and the result is read back from the table named by TableName_Comment.
            DataSet ds = Function.GetDS("SELECT " + Valretia.Base.Global.TableName_Comment + ".ID AS ID, " + Valretia.Base.Global.TableName_Comment + ".ArticleID AS ArticleID, " + Valretia.Base.Global.TableName_Comment + ".Author AS Author, " + Valretia.Base.Global.TableName_Comment + ".Mail AS Mail, " + Valretia.Base.Global.TableName_Comment + ".URL AS URL, " + Valretia.Base.Global.TableName_Comment + ".Content AS Content, " + Valretia.Base.Global.TableName_Comment + ".Reply AS Reply, " + Valretia.Base.Global.TableName_Article + ".Label AS ArticleLabel, " + Valretia.Base.Global.TableName_Article + ".Caption AS ArticleCaption FROM [" + Valretia.Base.Global.TableName_Comment + "], [" + Valretia.Base.Global.TableName_Article + "] WHERE (" + Valretia.Base.Global.TableName_Comment + ".ArticleID = " + Valretia.Base.Global.TableName_Article + ".ID) AND (" + Valretia.Base.Global.TableName_Comment + ".ID = " + CommentID.ToString() + ")", 0, 1, Valretia.Base.Global.TableName_Comment);
            // These defaults are used when no row is returned. In that case CommentID2 stays 0,
            // and the later UPDATE keys on that value rather than on the CommentID argument.
            long CommentID2 = 0;
            string Author = "";
            string Mail = "";
            string URL = "";
            string Content = "";
            string Reply = "";
            long ArticleID = 0;
            string ArticleLabel = "";
            string ArticleCaption = "";
            // If more than one row came back, the last row's values would be the ones kept.
            foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Comment].Rows)
            {
                CommentID2 = Function.Intval(dr["ID"].ToString());
                Author = dr["Author"].ToString();
                Mail = dr["Mail"].ToString();
                URL = dr["URL"].ToString();
                Content = dr["Content"].ToString();
                Reply = dr["Reply"].ToString();
                ArticleID = Function.Intval(dr["ArticleID"].ToString());
                ArticleLabel = dr["ArticleLabel"].ToString();
                ArticleCaption = dr["ArticleCaption"].ToString();
            }
            ds.Dispose();
            // A non-empty Submit field means the editor form below was posted back; otherwise the
            // form is rendered.
            if (Function.POST("Submit") != "")
            {
                strText += "<ul>\n";
                string strCommentReply = Function.POST("CommentReply");
                try
                {
                    // The update keys on CommentID2, which was read from the database. The posted
                    // editor text passes through WYSIWYGEncode before it is placed between the
                    // quotes of the SQL string literal.
                    Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Comment + "] SET [Reply] = '" + Function.WYSIWYGEncode(strCommentReply) + "' WHERE [ID] = " + CommentID2.ToString());
                    Global.OperateMessage("更新了ID号为" + CommentID2.ToString() + "的评论回复");
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>提交评论回复成功。</li>\n";
                }
                catch (Exception e)
                {
                    // An exception from either the update or the log call is shown as its message
                    // in place of the success line. If logging fails after the update, the reply
                    // is already stored.
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                }
                strText += "</ul>\n";
            }
            else
            {
                strText += "<form method=\"post\">\n";
                strText += "<ul>\n";
                // The article link uses its Label as the file name when one is set and falls back
                // to the numeric ID. For example, an empty label with ArticleID 42 gives
                // ../Article/42.aspx.
                strText += "<li><span>相关文章</span><a href=\"../Article/" + (ArticleLabel != "" ? ArticleLabel : ArticleID.ToString()) + ".aspx\">" + ArticleCaption + "</a></li>\n";
                // The author name is HTML-encoded. It links to the author's site when that is an
                // http or https address, and otherwise to a mailto of their e-mail, as decided by
                // LinkURL.
                strText += "<li><span><a href=\"" + LinkURL(URL, Mail) + "\" target=\"_blank\">" + HttpUtility.HtmlEncode(Author) + "</a></span>" + Content + "</li>\n";
                // The stored reply is HTML-encoded and handed to GetEditor as the starting content
                // of the CommentReply field, whose name matches the POST read above.
                strText += "<li><span>回复内容</span>" + Function.GetEditor("CommentReply", Function.HTMLEncode(Reply), "", "200", "Default", false) + "</li>\n";
                strText += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认回复\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                strText += "</ul>\n";
                strText += "</form>\n";
            }
            strText += "</div>\n";
            return strText;
        }

        /// <summary>
        /// Returns the comment list page. Which branch runs depends on which submit button's name
        /// arrives in the post, tested in the order Delete, VerifyOn, VerifyOff.
        /// </summary>
        public static string List()
        {
            string strText = "";
            strText += "<div id=\"ManageComment\">\n";
            strText += "<h1>评论管理</h1>\n";
            if (Function.POST("Delete") != "")
            {
                strText += "<ul>\n";
                // SafeIDList splits the posted SelectBox value on commas and keeps only all-digit
                // items. For example, "3, 7,x" splits into "3", " 7" and "x", trims to "3", "7"
                // and "x", and returns "3,7".
                string IDList = SafeIDList(Function.POST("SelectBox"));
                // An empty result, whether nothing was checked or no item was numeric, skips the
                // query and shows the select-rows prompt instead.
                if (IDList != "")
                {
                    try
                    {
                        // At this point IDList holds only digits and commas, and it forms the IN
                        // list directly.
                        Function.ExecuteNonQuery("DELETE FROM [" + Valretia.Base.Global.TableName_Comment + "] WHERE [ID] IN (" + Function.HTMLEncode(IDList) + ")");
                        // Statistics are recomputed only after a delete; the two verify branches
                        // below do not call ReStatistics.
                        Valretia.Base.Global.ReStatistics(false);
                        Global.OperateMessage("成功删除了选中评论");
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除评论成功。</li>\n";
                    }
                    catch (Exception e)
                    {
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }
                else
                {
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }
                strText += "</ul>\n";
            }
            else if (Function.POST("VerifyOn") != "")
            {
                strText += "<ul>\n";
                string IDList = SafeIDList(Function.POST("SelectBox"));
                if (IDList != "")
                {
                    try
                    {
                        Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Comment + "] SET [Verify] = 1 WHERE [ID] IN (" + Function.HTMLEncode(IDList) + ")");
                        Global.OperateMessage("成功审核了选中评论");
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>审核评论成功。</li>\n";
                    }
                    catch (Exception e)
                    {
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }
                else
                {
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要审核的行。</li>\n";
                }
                strText += "</ul>\n";
            }
            else if (Function.POST("VerifyOff") != "")
            {
                strText += "<ul>\n";
                string IDList = SafeIDList(Function.POST("SelectBox"));
                if (IDList != "")
                {
                    try
                    {
                        Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Comment + "] SET [Verify] = 0 WHERE [ID] IN (" + Function.HTMLEncode(IDList) + ")");
                        Global.OperateMessage("成功取消了选中评论的审核");
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>取消审核评论成功。</li>\n";
                    }
                    catch (Exception e)
                    {
                        strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }
                else
                {
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要取消审核的行。</li>\n";
                }
                strText += "</ul>\n";
            }
            else
            {
                // Page comes from the query string. A conversion that throws falls back to page 1,
                // and zero or negative values are clamped to 1 by the check below.
                long intPage = 0;
                try
                {
                    intPage = Function.Intval(Function.GET("Page"));
                }
                catch
                {
                    intPage = 1;
                }
                if (intPage < 1)
                {
                    intPage = 1;
                }
                long intPageSize = 20;
                // This is the offset of the first row on the page; for example, page 3 with 20 per
                // page starts at row 40.
                long intStart = (intPage - 1) * intPageSize;
                strText += "<form method=\"post\" action=\"\">\n";
                strText += "<ul>\n";
                // Newest comments come first by descending ID. The offset and page size are passed
                // to GetDS rather than written into the SQL.
                DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Comment + "] ORDER BY [ID] DESC", intStart, intPageSize, Valretia.Base.Global.TableName_Comment);
                foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Comment].Rows)
                {
                    // Each row links to the reply page, labelled green for editing when Reply has
                    // text and red for adding one when it is empty. The checkbox value is the row
                    // ID that SafeIDList later filters. Rows with a non-zero Trackback value get a
                    // blue marker, and rows with Verify 0 get a red one.
                    strText += "<li><span><a href=\"?Action=CommentReply&amp;ID=" + dr["ID"].ToString() + "\">" + (dr["Reply"] != null && dr["Reply"].ToString() != "" ? "<font style=\"color:green;\">编辑回复</font>" : "<font style=\"color:red;\">新增回复</font>") + "</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"] + "\" /></span>  " + dr["Content"].ToString() + " <i><a href=\"mailto:" + HttpUtility.HtmlEncode(dr["Mail"].ToString()) + "\" target=\"_blank\">" + HttpUtility.HtmlEncode(dr["Author"].ToString()) + "</a> on " + dr["Publish"].ToString() + "</i>" + (Function.Intval(dr["Trackback"].ToString()) != 0 ? " <font style=\"color:blue;\">引用通告</font>" : "") + (Function.Intval(dr["Verify"].ToString()) == 0 ? " <font style=\"color:red;\">没有审核</font>" : "") + "</li>\n";
                }
                ds.Dispose();
                // The 反选 button calls a page-side SelectAll script. Each submit button posts its
                // own name, which selects the matching branch at the top of List on the next
                // request.
                strText += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"VerifyOn\" value=\"审核评论\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"VerifyOff\" value=\"取消审核\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                strText += "</ul>\n";
                strText += "</form>\n";
                // The pager's total is counted over the whole table. GetPages receives a URL
                // template in which {P} marks where the page number goes.
                strText += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Comment + "]").ToString()), intPage, intPageSize, "?Action=Comment&amp;Page={P}") + "</div>\n";
            }
            strText += "</div>\n";
            return strText;
        }

        /// <summary>
        /// 链接地址：http/https 网址，否则使用邮件地址
        /// </summary>
        private static string LinkURL(string strURL, string strMail)
        {
            Uri uri;
            // Only an absolute URI with the http or https scheme is used as the link. Anything
            // else, including an empty or relative URL or another scheme, falls back to mailto
            // with the stored e-mail, which may itself be empty. Both results are HTML-encoded for
            // use inside the href attribute.
            if (!string.IsNullOrEmpty(strURL) && Uri.TryCreate(strURL, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return HttpUtility.HtmlEncode(strURL);
            }
            return HttpUtility.HtmlEncode("mailto:" + strMail);
        }

        /// <summary>
        /// 只保留数字ID
        /// </summary>
        private static string SafeIDList(string strList)
        {
            // Null input returns the empty string, which callers treat as nothing selected.
            string strResult = "";
            if (strList == null)
            {
                return strResult;
            }
            foreach (string strItem in strList.Split(','))
            {
                string strID = strItem.Trim();
                // Items must consist of one or more ASCII digits after trimming. Empty items from
                // doubled commas, signed numbers and numbers with inner spaces are dropped.
                if (Regex.IsMatch(strID, "^[0-9]+$"))
                {
                    // A comma is added only before the second and later kept items, so the result
                    // never has a leading or trailing comma.
                    strResult += (strResult != "" ? "," : "") + strID;
                }
            }
            return strResult;
        }
    }
}
