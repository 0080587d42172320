/*
 * Renders three admin pages for articles as HTML strings: a form that sends a trackback notice for
 * one article, a form that creates or edits an article and saves it, and a paged article list with
 * bulk actions. Each public method opens the same wrapper (div, heading, post form, list) and then
 * checks whether a particular submit field was posted. If it was, the method writes to the
 * database and appends one result line with a back link. If not, it reads rows and emits the form
 * or list. SQL is built by string concatenation through Function helpers, with FilterIDList and
 * SqlQuote reducing incoming values first, and writes in Post and List are followed by tag and
 * statistics recounts through TagOperate and Global.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using Valretia.Base;
using System.Text.RegularExpressions;
namespace Valretia.Web.Manage
{
	/// <summary>
	/// Article 的摘要说明
	/// </summary>
	public class Article
	{
		/// <summary>
		/// 文章引用发送器
		/// </summary>
		/// <param name="articleID">文章 ID</param>
		/// <returns>指定文章引用发送器代码</returns>
		public static string SendTrackback(long articleID)
		{
            // The wrapper opened here is closed after the branch below, so both the result path
            // and the form path return well-formed markup.
            string HTMLCode = "";
            HTMLCode += "<div id=\"ManageArticleSendTrackback\">\n";
            HTMLCode += "<h1>发送引用通告</h1>\n";
            HTMLCode += "<form method=\"post\" action=\"\">\n";
            HTMLCode += "<ul>\n";

            // A non-empty Submit value means the form rendered in the else branch was posted back,
            // so this request sends the trackback instead of showing the form.
            if (Function.POST("Submit") != "")
            {
                //*****************************
                //发送引用
                //*****************************
                try
                {
                    // These five field names must match the input names emitted in the form branch
                    // below; a mismatch would send empty values.
                    string sendTBURL = Function.POST("TrackbackTBUrl");
                    string sendTitle = Function.POST("TrackbackTitle");
                    string sendURL = Function.POST("TrackbackURL");
                    string sendBlogName = Function.POST("TrackbackBlogName");
                    string sendExcerpt = Function.POST("TrackbackExcerpt");

                    // Four of the values are URL-encoded before sending, but the target trackback
                    // address is passed as typed. The reply is read as a status and a message
                    // separated by '|'.
                    string strSendMessage = Function.SendTrackback(sendTBURL, HttpContext.Current.Server.UrlEncode(sendURL), HttpContext.Current.Server.UrlEncode(sendBlogName), HttpContext.Current.Server.UrlEncode(sendTitle), HttpContext.Current.Server.UrlEncode(sendExcerpt));
                    // Element 0 is the status and "0" counts as success; element 1 is read only on
                    // failure. If a failure reply has no '|', reading element 1 throws, and the
                    // catch below shows that exception's message.
                    string[] strarrSendMessage = strSendMessage.Split('|');
                    if (strarrSendMessage[0] == "0")
                    {
                        // Both outcomes log the attempt with the target address, article and time;
                        // only this success row sets Success to 1, while the failure row leaves
                        // that column to its default.
                        string strSQL;
                        //发送成功
                        strSQL = "INSERT INTO [";
                        strSQL += Global.TableName_Trackback;
                        strSQL += "] ([SendURL],[ArticleID],[Success],[Publish]) VALUES ('";
                        strSQL += Function.HTMLEncode(sendTBURL);
                        strSQL += "',";
                        // This uses the method's articleID parameter, while the form branch loads
                        // the article from the ID query-string value instead.
                        strSQL += articleID;
                        strSQL += ",1,'";
                        strSQL += Function.GetNow();
                        strSQL += "')";
                        Function.ExecuteNonQuery(strSQL);

                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发送 Trackback 成功。</li>\n";
                    }
                    else
                    {
                        // Failure row: same columns as the success row minus Success, so the log
                        // shows attempts that did not get a "0" status.
                        string strSQL;
                        strSQL = "INSERT INTO [";
                        strSQL += Global.TableName_Trackback;
                        strSQL += "] ([SendURL],[ArticleID],[Publish]) VALUES ('";
                        strSQL += Function.HTMLEncode(sendTBURL);
                        strSQL += "',";
                        strSQL += articleID;
                        strSQL += ",'";
                        strSQL += Function.GetNow();
                        strSQL += "')";
                        Function.ExecuteNonQuery(strSQL);

                        //发送失败了
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + strarrSendMessage[1] + "</li>\n";
                    }
                }
                catch (Exception Err)
                {
                    // Any exception from sending or logging is shown to the user as a result line
                    // instead of ending the page.
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                }
                //*****************************
            }
            else
            {
                //*****************************
                //生成编辑表单
                //*****************************
                long getArticleID = Function.Intval(Function.GET("ID"));
                // The two numbers are start row and row count, as in List's paging call, so at
                // most one article is read; if none matches, the loop adds no fields and the form
                // has only its frame.
                DataSet objDS = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "] WHERE [ID] = " + getArticleID, 0, 1, Global.TableName_Article);
                foreach (DataRow objDR in objDS.Tables[Global.TableName_Article].Rows)
                {
                    // The target address starts empty because it belongs to the receiving site and
                    // must be typed in.
                    HTMLCode += "<li><span>引用地址</span><input type=\"text\" name=\"TrackbackTBUrl\" size=\"50\" class=\"cssInput\" />对方的引用地址</li>\n";
                    HTMLCode += "<li><span>显示标题</span><input type=\"text\" name=\"TrackbackTitle\" value=\"" + objDR["Caption"] + "\" size=\"50\" class=\"cssInput\" />引用数据的标题</li>\n";
                    // The article link uses the label route when a label is set and the ID route
                    // otherwise, both after the site URL setting and application path. Example:
                    // label "hello" gives ".../Article/hello.aspx"; empty label with ID 42 gives
                    // ".../View.aspx?ID=42".
                    HTMLCode += "<li><span>链接地址</span><input type=\"text\" name=\"TrackbackURL\" value=\"" + Global.GetSetting("URL") + Global.ConfigAppPath + (objDR["Label"].ToString() != "" ? "Article/" + objDR["Label"] + ".aspx" : "View.aspx?ID=" + objDR["ID"]) + "\" size=\"50\" class=\"cssInput\" />对应所发送文章的访问地址</li>\n";
                    HTMLCode += "<li><span>博客名称</span><input type=\"text\" name=\"TrackbackBlogName\" value=\"" + Global.GetSetting("Caption") + "\" size=\"30\" class=\"cssInput\" />发送者的站点名字</li>\n";
                    // The regex removes each tag from '<' to the nearest '>' (lazy match), then
                    // the cut-line marker is removed, leaving plain text the user can edit.
                    // Example: "<p>Hi <b>there</b></p>" becomes "Hi there".
                    HTMLCode += "<li><span>简要内容</span><textarea name=\"TrackbackExcerpt\">" + Regex.Replace(objDR["Content"].ToString(), "<(.+?|[^>])>", "").Replace(Global.Sys_CutLine, "") + "</textarea>纯文本内容，可编辑后再发送</li>\n";
                    // The button is named Submit, which is what routes the next request into the
                    // sending branch above.
                    HTMLCode += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"发送引用\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                }
                //*****************************

            }

            // Closing tags are appended after either branch so every path returns the same
            // structure.
            HTMLCode += "</ul>\n";
            HTMLCode += "</form>\n";
            HTMLCode += "</div>\n";

            return HTMLCode;
		}

		/// <summary>
        /// 文章内容管理
		/// </summary>
		/// <param name="ArticleID">文章 ID</param>
		/// <returns>指定文章内容管理代码</returns>
		public static string Post(long ArticleID)
		{
            //*****************************
            //自动保存文件
            //*****************************
            string AutoSaveTmpFile = "Common/Temp/AutoSave.tmp";
            //*****************************

            //*****************************
            //生成编辑表单
            //*****************************
            string HTMLCode = "";
            // Same wrapper as the other pages; the branch below fills it either with a save result
            // or with the edit form.
            HTMLCode += "<div id=\"ManageArticlePost\">\n";
            HTMLCode += "<h1>文章内容管理</h1>\n";
            HTMLCode += "<form method=\"post\" action=\"\">\n";
            HTMLCode += "<ul>\n";
            //*****************************
            DataSet Result = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "] WHERE [ID] = " + ArticleID, 0, 1, Global.TableName_Article);
            //*****************************
            long articleID = 0;
            // These defaults describe a new article. They stay in place when no row matches
            // ArticleID, so an ID with no row is saved as an insert.
            long articleCategory = 0;
            long articleClosed = 0;
            long articlePub = 0;
            string articleTag = "";
            string articleCaption = "";
            string articleLabel = "";
            string articleContent = "";
            string articleAuthor = "";
            string articlePublish = "";
            string articlePassword = "";
            // At most one row is read (start 0, count 1), so the loop copies that row's fields or
            // leaves the defaults.
            foreach (DataRow thisDR in Result.Tables[Global.TableName_Article].Rows)
            {
                // The local articleID comes from the stored row, not the parameter; INSERT versus
                // UPDATE and the duplicate checks all test this local value.
                articleID = Function.Intval(thisDR["ID"].ToString());
                articleCategory = Function.Intval(thisDR["Category"].ToString());
                articleClosed = Function.Intval(thisDR["Closed"].ToString());
                articlePub = Function.Intval(thisDR["Pub"].ToString());
                articleTag = thisDR["Tag"].ToString();
                articleCaption = thisDR["Caption"].ToString();
                articleLabel = thisDR["Label"].ToString();
                articleContent = thisDR["Content"].ToString();
                articleAuthor = thisDR["Author"].ToString();
                articlePublish = thisDR["Publish"].ToString();
                articlePassword = thisDR["Password"].ToString();
            }
            //*****************************
            //尝试读取自动保存的内容
            //*****************************
            if (ArticleID == 0)
            {
                try
                {
                    // For a new article the content is prefilled from the autosave file; a missing
                    // or unreadable file is ignored and the content stays empty.
                    articleContent = File.ReadAllText(HttpContext.Current.Server.MapPath(AutoSaveTmpFile));
                }
                catch { }
            }
            //*****************************

            string[] tagArray = articleTag.Split(',');
            // tagArray was taken from the stored tags before the dataset is released. After saving
            // it is recounted so that tags dropped by the edit get updated counts; for a new
            // article it holds one empty string.
            Result.Clear();
            Result.Dispose();
            if (articlePublish == "")
            {
                // An empty stored time, as for a new article, is shown as now, so the publish
                // field is never blank in the form.
                articlePublish = Function.GetNow();
            }

            // A posted Submit value means save; otherwise the edit form is rendered.
            if (Function.POST("Submit") != "")
            {
                //*****************************
                //保存数据
                //*****************************
                string divMessage = "";
                //*****************************
                long postArticlePub = Function.Intval(Function.POST("ArticlePub"));
                // The category ID and its looked-up name are both checked in validation, so an ID
                // that matches no category fails as well as ID 0.
                long postArticleCategory = Function.Intval(Function.POST("ArticleCategory"));
                // An empty result here is treated as a missing category in the checks below.
                string postArticleCategoryName = Function.GetField(Global.TableName_Category, "Caption", "[ID] = " + postArticleCategory);
                // '#' characters are removed and outer commas trimmed before splitting. Example:
                // "#a,b,," becomes "a,b" and splits into ["a","b"]; empty input splits into one
                // empty string.
                string postArticleTag = Function.POST("ArticleTag").Replace("#", "");
                if (postArticleTag != "")
                {
                    postArticleTag = postArticleTag.Trim(',');
                }
                string[] postArticleTagArray = postArticleTag.Split(',');
                string postArticleCaption = Function.POST("ArticleCaption");
                string postArticleLabel = Function.POST("ArticleLabel");
                string postArticleContent = Function.POST("ArticleContent");
                // Explain is the summary stored with the article. It starts as the full content
                // and is cut at the cut-line marker below.
                string postArticleExplain = postArticleContent;
                string postArticlePassword = Function.POST("ArticlePassword");
                //*****************************
                int searchValue = postArticleExplain.IndexOf(Global.Sys_CutLine);
                // The cut applies only when the marker appears after position 0; a marker at the
                // very start, or none at all, keeps the full content as the summary.
                if (searchValue > 0)
                {
                    postArticleExplain = postArticleExplain.Substring(0, searchValue);
                }
                postArticleExplain = Function.HTMLMatch(postArticleExplain);
                // An empty publish field falls back to the current time, matching the default
                // shown in the form.
                string postArticlePublish = Function.POST("ArticlePublish");
                if (postArticlePublish == "")
                {
                    postArticlePublish = Function.GetNow();
                }
                // Any nonzero value counts as closed, matching the form's radio buttons, which
                // post 0 or 1.
                long postArticleClosed = Function.Intval(Function.POST("ArticleClosed"));
                //*****************************
                if (postArticleCategory == 0 || postArticleCategoryName == "")
                {
                    // Each check appends its own message, so every problem is reported together
                    // and nothing is written if any message exists.
                    divMessage += "<li><span>&nbsp;</span>所选分类有错误。</li>\n";
                }
                if (postArticleCaption == "")
                {
                    divMessage += "<li><span>&nbsp;</span>标题是必须的。</li>\n";
                }
                // The label must start with a letter, followed by letters, digits, '_', '.' or
                // '-'. Example: "my-post.1" passes and "1post" fails.
                if (postArticleLabel == "" || !Regex.IsMatch(postArticleLabel, @"^[a-zA-Z][a-zA-Z0-9_.-]*$"))
                {
                    divMessage += "<li><span>&nbsp;</span>地址标签错误或为空。</li>\n";
                }
                if (postArticleContent == "")
                {
                    divMessage += "<li><span>&nbsp;</span>内容是必须的。</li>\n";
                }
                // The password is optional. When given it must be alphanumeric and at most 10
                // characters: "abc123" passes, while "abc!" and an 11-character value fail.
                if (postArticlePassword != "" && !Regex.IsMatch(postArticlePassword, @"^([a-zA-Z0-9]{0,10})$"))
                {
                    divMessage += "<li><span>&nbsp;</span>密码中不能存在特殊字符且必须 10 位数内。</li>\n";
                }
                //*****************************
                if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE" + (articleID == 0 ? "" : " [ID] <> " + articleID + " AND") + " [Caption] = '" + Function.HTMLEncode(postArticleCaption) + "'").ToString()) > 0)
                {
                    // The caption duplicate check compares the HTML-encoded value because that is
                    // the form stored. When editing, the article's own row is excluded by [ID] <>
                    // articleID; a new article is compared against all rows.
                    divMessage += "<li><span>&nbsp;</span>此文章已经存在。</li>\n";
                }
                if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE" + (articleID == 0 ? "" : " [ID] <> " + articleID + " AND") + " [Label] = '" + Function.HTMLEncode(postArticleLabel) + "'").ToString()) > 0)
                {
                    // Same rule for the label: it must be unique among the other articles,
                    // compared in its stored encoded form.
                    divMessage += "<li><span>&nbsp;</span>地址标签已经存在。</li>\n";
                }
                //*****************************
                if (divMessage != "")
                {
                    // With any validation message, nothing is saved and the messages are listed
                    // under this heading.
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
                    HTMLCode += divMessage;
                }
                else
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // The choice between insert and update uses the ID loaded from the
                        // database, so a posted form for an ID with no row inserts a new article.
                        if (articleID == 0)
                        {
                            // Author is set only on insert, from the manager cookie, so edits keep
                            // the original author. Explain, Content and Publish go through
                            // WYSIWYGEncode, the category name through SqlQuote, and the other
                            // text fields through HTMLEncode.
                            Function.ExecuteNonQuery("INSERT INTO [" + Global.TableName_Article + "] ([Category],[CategoryName],[Tag],[Caption],[Label],[Explain],[Content],[Publish],[Author],[Closed],[Pub],[Password]) VALUES (" + postArticleCategory + ",'" + SqlQuote(postArticleCategoryName) + "','" + Function.HTMLEncode(postArticleTag) + "','" + Function.HTMLEncode(postArticleCaption) + "','" + Function.HTMLEncode(postArticleLabel) + "','" + Function.WYSIWYGEncode(postArticleExplain) + "','" + Function.WYSIWYGEncode(postArticleContent) + "','" + Function.WYSIWYGEncode(postArticlePublish) + "','" + SqlQuote(Function.CookieGet("Manager_UserName")) + "'," + postArticleClosed + "," + postArticlePub + ",'" + Function.HTMLEncode(postArticlePassword) + "')");
                        }
                        else
                        {
                            // The update rewrites every editable column except Author and keys on
                            // the loaded ID.
                            Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Category] = " + postArticleCategory + ",[CategoryName] = '" + SqlQuote(postArticleCategoryName) + "',[Tag] = '" + Function.HTMLEncode(postArticleTag) + "',[Caption] = '" + Function.HTMLEncode(postArticleCaption) + "',[Label] = '" + Function.HTMLEncode(postArticleLabel) + "',[Explain] = '" + Function.WYSIWYGEncode(postArticleExplain) + "',[Content] = '" + Function.WYSIWYGEncode(postArticleContent) + "',[Publish] = '" + Function.WYSIWYGEncode(postArticlePublish) + "',[Closed] = " + postArticleClosed + ",[Pub] = " + postArticlePub + ",[Password] = '" + Function.HTMLEncode(postArticlePassword) + "' WHERE [ID] = " + articleID);
                        }
                        // New tags are recorded before the counts below are refreshed.
                        TagOperate.Insert(postArticleTagArray);
                        // Both the old category (from the loaded row) and the new one are
                        // recounted after the write, so moving an article updates both counts. For
                        // a new article the old category is 0, so this first update targets ID 0.
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Category + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Category] = " + articleCategory + ") WHERE [ID] = " + articleCategory);
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Category + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Category] = " + postArticleCategory + ") WHERE [ID] = " + postArticleCategory);

                        // Old tags are recounted, then new ones, so counts stay correct for tags
                        // that were both removed and added.
                        TagOperate.Count(tagArray);
                        TagOperate.Count(postArticleTagArray);
                        // Site statistics are rebuilt after the article, category and tag changes
                        // are in place.
                        Global.ReStatistics(true);

                        // The operation log records the encoded caption of the saved article.
                        Global.OperateMessage("提交了一条名为“" + Function.HTMLEncode(postArticleCaption) + "”的文章");

                        // Success is reported before the autosave file is removed, because a
                        // failure to delete that file must not turn a saved article into an error.
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>文章发布成功。</li>\n";

                        //*****************************
                        //删除临时自动保存文件
                        //*****************************
                        try
                        {
                            // The autosave file is removed after every successful save, including
                            // edits of existing articles; any error in deleting it is ignored.
                            Function.FileDelete(AutoSaveTmpFile);
                        }
                        catch { }
                    }
                    catch (Exception Err)
                    {
                        // An exception here may come after some writes have already run, such as
                        // the article save before a recount; only the message is shown.
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
            }
            else
            {
                //*****************************
                //生成编辑表单
                //*****************************
                //标题
                HTMLCode += "<li>\n";
                HTMLCode += "<span>文章标题</span>\n";
                // The stored caption is placed into the value attribute as it is; for a new
                // article it is empty.
                HTMLCode += "<input type=\"text\" name=\"ArticleCaption\" value=\"" + articleCaption + "\" size=\"50\" class=\"cssInput\" />\n";
                //*****************************
                HTMLCode += "<select name=\"ArticleCategory\">\n";
                // Categories are listed in their Sorting order, and the option whose ID equals the
                // loaded category is marked selected. For a new article (category 0) none is
                // marked, so the browser shows the first one.
                DataSet subResult = Function.GetDS("SELECT * FROM [" + Global.TableName_Category + "] ORDER BY [Sorting] ASC", Global.TableName_Category);
                foreach (DataRow subThisDR in subResult.Tables[Global.TableName_Category].Rows)
                {
                    HTMLCode += "<option value=\"" + subThisDR["ID"] + "\"" + (Function.Intval(subThisDR["ID"].ToString()) == articleCategory ? " selected=\"selected\"" : "") + ">" + subThisDR["Caption"] + "</option>\n";
                }
                subResult.Clear();
                subResult.Dispose();
                HTMLCode += "</select>\n";
                HTMLCode += "</li>\n";
                //*****************************
                HTMLCode += "<li><span>Tag</span><input type=\"text\" id=\"ArticleTag\" name=\"ArticleTag\" value=\"" + articleTag + "\" size=\"50\" class=\"cssInput\" onfocus=\"javascript:SelectTagsStart();\" onblur=\"javascript:SelectTagsEnd();\" />用半角“,”分割</li>\n";
                HTMLCode += "<li><div id=\"ArticleTagCue\">在标签框里操作时的即时提示功能还未启动。</div></li>\n";
                //*****************************
                HTMLCode += "<li><span>地址标签</span><input type=\"text\" name=\"ArticleLabel\" value=\"" + (articleLabel != "" ? articleLabel : Function.GetRandomString(20)) + "\" size=\"50\" class=\"cssInput\" />英文、数字及“-”、“_”或“.”，首字符不可为数字</li>\n";
                //*****************************
                HTMLCode += "<li><span>文章内容" + (Function.Intval(Global.GetSetting("CCID")) != 0 ? "<br /><embed src=\"http://union.bokecc.com/flash/plugin/plugin.swf?userID=" + Function.Intval(Global.GetSetting("CCID")) + "&type=normal\" type=\"application/x-shockwave-flash\" width=\"72\" height=\"24\" allowScriptAccess=\"always\" wmode=\"transparent\"></embed>" : "") + "</span>" + Function.GetEditor("ArticleContent", Function.HTMLEncode(articleContent), "", "300", "Default", true) + "</li>\n";
                // The upload frame is told the editor ID ArticleContent and the state ID
                // ArticleUploadState, which must match the editor field and the status div below.
                HTMLCode += "<li><span>附件上传</span><iframe id=\"ArticleUploadControl\" src=\"Default.aspx?Action=Upload&amp;EditorID=ArticleContent&amp;StateID=ArticleUploadState\" frameborder=\"0\" height=\"30\" scrolling=\"no\"></iframe></li>\n";
                HTMLCode += "<li><div id=\"ArticleUploadState\"></div></li>\n";
                //*****************************
                HTMLCode += "<li><span>发布时间</span><input type=\"text\" id=\"ArticlePublish\" name=\"ArticlePublish\" value=\"" + articlePublish + "\" size=\"20\" class=\"cssInput\" /><a onClick=\"javascript:document.getElementById('ArticlePublish').value='" + Function.GetNow() + "';\">插入当前时间</a></li>\n";
                //*****************************
                HTMLCode += "<li><span>文章状态</span><input type=\"radio\" id=\"ArticleClosed0\" name=\"ArticleClosed\" value=\"0\"" + (articleClosed == 0 ? " checked=\"checked\"" : "") + " /><label for=\"ArticleClosed0\">正常</label> <input type=\"radio\" id=\"ArticleClosed1\" name=\"ArticleClosed\" value=\"1\"" + (articleClosed != 0 ? " checked=\"checked\"" : "") + " /><label for=\"ArticleClosed1\">关闭</label></li>\n";
                // Any nonzero stored Pub value checks the second radio, so saving the form
                // normalizes it to 1.
                HTMLCode += "<li><span>置顶</span><input type=\"radio\" id=\"ArticlePub0\" name=\"ArticlePub\" value=\"0\"" + (articlePub == 0 ? " checked=\"checked\"" : "") + " /><label for=\"ArticlePub0\">正常</label> <input type=\"radio\" id=\"ArticlePub1\" name=\"ArticlePub\" value=\"1\"" + (articlePub != 0 ? " checked=\"checked\"" : "") + " /><label for=\"ArticlePub1\">置顶</label></li>\n";
                // The stored password is shown in plain text so it can be edited; leaving it empty
                // saves an empty password.
                HTMLCode += "<li><span>访问密码</span><input type=\"text\" name=\"ArticlePassword\" value=\"" + articlePassword + "\" size=\"20\" class=\"cssInput\" />留空则可直接访问且必须 10 位数内</li>\n";
                //*****************************
                HTMLCode += "<li><span><a onClick=\"javascript:AutoSave();\">自动保存</a></span><div id=\"AutoSaveState\">等待自动保存操作</div></li>\n";
                //*****************************
                HTMLCode += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"确认发布\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
            }

            // The wrapper is closed for both the save result and the form.
            HTMLCode += "</ul>\n";
            HTMLCode += "</form>\n";
            HTMLCode += "</div>\n";
            //*****************************

            return HTMLCode;
		}

		/// <summary>
        /// 文章管理
		/// </summary>
		/// <returns>文章管理代码</returns>
		public static string List()
		{
            // subSQL holds the category filter. It is set only in the list branch and reused by
            // the total-count query for the pager.
            string HTMLCode = "";
            string subSQL = String.Empty;
            //*****************************
            //判断当前页
            //*****************************
            long NowPage = 0;
            // If parsing the page number throws, page 1 is used; the check below also raises zero
            // or negative pages to 1.
            try
            {
                NowPage = Function.Intval(Function.GET("Page"));
            }
            catch
            {
                NowPage = 1;
            }
            // Guarantees the start row computed from the page number is never negative.
            if (NowPage < 1)
                NowPage = 1;
            //*****************************

            //*****************************
            //设置常量
            //*****************************
            long pagePerNumber = 20;
            //*****************************

            //*****************************
            //设置起始行
            //*****************************
            long pageStart = (NowPage - 1) * pagePerNumber;
            //*****************************
            //参数变量
            //*****************************
            HTMLCode += "<div id=\"ManageArticle\">\n";
            // The list and all bulk actions share this form, so the checkboxes and action buttons
            // post together.
            HTMLCode += "<h1>文章管理</h1>\n";
            HTMLCode += "<form method=\"post\" action=\"\">\n";
            HTMLCode += "<ul>\n";
            //*****************************
            long pageCategory = Function.Intval(Function.GET("Category"));
            // The name of the button clicked selects the action. The checks run in order Delete,
            // Closed, UnClose, PubOn, PubOff, and only when none is present is the list shown.
            if (Function.POST("Delete") != "")
            {
                //*****************************
                //处理所选数据
                //*****************************
                string selectBox = FilterIDList(Function.POST("SelectBox"));
                // FilterIDList keeps only digits and commas, so "12,15" stays as it is while
                // "12;15" becomes "1215". An empty result means nothing was selected and nothing
                // is written.
                if (selectBox != "")
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // Comments of the selected articles are deleted before the articles, in
                        // one command batch.
                        Function.ExecuteNonQuery("DELETE FROM [" + Global.TableName_Comment + "] WHERE [ArticleID] IN (" + Function.HTMLEncode(selectBox) + "); DELETE FROM [" + Global.TableName_Article + "] WHERE [ID] IN (" + Function.HTMLEncode(selectBox) + ")");
                        // All tag counts are recomputed because the tags of the deleted articles
                        // are not loaded here.
                        TagOperate.Count();
                        Global.ReStatistics();
                        Global.OperateMessage("成功删除了选中文章及相关评论");
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>删除文章及下属评论成功。</li>\n";
                    }
                    catch (Exception Err)
                    {
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
                else
                {
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要删除的行。</li>\n";
                }
                //*****************************
            }
            else if (Function.POST("Closed") != "")
            {
                //*****************************
                //处理所选数据
                //*****************************
                string selectBox = FilterIDList(Function.POST("SelectBox"));
                if (selectBox != "")
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // Sets the selected articles to closed (hidden); the list shows them as
                        // hidden afterwards.
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Closed] = 1 WHERE [ID] IN (" + Function.HTMLEncode(selectBox) + ")");
                        Global.OperateMessage("成功更改文章可见状态");
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更改文章可见状态成功。</li>\n";
                    }
                    catch (Exception Err)
                    {
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
                else
                {
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要更新的行。</li>\n";
                }
                //*****************************
            }
            else if (Function.POST("UnClose") != "")
            {
                //*****************************
                //处理所选数据
                //*****************************
                string selectBox = FilterIDList(Function.POST("SelectBox"));
                if (selectBox != "")
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // Sets Closed back to 0 so the selected articles show as normal again.
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Closed] = 0 WHERE [ID] IN (" + Function.HTMLEncode(selectBox) + ")");
                        Global.OperateMessage("成功更改文章可见状态");
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>更改文章可见状态成功。</li>\n";
                    }
                    catch (Exception Err)
                    {
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
                else
                {
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要更新的行。</li>\n";
                }
                //*****************************
            }
            else if (Function.POST("PubOn") != "")
            {
                //*****************************
                //处理所选数据
                //*****************************
                string selectBox = FilterIDList(Function.POST("SelectBox"));
                if (selectBox != "")
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // Marks the selected articles as pinned with Pub = 1.
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Pub] = 1 WHERE [ID] IN (" + Function.HTMLEncode(selectBox) + ")");
                        Global.OperateMessage("成功置顶了选中文章");
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>置顶文章成功。</li>\n";
                    }
                    catch (Exception Err)
                    {
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
                else
                {
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要置顶的行。</li>\n";
                }
                //*****************************
            }
            else if (Function.POST("PubOff") != "")
            {
                //*****************************
                //处理所选数据
                //*****************************
                string selectBox = FilterIDList(Function.POST("SelectBox"));
                if (selectBox != "")
                {
                    //*****************************
                    //提交更新
                    //*****************************
                    try
                    {
                        // Clears the pin, then rebuilds statistics; unlike pinning, this branch
                        // calls ReStatistics.
                        Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Pub] = 0 WHERE [ID] IN (" + Function.HTMLEncode(selectBox) + ")");
                        Global.ReStatistics();
                        Global.OperateMessage("成功取消了选中文章的置顶");
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>取消置顶文章成功。</li>\n";
                    }
                    catch (Exception Err)
                    {
                        HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>" + Err.Message + "</li>\n";
                    }
                    //*****************************
                }
                else
                {
                    HTMLCode += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>请选择要取消置顶的行。</li>\n";
                }
                //*****************************
            }
            else
            {
                //*****************************
                //列表样式
                //*****************************
                subSQL = pageCategory != 0 ? " WHERE [Category] = " + pageCategory : "";
                // Rows are newest first by publish time, starting at (page - 1) * 20. Example:
                // page 3 starts at row 40 and reads 20 rows, optionally limited to one category.
                DataSet Result = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "]" + subSQL + " ORDER BY [Publish] DESC", pageStart, pagePerNumber, Global.TableName_Article);
                foreach (DataRow thisDR in Result.Tables[Global.TableName_Article].Rows)
                {
                    // Each row links to the edit and trackback pages by ID and has a checkbox
                    // named SelectBox whose values the bulk actions read. Status is shown as
                    // normal or hidden, plus a pinned mark when Pub is nonzero.
                    HTMLCode += "<li><span><a href=\"?Action=ArticlePost&amp;ID=" + thisDR["ID"] + "\">编辑</a> <a href=\"?Action=SendTrackback&amp;ID=" + thisDR["ID"] + "\">引用</a> <input type=\"checkbox\" name=\"SelectBox\" value=\"" + thisDR["ID"] + "\" /></span>" + (Function.Intval(thisDR["Closed"].ToString()) == 0 ? "<font style=\"color:green;\">正常</font>" : "<font style=\"color:red;\">隐藏</font>") + " " + thisDR["Caption"] + (Function.Intval(thisDR["Pub"].ToString()) != 0 ? " <font style=\"color:blue;\">置顶</font>" : "") + "</li>\n";
                }
                Result.Dispose();
                // These button names must match the POST checks above, since the clicked button's
                // name is the only signal for which action to run.
                HTMLCode += "<li><span>&nbsp;</span><input type=\"button\" value=\"反选\" class=\"cssButton\" onClick=\"javascript:SelectAll(this.form);\" /><input type=\"submit\" name=\"Closed\" value=\"隐藏\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"UnClose\" value=\"可见\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"PubOn\" value=\"设置置顶\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"PubOff\" value=\"取消置顶\" class=\"cssButton Submit\" /><input type=\"submit\" name=\"Delete\" value=\"删除所选\" class=\"cssButton Submit\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
                //*****************************
            }
            HTMLCode += "</ul>\n";
            HTMLCode += "</form>\n";
            // The pager is built from the total row count with the same filter as the list; {P} in
            // the URL template stands for each page number. On action requests subSQL is empty, so
            // the count covers all articles.
            HTMLCode += "<div class=\"Pages\">" + Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Article + "]" + subSQL).ToString()), NowPage, pagePerNumber, "?Action=Article&amp;Category=" + pageCategory + "&amp;Page={P}") + "</div>\n";
            HTMLCode += "</div>\n";
            //*****************************

            return HTMLCode;
		}

		/// <summary>
		/// 只保留 ID 列表中的数字和逗号
		/// </summary>
		private static string FilterIDList(string value)
		{
            // A null input is returned as null; any other input keeps only digits and commas, so
            // the result can be empty or contain stray commas, as in "1,,2".
            return value == null ? value : Regex.Replace(value, "[^0-9,]", "");
		}

		/// <summary>
		/// 转义 SQL 字符串中的单引号
		/// </summary>
		private static string SqlQuote(string value)
		{
            // Doubles each single quote so the value can sit inside a quoted SQL string literal.
            // Example: "it's" becomes "it''s"; null becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
		}
	}
}
