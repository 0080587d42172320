/*
 * Renders the member admin page and applies its actions, returning the HTML as one string. A
 * posted Delete removes the checked member rows. A posted Submit validates the fields and inserts
 * a member when the query-string ID is 0, or updates the member with that ID otherwise. With
 * neither button posted, it lists members a page at a time with edit links and checkboxes,
 * followed by an edit form prefilled from the query-string ID. The form posts to its own URL, so
 * the ID chosen by an edit link carries through to the Submit branch.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 成员数据表
    /// </summary>
    public class Member
    {
        /// <summary>
        /// 操作页面
        /// </summary>
        public static string Operate()
        {
            String RetStr = "";
            
            RetStr += "<div id=\"ManageMember\">\n";
            RetStr += "<h1>成员数据</h1>\n";

            // Delete is tested before Submit. Both buttons sit in the same form, and only the one
            // pressed is posted.
            if (Function.POST("Delete") != "")
            {
                RetStr += "<ul>\n";

                string SelectBox = Function.POST("SelectBox");

                // Only digit lists like "3,8" pass. Anything else becomes "" and shows the "select
                // rows" message.
                if (!Regex.IsMatch(SelectBox, "^[0-9]+(,[0-9]+)*$")) SelectBox = "";

                if (SelectBox != "")
                {
                    try
                    {
                        // Only rows in the member table are deleted here. ReStatistics and the log
                        // message follow only if the delete did not throw.
                        Function.ExecuteNonQuery("DELETE FROM [" + Valretia.Base.Global.TableName_Member + "] WHERE [ID] IN (" + Function.HTMLEncode(SelectBox) + ")");

                        Valretia.Base.Global.ReStatistics(false);
                        Global.OperateMessage("成功删除所选成员");

                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除成员成功。</li>\n";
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
                // The ID comes from the query string even on a POST. Because the form action is
                // empty, the post keeps the URL of the edit link: 0 means add, and any other value
                // means update that member.
                long ID = Function.Intval(Function.GET("ID"));

                if (Function.POST("Submit") != "")
                {
                    RetStr += "<ul>\n";

                    string ErrStr = "";

                    string MemberUserName = Function.POST("MemberUserName");
                    string MemberPassword = Function.POST("MemberPassword");
                    long MemberGrade = Function.Intval(Function.POST("MemberGrade"));

                    if (MemberUserName == "")
                    {
                        ErrStr += "<li><span>&nbsp;</span>账号是必须的。</li>\n";
                    }
                    // A password is required only when adding. When editing, a blank password
                    // leaves the stored one unchanged.
                    if (ID == 0 && MemberPassword == "")
                    {
                        ErrStr += "<li><span>&nbsp;</span>密码是必须的。</li>\n";
                    }

                    if (ErrStr != "")
                    {
                        RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                        RetStr += ErrStr;
                    }
                    else
                    {
                        try
                        {
                            // The duplicate check compares against the HTML-encoded name, the same
                            // form that is stored. When editing, the member's own row is excluded,
                            // so editing ID 7 named "ann" without renaming it counts 0 and is
                            // allowed.
                            if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Member + "] WHERE [UserName] = '" + Function.HTMLEncode(MemberUserName).Replace("'", "''") + "'" + (ID != 0 ? " AND [ID] <> " + ID.ToString() : "")).ToString()) > 0)
                            {
                                RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>已有此用户。</li>\n";
                            }
                            else
                            {
                                if (ID == 0)
                                {
                                    // The password is stored only after StringEncryption, and the
                                    // grade is inserted as the number from Intval.
                                    Function.ExecuteNonQuery("INSERT INTO [" + Valretia.Base.Global.TableName_Member + "] ([UserName],[Password],[Grade]) VALUES ('" + Function.HTMLEncode(MemberUserName).Replace("'", "''") + "','" + Function.StringEncryption(MemberPassword).Replace("'", "''") + "'," + MemberGrade.ToString() + ")");
                                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>成员增加成功。</li>\n";
                                }
                                else
                                {
                                    // The password assignment is added to the SET list only when a
                                    // new password was typed.
                                    Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Member + "] SET [UserName] = '" + Function.HTMLEncode(MemberUserName).Replace("'", "''") + "'" + (MemberPassword != "" ? ",[Password] = '" + Function.StringEncryption(MemberPassword).Replace("'", "''") + "'" : "") + ",[Grade] = " + MemberGrade.ToString() + " WHERE [ID] = " + ID.ToString());
                                    RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更新成员资料成功。</li>\n";
                                }

                                // Statistics are refreshed and the operation is logged only after
                                // the insert or update succeeds. A duplicate name skips both.
                                Valretia.Base.Global.ReStatistics(false);
                                Global.OperateMessage("成功更新了一条名为“" + Function.HTMLEncode(MemberUserName) + "”的成员数据");
                            }
                        }
                        catch (Exception e)
                        {
                            RetStr += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                        }
                    }

                    RetStr += "</ul>\n";
                }
                else
                {
                    string MemberUserName = "";
                    long MemberGrade = 0;

                    // GetDS with start 0 and size 1 fetches at most one row. An unknown ID leaves
                    // the form empty with grade 0.
                    if (ID != 0)
                    {
                        System.Data.DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Member + "] WHERE [ID] = " + ID.ToString(), 0, 1, Valretia.Base.Global.TableName_Member);

                        foreach (System.Data.DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Member].Rows)
                        {
                            MemberUserName = dr["UserName"].ToString();
                            MemberGrade = Function.Intval(dr["Grade"].ToString());
                        }

                        ds.Dispose();
                    }

                    long Page = 0;

                    try
                    {
                        // A Page value that throws or is below 1 becomes 1, and PageStart skips
                        // (Page-1)*20 rows.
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
                    long PageStart = (Page - 1) * PageSize;

                    RetStr += "<form method=\"post\" action=\"\">\n";
                    RetStr += "<ul>\n";

                    System.Data.DataSet ds2 = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Member + "] ORDER BY [Grade] DESC,[UserName] ASC", PageStart, PageSize, Valretia.Base.Global.TableName_Member);

                    foreach (System.Data.DataRow dr in ds2.Tables[Valretia.Base.Global.TableName_Member].Rows)
                    {
                        // The edit link keeps the current page and jumps to the MemberPost anchor.
                        // The checkbox of the member whose ID equals CheckManager() is disabled; a
                        // disabled checkbox is not posted, so that member cannot be deleted from
                        // this list. A nonzero grade is shown in red and grade 0 in blue.
                        RetStr += "<li><span><a href=\"?Action=Member&amp;Page=" + Page.ToString() + "&amp;ID=" + dr["ID"].ToString() + "#MemberPost\">编辑</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + dr["ID"].ToString() + "\"" + (Global.CheckManager() == Function.Intval(dr["ID"].ToString()) ? " disabled=\"disabled\"" : "") + " /></span>" + dr["UserName"].ToString() + " " + (Function.Intval(dr["Grade"].ToString()) != 0 ? "<font style=\"color:red;\">" + Function.GetGrade(dr["Grade"].ToString()) + "</font>" : "<font style=\"color:blue;\">" + Function.GetGrade(dr["Grade"].ToString()) + "</font>") + "</li>\n";
                    }

                    ds2.Dispose();

                    RetStr += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /></li>\n";
                    RetStr += "</ul>\n";

                    RetStr += "<h1><a name=\"MemberPost\">成员设置</a></h1>\n";

                    RetStr += "<ul>\n";
                    // The stored name is already HTML-encoded, so it is placed into the value
                    // attribute as read.
                    RetStr += "<li><span>账号</span><input type=\"text\" name=\"MemberUserName\" value=\"" + MemberUserName + "\" size=\"30\" class=\"cssInput\" />唯一的用户帐号</li>\n";
                    // The password box always starts empty, so the hash is never shown, and
                    // submitting it blank while editing keeps the current password.
                    RetStr += "<li><span>密码</span><input type=\"text\" name=\"MemberPassword\" value=\"\" size=\"30\" class=\"cssInput\" />用户相对密码明文</li>\n";

                    RetStr += "<li><span>等级</span><select name=\"MemberGrade\">";
                    // The options offer grades 0 to 2. The member's current grade is preselected
                    // by comparing the two as strings.
                    for (int i = 0; i <= 2; i ++)
                    {
                        RetStr += "<option value=\"" + i.ToString() + "\"" + (MemberGrade.ToString() == i.ToString() ? " selected=\"selected\"" : "") + ">" + Function.GetGrade(i) + "</option>";
                    }
                    RetStr += "</select>此项决定了成员权限</li>\n";

                    RetStr += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认提交\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                    RetStr += "</ul>\n";

                    RetStr += "</form>\n";

                    // The pager uses the total member count, and page links keep Action=Member.
                    RetStr += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Member + "]").ToString()), Page, PageSize, "?Action=Member&amp;Page={P}") + "</div>\n";
                }
            }

            RetStr += "</div>\n";

            return RetStr;
        }
    }
}
