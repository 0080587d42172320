/*
 * Renders the admin page for uploaded attachments as one HTML string and, in the same call,
 * carries out whichever bulk action was posted. The posted button name picks the branch: Delete
 * removes the files from disk and then their rows, IsPhoto and UnPhoto set the IsPhoto flag to 1
 * or 0, and with no button a paged list is shown. That list's form posts back to this same method.
 * Every branch appends to the one string tmp. The ID lists taken from the SelectBox checkboxes
 * pass through SafeIDList before they are placed in SQL.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Valretia.Base;
using System.Data;
using System.IO;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 管理端附件管理
    /// </summary>
    public class Attach
    {
        /// <summary>
        /// 获取附件列表
        /// </summary>
        /// <returns>视图内容</returns>
        public static String List()
        {
            string tmp = "";

            tmp += "<div id=\"ManageAttach\">\n";
            tmp += "<h1>附件管理</h1>\n";

            // 处理删除事件
            if (Function.POST("Delete") != "")
            {
                // Branches are tested in the order Delete, IsPhoto, UnPhoto, so Delete wins if
                // more than one button name is posted. Each branch reports its outcome as a single
                // list item with a Back link.
                tmp += "<ul>\n";
                string IDList = Function.POST("SelectBox");
                if (IDList != "")
                {
                    try
                    {
                        // Starts at "0" so the IN list below is never empty, even when no file
                        // could be removed. Only IDs whose file is gone afterwards are appended:
                        // selecting 3 and 5 where file 5 stays locked gives IN (0,3).
                        string sucID = "0";
                        DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Attach + "] WHERE [ID] IN (" + SafeIDList(IDList) + ")", Global.TableName_Attach);
                        foreach (DataRow dr in ds.Tables[Global.TableName_Attach].Rows)
                        {
                            // 尝试删除物理地址的文件
                            // A file that can't be deleted keeps its row, and the others go on.
                            try { File.Delete(System.Web.HttpContext.Current.Server.MapPath(dr["FilePath"].ToString())); } catch { }

                            // File.Delete does not throw for a file that is already absent, so
                            // rows whose file was missing beforehand also pass this check and are
                            // deleted.
                            if (!File.Exists(System.Web.HttpContext.Current.Server.MapPath(dr["FilePath"].ToString())))
                            {
                                // 如果文件不存在了，将该附件的ID加入到待删除的附件SQL语句中
                                sucID += "," + dr["ID"].ToString();
                            }
                        }
                        ds.Dispose();

                        // 执行删除
                        Function.ExecuteNonQuery("DELETE FROM [" + Global.TableName_Attach + "] WHERE [ID] IN (" + sucID + ")");

                        Global.OperateMessage("试图删除选中文件并成功");
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除所选文件成功。</li>\n";
                    }
                    catch (Exception ex)
                    {
                        // A failure in the query or the DELETE shows the exception text instead of
                        // the success line; files already removed from disk stay removed.
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                    }
                }
                else
                {
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }
                tmp += "</ul>\n";
            }
            else if (Function.POST("IsPhoto") != "")
            {
                tmp += "<ul>\n";
                string IDList = Function.POST("SelectBox");
                if (IDList != "")
                {
                    try
                    {
                        // 执行转移
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Attach + "] SET [IsPhoto] = 1 WHERE [ID] IN (" + SafeIDList(IDList) + ")");

                        Global.OperateMessage("试图转移选中的相册文件并成功");
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>移动相册文件成功。</li>\n";
                    }
                    catch (Exception ex)
                    {
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                    }
                }
                else
                {
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }
                tmp += "</ul>\n";
            }
            else if (Function.POST("UnPhoto") != "")
            {
                tmp += "<ul>\n";
                string IDList = Function.POST("SelectBox");
                if (IDList != "")
                {
                    try
                    {
                        // 执行转移
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Attach + "] SET [IsPhoto] = 0 WHERE [ID] IN (" + SafeIDList(IDList) + ")");

                        Global.OperateMessage("试图转移选中的相册文件并成功");
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>移动相册文件成功。</li>\n";
                    }
                    catch (Exception ex)
                    {
                        tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + ex.Message + "</li>\n";
                    }
                }
                else
                {
                    tmp += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }
                tmp += "</ul>\n";
            }
            else
            {
                // 处理查看事件
                Int64 thisPage = 0;
                // Falls back to page 1 if Intval throws on a missing or non-numeric value. The
                // check below also clamps zero or negative pages to 1.
                try
                {
                    thisPage = Function.Intval(Function.GET("Page"));
                }
                catch
                {
                    thisPage = 1;
                }
                if (thisPage < 1)
                {
                    thisPage = 1;
                }

                // 设置单页显示量
                Int64 pageSize = 20;

                // 根据页数计算偏移页数
                Int64 skip = (thisPage - 1) * pageSize;

                tmp += "<form method=\"post\" action=\"\">\n";
                tmp += "<ul>\n";
                // Fetches one page in descending ID order using skip and pageSize. For example,
                // page 3 at 20 per page gives skip (3-1)*20 = 40, so the 41st to 60th newest rows
                // are shown.
                DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Attach + "] ORDER BY [ID] DESC", skip, pageSize, Global.TableName_Attach);
                foreach (DataRow dr in ds.Tables[Global.TableName_Attach].Rows)
                {
                    // A row that fails to render becomes an error item, so the rest of the list
                    // still shows.
                    try
                    {
                        // Existence is checked on disk for each row. The checkbox value is the row
                        // ID that SelectBox posts back. A nonzero IsPhoto is labelled as an album
                        // attachment, and zero as an ordinary one.
                        tmp += "<li><span>" + (File.Exists(System.Web.HttpContext.Current.Server.MapPath(dr["FilePath"].ToString())) ? "<font style=\"color:green;\">文件存在</font>" : "<font style=\"color:red;\">文件不存在</font>") + " <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"].ToString() + "\" /></span><a href=\"" + dr["FilePath"].ToString() + "\" target=\"_blank\">" + dr["FilePath"].ToString() + "</a> [<font style=\"color:" + (Function.Intval(dr["IsPhoto"].ToString()) != 0 ? "red;\">相册附件" : "green;\">一般附件") + "</font>]</li>\n";
                    }
                    catch
                    {
                        tmp += "<li>该文件列表错误</li>\n";
                    }
                }
                ds.Dispose();
                // Uploading happens in a separate frame that loads the Upload action, not through
                // this form.
                tmp += "<li><span>上传</span><iframe src=\"Default.aspx?Action=Upload\" frameborder=\"0\" height=\"30\"></iframe></li>\n";
                // The submit buttons are named Delete, IsPhoto and UnPhoto, matching the POST keys
                // tested at the top of this method. The first button calls SelectAll on the form.
                tmp += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"IsPhoto\" value=\"放入相册\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"UnPhoto\" value=\"移出相册\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                tmp += "</ul>\n";
                // The pager below counts all attachment rows and passes GetPages a URL template in
                // which {P} stands for the page number.
                tmp += "</form>\n";

                // 分页行
                tmp += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Attach + "]").ToString()), thisPage, pageSize, "?Action=Attach&amp;Page={P}") + "</div>\n";
            }

            tmp += "</div>\n";

            return tmp;
        }

        /// <summary>
        /// 过滤ID列表，仅保留数字ID
        /// </summary>
        /// <param name="idList">逗号分隔的ID列表</param>
        /// <returns>安全的ID列表</returns>
        private static string SafeIDList(string idList)
        {
            // Keeps only the comma-separated parts that parse as 64-bit integers after trimming
            // spaces, and prefixes 0 so the result is never empty. For example, "3, 5,abc,7"
            // becomes "0,3,5,7" and "abc" becomes "0".
            string result = "0";
            foreach (string s in idList.Split(','))
            {
                long id;
                if (Int64.TryParse(s.Trim(), out id))
                {
                    result += "," + id.ToString();
                }
            }
            return result;
        }
    }
}
