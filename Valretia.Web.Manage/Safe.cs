/*
 * Builds the HTML for the back-office operation log: a paged list of recorded actions, newest
 * first, with one button that empties the log table. After the delete, the clear action itself is
 * logged through Global.OperateMessage.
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
using Valretia.Base;

#endregion

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 安全控制页面
    /// </summary>
    public class Safe
    {
        public static string List()
        {
            string strText = "";
            strText += "<div id=\"ManageOperateLog\">\n";
            strText += "<h1>后台操作记录</h1>\n";

            // Clearing ignores any selection and deletes every row in the log table.
            if (Function.POST("Delete") != "")
            {
                strText += "<ul>\n";
                try
                {
                    Function.ExecuteNonQuery("DELETE FROM [" + Valretia.Base.Global.TableName_OperateLog + "]");
                    Global.OperateMessage("清除了所有已纪录的安全日志");
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>已删除所选的安全信息。</li>\n";
                }
                catch (Exception e)
                {
                    strText += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                }
                strText += "</ul>\n";
            }
            else
            {
                // A missing, unparsable or non-positive Page value resolves to 1.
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
                // With 20 rows per page, page 4 starts at offset 60.
                long intStart = (intPage - 1) * intPageSize;
                strText += "<form method=\"post\" action=\"\">\n";
                strText += "<ul>\n";
                // Rows are ordered by their Publish time rather than by ID.
                DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_OperateLog + "] ORDER BY [Publish] DESC", intStart, intPageSize, Valretia.Base.Global.TableName_OperateLog);
                foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_OperateLog].Rows)
                {
                    // Member, message, IP and URI are HTML-encoded before output; Publish is
                    // written in its default string form.
                    strText += "<li><span>" + dr["Publish"].ToString() + "</span>[" + HttpUtility.HtmlEncode(dr["Member"].ToString()) + "] " + HttpUtility.HtmlEncode(dr["Message"].ToString()) + " on <i>IP: " + HttpUtility.HtmlEncode(dr["IP"].ToString()) + " at " + HttpUtility.HtmlEncode(dr["URI"].ToString()) + "</i></li>\n";
                }
                ds.Dispose();
                strText += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Delete\" value=\"清空全部\" class=\"cssButton Submit\" /></li>\n";
                strText += "</ul>\n";
                strText += "</form>\n";
                // The pager counts every log row and links with Action=OperateLog, with the page
                // number filling {P}.
                strText += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_OperateLog + "]").ToString()), intPage, intPageSize, "?Action=OperateLog&amp;Page={P}") + "</div>\n";
            }
            strText += "</div>\n";
            return strText;
        }
    }
}
