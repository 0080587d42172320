/*
 * Renders the friend-link administration page as an HTML fragment, picking a branch from which
 * posted button is present. A posted Delete removes the checked rows. A posted Submit inserts a
 * link when the ID query value is 0, or updates that row otherwise. With neither, it shows a paged
 * link list, an add-or-edit form prefilled from the row named by ID, and page navigation. Both
 * write paths call ReStatistics(false) and OperateMessage only after the SQL succeeds, and any
 * exception becomes a message line in the output.
 */
using System;
using System.Data;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 框架链接管理显示
    /// </summary>
    public class Fellow
    {
        /// <summary>
        /// 运行页面输出
        /// </summary>
        public static string Operate()
        {
            string Result = "";

            Result += "<div id=\"ManageFellow\">\n";
            Result += "<h1>链接管理</h1>\n";

            if (Function.POST("Delete") != "")
            {
                Result += "<ul>\n";

                // Checked boxes all share the name SelectBox, so this holds their ID values joined
                // by commas. An empty value means nothing was checked.
                string SelectBox = Function.POST("SelectBox");

                if (SelectBox != "")
                {
                    try
                    {
                        string SelectIDs = "";
                        // Each item is trimmed and converted with Intval before joining, so the IN
                        // list is built from numbers; posting "4, 7" yields "4,7". The comma
                        // separator is added only from the second item on.
                        foreach (string SelectItem in SelectBox.Split(','))
                            SelectIDs += (SelectIDs == "" ? "" : ",") + Function.Intval(SelectItem.Trim());

                        Function.ExecuteNonQuery("DELETE FROM [" + Valretia.Base.Global.TableName_Fellow + "] WHERE [ID] IN (" + SelectIDs + ")");

                        // Statistics are rebuilt only after the DELETE succeeds. If the DELETE
                        // throws, control jumps to the catch, and neither this call nor the log
                        // message runs.
                        Valretia.Base.Global.ReStatistics(false);
                        Global.OperateMessage("成功删除了选中链接");
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除链接成功。</li>\n";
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
                // ID comes from the query string, not the form. The form posts back to the same
                // URL, so an edit link's ID reaches this branch and turns the save into an UPDATE.
                long ID = Function.Intval(Function.GET("ID"));

                if (Function.POST("Submit") != "")
                {
                    Result += "<ul>\n";

                    string Error = "";

                    string FellowCaption = Function.POST("FellowCaption");
                    string FellowURL = Function.POST("FellowURL");
                    string FellowExplain = Function.POST("FellowExplain");
                    long FellowSorting = Function.Intval(Function.POST("FellowSorting"));
                    long FellowPut = Function.Intval(Function.POST("FellowPut"));
                    long FellowIsSupport = Function.Intval(Function.POST("FellowIsSupport"));

                    // Only caption and URL are required. The explanation may be empty, and the
                    // three numeric fields are not checked.
                    if (FellowCaption == "")
                        Error += "<li><span>&nbsp;</span>链接名称是必须的。</li>\n";

                    if (FellowURL == "")
                        Error += "<li><span>&nbsp;</span>链接地址是必须的。</li>\n";

                    if (Error != "")
                    {
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                        Result += Error;
                    }
                    else
                    {
                        try
                        {
                            // ID 0 means a new link. Text fields are HTML-encoded before they are
                            // stored, and the list below prints stored values as they are.
                            if (ID == 0)
                            {
                                Function.ExecuteNonQuery
                                (
                                    "INSERT INTO [" + Valretia.Base.Global.TableName_Fellow + "] ([Caption],[URL],[Explain],[Sorting],[Put],[IsSupport]) VALUES ('" +
                                    Function.HTMLEncode(FellowCaption) + "','" +
                                    Function.HTMLEncode(FellowURL) + "','" +
                                    Function.HTMLEncode(FellowExplain) + "'," +
                                    FellowSorting + "," +
                                    FellowPut + "," +
                                    FellowIsSupport + ")"
                                );
                            }
                            else
                            {
                                Function.ExecuteNonQuery
                                (
                                    "UPDATE [" + Valretia.Base.Global.TableName_Fellow + "] SET " +
                                    "[Caption] = '" + Function.HTMLEncode(FellowCaption) + "'," +
                                    "[URL] = '" + Function.HTMLEncode(FellowURL) + "'," +
                                    "[Explain] = '" + Function.HTMLEncode(FellowExplain) + "'," +
                                    "[Sorting] = " + FellowSorting + "," +
                                    "[Put] = " + FellowPut + "," +
                                    "[IsSupport] = " + FellowIsSupport + " " +
                                    "WHERE [ID] = " + ID
                                );
                            }

                            Valretia.Base.Global.ReStatistics(false);
                            Global.OperateMessage("成功更新了一条名为“" + Function.HTMLEncode(FellowCaption) + "”的友情链接");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>友情链接设置成功。</li>\n";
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
                    // These are the defaults for a blank add form. They stay empty or zero when ID
                    // is 0 or when no row matches it.
                    string FellowCaption = "", FellowURL = "", FellowExplain = "";
                    long FellowSorting = 0, FellowPut = 0, FellowIsSupport = 0;

                    if (ID != 0)
                    {
                        // Fetches at most one row, passing 0 and 1 in the positions where the list
                        // query passes its start record and page size.
                        DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Fellow + "] WHERE [ID] = " + ID, 0, 1, Valretia.Base.Global.TableName_Fellow);

                        foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Fellow].Rows)
                        {
                            FellowCaption = dr["Caption"].ToString();
                            FellowURL = dr["URL"].ToString();
                            FellowExplain = dr["Explain"].ToString();
                            FellowSorting = Function.Intval(dr["Sorting"].ToString());
                            FellowPut = Function.Intval(dr["Put"].ToString());
                            FellowIsSupport = Function.Intval(dr["IsSupport"].ToString());
                        }

                        ds.Clear();
                        ds.Dispose();
                    }

                    long PageNumber = 0;

                    // A failure while reading Page falls back to page 1, and any value below 1 is
                    // raised to 1 afterwards.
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

                    // This is the start record for the current page. For example, page 3 with 20
                    // links per page skips 40 rows and shows records 41 to 60.
                    long PageRecord = (PageNumber - 1) * PageSize;

                    // One form holds both the delete checkboxes and the edit fields. The Delete
                    // and Submit button names decide which branch handles the post.
                    Result += "<form method=\"post\" action=\"\">\n";
                    Result += "<ul>\n";

                    // Rows with larger Put values come first, so links marked as recommended (1)
                    // sort ahead of ordinary ones (0); within each group, links follow ascending
                    // Sorting.
                    DataSet ds_FellowList = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Fellow + "] ORDER BY [Put] DESC,[Sorting] ASC", PageRecord, PageSize, Valretia.Base.Global.TableName_Fellow);
                    foreach (DataRow dr in ds_FellowList.Tables[Valretia.Base.Global.TableName_Fellow].Rows)
                    {
                        Result += "<li><span><a href=\"?Action=Fellow&amp;ID=" + dr["ID"] + "#FellowPost\">编辑</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"] + "\" /></span>" + dr["Sorting"] + ". " + (Function.Intval(dr["Put"].ToString()) != 0 ? "<font style=\"color:red;\">推荐</font> " : "") + "<a href=\"" + dr["URL"] + "\" title=\"" + dr["Explain"] + "\" target=\"_blank\">" + dr["Caption"] + "</a> (" + dr["Explain"] + ")" + (Function.Intval(dr["IsSupport"].ToString()) != 0 ? " <font style=\"color:green;\">支持者</font>" : "") + "</li>\n";
                    }
                    ds_FellowList.Dispose();

                    Result += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /></li>\n";
                    Result += "</ul>\n";

                    Result += "<h1><a name=\"FellowPost\">链接增加或编辑</a></h1>\n";
                    Result += "<ul>\n";
                    Result += "<li><span>链接名称</span><input type=\"text\" name=\"FellowCaption\" value=\"" + FellowCaption + "\" size=\"20\" class=\"cssInput\" />链接的站点名或标题</li>\n";
                    Result += "<li><span>链接地址</span><input type=\"text\" name=\"FellowURL\" value=\"" + FellowURL + "\" size=\"30\" class=\"cssInput\" />合作站点的访问地址，需加协议</li>\n";
                    Result += "<li><span>说明</span><input type=\"text\" name=\"FellowExplain\" value=\"" + FellowExplain + "\" size=\"50\" class=\"cssInput\" />关于该站的简单说明</li>\n";
                    Result += "<li><span>排序</span><input type=\"text\" name=\"FellowSorting\" value=\"" + FellowSorting + "\" size=\"10\" class=\"cssInput\" />数字型，数字越小越靠前</li>\n";
                    // Any non-zero stored Put or IsSupport value selects the "yes" choice,
                    // matching how the list above marks those links.
                    Result += "<li><span>首页推荐</span><input type=\"radio\" id=\"FellowPut_Yes\" name=\"FellowPut\" value=\"1\"" + (FellowPut != 0 ? " checked=\"checked\"" : "") + " /><label for=\"FellowPut_Yes\">推荐</label> <input type=\"radio\" id=\"FellowPut_No\" name=\"FellowPut\" value=\"0\"" + (FellowPut == 0 ? " checked=\"checked\"" : "") + " /><label for=\"FellowPut_No\">一般</label></li>\n";
                    Result += "<li><span>支持链接</span><select name=\"FellowIsSupport\"><option value=\"0\"" + (FellowIsSupport == 0 ? " selected=\"selected\"" : "") + ">不是</option><option value=\"1\"" + (FellowIsSupport != 0 ? " selected=\"selected\"" : "") + ">是</option></select>支持链接是另外一种分类分支</li>\n";
                    Result += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认提交\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                    Result += "</ul>\n";
                    Result += "</form>\n";

                    // GetPages receives the total row count from COUNT(*), the current page, the
                    // page size, and a URL pattern containing {P}.
                    Result += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Fellow + "]").ToString()), PageNumber, PageSize, "?Action=Fellow&amp;Page={P}") + "</div>\n";
                }
            }

            Result += "</div>\n";

            return Result;
        }
    }
}
