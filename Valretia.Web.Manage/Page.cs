/*
 * Provides the admin screens for content pages as HTML fragments: Post adds or edits a single
 * page, and List shows and deletes pages. Post first loads the stored row and uses that row's ID,
 * not its argument, to choose between INSERT and UPDATE. It checks required fields and that
 * caption and label are unique, then writes the row and rebuilds statistics. Without a posted
 * Submit, it renders the editor form prefilled from the row. List deletes the checked rows when
 * Delete is posted, and otherwise renders a paged list with edit links to the PagePost action.
 */
using System;
using System.Data;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// Holds no state. Both methods read the current request through Function and build their
    /// markup from scratch on each call.
    /// </summary>
    public class Page
    {
        /// <summary>
        /// Builds the add-or-edit screen for the page with pageID. An ID that matches no row, such
        /// as 0, leaves every Back value at its default and gives a blank form that inserts on
        /// submit.
        /// </summary>
        public static string Post(long pageID)
        {
            string Result = "";

            Result += "<div id=\"ManagePagePost\">\n";
            Result += "<h1>内容页发布</h1>\n";

            // The stored row is read before anything else. BackID stays 0 when nothing matches,
            // and that value later selects INSERT over UPDATE.
            DataSet ds_Page = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Page + "] WHERE [ID] = " + pageID, 0, 1, Valretia.Base.Global.TableName_Page);
            long BackID = 0, BackSorting = 0, BackNavSwitch = 0, BackSwitch = 0;
            string BackCaption = "", BackLabel = "", BackContent = "";
            foreach (DataRow dr in ds_Page.Tables[Valretia.Base.Global.TableName_Page].Rows)
            {
                BackID = Function.Intval(dr["ID"].ToString());
                BackSorting = Function.Intval(dr["Sorting"].ToString());
                BackNavSwitch = Function.Intval(dr["NavSwitch"].ToString());
                BackSwitch = Function.Intval(dr["Switch"].ToString());
                BackCaption = dr["Caption"].ToString();
                BackLabel = dr["Label"].ToString();
                BackContent = dr["Content"].ToString();
            }
            ds_Page.Clear();
            ds_Page.Dispose();

            // Submit is the form's own button name, so its presence means the form below was
            // posted.
            if (Function.POST("Submit") != "")
            {
                Result += "<ul>\n";

                string Error = "";

                string PageCaption = Function.POST("PageCaption");
                string PageLabel = Function.POST("PageLabel");
                string PageContent = Function.POST("PageContent");
                long PageSorting = Function.Intval(Function.POST("PageSorting"));
                long PageNavSwitch = Function.Intval(Function.POST("PageNavSwitch"));
                long PageSwitch = Function.Intval(Function.POST("PageSwitch"));

                if (PageCaption == "")
                    Error += "<li><span>&nbsp;</span>页名称是必须的。</li>\n";
                if (PageLabel == "")
                    Error += "<li><span>&nbsp;</span>内地址标签是必须的。</li>\n";
                if (PageContent == "")
                    Error += "<li><span>&nbsp;</span>内容是必须的。</li>\n";

                // Caption and label must both be unique. The check compares the HTML-encoded
                // input, because values are stored encoded, and excludes the page itself when
                // editing. With BackID 5 the clause reads WHERE [ID] <> 5 AND [Caption] = ..., and
                // with BackID 0 it is just WHERE [Caption] = ....
                if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Page + "] WHERE" + (BackID == 0 ? "" : " [ID] <> " + BackID + " AND") + " [Caption] = '" + Function.HTMLEncode(PageCaption) + "'").ToString()) > 0)
                    Error += "页名称已经存在。\n";
                if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Page + "] WHERE" + (BackID == 0 ? "" : " [ID] <> " + BackID + " AND") + " [Label] = '" + Function.HTMLEncode(PageLabel) + "'").ToString()) > 0)
                    Error += "地址标签已经存在。\n";

                if (Error != "")
                {
                    Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                    Result += Error;
                }
                else
                {
                    try
                    {
                        // Caption and label are HTML-encoded. The content, which comes from the
                        // rich editor, goes through WYSIWYGEncode instead.
                        if (BackID == 0)
                        {
                            Function.ExecuteNonQuery
                            (
                                "INSERT INTO [" + Valretia.Base.Global.TableName_Page + "] ([Caption],[Label],[Content],[Sorting],[NavSwitch],[Switch]) VALUES ('" +
                                Function.HTMLEncode(PageCaption) + "','" +
                                Function.HTMLEncode(PageLabel) + "','" +
                                Function.WYSIWYGEncode(PageContent) + "'," +
                                PageSorting + "," +
                                PageNavSwitch + "," +
                                PageSwitch + ")"
                            );
                        }
                        else
                        {
                            Function.ExecuteNonQuery
                            (
                                "UPDATE [" + Valretia.Base.Global.TableName_Page + "] SET " +
                                "[Caption] = '" + Function.HTMLEncode(PageCaption) + "'," +
                                "[Label] = '" + Function.HTMLEncode(PageLabel) + "'," +
                                "[Content] = '" + Function.WYSIWYGEncode(PageContent) + "'," +
                                "[Sorting] = " + PageSorting + "," +
                                "[NavSwitch] = " + PageNavSwitch + "," +
                                "[Switch] = " + PageSwitch + " " +
                                "WHERE [ID] = " + BackID
                            );
                        }

                        // Saving a page rebuilds statistics with true, whereas the deletions in
                        // List and on the link screen pass false.
                        Valretia.Base.Global.ReStatistics(true);
                        Global.OperateMessage("提交了一条名为“" + Function.HTMLEncode(PageCaption) + "”的内容页");
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>提交页成功。</li>\n";
                    }
                    catch (Exception e)
                    {
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }

                Result += "</ul>\n";
            }

            else
            {
                Result += "<form method=\"post\">\n";
                Result += "<ul>\n";
                Result += "<li><span>页名称</span><input type=\"text\" name=\"PageCaption\" value=\"" + BackCaption + "\" size=\"30\" class=\"cssInput\" />内容页的标题</li>\n";
                Result += "<li><span>地址标签</span><input type=\"text\" name=\"PageLabel\" value=\"" + BackLabel + "\" size=\"50\" class=\"cssInput\" />英文、数字及“-”、“_”或“.”，首字符不可为数字</li>\n";
                // The stored content is HTML-encoded again before it is handed to the editor as
                // its initial value.
                Result += "<li><span>页内容</span>" + Function.GetEditor("PageContent", Function.HTMLEncode(BackContent), "", "400", "Default", false) + "</li>\n";
                // The upload frame is given the editor name and the state div id, which match the
                // PageContent editor and the PageUploadState div below.
                Result += "<li><span>附件上传</span><iframe src=\"Default.aspx?Action=Upload&amp;EditorID=PageContent&amp;StateID=PageUploadState\" frameborder=\"0\" height=\"30\"></iframe></li>\n";
                Result += "<li><div id=\"PageUploadState\"></div></li>\n";
                Result += "<li><span>排序</span><input type=\"text\" name=\"PageSorting\" value=\"" + BackSorting + "\" size=\"10\" class=\"cssInput\" />数字型，数字越小越靠前</li>\n";
                // Any non-zero stored flag selects the "yes" option, so values other than 0 and 1
                // still show as on.
                Result += "<li><span>导航显示</span><select name=\"PageNavSwitch\"><option value=\"0\"" + (BackNavSwitch == 0 ? " selected=\"selected\"" : "") + ">否</option><option value=\"1\"" + (BackNavSwitch != 0 ? " selected=\"selected\"" : "") + ">是</option></select>此项确定是否在导航上显示</li>\n";
                Result += "<li><span>页开关</span><input type=\"radio\" id=\"PageSwitch0\" name=\"PageSwitch\" value=\"0\"" + (BackSwitch == 0 ? " checked=\"checked\"" : "") + " /><label for=\"PageSwitch0\">关闭</label> <input type=\"radio\" id=\"PageSwitch1\" name=\"PageSwitch\" value=\"1\"" + (BackSwitch != 0 ? " checked=\"checked\"" : "") + " /><label for=\"PageSwitch1\">开启</label></li>\n";
                Result += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认提交\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                Result += "</ul>\n";
                Result += "</form>\n";
            }

            Result += "</div>\n";

            return Result;
        }

        /// <summary>
        /// Renders the content page list with checkbox deletion and paging, or performs the
        /// deletion when the Delete button was posted.
        /// </summary>
        public static string List()
        {
            string Result = "";

            Result += "<div id=\"ManagePage\">\n";
            Result += "<h1>内容页管理</h1>\n";

            if (Function.POST("Delete") != "")
            {
                Result += "<ul>\n";

                string SelectBox = Function.POST("SelectBox");

                if (SelectBox != "")
                {
                    try
                    {
                        string SelectIDs = "";
                        // Each checked value is trimmed and converted with Intval, so "2, 9"
                        // becomes the IN list "2,9".
                        foreach (string SelectItem in SelectBox.Split(','))
                            SelectIDs += (SelectIDs == "" ? "" : ",") + Function.Intval(SelectItem.Trim());

                        Function.ExecuteNonQuery("DELETE FROM [" + Valretia.Base.Global.TableName_Page + "] WHERE [ID] IN (" + SelectIDs + ")");

                        // This runs only when the DELETE succeeds; an exception skips it and shows
                        // the message instead.
                        Valretia.Base.Global.ReStatistics(false);
                        Global.OperateMessage("成功删除了选中内容页");
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除页成功。</li>\n";
                    }
                    catch (Exception e)
                    {
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }
                else
                {
                    Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }

                Result += "</ul>\n";
            }
            else
            {
                long PageNumber = 0;

                // A failure while reading Page falls back to page 1, and values below 1 are raised
                // to 1. For example, page 2 with 20 pages per screen starts at record 20.
                try
                {
                    PageNumber = Function.Intval(Function.GET("Page"));
                }
                catch
                {
                    PageNumber = 1;
                }

                if (PageNumber < 1)
                    PageNumber = 1;

                long PageSize = 20;

                long PageRecord = (PageNumber - 1) * PageSize;

                Result += "<form method=\"post\" action=\"\">\n";
                Result += "<ul>\n";

                // Closed pages (Switch 0) sort before open ones, then pages hidden from navigation
                // before navigation pages, and finally by ascending Sorting.
                DataSet ds_PageList = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Page + "] ORDER BY [Switch] ASC,[NavSwitch] ASC,[Sorting] ASC", PageRecord, PageSize, Valretia.Base.Global.TableName_Page);
                foreach (DataRow dr in ds_PageList.Tables[Valretia.Base.Global.TableName_Page].Rows)
                {
                    // Each edit link carries the row ID to the PagePost action, and the checkbox
                    // value carries the same ID for deletion.
                    Result += "<li><span><a href=\"?Action=PagePost&amp;ID=" + dr["ID"] + "\">编辑</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"] + "\" /></span>" + (Function.Intval(dr["Switch"].ToString()) != 0 ? "<font style=\"color:green;\">正常</font>" : "<font style=\"color:red;\">关闭</font>") + " " + dr["Sorting"] + ". " + (Function.Intval(dr["NavSwitch"].ToString()) != 0 ? "<font style=\"color:blue;\">导航页</font> " : "") + dr["Caption"] + "</li>\n";
                }
                ds_PageList.Dispose();

                Result += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /></li>\n";
                Result += "</ul>\n";
                Result += "</form>\n";

                // Paging uses the table's total row count, so the page links cover every page of
                // content pages.
                Result += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Page + "]").ToString()), PageNumber, PageSize, "?Action=Page&amp;Page={P}") + "</div>\n";
            }

            Result += "</div>\n";

            return Result;
        }
    }
}
