/*
 * Builds the HTML for four admin pages that edit the site settings table: basic settings, numeric
 * parameters, language path and spam filter words. Each public method serves both steps of its
 * page. If the posted "Submit" field is empty it renders a form filled with current values.
 * Otherwise it reads the posted fields, runs one UPDATE and returns a success or error notice.
 * Each form posts back to the same page with a submit button named "Submit", which is what selects
 * the save branch on the next request. Every successful save records a message through
 * Global.OperateMessage; a failed save does not.
 */
using System;
using System.Data;

using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// -------------------
    /// Setting 系统设置类
    /// -------------------
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// Doubles single quotes so a value can be embedded in a '...' SQL literal, for example a'b
        /// becomes a''b; null stays null.
        /// </summary>
        private static string EscapeQuotes(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }
        /// <summary>
        /// 系统基本设置
        /// </summary>
        public static string Set()
        {
            // Returns an HTML fragment wrapped in the ManageSetting div; it does not write to the
            // response itself.
            string R = "";

            R += "<div id=\"ManageSetting\">\n";
            R += "<h1>系统基本设置</h1>\n";

            // Only a click on the form's submit button sends "Submit", so a plain page load takes
            // the display branch below. After a save no form is shown again, only a back link.
            if (Function.POST("Submit") != "")
            {
                string SettingCaption = Function.POST("SettingCaption");
                string SettingURL = Function.POST("SettingURL");
                string SettingICP = Function.POST("SettingICP");
                string SettingExplain = Function.POST("SettingExplain");
                string SettingKeywords = Function.POST("SettingKeywords");
                string SettingFileExt = Function.POST("SettingFileExt");
                string SettingAffiche = Function.POST("SettingAffiche");
                // The switch fields come from radio buttons and a select whose values are 0 or 1.
                // Intval turns them into numbers, so they can be placed in the SQL without quotes.
                long SettingClosure = Function.Intval(Function.POST("SettingClosure"));
                long SettingCommentSwitch = Function.Intval(Function.POST("SettingCommentSwitch"));
                long SettingTBSwitch = Function.Intval(Function.POST("SettingTBSwitch"));
                // Browsers do not send an unchecked checkbox, so for an unchecked box this is
                // whatever Intval returns for an absent field.
                long SettingAutoVerifyComment = Function.Intval(Function.POST("SettingAutoVerifyComment"));
                long SettingAutoVerifyGuestBook = Function.Intval(Function.POST("SettingAutoVerifyGuestBook"));

                try
                {
                    // The statement has no WHERE clause and sets these columns on every row of the
                    // table. Text fields are HTML-encoded and then quote-escaped. The notice field
                    // comes from the rich editor and goes through WYSIWYGEncode instead. The
                    // numeric fields are concatenated as plain digits.
                    Function.ExecuteNonQuery("UPDATE [Setting] SET " +
                        "[Caption] = '" + EscapeQuotes(Function.HTMLEncode(SettingCaption)) + "'," +
                        "[URL] = '" + EscapeQuotes(Function.HTMLEncode(SettingURL)) + "'," +
                        "[ICP] = '" + EscapeQuotes(Function.HTMLEncode(SettingICP)) + "'," +
                        "[Explain] = '" + EscapeQuotes(Function.HTMLEncode(SettingExplain)) + "'," +
                        "[Keywords] = '" + EscapeQuotes(Function.HTMLEncode(SettingKeywords)) + "'," +
                        "[FileExt] = '" + EscapeQuotes(Function.HTMLEncode(SettingFileExt)) + "'," +
                        "[Affiche] = '" + EscapeQuotes(Function.WYSIWYGEncode(SettingAffiche)) + "'" +
                        ",[CommentSwitch] = " + SettingCommentSwitch.ToString() +
                        ",[TBSwitch] = "+ SettingTBSwitch.ToString() +
                        ",[Closure] = " + SettingClosure.ToString()+
                        ",[AutoVerifyComment] = " + SettingAutoVerifyComment.ToString()+
                        ",[AutoVerifyGuestBook] = " + SettingAutoVerifyGuestBook.ToString()
                    );

                    // Reached only when the UPDATE did not throw, so the logged message always
                    // follows a completed write.
                    Global.OperateMessage("成功设置了系统基本资料");

                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>设置系统基本资料完毕。</li>\n";
                    R += "</ul>\n";
                }
                catch (Exception e)
                {
                    // On failure, the exception message is shown under a back link and nothing is
                    // logged.
                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                    R += "<li><span>&nbsp;</span>" + e.Message + "</li>\n";
                    R += "</ul>\n";
                }
            }
            else
            {
                // These defaults are shown if the query returns no row: empty text boxes, both
                // switches off, and maintenance selected.
                string SettingCaption = "";
                string SettingURL = "";
                string SettingICP = "";
                string SettingExplain = "";
                string SettingKeywords = "";
                string SettingFileExt = "";
                string SettingAffiche = "";
                long SettingCommentSwitch = 0;
                long SettingTBSwitch = 0;
                long SettingClosure = 0;
                long SettingAutoVerifyComment = 0;
                long SettingAutoVerifyGuestBook = 0;

                // The loop copies the columns of each row it sees into the locals, so if there
                // were several rows the last one would win.
                DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Setting + "]", 0, 1, Valretia.Base.Global.TableName_Setting);
                foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Setting].Rows)
                {
                    SettingCaption = dr["Caption"].ToString();
                    SettingURL = dr["URL"].ToString();
                    SettingICP = dr["ICP"].ToString();
                    SettingExplain = dr["Explain"].ToString();
                    SettingKeywords = dr["Keywords"].ToString();
                    SettingFileExt = dr["FileExt"].ToString();
                    SettingAffiche = dr["Affiche"].ToString();
                    // Column values are read as text and passed through Intval, so the checks
                    // below compare plain longs.
                    SettingCommentSwitch= Function.Intval(dr["CommentSwitch"].ToString());
                    SettingTBSwitch = Function.Intval(dr["TBSwitch"].ToString());
                    SettingClosure= Function.Intval(dr["Closure"].ToString());
                    SettingAutoVerifyComment = Function.Intval(dr["AutoVerifyComment"].ToString());
                    SettingAutoVerifyGuestBook= Function.Intval(dr["AutoVerifyGuestBook"].ToString());
                }
                // Released once the values are copied out; the HTML below uses only the locals.
                ds.Dispose();

                R += "<form method=\"post\">\n";
                R += "<ul>\n";
                // Stored text was HTML-encoded on save and is placed back into the value
                // attributes unchanged, so a save and a reload show the same text.
                R += "<li><span>网站别名</span><input type=\"text\" name=\"SettingCaption\" value=\"" + SettingCaption + "\" size=\"30\" class=\"cssInput\" />网站的名称</li>\n";
                R += "<li><span>URL</span><input type=\"text\" name=\"SettingURL\" value=\"" + SettingURL + "\" size=\"30\" class=\"cssInput\" />本系统的绝对访问地址，需加 http:// 协议且不可在最后加“/”</li>\n";
                R += "<li><span>备案号</span><input type=\"text\" name=\"SettingICP\" value=\"" + SettingICP + "\" size=\"20\" class=\"cssInput\" />信息产业部审批的正式 ICP 号码</li>\n";
                R += "<li><span>简介</span><input type=\"text\" name=\"SettingExplain\" value=\"" + SettingExplain + "\" size=\"50\" class=\"cssInput\" />网站的说明介绍</li>\n";
                R += "<li><span>关键字</span><input type=\"text\" name=\"SettingKeywords\" value=\"" + SettingKeywords + "\" size=\"50\" class=\"cssInput\" />搜索关键字，用半角“,”分割</li>\n";
                R += "<li><span>合法上传后缀</span><input type=\"text\" name=\"SettingFileExt\" value=\"" + SettingFileExt + "\" size=\"50\" class=\"cssInput\" />合法的上传后缀，例如“.ZIP,.PNG”</li>\n";
                // The notice goes to the editor component after HTMLEncode. It was stored with
                // WYSIWYGEncode and is encoded again here, unlike the plain inputs above.
                R += "<li><span>站点公告</span>" + Function.GetEditor("SettingAffiche",Function.HTMLEncode(SettingAffiche),"","200","Default",false) + "</li>\n";
                // A stored 0 checks "关闭". Any other value checks "打开": a stored 2 shows as on, and
                // the next save writes 1.
                R += "<li><span>评论开关</span><input type=\"radio\" name=\"SettingCommentSwitch\" value=\"0\"" + (SettingCommentSwitch == 0 ? " checked=\"checked\"" : "")+" />关闭&nbsp;&nbsp;<input type=\"radio\" name=\"SettingCommentSwitch\" value=\"1\"" + (SettingCommentSwitch == 0 ? "" : " checked=\"checked\"") + " />打开</li>\n";
                R += "<li><span>引用通告开关</span><input type=\"radio\" name=\"SettingTBSwitch\" value=\"0\"" + (SettingTBSwitch == 0 ? " checked=\"checked\"" : "") + " />关闭&nbsp;&nbsp;<input type=\"radio\" name=\"SettingTBSwitch\" value=\"1\"" + (SettingTBSwitch == 0 ? "" : " checked=\"checked\"") + " />打开</li>\n";
                // Each box is checked for any nonzero stored value and posts 1 when ticked.
                R += "<li><span>自动审核</span><input type=\"checkbox\" name=\"SettingAutoVerifyComment\" value=\"1\"" + (SettingAutoVerifyComment != 0 ? " checked=\"checked\"" : "") + " />评论与引用&nbsp;&nbsp;<input type=\"checkbox\" name=\"SettingAutoVerifyGuestBook\" value=\"1\"" + (SettingAutoVerifyGuestBook != 0 ? " checked=\"checked\"" : "") + " />留言本</li>\n";
                // Both options reflect SettingClosure from the row read above.
                R += "<li><span>状态</span><select name=\"SettingClosure\"><option value=\"0\"" + (SettingClosure == 0 ? " selected=\"selected\"" : "") + ">维护状态</option><option value=\"1\"" + (SettingClosure == 0 ? "" : " selected=\"selected\"") + ">正常运行</option></select>维护期间不统计访问数量</li>\n";
                // The button's name "Submit" is the field that the save branch above checks.
                R += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"更新配置\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                R += "</ul>\n";
                R += "</form>\n";

            }

            // Both branches end here, so the fragment always closes the div it opened.
            R += "</div>\n";

            return R;
        }


        /// <summary>
        /// 系统参数
        /// </summary>
        public static string Parameter()
        {
            // Uses the same display-or-save flow as Set, but every field here is numeric.
            string R = "";

            R += "<div id=\"ManageParameter\">\n";
            R += "<h1>系统参数</h1>\n";

            if (Function.POST("Submit") != "")
            {
                // All fourteen inputs go through Intval, so no quoting or escaping is needed when
                // they are concatenated into the SQL.
                long SettingCCID = Function.Intval(Function.POST("SettingCCID"));
                long SettingArticleNum = Function.Intval(Function.POST("SettingArticleNum"));
                long SettingRSSNum = Function.Intval(Function.POST("SettingRSSNum"));
                long SettingSideArticleNum = Function.Intval(Function.POST("SettingSideArticleNum"));
                long SettingSideCommentNum = Function.Intval(Function.POST("SettingSideCommentNum"));
                long SettingSideRandomNum = Function.Intval(Function.POST("SettingSideRandomNum"));
                long SettingSideGuestBookNum = Function.Intval(Function.POST("SettingSideGuestBookNum"));
                long SettingSideArticleLen = Function.Intval(Function.POST("SettingSideArticleLen"));
                long SettingSideCommentLen = Function.Intval(Function.POST("SettingSideCommentLen"));
                long SettingSideRandomLen = Function.Intval(Function.POST("SettingSideRandomLen"));
                long SettingSideGuestBookLen = Function.Intval(Function.POST("SettingSideGuestBookLen"));
                long SettingPhotoNum = Function.Intval(Function.POST("SettingPhotoNum"));
                long SettingCommentNum = Function.Intval(Function.POST("SettingCommentNum"));
                long SettingGuestBookNum = Function.Intval(Function.POST("SettingGuestBookNum"));

                try
                {
                    // The UPDATE has no WHERE clause and writes all fourteen columns on every row
                    // in one statement. Clearing a box saves whatever Intval gives for an empty
                    // string rather than keeping the old value.
                    Function.ExecuteNonQuery("UPDATE [Setting] SET " +
                        "[CCID] = " + SettingCCID.ToString() +
                        ",[ArticleNum] = " + SettingArticleNum.ToString() +
                        ",[RSSNum] = " + SettingRSSNum.ToString() +
                        ",[SideArticleNum] = " + SettingSideArticleNum.ToString() +
                        ",[SideCommentNum] = " + SettingSideCommentNum.ToString() +
                        ",[SideRandomNum] = " + SettingSideRandomNum.ToString() +
                        ",[SideGuestBookNum] = " + SettingSideGuestBookNum.ToString() +
                        ",[SideArticleLen] = " + SettingSideArticleLen.ToString() +
                        ",[SideCommentLen] = " + SettingSideCommentLen.ToString() +
                        ",[SideRandomLen] = " + SettingSideRandomLen.ToString() +
                        ",[SideGuestBookLen] = " + SettingSideGuestBookLen.ToString() +
                        ",[PhotoNum] = " + SettingPhotoNum.ToString() +
                        ",[CommentNum] = " + SettingCommentNum.ToString() +
                        ",[GuestBookNum] = " + SettingGuestBookNum.ToString()
                    );

                    // Logged only after the update returns without an exception.
                    Global.OperateMessage("成功设置了系统参数");

                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更新系统参数成功。</li>\n";
                    R += "</ul>\n";
                }
                catch (Exception e)
                {
                    R += "<ul>\n";
                    // Unlike Set, the error notice has no separate line; the message sits beside
                    // the back link.
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    R += "</ul>\n";
                }
            }
            else
            {
                // All fields show 0 if the settings query returns no row.
                long SettingArticleNum=0;
                long SettingRSSNum=0;
                long SettingSideArticleNum = 0;
                long SettingSideCommentNum = 0;
                long SettingSideRandomNum = 0;
                long SettingSideGuestBookNum = 0;
                long SettingSideArticleLen = 0;
                long SettingSideCommentLen = 0;
                long SettingSideRandomLen = 0;
                long SettingSideGuestBookLen = 0;
                long SettingPhotoNum= 0;
                long SettingCommentNum=0;
                long SettingGuestBookNum=0;
                long SettingCCID = 0;

                // Reads the settings row the same way as Set; values from the last row returned
                // are kept.
                DataSet ds = Function.GetDS("SELECT * FROM [" + Valretia.Base.Global.TableName_Setting + "]", 0, 1, Valretia.Base.Global.TableName_Setting);
                foreach (DataRow dr in ds.Tables[Valretia.Base.Global.TableName_Setting].Rows)
                {
                    SettingArticleNum = Function.Intval(dr["ArticleNum"].ToString());
                    SettingRSSNum = Function.Intval(dr["RSSNum"].ToString());
                    SettingSideArticleNum = Function.Intval(dr["SideArticleNum"].ToString());
                    SettingSideCommentNum = Function.Intval(dr["SideCommentNum"].ToString());
                    SettingSideRandomNum = Function.Intval(dr["SideRandomNum"].ToString());
                    SettingSideGuestBookNum = Function.Intval(dr["SideGuestBookNum"].ToString());
                    SettingSideArticleLen = Function.Intval(dr["SideArticleLen"].ToString());
                    SettingSideCommentLen = Function.Intval(dr["SideCommentLen"].ToString());
                    SettingSideRandomLen = Function.Intval(dr["SideRandomLen"].ToString());
                    SettingSideGuestBookLen = Function.Intval(dr["SideGuestBookLen"].ToString());
                    SettingPhotoNum = Function.Intval(dr["PhotoNum"].ToString());
                    SettingCommentNum = Function.Intval(dr["CommentNum"].ToString());
                    SettingGuestBookNum = Function.Intval(dr["GuestBookNum"].ToString());
                    SettingCCID= Function.Intval(dr["CCID"].ToString());
                }
                ds.Dispose();

                // One form wraps all four sections, so a single submit posts every parameter
                // together.
                R += "<form method=\"post\">\n";
                R += "<ul>\n";
                // The general listing counts come first; sidebar counts, sidebar lengths and the
                // CC ID follow under their own headings.
                R += "<li><span>文章显示数量</span><input type=\"text\" name=\"SettingArticleNum\" value=\"" + SettingArticleNum.ToString() + "\" size=\"5\" class=\"cssInput\" />主列表每页的显示数量</li>\n";
                R += "<li><span>RSS 数量</span><input type=\"text\" name=\"SettingRSSNum\" value=\"" + SettingRSSNum.ToString() + "\" size=\"5\" class=\"cssInput\" />RSS 的最大显示上限</li>\n";
                R += "<li><span>相册每页数量</span><input type=\"text\" name=\"SettingPhotoNum\" value=\"" + SettingPhotoNum.ToString() + "\" size=\"5\" class=\"cssInput\" />每页显示的照片数量</li>\n";
                R += "<li><span>每页显示评论</span><input type=\"text\" name=\"SettingCommentNum\" value=\"" + SettingCommentNum.ToString() + "\" size=\"5\" class=\"cssInput\" />每篇文章内每页显示的评论数</li>\n";
                R += "<li><span>每页留言数量</span><input type=\"text\" name=\"SettingGuestBookNum\" value=\"" + SettingGuestBookNum.ToString() + "\" size=\"5\" class=\"cssInput\" />留言本每页显示的条数</li>\n";
                R += "</ul>\n";

                // Sidebar item counts.
                R += "<h1>数量参数</h1>\n";
                R += "<ul>\n";
                R += "<li><span>侧边文章数量</span><input type=\"text\" name=\"SettingSideArticleNum\" value=\"" + SettingSideArticleNum.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边热门文章数量</li>\n";
                R += "<li><span>侧边评论数量</span><input type=\"text\" name=\"SettingSideCommentNum\" value=\"" + SettingSideCommentNum.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边评论的取得数量</li>\n";
                R += "<li><span>随机数据数量</span><input type=\"text\" name=\"SettingSideRandomNum\" value=\"" + SettingSideRandomNum.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边随机文章数量</li>\n";
                R += "<li><span>侧边留言数量</span><input type=\"text\" name=\"SettingSideGuestBookNum\" value=\"" + SettingSideGuestBookNum.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边留言的显示数量</li>\n";
                R += "</ul>\n";

                // Sidebar text lengths, which sit next to the matching counts above in the same
                // UPDATE.
                R += "<h1>长度参数</h1>\n";
                R += "<ul>\n";
                R += "<li><span>侧边文章长度</span><input type=\"text\" name=\"SettingSideArticleLen\" value=\"" + SettingSideArticleLen.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边热门文章标题长度</li>\n";
                R += "<li><span>侧边评论长度</span><input type=\"text\" name=\"SettingSideCommentLen\" value=\"" + SettingSideCommentLen.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边评论的内容长度</li>\n";
                R += "<li><span>随机数据长度</span><input type=\"text\" name=\"SettingSideRandomLen\" value=\"" + SettingSideRandomLen.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边随机文章的标题长度</li>\n";
                R += "<li><span>侧边留言长度</span><input type=\"text\" name=\"SettingSideGuestBookLen\" value=\"" + SettingSideGuestBookLen.ToString() + "\" size=\"5\" class=\"cssInput\" />侧边留言的内容长度</li>\n";
                R += "</ul>\n";

                R += "<h1>其它参数</h1>\n";
                R += "<ul>\n";
                // Kept as a number like the others; a nonnumeric entry is saved through Intval
                // rather than as typed.
                R += "<li><span>CC 联盟 ID</span><input type=\"text\" name=\"SettingCCID\" value=\"" + SettingCCID.ToString() + "\" size=\"10\" class=\"cssInput\" />CC 视频联盟的用户编号</li>\n";
                R += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"设置参数\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                R += "</ul>\n";
                R += "</form>\n";

            }

            // Closes the ManageParameter div for both branches.
            R += "</div>\n";

            return R;
        }


        /// <summary>
        /// 系统语言设置
        /// </summary>
        public static string Language()
        {
            // Unlike Set and Parameter, this page queries no row itself and reads the current
            // value through Global.GetSetting.
            string R = "";

            R += "<div id=\"ManageLanguage\">\n";
            R += "<h1>语言包设置</h1>\n";


            if (Function.POST("Submit") != "")
            {
                // The posted value is a directory name for the language files, stored as text.
                string SettingLanguage = Function.POST("SettingLanguage");

                try
                {
                    // Writes only the Language column, on every row since there is no WHERE
                    // clause, HTML-encoded and then quote-escaped.
                    Function.ExecuteNonQuery("UPDATE [Setting] SET " +
                        "[Language] = '" + EscapeQuotes(Function.HTMLEncode(SettingLanguage))+"'"
                    );

                    // Logged only when the update succeeds.
                    Global.OperateMessage("成功设置了系统语言包路径");

                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更新语言包路径成功。</li>\n";
                    R += "</ul>\n";
                }
                catch (Exception e)
                {
                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message +"</li>\n";
                    R += "</ul>\n";
                }
            }
            else
            {
                R += "<form method=\"post\">\n";
                R += "<ul>\n";
                // These two labels are fixed text and do not change with the saved language path.
                R += "<li><span>当前语言类型</span>简体中文语言包</li>\n";
                R += "<li><span>当前语言编码</span>Unicode(UTF-8)</li>\n";
                // Filled from Global.GetSetting and written into the attribute as returned.
                R += "<li><span>语言包路径</span><input type=\"text\" name=\"SettingLanguage\" value=\"" + Valretia.Base.Global.GetSetting("Language") + "\" size=\"10\" class=\"cssInput\" />语言文件包目录名称</li>\n";
                R += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"更新语言\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                R += "</ul>\n";
                R += "</form>\n";
            }
            R += "</div>\n";

            return R;
        }


        /// <summary>
        /// 系统过滤语句设置
        /// </summary>
        public static string Filter()
        {
            // Same display-or-save flow; the whole filter list is edited as one text block.
            string R = "";

            R += "<div id=\"ManageFilter\">\n";
            R += "<h1>垃圾过滤语句</h1>\n";

            if (Function.POST("Submit") != "")
            {
                // The textarea content is saved as one string; per the hint text, words are
                // separated by half-width commas.
                string SettingFilter = Function.POST("SettingFilter");

                try
                {
                    // Replaces the whole filter list in one UPDATE with no WHERE clause; an empty
                    // textarea stores an empty list.
                    Function.ExecuteNonQuery("UPDATE [Setting] SET [Filter] = '" + EscapeQuotes(Function.HTMLEncode(SettingFilter)) + "'");
                    // Logged only after the write succeeds.
                    Global.OperateMessage("成功设置了系统过滤语句");

                    R += "<ul>\n";
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>成功设置了系统过滤语句。</li>\n";
                    R += "</ul>\n";
                }
                catch (Exception e)
                {
                    R += "<ul>\n";
                    // On failure only the exception message is shown, beside the back link.
                    R += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + e.Message + "</li>\n";
                    R += "</ul>\n";
                }
            }
            else
            {
                R += "<form method=\"post\">\n";
                R += "<ul>\n";
                // The current list from GetSetting is placed between the textarea tags as
                // returned, so it reappears as it was stored after encoding.
                R += "<li><span>非法字段</span><textarea name=\"SettingFilter\" rows=\"10\" cols=\"50\">"+ Valretia.Base.Global.GetSetting("Filter") +"</textarea>用半角“,”分割每个词字</li>\n";
                R += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"更新词语\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                R += "</ul>\n";
                R += "</form>\n";
            }

            // Closes the ManageFilter div for both branches.
            R += "</div>\n";

            return R;
        }


    }
}
