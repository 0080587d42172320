/*
 * Serves the admin back end. Display reads the Action query value and either writes raw output
 * (the verification image, the upload frame, the handler) or fills a skin template with a menu and
 * a main panel. Sign-in state lives only in cookies. CheckManager checks the cookie user name and
 * stored password hash against the member table each time it is called, and Display, InitMenu and
 * InitMain each call it once per request. Enter sets those cookies after a good login and Exit
 * blanks them. Pages are built as HTML strings, SQL is built by concatenation through SqlText, and
 * operator actions are logged through OperateMessage.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using Valretia.Base;

namespace Valretia.Web.Manage
{
	/// <summary>
	/// Extends Valretia.Base.Global. Base members are still named through the full class name, as
	/// in Valretia.Base.Global.TableName_Member.
	/// </summary>
	public class Global : Valretia.Base.Global
	{
		/// <summary>
		/// Looks up the member ID whose user name and password equal the two cookies, and returns
		/// it through Intval. Every caller in this class treats a nonzero result as signed in. The
		/// name goes through HTMLEncode and then SqlText, the same path Enter uses for the typed
		/// name. The password cookie only goes through SqlText, because Enter stores the table's
		/// hash in it rather than the typed text.
		/// </summary>
		public static long CheckManager()
		{
			string sUserName = Function.CookieGet("Manager_UserName");
			string sPassword = Function.CookieGet("Manager_Password");

			return Function.Intval (Function.GetField (Valretia.Base.Global.TableName_Member, "ID", "[UserName] = '" + SqlText (Function.HTMLEncode (sUserName)) + "' AND [Password] = '" + SqlText (sPassword) + "'"));
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal, and null
		/// comes back as null. Example: O'Brien becomes O''Brien, which SQL reads back as O'Brien.
		/// </summary>
		private static string SqlText (string value)
		{
			return value == null ? null : value.Replace ("'", "''");
		}

		/// <summary>
		/// Routes on Action. VC is served with no sign-in check, because the login form's image
		/// loads it before anyone is signed in. Upload and Handle need a nonzero UserID and write
		/// straight to the response, and any exception's message is written in place of their
		/// output. Every other value, including none, renders the skin template.
		/// </summary>
		public static void Display ()
		{
			// Used only by the Upload and Handle branches. The template branch relies on InitMenu
			// and InitMain, which check again.
			long UserID = CheckManager ();

			if (Function.GET ("Action") == "VC")
			{
				VC.Display ();
			}
			else if (Function.GET ("Action") == "Upload")
			{
				try
				{
					if (UserID != 0)
						Upload ();
					else
						HttpContext.Current.Response.Write ("没有权限。");
				}
				catch (Exception ex)
				{
					HttpContext.Current.Response.Write (ex.Message);
				}
			}
			else if (Function.GET ("Action") == "Handle")
			{
				try
				{
					if (UserID != 0)
						Handle.Display ();
					else
						HttpContext.Current.Response.Write ("没有权限。");
				}
				catch (Exception ex)
				{
					HttpContext.Current.Response.Write (ex.Message);
				}
			}
			else
			{
				// The skin file uses { and } as tag delimiters, and each SetTag fills one tag
				// before Print writes the page.
				Template TP = new Template ("Common/Skin/Element.config", "{", "}");

				// 处理信息
				TP.SetTag ("Manager.Name", Function.CookieGet ("Manager_UserName") != "" ? Function.CookieGet ("Manager_UserName") : "--");
				// Shows the previous login time, not the current one. Enter copies LastEnter into
				// this cookie from the row it read and only then updates the table.
				TP.SetTag ("Manager.LastEnter", Function.CookieGet ("Manager_UserLastEnter") != "" ? Function.CookieGet ("Manager_UserLastEnter") : "--");

				// 菜单
				TP.SetTag ("Menu", InitMenu ());

				// 统一替换一些全局标签
				TP.InitGlobalTag ();

				// InitMain runs after InitMenu has already been built. On the login POST the menu
				// still shows the signed-out state, which is why Enter ends with a script redirect
				// that rebuilds both parts.
				TP.SetTag ("Display", InitMain ());

				TP.Print();
			}
		}

		/// <summary>
		/// Builds a nested list. When signed out it holds a single title. When signed in it holds a
		/// menu under the user's name plus six groups of links, and every Action value linked here
		/// has a case in InitMain's switch.
		/// </summary>
		private static string InitMenu ()
		{
			long UserID = CheckManager ();

			string strReturn = "";

			strReturn += "<ul id=\"Menu\">\n";

			// 未登陆的情况下
			if (UserID == 0)
			{
				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">未登陆</a></li>\n";

			}
			// 已登陆的情况下
			else
			{
				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">" + Function.CookieGet ("Manager_UserName") + "</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"../\">返回首页</a></li>\n";
				// Logout goes through the page script's Ask function, which is given a prompt and
				// the Exit URL instead of linking to Exit directly.
				strReturn += "<li><a href=\"javascript:Ask('您是否真的要注销此次登录？','Default.aspx?Action=Exit');\">会话注销</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">后台管理</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx\">系统概况</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=OperateLog\">操作记录</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Trackback\">引用通告</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Mix\">调用精灵</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Update\">更新版本</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">常规管理</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Setting\">基础设置</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Parameter\">参数设置</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Filter\">垃圾过滤</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Database\">数据库管理</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">内容管理</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx?Action=ArticlePost\">添加文章</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Article\">文章管理</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=PagePost\">添加新页</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Page\">页面管理</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Comment\">评论管理</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">分类管理</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Category\">分类设置</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=LotMove\">批量搬移</a></li>\n";
				// This link and the next both load Action=Tag. The #TagPost fragment only changes
				// where the browser lands on that same page.
				strReturn += "<li><a href=\"Default.aspx?Action=Tag#TagPost\">添加标签</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Tag\">标签管理</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">主题样式</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Theme\">主题设置</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=ThemeEdit\">文件编辑</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=ThemeInstall\">安装主题</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";

				strReturn += "<li class=\"MenuTitle\"><a href=\"javascript:void(0);\">其它管理</a>\n";
				strReturn += "<ul class=\"MenuDrop\">\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Member\">帐号管理</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Fellow\">友情链接</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=Attach\">附件管理</a></li>\n";
				strReturn += "<li><a href=\"Default.aspx?Action=GuestBook\">留言管理</a></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</li>\n";
			}

			strReturn += "</ul>\n";

			return strReturn;
		}

		/// <summary>
		/// A signed-out request gets the login form whatever its Action is, so no case in the
		/// switch runs without a nonzero CheckManager result. Cases that take an ID parse it with
		/// Intval.
		/// </summary>
		private static string InitMain ()
		{
			string strReturn = "";
			long UserID = CheckManager ();

			if (UserID != 0)
			{
				// An unknown or empty Action falls to DefaultPage. ThemePost, Language,
				// SendTrackback, CommentReply and GuestBookReply have cases here but no entry in
				// InitMenu.
				switch (Function.GET ("Action"))
				{
					case "Update":
						strReturn += Update ();
						break;
					case "Mix":
						strReturn += Mix ();
						break;
					case "Setting":
						strReturn += Setting.Set ();
						break;
					case "Parameter":
						strReturn += Setting.Parameter ();
						break;
					case "Database":
						strReturn += Database.Operate ();
						break;
					case "Theme":
						strReturn += Theme.Set ();
						break;
					case "ThemeEdit":
						strReturn += Theme.Edit ();
						break;
					case "ThemePost":
						// Takes FileName as text and Mode as a number parsed by Intval.
						strReturn += Theme.Post (Function.GET ("FileName"), Function.Intval (Function.GET ("Mode")));
						break;
					case "ThemeInstall":
						strReturn += Theme.Install ();
						break;
					case "Language":
						strReturn += Setting.Language ();
						break;
					case "Filter":
						strReturn += Setting.Filter ();
						break;
					case "Article":
						strReturn += Article.List ();
						break;
					case "ArticlePost":
						strReturn += Article.Post (Function.Intval (Function.GET ("ID")));
						break;
					case "Trackback":
						strReturn += Trackback.Operate ();
						break;
					case "SendTrackback":
						strReturn += Article.SendTrackback (Function.Intval (Function.GET ("ID")));
						break;
					case "Page":
						strReturn += Page.List ();
						break;
					case "PagePost":
						strReturn += Page.Post (Function.Intval (Function.GET ("ID")));
						break;
					case "Category":
						strReturn += Category.Operate ();
						break;
					case "LotMove":
						strReturn += Category.LotMove ();
						break;
					case "Tag":
						strReturn += Tag.Operate ();
						break;
					case "Comment":
						strReturn += Comment.List ();
						break;
					case "CommentReply":
						strReturn += Comment.Reply (Function.Intval (Function.GET ("ID")));
						break;
					case "Fellow":
						strReturn += Fellow.Operate ();
						break;
					case "Member":
						strReturn += Member.Operate ();
						break;
					case "Attach":
						strReturn += Attach.List ();
						break;
					case "GuestBook":
						strReturn += GuestBook.List ();
						break;
					case "GuestBookReply":
						strReturn += GuestBook.Reply (Function.Intval (Function.GET ("ID")));
						break;
					case "OperateLog":
						strReturn += Safe.List ();
						break;
					// Reachable only while signed in. A signed-out request with Action=Exit gets
					// the login form instead.
					case "Exit":
						strReturn += Exit ();
						break;
					default:
						strReturn += DefaultPage ();
						break;
				}
			}
			else
			{
				strReturn += Enter ();
			}

			return strReturn;
		}

		/// <summary>
		/// Inserts one log row holding the cookie user name at the time of the call, the full
		/// request URL, the message, the client IP and GetNow's time. Every text value goes through
		/// SqlText except the GetNow value.
		/// </summary>
		public static void OperateMessage (string message)
		{
			// Errors while building or running the insert are dropped, so a failed log write never
			// stops the action it records.
			try
			{
				string strSQL = "";
				strSQL += "INSERT INTO [" + Valretia.Base.Global.TableName_OperateLog + "] ";
				strSQL += "([Member],[URI],[Message],[IP],[Publish]) VALUES ('";
				strSQL += SqlText (Function.CookieGet ("Manager_UserName")) + "','";
				strSQL += SqlText (HttpContext.Current.Request.Url.AbsoluteUri) + "','";
				strSQL += SqlText (message) + "','";
				strSQL += SqlText (Function.GetIPAddress ()) + "','";
				strSQL += Function.GetNow() + "')";

				Function.ExecuteNonQuery (strSQL);
			}
			catch
			{
			}
		}

		/// <summary>
		/// With no Submit posted, returns the login form. With Submit posted, it checks the code,
		/// name and password, gathers every problem first, and shows them together. Example: an
		/// empty name plus a wrong code gives two error lines and no database query.
		/// </summary>
		private static string Enter ()
		{
			string strReturn = "";

			strReturn += "<div id=\"ManageEnter\">\n";
			strReturn += "<h1>管理员登录</h1>\n";

			// 确认是否有提交
			if (Function.POST ("Submit") != "")
			{
				String strErrors = "";

				string _Member = Function.POST ("ManageUserName");
				string _Password = Function.POST ("ManagePassword");
				string _VC = Function.POST ("ManageVC");

				// A code counts once: it is cleared here, so the next try needs a new image.
				if (_VC == "" || _VC != Function.SessionGet ("VerifyCode"))
					strErrors += "<li><span>&nbsp;</span>验证码不正确。</li>\n";
				Function.SessionSet ("VerifyCode", "");

				// These checks still run after a bad code, so one response lists every missing
				// field.
				if (_Member=="")
					strErrors += "<li><span>&nbsp;</span>管理员账号是必须的。</li>\n";

				if (_Password == "")
					strErrors += "<li><span>&nbsp;</span>管理员密码是必须的。</li>\n";

				// Any error stops here, before the member query, and nothing is logged.
				if (strErrors != "")
				{
					strReturn += "<ul>\n";
					strReturn += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
					strReturn += strErrors;
					strReturn += "</ul>\n";
				}
				else
				{
					try
					{
						bool IsLogin = false;

						// Only rows whose Grade is 1 or 2 are read, so other members cannot sign
						// in here even with the right password.
						DataSet tDataSet = Function.GetDS ("SELECT * FROM [" + Valretia.Base.Global.TableName_Member + "] WHERE [UserName] = '" + SqlText (Function.HTMLEncode (_Member)) + "' AND ([Grade] = 1 OR [Grade] = 2)", 0, 1, Valretia.Base.Global.TableName_Member);
						foreach (DataRow tDataRow in tDataSet.Tables [Valretia.Base.Global.TableName_Member].Rows)
						{
							// The typed password is compared through StringEncryption against the
							// stored column, so it never appears in SQL.
							if (tDataRow["Password"].ToString () == Function.StringEncryption (_Password))
							{
								Function.CookieSet ("Manager_UserName", tDataRow["UserName"].ToString ());
								// The cookie holds the stored hash, never the password itself.
								Function.CookieSet ("Manager_Password", tDataRow["Password"].ToString ());
								Function.CookieSet ("Manager_UserLastEnter", tDataRow["LastEnter"].ToString ());
								// The loop does not stop at the first match. If several rows
								// match, the last one's values are left in the cookies.
								IsLogin = true;
							}
						}
						tDataSet.Dispose ();

						if (IsLogin)
						{
							// Runs only after a verified match, and finds the row by the same
							// encoded name the SELECT used.
							Function.ExecuteNonQuery ("UPDATE [" + Valretia.Base.Global.TableName_Member + "] SET [LastEnter] = '" + Function.GetNow() + "' WHERE [UserName] = '" + SqlText (Function.HTMLEncode (_Member)) + "'");

							OperateMessage ("成功登录后台");

							// Reloads the page in the browser, so the menu and panel are rebuilt
							// by a new request.
							strReturn += "<script type=\"text/javascript\">Href(\"Default.aspx\");</script>\n";
						}
						else
						{
							// The same message is logged and shown for an unknown name and for a
							// wrong password.
							OperateMessage ("尝试登录后台，但输入的资料错误");

							strReturn += "<ul>\n";
							strReturn += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
							strReturn += "<li><span>&nbsp;</span>输入的信息不正确。</li>\n";
							strReturn += "</ul>\n";
						}
					}
					catch (Exception ex)
					{
						strReturn += "<ul>\n";
						strReturn += "<li><span><a onClick=\"javascript:Back();\">返回</a></span>发生错误：</li>\n";
						strReturn += "<li><span>&nbsp;</span>" + ex.Message + "</li>\n";
						strReturn += "</ul>\n";
					}
				}
			}
			else
			{
				// The form posts back to the same URL. Clicking the image adds a random number to
				// its URL so the browser fetches a fresh image and code.
				strReturn += "<form method=\"post\">\n";
				strReturn += "<ul>\n";
				strReturn += "<li><span>管理员账号</span><input type=\"text\" name=\"ManageUserName\" size=\"30\" class=\"cssInput\" />合法的后台管理员登录帐号</li>\n";
				strReturn += "<li><span>管理员密码</span><input type=\"password\" name=\"ManagePassword\" size=\"30\" class=\"cssInput\" />管理员的匹配密码</li>\n";
				strReturn += "<li><span>验证码</span><input type=\"text\" name=\"ManageVC\" size=\"6\" class=\"cssInput\" /><img src=\"Default.aspx?Action=VC\" border=\"0\" style=\"cursor:pointer;\" onClick=\"javascript:this.src='Default.aspx?Action=VC&'+Math.random();\" alt=\"点击刷新\" /></li>\n";
				strReturn += "<li><span>&nbsp;</span><input type=\"submit\" name=\"Submit\" value=\"登录\" class=\"cssButton\" /><input type=\"reset\" value=\"重置\" class=\"cssButton Reset\" /></li>\n";
				strReturn += "</ul>\n";
				strReturn += "</form>\n";
			}

			strReturn += "</div>\n";

			return strReturn;
		}

		/// <summary>
		/// Blanks all three sign-in cookies, logs the attempt, and always writes the redirect,
		/// because errors in the first part are dropped.
		/// </summary>
		private static string Exit ()
		{
			string strReturn = "";

			// 数据处理
			try
			{
				Function.CookieSet ("Manager_UserName", "");
				Function.CookieSet ("Manager_Password", "");
				Function.CookieSet ("Manager_UserLastEnter", "");

				OperateMessage ("试图从后台注销");
			}
			catch
			{
			}

			strReturn += "<script type=\"text/javascript\">Href(\"Default.aspx\");</script>";

			return strReturn;
		}

		/// <summary>
		/// Mixes two sources. Totals come from the statistics row, while the hidden, unlabelled,
		/// pinned, unverified and photo counts come from live COUNT queries. Server and client
		/// details from the current request follow.
		/// </summary>
		private static string DefaultPage ()
		{
			string strReturn = "";

			long VisitCount = 0;
			long CategoryCount = 0;
			long ArticleCount = 0;
			long CommentCount = 0;
			long AttachCount = 0;
			long GuestBookCount = 0;
			string StartTime = string.Empty;

			// If the table has no rows, the counters stay 0 and the start time stays empty. If
			// several rows come back, the loop keeps the last one's values.
			DataSet tDataSet = Function.GetDS ("SELECT * FROM [" + Valretia.Base.Global.TableName_Statistics + "]", 0, 1, Valretia.Base.Global.TableName_Statistics);
			foreach (DataRow tDataRow in tDataSet.Tables [Valretia.Base.Global.TableName_Statistics].Rows)
			{
				VisitCount = Function.Intval (tDataRow["VisitCount"].ToString ());
				CategoryCount = Function.Intval (tDataRow["CategoryCount"].ToString ());
				ArticleCount = Function.Intval (tDataRow["ArticleCount"].ToString ());
				CommentCount = Function.Intval (tDataRow["CommentCount"].ToString ());
				AttachCount = Function.Intval (tDataRow["AttachCount"].ToString ());
				GuestBookCount = Function.Intval (tDataRow["GuestBookCount"].ToString ());
				StartTime = tDataRow["StartTime"].ToString ();
			}
			tDataSet.Dispose ();

			strReturn += "<div id=\"ManageWelcome\">\n";

			strReturn += "<h1>系统信息</h1>\n";
			strReturn += "<ul>\n";
			strReturn += "<li><span>系统版本</span>" + Valretia.Base.Global.System + " v" + Valretia.Base.Global.Version + "</li>\n";
			strReturn += "<li><span>建站日期</span>" + StartTime + "</li>\n";
			// The button has type button, so the form is never submitted. The new date goes
			// through the page script's SetStartTime instead.
			strReturn += "<li><form method=\"post\" action=\"\"><span>&nbsp;</span><input type=\"text\" name=\"StatisticsST\" value=\"" + StartTime + "\" size=\"30\" class=\"cssInput\" /><input type=\"button\" value=\"修改日期\" class=\"cssButton Submit\" onclick=\"javascript:SetStartTime(this.form.StatisticsST.value);\" /></form></li>\n";
			strReturn += "<li><span>总访问数</span><b>" + VisitCount.ToString () + "</b> 次</li>\n";
			// Both page counts are live queries, not statistics. Switch = 0 counts a page as
			// hidden.
			strReturn += "<li><span>单页数量</span>共 <b>" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Page + "]").ToString () + "</b> 页 (有 <a href=\"Default.aspx?Action=Page\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Page + "] WHERE [Switch] = 0").ToString () + "</a> 页已隐藏) 【<a href=\"Default.aspx?Action=PagePost\">增加新页</a>】</li>\n";
			// Counts categories whose Label is an empty string.
			strReturn += "<li><span>分类数量</span>共 <b>" + CategoryCount.ToString () + "</b> 个 (有 <a href=\"Default.aspx?Action=Category\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Category + "] WHERE [Label] = ''").ToString() + "</a> 个分类没有设置地址标签)</li>\n";
			strReturn += "<li><span>文章数量</span>共 <b>" + ArticleCount.ToString () + "</b> 篇 (有 <a href=\"Default.aspx?Action=Article\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Closed] = 1").ToString () + "</a> 篇已隐藏，有 <a href=\"Default.aspx?Action=Article\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Article + "] WHERE [Pub] = 1").ToString () + "</a> 篇已置顶) 【<a href=\"Default.aspx?Action=ArticlePost\">撰写新的文章</a>】</li>\n";
			strReturn += "<li><span>评论数量</span>共 <b>" + CommentCount.ToString () + "</b> 条 (有 <a href=\"Default.aspx?Action=Comment\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Comment + "] WHERE [Verify] = 0").ToString () + "</a> 份未审核)</li>\n";
			// Counts attachments whose IsPhoto is nonzero, shown as bold text rather than a link.
			strReturn += "<li><span>附件数量</span>共 <b>" + AttachCount.ToString () + "</b> 个 (有 <b class=\"Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_Attach + "] WHERE [IsPhoto] <> 0").ToString () + "</b> 个相册文件)</li>\n";
			strReturn += "<li><span>留言数量</span>共 <b>" + GuestBookCount.ToString () + "</b> 份 (有 <a href=\"Default.aspx?Action=GuestBook\" class=\"Bold Red\">" + Function.ExecuteScalar ("SELECT COUNT(*) FROM [" + Valretia.Base.Global.TableName_GuestBook + "] WHERE [Verify] = 0").ToString() + "</a> 份未审核)</li>\n";
			strReturn += "</ul>\n";

			strReturn += "<h1>服务器信息</h1>\n";
			strReturn += "<ul>\n";
			strReturn += "<li><span>服务器别名</span>" + HttpContext.Current.Server.MachineName + "</li>\n";
			strReturn += "<li><span>当前时间</span>" + Function.GetNow() + "</li>\n";
			strReturn += "<li><span>运行时间</span>" + Function.GetServerRunTime() + "</li>\n";
			strReturn += "<li><span>脚本超时时间</span>" + HttpContext.Current.Server.ScriptTimeout.ToString () + "</li>\n";
			strReturn += "<li><span>站点物理路径</span>" + HttpContext.Current.Server.MapPath ("~") + "</li>\n";
			strReturn += "<li><span>虚拟根路径</span>" + HttpContext.Current.Request.ApplicationPath + "</li>\n";
			// Reads session state, so session state must be enabled for this request, or Session
			// is null.
			strReturn += "<li><span>会话编号</span>" + HttpContext.Current.Session.SessionID + "</li>\n";
			strReturn += "<li><span>会话超时时间</span>" + HttpContext.Current.Session.Timeout.ToString () + "</li>\n";
			strReturn += "<li><span>响应编码名称</span>" + HttpContext.Current.Response.ContentEncoding.EncodingName + "</li>\n";
			strReturn += "<li><span>状态描述</span>" + HttpContext.Current.Response.StatusDescription + "</li>\n";
			strReturn += "</ul>\n";

			strReturn += "<h1>客户端信息</h1>\n";
			strReturn += "<ul>\n";
			strReturn += "<li><span>客户机别名</span>" + HttpContext.Current.Request.UserHostName + "</li>\n";
			strReturn += "<li><span>客户机 IP</span>" + HttpContext.Current.Request.UserHostAddress + "</li>\n";
			strReturn += "<li><span>.NET Framework</span>" + HttpContext.Current.Request.Browser.ClrVersion.ToString () + "</li>\n";
			strReturn += "<li><span>请求编码名称</span>" + HttpContext.Current.Request.ContentEncoding.EncodingName + "</li>\n";
			strReturn += "<li><span>AOL 浏览器</span>" + (HttpContext.Current.Request.Browser.AOL ? "是 AOL 浏览器" : "不是 AOL 浏览器") + "</li>\n";
			strReturn += "<li><span>广播定义格式</span>" + (HttpContext.Current.Request.Browser.CDF ? "支持Web广播的频道定义格式" : "不支持此功能") + "</li>\n";
			strReturn += "<li><span>爬行遍历搜索</span>" + (HttpContext.Current.Request.Browser.Crawler ? "支持爬行遍历搜索引擎" : "不支持此功能") + "</li>\n";
			strReturn += "<li><span>Cookies</span>" + (HttpContext.Current.Request.Browser.Cookies ? "支持 Cookies" : "不支持此功能") + "</li>\n";
			strReturn += "<li><span>浏览器版本</span>" + HttpContext.Current.Request.Browser.Browser + " " + HttpContext.Current.Request.Browser.Version + "</li>\n";
			strReturn += "</ul>\n";

			strReturn += "</div>\n";

			return strReturn;
		}

		/// <summary>
		/// Declares four script globals, then loads Service.js from the configured Source. The
		/// download button opens UpdateSystemFileSource if it is not empty. Otherwise it alerts
		/// UpdateSystemFileMessage, or a fixed notice when that is empty too. Both start empty and
		/// change only if the loaded script assigns them.
		/// </summary>
		private static string Update ()
		{
			string strReturn = "";

			string _Source = Valretia.Base.Global.GetSetting ("Source");

			strReturn += "<script type=\"text/javascript\">\n";
			strReturn += "var UpdateSystemName = \"" + Valretia.Base.Global.System + "\";\n";
			strReturn += "var UpdateSystemVersion = \"" + Valretia.Base.Global.Version + "\";\n";
			strReturn += "var UpdateSystemFileSource = \"\";\n";
			strReturn += "var UpdateSystemFileMessage = \"\";\n";
			strReturn += "</script>\n";

			strReturn += "<div id=\"ManageUpdate\">\n";

			strReturn += "<h1>检查版本更新</h1>\n";
			strReturn += "<ul>\n";
			strReturn += "<li><span>当前版本</span>" + Valretia.Base.Global.System + " v" + Valretia.Base.Global.Version + "</li>\n";
			strReturn += "<li><span>官方最新版本</span><script type=\"text/javascript\" src=\"" + Valretia.Base.Global.GetSetting ("Source") + "/Service.js\"></script></li>\n";
			strReturn += "<li><span>下载更新包</span><input type=\"button\" value=\"立刻下载\" class=\"cssButton\" onclick=\"javascript:if(UpdateSystemFileSource==''){if(UpdateSystemFileMessage==''){alert('目前没有可用的更新源码包。');}else{alert(UpdateSystemFileMessage);}}else{window.open(UpdateSystemFileSource,'_blank');}\" /></li>\n";
			strReturn += "<li><span>更新源</span>" + _Source + "</li>\n";
			// The field starts with the current source, and the button passes its value to the
			// page script's SetSource without submitting the form.
			strReturn += "<li><form method=\"post\" action=\"\"><span>&nbsp;</span><input type=\"text\" name=\"SettingSource\" value=\"" + _Source + "\" size=\"30\" class=\"cssInput\" /><input type=\"button\" value=\"使用地址\" class=\"cssButton Submit\" onclick=\"javascript:SetSource(this.form.SettingSource.value);\" /></form></li>\n";
			strReturn += "</ul>\n";

			strReturn += "</div>\n";

			return strReturn;
		}

		/// <summary>
		/// Builds a form that writes a script tag for JS.aspx into a read-only text box in the
		/// browser. With category 3 and the defaults it writes
		/// JS.aspx?Category=3&amp;Top=10&amp;Cut=20&amp;By=ID&amp;Order=DESC&amp;Author=0&amp;Publish=0.
		/// Option value 0 stands for no category.
		/// </summary>
		private static string Mix ()
		{
			string strReturn = "";

			// 配置文件
			string _URL = Valretia.Base.Global.GetSetting ("URL");

			// 分类操作
			strReturn += "<form method=\"post\" action=\"\">\n";

			strReturn += "<div id=\"ManageMix\">\n";

			strReturn += "<h1>调用精灵</h1>\n";
			strReturn += "<ul>\n";
			strReturn += "<li><span>文章分类</span>";
			strReturn += "<select name=\"MixCategory\">\n";
			strReturn += "<option value=\"0\" style=\"color:#CCCCCC;\">不指定分类</option>\n";

			// Categories are listed in Sorting order, with their ID as the option value and
			// Caption as its text.
			DataSet tDataSet = Function.GetDS ("SELECT * FROM [" + Valretia.Base.Global.TableName_Category + "] ORDER BY [Sorting] ASC", Valretia.Base.Global.TableName_Category);
			foreach (DataRow tDataRow in tDataSet.Tables [Valretia.Base.Global.TableName_Category].Rows)
			{
				strReturn += "<option value=\"" + tDataRow["ID"].ToString () + "\">" + tDataRow["Caption"].ToString () + "</option>\n";
			}
			// Clear and then Dispose once the options are built.
			tDataSet.Clear();
			tDataSet.Dispose();

			strReturn += "</select>\n";
			strReturn += "</li>\n";
			strReturn += "<li><span>取出数量</span><input type=\"text\" name=\"MixNum\" value=\"10\" size=\"10\" class=\"cssInput\" />需要取出数据的条数上限</li>\n";
			strReturn += "<li><span>截断字数</span><input type=\"text\" name=\"MixCut\" value=\"20\" size=\"10\" class=\"cssInput\" />标题字符的长度</li>\n";
			strReturn += "<li><span>排序字段</span><input type=\"text\" name=\"MixBy\" value=\"ID\" size=\"20\" class=\"cssInput\" />排序的参照字段名称</li>\n";
			strReturn += "<li><span>排列方式</span><input type=\"text\" name=\"MixOrder\" value=\"DESC\" size=\"20\" class=\"cssInput\" />ASC 或 DESC，可留空</li>\n";
			strReturn += "<li><span>附加显示</span><input type=\"checkbox\" name=\"MixAuthor\" value=\"0\" />显示作者&nbsp;&nbsp;<input type=\"checkbox\" name=\"MixPublish\" value=\"0\" />显示时间</li>\n";
			strReturn += "<li><span>脚本</span><textarea name=\"MixCode\" rows=\"10\" cols=\"50\" readonly=\"readonly\"></textarea></li>\n";
			// Each \\' in C# becomes \' in the onclick attribute, and that becomes a plain quote
			// inside the generated tag. The two checkboxes send their checked state as 1 or 0, and
			// their value of 0 is never read.
			strReturn += "<li><span>&nbsp;</span><input type=\"button\" value=\"生成脚本\" class=\"cssButton\" onclick=\"javascript:this.form.MixCode.value='<script type=\\'text/javascript\\' src=\\'" + _URL + "/JS.aspx?Category='+this.form.MixCategory.value+'&Top='+this.form.MixNum.value+'&Cut='+this.form.MixCut.value+'&By='+this.form.MixBy.value+'&Order='+this.form.MixOrder.value+'&Author='+((this.form.MixAuthor.checked)?'1':'0')+'&Publish='+((this.form.MixPublish.checked)?'1':'0')+'\\'></script>';\" /></li>\n";
			strReturn += "</ul>\n";

			strReturn += "</div>\n";

			strReturn += "</form>\n";

			return strReturn;
		}

		/// <summary>
		/// Writes a whole HTML page of its own, outside the template, with a file form that posts
		/// back to itself. On submit it stores the first posted file, records it in the attachment
		/// table, and reports back to the parent frame.
		/// </summary>
		private static void Upload ()
		{
			string strReturn = "";

			strReturn += "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n";
			strReturn += "<html xmlns=\"http://www.w3.org/1999/xhtml\">\n";
			strReturn += "<head>\n";
			strReturn += "<title>上传</title>\n";
			strReturn += "<script type=\"text/javascript\" src=\"../Common/Skin/Script.js\"></script>\n";
			strReturn += "</head>\n";
			strReturn += "<body style=\"margin:0px;\">\n";

			strReturn += "<form method=\"post\" action=\"\" enctype=\"multipart/form-data\">\n";
			strReturn += "<input type=\"file\" name=\"File\" />\n";
			strReturn += "<input type=\"submit\" value=\"上传\" name=\"Submit\" />\n";
			strReturn += "</form>\n";

			if (Function.POST ("Submit") != "")
			{
				HttpFileCollection Files = HttpContext.Current.Request.Files;

				// 文件上传不为空
				if (Files[0] != null && Files[0].ContentLength > 0)
				{
					//目录
					string sDirectory = "Attach/" + DateTime.Now.ToString ("yyyyMM") + "/";

					// The month folder, Attach/ followed by the current yyyyMM, is created on its
					// first upload, before the extension check. A rejected file can therefore
					// still leave an empty folder. The stored name is the current tick count, an
					// underscore, and the base name, so a.png becomes a name like
					// 638000000000000000_a.png, with extension .png. An allowed file is saved only
					// after the extension check.
					if (!Directory.Exists (HttpContext.Current.Server.MapPath (sDirectory)))
					{
						// 创建附件夹
						Directory.CreateDirectory (HttpContext.Current.Server.MapPath (sDirectory));
					}

					// 保存名称
					string sFileName = DateTime.Now.Ticks.ToString () + "_" + Function.GetBaseName (Files[0].FileName);

					// 获取扩展名
					string sFileExtension = Path.GetExtension (sFileName);

					// 判断是否符合扩展名
					if (CheckFileExt (sFileExtension))
					{
						//Editor ID
						string sEditorID = Function.GET ("EditorID");

						//State ID
						string sStateID = Function.GET ("StateID");

						//返回URL
						string sURL = Valretia.Base.Global.ConfigAppPath + "Attach/" + DateTime.Now.ToString("yyyyMM") + "/" + sFileName;

						//保存文件
						Files[0].SaveAs (HttpContext.Current.Server.MapPath (sDirectory + sFileName));

						// 判断是否存在State ID
						if (sStateID != "")
						{
							// Appends a div to the innerHTML of the parent page's element named by
							// StateID. The id is JavaScript-encoded because it sits inside a
							// quoted script string.
							strReturn += "<script>window.parent.document.getElementById('" + HttpUtility.JavaScriptStringEncode (sStateID) + "').innerHTML+='<div>";

							if (sEditorID != "")
							{
								// When EditorID is given, the div holds a javascript: link that
								// calls AddHTML with the editor ID and either image or file markup
								// for the URL. \\' becomes \' so the quotes survive inside the
								// outer single-quoted innerHTML string.
								strReturn += "<a href=\"javascript:AddHTML(\\'" + LinkArgument (sEditorID) + "\\',";
								// Picks image markup or file markup only by the extension test in
								// CheckIsImage.
								if (CheckIsImage (sFileExtension))
									strReturn += "GetImgHTML(\\'" + LinkArgument (sURL) + "\\')";
								else
									strReturn += "GetFileHTML(\\'" + LinkArgument (sURL) + "\\', \\'点击下载此文件\\')";
								// The file name is markup text inside a script string, so it is
								// HTML-encoded first and then JavaScript-encoded.
								strReturn += ");\">" + HttpUtility.JavaScriptStringEncode (HttpUtility.HtmlEncode (sFileName)) + "</a>";
							}
							else
							{
								strReturn += HttpUtility.JavaScriptStringEncode (HttpUtility.HtmlEncode (sFileName));
							}

							strReturn += "</div>';</script>";
						}

						// The row is written only after SaveAs succeeds, and holds the stored name
						// and the application-relative URL.
						Function.ExecuteNonQuery ("INSERT INTO [" + Valretia.Base.Global.TableName_Attach + "] ([FileName],[FilePath],[Publish]) VALUES ('" + SqlText (sFileName) + "','" + SqlText (sURL) + "','" + Function.GetNow() + "')");

						// 文件上传成功
						strReturn += "<script type=\"text/javascript\">alert('[" + HttpUtility.JavaScriptStringEncode (sFileName) + "] 上传成功！');</script>";
					}
					else
					{
						strReturn += "<script type=\"text/javascript\">alert('文件类型错误！');</script>";
					}
				}
				else
				{
					// Reached when the first file is null or has zero length.
					strReturn += "<script type=\"text/javascript\">alert('文件长度错误！');</script>";
				}
			}

			strReturn += "</body>\n";
			strReturn += "</html>\n";

			// Display writes no template around this output, so this page is the whole response.
			HttpContext.Current.Response.Write (strReturn);
		}

		// A value for a script string in a javascript: link, which the page's script string writes as HTML.
		private static string LinkArgument (string value)
		{
			// Encodes from the inside out. The inner JavaScript encoding fits the AddHTML argument
			// string. % becomes %25 because a javascript: URL is percent-decoded before it runs.
			// Attribute encoding fits the href once innerHTML parses it, and the outer JavaScript
			// encoding fits the single-quoted innerHTML string. Example: 50% becomes 50%25, which
			// the link turns back into 50%.
			return HttpUtility.JavaScriptStringEncode (HttpUtility.HtmlAttributeEncode (HttpUtility.JavaScriptStringEncode (value).Replace ("%", "%25")));
		}

		/// <summary>
		/// Path.GetExtension keeps the dot, so setting entries need it too. The case-insensitive
		/// match means .jpg,.png accepts .PNG. An entry with a space, as in .jpg, .png, never
		/// matches .png. A trailing comma adds an empty entry, which matches files with no
		/// extension.
		/// </summary>
		private static bool CheckFileExt (string fileExt)
		{
			bool IsAllowed = false;

			// 配置文件
			string _FileExt = Valretia.Base.Global.GetSetting ("FileExt");

			string[] _FileExts = _FileExt.Split (',');
			foreach (string _fileExt in _FileExts)
			{
				// Both sides are upper-cased, and the loop stops at the first match.
				if (fileExt.ToUpper () == _fileExt.ToUpper ())
				{
					IsAllowed = true;
					break;
				}
			}

			return IsAllowed;
		}

		/// <summary>
		/// Uses the same matching rule as CheckFileExt but with a fixed list. Its only effect is
		/// whether the editor link inserts image markup or download markup.
		/// </summary>
		private static bool CheckIsImage (string fileExt)
		{
			bool IsImage = false;

			string _FileExt = ".JPG,.JPEG,.PNG,.GIF,.BMP,.TIFF,.SVG,.WMF";

			string[] _FileExts = _FileExt.Split (',');
			foreach (string _fileExt in _FileExts)
			{
				if (fileExt.ToUpper () == _fileExt.ToUpper ())
				{
					IsImage = true;
					break;
				}
			}

			return IsImage;
		}
	}
}
