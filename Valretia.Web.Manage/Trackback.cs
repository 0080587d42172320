/*
 * Builds the HTML fragment for the trackback management page and returns it as a string. When the
 * posted form carries a Delete field, it deletes the checked rows and reports the outcome.
 * Otherwise it lists one page of trackbacks, newest first, inside a form that posts back to the
 * same address. Each checkbox in that list carries a row ID under the name SelectBox, which the
 * delete branch reads back. Both branches share the wrapper div opened at the start and closed at
 * the end.
 */
using System;

namespace Valretia.Web.Manage
{
    /// <summary>
    ///  功能：实现引用通告管理
    /// </summary>
    public class Trackback
    {
        public static string Operate()
        {
            var sBody = "";

            sBody += "<div id=\"ManageTrackback\">" + "\n";
            sBody += "<h1>引用通告管理</h1>" + "\n";

            // A non-empty Delete value means the form's submit button was used, since the button's
            // own name is sent with the form.
            if (Base.Function.POST("Delete") != "")
            {
                sBody += "<ul>" + "\n";

                var sSelectBox = Base.Function.POST("SelectBox");

                if (sSelectBox != "")
                {
                    try
                    {
                        var sIDs = "";
                        // Each comma-separated entry is trimmed and parsed as a long, and entries
                        // that fail to parse are dropped, so "3, x,7" becomes "3,7".
                        foreach (var sID in sSelectBox.Split(','))
                        {
                            long lID;
                            if (long.TryParse(sID.Trim(), out lID))
                            {
                                sIDs += (sIDs == "" ? "" : ",") + lID;
                            }
                        }

                        Base.Function.ExecuteNonQuery("DELETE FROM [" + Base.Global.TableName_Trackback + "] WHERE [ID] IN (" + sIDs + ")");
                        Global.OperateMessage("成功删除了选中的引用通告");
                        sBody += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除 Trackback 成功。</li>" + "\n";
                    }
                    catch (Exception ex)
                    {
                        // An exception from any step of the delete shows its message in place of
                        // the success line, and no success message is recorded.
                        sBody += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>" + "\n";
                    }
                }
                else
                {
                    sBody += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>" + "\n";
                }

                sBody += "</ul>" + "\n";
            }
            else
            {
                long lPage = 0;
                // A parse failure falls back to page 1, and zero or negative pages are raised to
                // 1. With 20 rows per page, page 3 gives offset 40.
                try { lPage = Base.Function.Intval(Base.Function.GET("Page")); }
                catch { lPage = 1; }
                if (lPage < 1) { lPage = 1; }

                const long lPageSize = 20;
                long lOffset = (lPage - 1) * lPageSize;

                sBody += "<form method=\"post\" action=\"\">" + "\n";
                sBody += "<ul>" + "\n";

                var ds = Base.Function.GetDS("SELECT * FROM [" + Base.Global.TableName_Trackback + "] ORDER BY [Publish] DESC", lOffset, lPageSize, Base.Global.TableName_Trackback);
                foreach (System.Data.DataRow dr in ds.Tables[Base.Global.TableName_Trackback].Rows)
                {
                    // A Success value of 0 marks a failed send in red, and any other value marks a
                    // successful one in green.
                    sBody += "<li><span>" + (Base.Function.Intval(dr["Success"].ToString()) == 0 ? "<font style=\"color:red;\">发送失败</font>" : "<font style=\"color:green;\">发送成功</font>") + " <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"] + "\" /></span><a href=\"" + dr["SendURL"] + "\" target=\"_blank\">" + dr["SendURL"] + "</a> [" + dr["Publish"] + "]</li>" + "\n";
                }

                ds.Dispose();

                sBody += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /></li>" + "\n";

                sBody += "</ul>" + "\n";
                sBody += "</form>" + "\n";

                // The total row count, current page and page size go to GetPages with a link
                // template in which {P} marks the page number.
                sBody += "<div class=\"Pages\">" +
                         Base.Function.GetPages(
                             Base.Function.Intval(
                                 Base.Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Base.Global.TableName_Trackback + "]").ToString()), lPage,
                             lPageSize,
                             "?Action=Trackback&amp;Page={P}") + "</div>" + "\n";
            }

            sBody += "</div>" + "\n";

            return sBody;
        }
    }
}
