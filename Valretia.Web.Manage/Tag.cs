/*
 * Builds the HTML for a tag management page as one string and picks one of three paths from the
 * request: a POST with Delete removes the checked tags, a POST with Submit inserts or renames, and
 * anything else renders a paged tag list plus an edit form. A Name query value runs through the
 * other two paths: it fills the form with that tag, and a later submit renames that tag instead of
 * inserting new ones. Both change paths call ReStatistics(false) and record an operation message
 * before the result line.
 */
using System;
using System.Data;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    public class Tag
    {
        public static string Operate()
        {
            string Result = "";

            Result += "<div id=\"ManageTag\">\n";
            Result += "<h1>标签管理</h1>\n";
            // Delete is tested before Submit, so a request carrying both fields only deletes.
            if (Function.POST("Delete")!="") {
                Result += "<ul>\n";
                // The list writes each checkbox value URL-encoded, so the values are split on
                // commas first and each is then decoded, a comma in a name included, back to the
                // plain name that Delete encodes.
                string SelectBox = Function.POST("SelectBox");
                try {
                    // Deleting, ReStatistics and the message share one try, so an exception from
                    // any of them replaces the success line with its text, even when the rows were
                    // already deleted.
                    Valretia.Base.TagOperate.Delete(Array.ConvertAll(SelectBox.Split(new char[] {','}), s => Function.HTMLDecode(HttpContext.Current.Server.UrlDecode(s))));
                    Valretia.Base.Global.ReStatistics(false);
                    Global.OperateMessage("成功删除了所选标签");
                    Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除标签成功。</li>\n";
                } catch (Exception e) {
                    Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                }
                Result += "</ul>\n";
            }
            else {
                string OldName = Function.GET("Name");
                if (Function.POST("Submit")!="") {
                    Result += "<ul>\n";
                    string ErrMsg = "";
                    string TagName = Function.POST("TagName");

                    // Only an empty name is rejected here; other problems surface as TagOperate
                    // exceptions shown by the catch below.
                    if (TagName=="") {
                        ErrMsg += "<li><span>&nbsp;</span>标签名称是必须的。</li>\n";
                    }

                    if (ErrMsg!="") {
                        Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                        Result += ErrMsg;
                    }
                    else {
                        try {
                            // An empty Name means the form was not opened from an edit link, so
                            // the text is split on commas and each piece is inserted; for example,
                            // "news,sports" yields two tags.
                            if (OldName=="") {
                                Valretia.Base.TagOperate.Insert(TagName.Split(new char[] {','}));
                            }
                            else {
                                // When renaming, the whole text is used as one name, commas
                                // included; Name holds the stored, encoded form.
                                Valretia.Base.TagOperate.Update(Function.HTMLDecode(OldName), TagName);
                            }
                            Valretia.Base.Global.ReStatistics(false);
                            // The submitted name is HTML-encoded before it goes into the operation
                            // message.
                            Global.OperateMessage("成功更新了一条名为“" + Function.HTMLEncode(TagName) + "”的标签");
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>标签设置成功。</li>\n";
                        } catch (Exception e) {
                            Result += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                        }
                    }

                    Result += "</ul>\n";
                }
                else {
                    string NowName = "";
                    if (OldName!="") {
                        // At most one row is requested, so the loop leaves NowName as that tag's
                        // stored name, or empty when nothing matches, which leaves the form field
                        // blank.
                        DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Tag + "] WHERE [Name] = '" + OldName.Replace("'", "''") + "'", 0, 1, Valretia.Base.Global.TableName_Tag);
                        foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Tag].Rows) {
                            NowName = dr["Name"].ToString();
                        }
                        ds.Clear();
                        ds.Dispose();
                    }

                    long PageNow = 0;
                    // A Page value that makes Intval throw falls back to page 1, and zero or
                    // negative values are raised to 1. With 20 rows a page, Page=3 gives offset
                    // 40, so the list shows the 41st to 60th tags by article count, then name.
                    try {
                        PageNow = Function.Intval(Function.GET("Page"));
                    } catch {
                        PageNow = 1;
                    }
                    if (PageNow<1) {
                        PageNow = 1;
                    }
                    long limit = 20;
                    long offset = (PageNow - 1) * limit;

                    Result += "<form method=\"post\" action=\"\">\n";
                    Result += "<ul>\n";
                    DataSet ds2 = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Tag + "] ORDER BY [ArticleCount] DESC,[Name] ASC", offset, limit, Valretia.Base.Global.TableName_Tag);
                    foreach (DataRow dr in ds2.Tables[Valretia.Base.Global.TableName_Tag].Rows) {
                        // The edit link keeps the current page and jumps to the form anchor. The
                        // checkbox value is URL-encoded and then attribute-encoded, which the
                        // delete path undoes by splitting and URL-decoding.
                        Result += "<li><span><a href=\"?Action=Tag&amp;Page=" + PageNow.ToString() + "&amp;Name=" + HttpContext.Current.Server.UrlEncode(dr["Name"].ToString()) + "#TagPost\">编辑</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + HttpUtility.HtmlAttributeEncode(Function.URLEncode(dr["Name"].ToString())) + "\" /></span>" + HttpUtility.HtmlEncode(dr["Name"].ToString()) + " [共有 " + dr["ArticleCount"].ToString() + " 篇文章]</li>\n";
                    }
                    ds2.Dispose();
                    Result += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                    Result += "</ul>\n";

                    Result += "<h1><a name=\"TagPost\">标签设置</a></h1>\n";
                    Result += "<ul>\n";
                    // The stored name is decoded and then attribute-encoded, so the input shows it
                    // as plain text.
                    Result += "<li><span>标签名称</span><input type=\"text\" name=\"TagName\" value=\"" + HttpUtility.HtmlAttributeEncode(Function.HTMLDecode(NowName)) + "\" size=\"20\" class=\"cssInput\" />作为分类的标签名称</li>\n";
                    Result += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认提交\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                    Result += "</ul>\n";
                    Result += "</form>\n";

                    // The pager takes the total from a separate COUNT query, while the list's
                    // offset comes from the same 20-row limit passed here, so both agree on page
                    // boundaries.
                    Result += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Tag + "]").ToString()), PageNow, limit, "?Action=Tag&amp;Page={P}") + "</div>\n";
                }
            }

            Result += "</div>\n";
            return Result;
        }
    }
}
