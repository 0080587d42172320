/*
 * Builds the HTML for two category admin pages and returns it as one string, choosing a branch by
 * which submit button was posted. Operate has three branches: it applies a batch of updates,
 * deletes and one optional insert from the edited rows; or it deletes the checked categories
 * together with their articles and those articles' comments; or it renders a paged edit form whose
 * field names feed the other two branches. LotMove either moves every article from one category to
 * another and recounts both categories, or renders the two-select form it reads. Each write path
 * gathers its statements into one string, runs them with a single ExecuteNonQuery call and then
 * calls ReStatistics(false). Any exception is shown as its message in a list item instead of the
 * success line.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 分类表
    /// </summary>
    public class Category
    {
        /// <summary>
        /// 操作页面
        /// </summary>
        public static string Operate()
        {
            // Every branch appends to RetStr, and the closing div is added after the if-chain, so
            // each branch returns a fragment wrapped in the same ManageCategory div.
            string RetStr = "";

            RetStr += "<div id=\"ManageCategory\">\n";
            RetStr += "<h1>分类管理</h1>\n";

            // A non-empty Submit value means the batch button of the form rendered below was
            // pressed. Delete is tested only when Submit is empty.
            if (Function.POST("Submit") != "")
            {
                RetStr += "<ul>\n";

                try
                {
                    // Statements are only appended here and run together at the end, so an
                    // exception while building them means nothing is written.
                    string SQL = string.Empty;

                    // CategoryID is read only to test whether any rows were posted at all. The
                    // per-row values come from GetValues, which keeps one entry per input.
                    string CategoryID = Function.POST("CategoryID");

                    // The four fields arrive with one value per rendered row, taken apart as
                    // posted so that a comma in a caption stays in it; the i-th value of each
                    // belongs to the same category, so the row inputs must keep the same order.
                    if (CategoryID != "")
                    {
                        string[] CategoryIDList = HttpContext.Current.Request.Form.GetValues("CategoryID");
                        string[] CategorySortingList = HttpContext.Current.Request.Form.GetValues("CategorySorting");
                        string[] CategoryCaptionList = HttpContext.Current.Request.Form.GetValues("CategoryCaption");
                        string[] CategoryLabelList = HttpContext.Current.Request.Form.GetValues("CategoryLabel");

                        // The loop is bounded by the ID count and indexes the other three arrays
                        // with the same i. The rendered form emits exactly one of each input per
                        // row, which keeps the lengths equal.
                        for (int i = 0; i < CategoryIDList.Length; i++)
                        {
                            // Clearing a caption deletes that category instead of updating it. For
                            // example, emptying the caption of the row with ID 12 adds "DELETE ...
                            // WHERE [ID] = 12;" to the batch.
                            if (CategoryCaptionList[i] != "")
                            {
                                // A label that is not made only of letters, underscores and
                                // hyphens is stored as an empty string rather than rejected. For
                                // example, "news" is kept, but "news2" becomes "".
                                if (!Regex.IsMatch(CategoryLabelList[i], "^[a-zA-Z_-]+$")) CategoryLabelList[i] = string.Empty;

                                // Caption and label are HTML-encoded, and their single quotes are
                                // doubled for the SQL string literal. Sorting and ID go through
                                // Intval, so they are written as bare numbers.
                                SQL += "UPDATE [" + Valretia.Base.Global.TableName_Category + "] SET [Caption] = '" + Function.HTMLEncode(CategoryCaptionList[i]).Replace("'", "''") + "',[Label] = '" + Function.HTMLEncode(CategoryLabelList[i]).Replace("'", "''") + "',[Sorting] = " + Function.Intval(CategorySortingList[i]).ToString() + " WHERE [ID] = " + Function.Intval(CategoryIDList[i]).ToString() + ";";
                            }
                            else
                            {
                                SQL += "DELETE FROM [" + Valretia.Base.Global.TableName_Category + "] WHERE [ID] = " + Function.Intval(CategoryIDList[i]).ToString() + ";";
                            }
                        }
                    }

                    // The add row is handled independently of the edited rows. An empty add
                    // caption means no INSERT, so submitting only edits adds nothing.
                    string CategoryCaptionAdd = Function.POST("CategoryCaptionAdd");
                    string CategoryLabelAdd = Function.POST("CategoryLabelAdd");
                    long CategorySortingAdd = Function.Intval(Function.POST("CategorySortingAdd"));
                    if (CategoryCaptionAdd != "")
                    {
                        if (!Regex.IsMatch(CategoryLabelAdd, "^[a-zA-Z_-]+$")) CategoryLabelAdd = string.Empty;

                        SQL += "INSERT INTO [" + Valretia.Base.Global.TableName_Category + "] ([Caption],[Label],[Sorting]) VALUES ('" + Function.HTMLEncode(CategoryCaptionAdd).Replace("'", "''") + "','" + Function.HTMLEncode(CategoryLabelAdd).Replace("'", "''") + "'," + CategorySortingAdd.ToString() + ");";
                    }

                    // ReStatistics and the success message run only if the whole batch executed
                    // without an exception. Otherwise control jumps to the catch below.
                    Function.ExecuteNonQuery(SQL);

                    Valretia.Base.Global.ReStatistics(false);

                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>设置分类资料完毕。</li>\n";
                }
                catch (Exception e)
                {
                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                }

                RetStr += "</ul>\n";
            }
            else if (Function.POST("Delete") != "")
            {
                RetStr += "<ul>\n";

                // Only a comma-separated list of digits such as "15,16" passes the pattern.
                // Anything else, including no checked box, becomes "" and produces the "select
                // rows" message.
                string SelectBox = Function.POST("SelectBox");

                if (!Regex.IsMatch(SelectBox, "^[0-9]+(,[0-9]+)*$")) SelectBox = "";

                if (SelectBox != "")
                {
                    try
                    {
                        string SQL = "";

                        // The article IDs start with "0" so the IN list is never empty when the
                        // chosen categories have no articles, e.g. "0,15,16".
                        string ArticleIDList = "0";

                        // Comments are matched by ArticleID rather than by category, so the
                        // article IDs of the chosen categories must be gathered here, before the
                        // articles themselves are deleted.
                        System.Data.DataSet ds2 = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Category] IN (" + Function.HTMLEncode(SelectBox) + ")", Valretia.Base.Global.TableName_Article);

                        foreach (System.Data.DataRow dr in ds2.Tables[Valretia.Base.Global.TableName_Article].Rows)
                        {
                            ArticleIDList += "," + dr["ID"].ToString();
                        }

                        ds2.Dispose();

                        // The batch deletes comments first, then articles, then the categories
                        // themselves, so child rows go before the rows they point to.
                        SQL += "DELETE FROM [" + Valretia.Base.Global.TableName_Comment + "] WHERE [ArticleID] IN (" + ArticleIDList + ");";
                        SQL += "DELETE FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Category] IN (" + Function.HTMLEncode(SelectBox) + ");";
                        SQL += "DELETE FROM [" + Valretia.Base.Global.TableName_Category + "] WHERE [ID] IN (" + Function.HTMLEncode(SelectBox) + ");";

                        Function.ExecuteNonQuery(SQL);

                        Valretia.Base.Global.ReStatistics(false);

                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除所选分类成功，并以删除相关文章及下属评论。</li>\n";
                    }
                    catch (Exception e)
                    {
                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    }
                }
                else
                {
                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }

                RetStr += "</ul>\n";
            }
            else
            {
                long Page = 0;

                try
                {
                    // A Page value that throws falls back to 1, and the next check also lifts 0 or
                    // negative values to 1.
                    Page = Function.Intval(Function.GET("Page"));
                }
                catch
                {
                    Page = 1;
                }

                if (Page < 1)
                {
                    Page = 1;
                }

                long PageSize = 20;
                // For example, Page 3 gives PageStart (3-1)*20 = 40, so GetDS returns rows 41 to
                // 60 in Sorting order.
                long PageStart = (Page - 1) * PageSize;
                
                RetStr += "<form method=\"post\" action\"\">\n";
                RetStr += "<ul>\n";

                System.Data.DataSet ds2 = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Category + "] ORDER BY [Sorting] ASC", PageStart, PageSize, Valretia.Base.Global.TableName_Category);

                foreach (System.Data.DataRow dr in ds2.Tables[Valretia.Base.Global.TableName_Category].Rows)
                {
                    // Each row emits CategoryID, CategorySorting, CategoryCaption and
                    // CategoryLabel in the same order, which the Submit branch relies on when it
                    // pairs values by index. The checkbox carries the same ID for the Delete
                    // branch, and the count links to the article list filtered by this category.
                    RetStr += "<li><span><input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"].ToString() + "\" /> <input type=\"hidden\" name=\"CategoryID\" value=\"" + dr["ID"].ToString() + "\" /><input type=\"text\" name=\"CategorySorting\" value=\"" + dr["Sorting"].ToString() + "\" size=\"5\" class=\"cssInput\" /></span><input type=\"text\" name=\"CategoryCaption\" value=\"" + dr["Caption"].ToString() + "\" size=\"20\" class=\"cssInput\" /><input type=\"text\" name=\"CategoryLabel\" value=\"" + dr["Label"].ToString() + "\" size=\"20\" class=\"cssInput\" /> [共有 <a href=\"?Action=Article&amp;Category=" + dr["ID"].ToString() + "\">" + dr["ArticleCount"].ToString() + "</a> 篇文章]</li>\n";
                }

                ds2.Dispose();

                // These three field names are the ones the Submit branch reads for the optional
                // insert.
                RetStr += "<li><span>新增 <input type=\"text\" name=\"CategorySortingAdd\" size=\"5\" class=\"cssInput\" /></span><input type=\"text\" name=\"CategoryCaptionAdd\" size=\"20\" class=\"cssInput\" /><input type=\"text\" name=\"CategoryLabelAdd\" size=\"20\" class=\"cssInput\" /></li>\n";
                RetStr += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Submit\" value=\"批量提交\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                RetStr += "</ul>\n";

                RetStr += "</form>\n";

                // The pager is given the total category count, not just this page's rows, so it
                // can span every page.
                RetStr += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Category + "]").ToString()), Page, PageSize, "?Action=Category&amp;Page={P}") + "</div>\n";
            }

            RetStr += "</div>\n";

            return RetStr;
        }

        /// <summary>
        /// 文章批量搬移
        /// </summary>
        public static string LotMove()
        {
            string RetStr = "";

            RetStr += "<div id=\"ManageLotMove\">\n";
            RetStr += "<h1>批量搬移</h1>\n";

            if (Function.POST("Submit") != "")
            {
                RetStr += "<ul>\n";

                try
                {
                    string SQL = string.Empty;

                    // Both selects use 0 for their placeholder option, so 0 here means nothing was
                    // chosen.
                    long CategoryOldID = Function.Intval(Function.POST("CategoryOldID"));
                    long CategoryNewID = Function.Intval(Function.POST("CategoryNewID"));

                    // Both IDs must exist as distinct rows, which makes the count exactly 2. For
                    // example, choosing 5 as both source and target gives a count of 1, so the
                    // move is refused.
                    if (CategoryOldID == 0 || CategoryNewID == 0 || Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Category + "] WHERE [ID] = " + CategoryOldID.ToString() + " OR [ID] = " + CategoryNewID.ToString()).ToString()) != 2)
                    {
                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>您没有选择源分类或目标分类，也可能所选分类不存在。</li>\n";
                    }
                    else
                    {
                        // Articles are moved before the two counts are recomputed in the same
                        // batch. After the move, the old category's subquery counts 0 and the new
                        // one counts its full total.
                        SQL += "UPDATE [" + Valretia.Base.Global.TableName_Article + "] SET [Category] = " + CategoryNewID.ToString() + " WHERE [Category] = " + CategoryOldID.ToString() + ";";
                        SQL += "UPDATE [" + Valretia.Base.Global.TableName_Category + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Category] = " + CategoryOldID.ToString() + ") WHERE [ID] = " + CategoryOldID.ToString() + ";";
                        SQL += "UPDATE [" + Valretia.Base.Global.TableName_Category + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Category] = " + CategoryNewID.ToString() + ") WHERE [ID] = " + CategoryNewID.ToString() + ";";

                        Function.ExecuteNonQuery(SQL);
                        Valretia.Base.Global.ReStatistics(false);

                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>批量搬移文章成功。</li>\n";
                    }
                }
                catch (Exception e)
                {
                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                }

                RetStr += "</ul>\n";
            }
            else
            {
                string CategoryHTML = string.Empty;
                // The value 0 of this placeholder is what the submit branch treats as "no category
                // chosen".
                CategoryHTML += "<option value=\"0\" style=\"color:#CCCCCC;\">--请选择分类--</option>";

                System.Data.DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Category + "] ORDER BY [Sorting] ASC", Valretia.Base.Global.TableName_Category);

                foreach (System.Data.DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Category].Rows)
                {
                    CategoryHTML += "<option value=\"" + dr["ID"].ToString() + "\">" + dr["Caption"].ToString() + "</option>";
                }

                ds.Dispose();

                RetStr += "<form method=\"post\" action\"\">\n";
                RetStr += "<ul>\n";
                // The same option list fills both the source and target selects.
                RetStr += "<li><span>设置顺序</span>从 <select type=\"text\" name=\"CategoryOldID\">" + CategoryHTML + "</select> 到 <select type=\"text\" name=\"CategoryNewID\">" + CategoryHTML + "</select></li>\n";
                RetStr += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"批量搬移\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                RetStr += "</ul>\n";

                RetStr += "</form>\n";
            }

            RetStr += "</div>\n";

            return RetStr;
        }
    }
}
