/*
 * Runs small admin jobs for asynchronous page requests and writes a plain-text or HTML reply
 * straight to the HTTP response. The query-string "Job" value picks the branch. Each branch builds
 * the reply string R, which is written once at the end. Three branches catch their own errors and
 * send the exception message as the reply. The tag search instead lets errors escape, so nothing
 * is written for it.
 */
using System;
using System.Data;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    public class Handle
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, for example
        /// O'Neil becomes O''Neil; null passes through as null.
        /// </summary>
        private static string EscapeQuotes(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }
        public static void Display()
        {
            // Stays empty for an unknown or missing Job, so the response body is then empty.
            string R = "";

            #region 常用管理处理
            switch (Function.GET("Job"))
            {
                case "AutoSave":
                    try
                    {
                        string Content = Function.POST("Content");
                        // Saves the posted editor content to a fixed temp file; each call writes
                        // the same path again.
                        Function.FileWrite("Common/Temp/AutoSave.tmp", Content,true);
                        R = "自动保存成功。";
                    }
                    catch (Exception e)
                    {
                        R = e.Message;
                    }
                    break;
                case "SetStartTime":
                    try
                    {
                        string StartTime = Function.POST("Value");
                        // The UPDATE has no WHERE clause, so it sets StartTime on every row of the
                        // statistics table. Quote escaping is applied after HTMLEncode, so the SQL
                        // literal holds the encoded text.
                        Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Statistics + "] SET [StartTime] = '" + EscapeQuotes(Function.HTMLEncode(StartTime))+"'");
                        R = "更新日期完毕，刷新后显示最新结果。";
                    }
                    catch (Exception e)
                    {
                        R = e.Message;
                    }
                    break;
                case "SetSource":
                    try
                    {
                        string Source = Function.POST("Value");
                        Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Setting + "] SET [Source] = '" + EscapeQuotes(Function.HTMLEncode(Source)) + "'");
                        R = "更新地址完毕，刷新后显示最新结果。";
                    }
                    catch (Exception e)
                    {
                        R = e.Message;
                    }
                    break;
                case "SelectTags":
                    try
                    {
                        string Tag = Function.POST("Tag");
                        // An empty search term skips the query and returns an empty reply.
                        if (Tag != "")
                        {
                            // Encodes the term the same way stored names are encoded before the
                            // substring match. Matches are listed with the highest ArticleCount
                            // first.
                            DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Tag + "] WHERE [Name] LIKE '%" + EscapeQuotes(Function.HTMLEncode(Tag)) + "%' ORDER BY [ArticleCount] DESC", Valretia.Base.Global.TableName_Tag);
                            foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Tag].Rows)
                            {
                                // Stored names are HTML-encoded, so the link text shows them as they
                                // are; the script argument takes the plain name, escaped for the
                                // string and the attribute.
                                R += "<a onClick=\"javascript:TagSelectInsert('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(Function.HTMLDecode(dr["Name"].ToString()))) + "');\">" + dr["Name"].ToString() + "</a> \n";
                            }
                            ds.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        // Unlike the other jobs, errors here propagate, so the Response.Write
                        // below is skipped.
                        throw e;
                    }
                    break;
            }

            #endregion

            HttpContext.Current.Response.Write(R);
        }
    }

}
