/*
 * Renders article HTML from theme template files. List builds a filtered, paged listing, and View
 * builds one article with its neighbours, its comments and a comment form. Both read the Theme
 * setting to find .config templates under Theme/<name>/Sub and query the article table joined to
 * its category. Each row fills a template through Function.LotReplace, which swaps each
 * placeholder key for the value at the same index. An article with a password shows the form from
 * getArticlePasswordCheckForm in place of its text.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;

using Valretia.Base;

namespace Valretia.Web.Usual
{
	public class Article
	{
		/// <summary>
		/// Reads Key, CategoryLabel or CategoryID, and Page from the query string, so a search and
		/// a category filter can apply together. The WHERE clause built here feeds both the page
		/// query and the count behind the pager.
		/// </summary>
		public static string List()
		{
			#region 获取配置

			string Theme = Global.GetSetting("Theme");
			
			string DataStr = string.Empty;

			string TempStr = Function.GetFileContent("Theme/" + Theme + "/Sub/List_Article.config");

			string GetKey = Function.GET("Key");

			string GetCategoryLabel = Function.GET("CategoryLabel");
			// A non-empty CategoryLabel wins over CategoryID. The label is HTML-encoded and its
			// single quotes are doubled to form the SQL literal, then the matching category's ID
			// is looked up. Without a label the raw CategoryID is used, and 0 means no category
			// filter.
			long CategoryID = GetCategoryLabel != "" ? Function.Intval(Function.GetField(Global.TableName_Category, "ID", "[Label] = '" + Function.HTMLEncode(GetCategoryLabel).Replace("'", "''") + "'")) : Function.Intval(Function.GET("CategoryID"));

			long Page = 0;
			// If Intval throws on the Page value, page 1 is used. Values below 1, such as 0 or
			// negatives, are raised to 1 just after.
			try
			{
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

			long EachPageNum = Function.Intval(Global.GetSetting("ArticleNum"));

			// ArticleNum below 1 is raised to 1, so the page size never reaches zero in the offset
			// or the pager.
			if (EachPageNum < 1)
			{
				EachPageNum = 1;
			}
			
			// Rows to skip before this page: page 3 with 10 per page gives (3 - 1) * 10 = 20.
			long PagedCursorPre = (Page - 1) * EachPageNum;
			#endregion
			
			#region 获取数据集
			
			string SQLLimitList = "";
			
			// The search term is encoded the same way as the category label and matched as a
			// substring of either Caption or Content.
			if (GetKey != "")
			{
				string SQLKey = Function.HTMLEncode(GetKey).Replace("'", "''");
				SQLLimitList += " AND (" + Global.TableName_Article + ".Caption LIKE '%" + SQLKey + "%' OR " + Global.TableName_Article + ".Content LIKE '%" + SQLKey + "%')";
			}
			
			if (CategoryID != 0)
			{
				SQLLimitList += " AND (" + Global.TableName_Article + ".Category = " + CategoryID + ")";
			}
			
			// Closed = 0 applies in every case. The optional filters were collected with a leading
			// AND, so they can be appended straight after it.
			SQLLimitList = " WHERE (" + Global.TableName_Article + ".Closed = 0)" + SQLLimitList;

			// Called with the row offset and the page size, ordered by Pub and then Publish,
			// newest first. Rows land in a table named after the article table, and the loop below
			// reads them back by that name.
			DataSet DS = Function.GetDS
			(
				"SELECT "
				+ Global.TableName_Article + ".ID AS ID,"
				+ Global.TableName_Article + ".Label AS Label,"
				+ Global.TableName_Article + ".Tag AS Tag,"
				+ Global.TableName_Article + ".Caption AS Caption,"
				+ Global.TableName_Article + ".Explain AS Explain,"
				+ Global.TableName_Article + ".Author AS Author,"
				+ Global.TableName_Article + ".Reader AS Reader,"
				+ Global.TableName_Article + ".Vote AS Vote,"
				+ Global.TableName_Article + ".Publish AS Publish,"
				+ Global.TableName_Article + ".Password AS Password,"
				+ Global.TableName_Category + ".ID AS CategoryID,"
				+ Global.TableName_Category + ".Caption AS CategoryCaption,"
				+ Global.TableName_Category + ".Label AS CategoryLabel"
				+ " FROM [" + Global.TableName_Article + "]"
				+ " LEFT JOIN [" + Global.TableName_Category + "] ON (" + Global.TableName_Article + ".Category = " + Global.TableName_Category + ".ID)"
				+ SQLLimitList
				+ " ORDER BY " + Global.TableName_Article + ".Pub DESC," + Global.TableName_Article + ".Publish DESC",
				PagedCursorPre,
				EachPageNum,
				Global.TableName_Article
			);
			#endregion

			#region 输出数据集
			foreach (DataRow Item in DS.Tables[Global.TableName_Article].Rows)
			{	
				string TagList = string.Empty;

				// GetFileContent is called for every row. An empty Tag column still splits into
				// one empty name, so one tag line is rendered. Any failure inside the loop is
				// swallowed and keeps the tags built so far.
				string TempTagList = Function.GetFileContent("Theme/" + Theme + "/Sub/Line_Tag.config");

				try
				{
					foreach (string Tag in Item["Tag"].ToString().Split(','))
					{
						string[] TagKeys = { "Tag.Name" };
						string[] TagVals = { Tag };
						TagList += Function.LotReplace(TempTagList, TagKeys, TagVals);
					}
				}
				catch
				{
				}

				// The year, month, day and time parts stay empty unless Publish is exactly in
				// yyyy-MM-dd HH:mm:ss form. In that case they are cut at offset 0 (4 chars), 5
				// (2), 8 (2) and 11 (8 chars, the whole time).
				string[] Publishs = { "", "", "", "" };

				if (Regex.IsMatch(Item["Publish"].ToString(), @"^(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})$"))
				{
					Publishs[0] = Item["Publish"].ToString().Substring(0,4);
					Publishs[1] = Item["Publish"].ToString().Substring(5,2);
					Publishs[2] = Item["Publish"].ToString().Substring(8,2);
					Publishs[3] = Item["Publish"].ToString().Substring(11,8);
				}

				// Each key pairs with the value at the same index in ItemVals, so a new
				// placeholder needs both entries in the same position.
				string[] ItemKeys = 
				{
					"Article.ID",
					"Article.Label",
					"Article.Tag",
					"Article.Caption",
					"Article.Explain",
					"Article.Author",
					"Article.Reader",
					"Article.Vote",
					"Article.Publish",
					"Article.Publish.Year",
					"Article.Publish.Month",
					"Article.Publish.Day",
					"Article.Publish.Time",
					"Category.ID",
					"Category.Caption",
					"Category.Label",
				};

				// When the article has a password, its Explain text is replaced by the password
				// form with isContent false, so the list does not show the summary.
				string[] ItemVals =
				{
					Item["ID"].ToString(),
					Item["Label"].ToString(),
					TagList,
					Item["Caption"].ToString(),
					Item["Password"].ToString() != "" ? getArticlePasswordCheckForm(Function.Intval(Item["ID"].ToString()), false) : Item["Explain"].ToString(),
					Item["Author"].ToString(),
					Item["Reader"].ToString(),
					Item["Vote"].ToString(),
					Item["Publish"].ToString(),
					Publishs[0],
					Publishs[1],
					Publishs[2],
					Publishs[3],
					Item["CategoryID"].ToString(),
					Item["CategoryCaption"].ToString(),
					Item["CategoryLabel"].ToString(),
				};

				DataStr += Function.LotReplace(TempStr, ItemKeys, ItemVals);
			}

			DS.Dispose();
			#endregion
			#region 输出页码
			// The pager reuses SQLLimitList, so the COUNT covers exactly the rows the list filters
			// on. Links go to Search/<key>_{P}.aspx when searching, otherwise to Category/<label
			// or ID>_{P}.aspx. The key or label is URL-encoded, and the {P} token is handed to
			// GetPages with the pattern.
			DataStr += Function.GetFileContent("Theme/" + Theme + "/Sub/Pages.config").Replace
			(
				"{Pages}",
				Function.GetPages
				(
					Function.Intval(Function.ExecuteScalar(
						"SELECT COUNT(*) FROM [" + Global.TableName_Article + "]" + SQLLimitList
					).ToString()),
					Page,
					EachPageNum,
					Global.ConfigAppPath + (GetKey != "" ? 
					"Search/" + HttpContext.Current.Server.UrlEncode(GetKey) + "_{P}.aspx" :
					"Category/" + (GetCategoryLabel != "" ? HttpContext.Current.Server.UrlEncode(GetCategoryLabel) : CategoryID.ToString()) + "_{P}.aspx")
				)
			);
			#endregion
			
			return DataStr;
		}

		/// <summary>
		/// Resolves the article by articleID when it is non-zero, otherwise by articleLabel, and
		/// only among rows with Closed = 0. It then renders the article with its previous and next
		/// neighbours by Publish, appends the comment list and the comment form, and finally adds
		/// one to Reader.
		/// </summary>
		public static string View(long articleID, string articleLabel)
		{
			#region 获取配置
			string Theme = Global.GetSetting("Theme");

			string URL = Global.GetSetting("URL");

			string DataStr = "";

			long ArticleID = Function.Intval(Function.GetField
			(
				Global.TableName_Article,
				"ID",
				(articleID != 0 ? "[ID] = " + articleID : "[Label] = '" + Function.HTMLEncode(articleLabel).Replace("'", "''") + "'") + " AND [Closed] = 0"
			));
			
			#endregion
			
			// now starts as the current time and is replaced by the article's Publish value when
			// the row is found. It is the pivot for the neighbour lookups, so a missing article
			// makes them relative to the present moment.
			string now = Function.GetNow();

			#region 获取数据集
			DataSet DS = Function.GetDS
			(
				"SELECT "
				+ Global.TableName_Article + ".ID AS ID,"
				+ Global.TableName_Article + ".Label AS Label,"
				+ Global.TableName_Article + ".Tag AS Tag,"
				+ Global.TableName_Article + ".Caption AS Caption,"
				+ Global.TableName_Article + ".Content AS Content,"
				+ Global.TableName_Article + ".Author AS Author,"
				+ Global.TableName_Article + ".Reader AS Reader,"
				+ Global.TableName_Article + ".Vote AS Vote,"
				+ Global.TableName_Article + ".Publish,"
				+ Global.TableName_Article + ".Password,"
				+ Global.TableName_Category + ".ID AS CategoryID,"
				+ Global.TableName_Category + ".Caption AS CategoryCaption,"
				+ Global.TableName_Category + ".Label AS CategoryLabel"
				+ " FROM [" + Global.TableName_Article + "] LEFT JOIN [" + Global.TableName_Category + "] ON (" + Global.TableName_Article + ".Category = " + Global.TableName_Category + ".ID)"
				+ " WHERE " + Global.TableName_Article + ".ID = " + ArticleID
				+ " AND " + Global.TableName_Article + ".Closed = 0",
				0,
				1,
				Global.TableName_Article
			);
			
			foreach (DataRow Item in DS.Tables[Global.TableName_Article].Rows)
			{
				now = Item["Publish"].ToString();
			}
			#endregion
			
			#region 获取配置
			string TempStr = Function.GetFileContent("Theme/" + Theme + "/Sub/View_Article.config");
			#endregion
			
			#region 获取边接篇目
			// Seven slots in query column order: ID, Label, Caption, Author, Publish, Reader,
			// Vote. They stay empty when no neighbour exists.
			string[] Pre = { "", "", "", "", "", "", "" };

			string[] Next = { "", "", "", "", "", "", "" };

			// Previous is the newest open article published before the pivot. Next, below, is the
			// oldest one after it. The pivot is compared as a quoted string literal.
			DataSet PRE = Function.GetDS
			(
				"SELECT [ID], [Label], [Caption], [Author], [Publish], [Reader], [Vote] FROM [" + Global.TableName_Article + "] WHERE [Publish] < '" + now.Replace("'", "''") + "' AND [Closed] = 0 ORDER BY [Publish] DESC",
				0,
				1,
				Global.TableName_Article
			);

			foreach (DataRow Item in PRE.Tables[Global.TableName_Article].Rows)
			{
				Pre[0] = Item["ID"].ToString();
				Pre[1] = Item["Label"].ToString();
				Pre[2] = Item["Caption"].ToString();
				Pre[3] = Item["Author"].ToString();
				Pre[4] = Item["Publish"].ToString();
				Pre[5] = Item["Reader"].ToString();
				Pre[6] = Item["Vote"].ToString();
			}

			PRE.Reset();

			DataSet NEX = Function.GetDS
			(
				"SELECT [ID], [Label], [Caption], [Author], [Publish], [Reader], [Vote] FROM [" + Global.TableName_Article + "] WHERE [Publish] > '" + now.Replace("'", "''") + "' AND [Closed] = 0 ORDER BY [Publish] ASC",
				0,
				1,
				Global.TableName_Article
			);

			foreach (DataRow Item in NEX.Tables[Global.TableName_Article].Rows)
			{
				Next[0] = Item["ID"].ToString();
				Next[1] = Item["Label"].ToString();
				Next[2] = Item["Caption"].ToString();
				Next[3] = Item["Author"].ToString();
				Next[4] = Item["Publish"].ToString();
				Next[5] = Item["Reader"].ToString();
				Next[6] = Item["Vote"].ToString();
			}

			NEX.Dispose();
			#endregion
			
			#region 输出数据集
			foreach (DataRow Item in DS.Tables[Global.TableName_Article].Rows)
			{	
				string TagList = "";

				string TempTagList = Function.GetFileContent("Theme/" + Theme + "/Sub/Line_Tag.config");

				try
				{
					foreach (string Tag in Item["Tag"].ToString().Split(','))
					{
						string[] TagKeys = { "Tag.Name" };
						string[] TagVals = { Tag };
						TagList += Function.LotReplace(TempTagList, TagKeys, TagVals);
					}
				}
				catch
				{
				}

				string[] ItemKeys =
				{	
					"Setting.URL",

					"Previous.Article",
					"Previous.Article.ID",
					"Previous.Article.Label",
					"Previous.Article.Caption",
					"Previous.Article.Author",
					"Previous.Article.Publish",
					"Previous.Article.Reader",
					"Previous.Article.Vote",

					"Next.Article",
					"Next.Article.ID",
					"Next.Article.Label",
					"Next.Article.Caption",
					"Next.Article.Author",
					"Next.Article.Publish",
					"Next.Article.Reader",
					"Next.Article.Vote",

					"Article.ID",
					"Article.Label",
					"Article.Tag",
					"Article.Caption",
					"Article.Content",
					"Article.Author",
					"Article.Reader",
					"Article.Vote",
					"Article.Publish",

					"Category.ID",
					"Category.Caption",
					"Category.Label",
				};

				// The Previous and Next links point to Article/<Label>.aspx, or to
				// Article/<ID>.aspx when the label is empty. An empty Caption means there is no
				// neighbour and gives a fixed text instead of a link. Protected content becomes
				// the password form with isContent true; otherwise Global.Sys_CutLine markers are
				// removed from the content.
				string[] ItemVals =
				{
					URL,

					Pre[2] != "" ? "<a href=\"" + Global.ConfigAppPath + "Article/" + (Pre[1] != "" ? Pre[1] : Pre[0]) + ".aspx\" title=\"" + Pre[2] + "\">上一篇</a>" : "没有了",
					Pre[0],
					Pre[1],
					Pre[2],
					Pre[3],
					Pre[4],
					Pre[5],
					Pre[6],

					Next[2] != "" ? "<a href=\"" + Global.ConfigAppPath + "Article/" + (Next[1] != "" ? Next[1] : Next[0]) + ".aspx\" title=\"" + Next[2] + "\">下一篇</a>" : "没有了",
					Next[0],
					Next[1],
					Next[2],
					Next[3],
					Next[4],
					Next[5],
					Next[6],

					Item["ID"].ToString(),
					Item["Label"].ToString(),
					TagList,
					Item["Caption"].ToString(),
					Item["Password"].ToString() != "" ? getArticlePasswordCheckForm(Function.Intval(Item["ID"].ToString()), true) : Item["Content"].ToString().Replace(Global.Sys_CutLine, ""),
					Item["Author"].ToString(),
					Item["Reader"].ToString(),
					Item["Vote"].ToString(),
					Item["Publish"].ToString(),
					Item["CategoryID"].ToString(),
					Item["CategoryCaption"].ToString(),
					Item["CategoryLabel"].ToString(),
				};

				DataStr += Function.LotReplace(TempStr, ItemKeys, ItemVals);
			}

			DS.Dispose();
			#endregion

			#region 输出评论
			// The comments and the post form follow the article markup. Both use the resolved
			// ArticleID, not the raw arguments.
			DataStr += Comment.List(ArticleID, 1);
			#endregion

			#region 提交评论
			DataStr += getCommentPost(ArticleID);
			#endregion
			
			// The read counter is bumped only after all output is built, and on every call of
			// View.
			Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Article + "] SET [Reader] = [Reader] + 1 WHERE [ID] = " + ArticleID);
			
			return DataStr;
		}

		/// <summary>
		/// Fills the comment form template with the article ID and with the guest's author, mail
		/// and URL read from cookies.
		/// </summary>
		private static string getCommentPost(long articleID)
		{
			string Theme = Global.GetSetting("Theme");

			string DataStr = string.Empty;

			string TempStr = Function.GetFileContent("Theme/" + Theme + "/Sub/Post_Comment.config");

			string[] TempKeys =
			{
				"Article.ID",
				"Post.Author",
				"Post.Mail",
				"Post.URL",
			};

			string[] TempVals =
			{
				articleID.ToString(),
				Function.CookieGet("GuestAuthor"),
				Function.CookieGet("GuestMail"),
				Function.CookieGet("GuestURL"),
			};

			DataStr += Function.LotReplace(TempStr, TempKeys, TempVals);

			return DataStr;
		}
		
		/// <summary>
		/// Builds an inline form whose submit calls the client-side ArticlePasswordCheck with the
		/// article ID, the typed password, and 1 for full content or 0 for the summary. The input's
		/// id carries the article ID, so several forms on one list page do not clash.
		/// </summary>
		public static string getArticlePasswordCheckForm(long articleID, bool isContent)
		{
			string DataStr = string.Empty;

			DataStr += "<form method=\"post\" action=\"javascript:ArticlePasswordCheck(" + articleID + ",document.getElementById('ArticlePasswordCheck_PWDInput_" + articleID + "').value," + (isContent ? "1" : "0") + ");\">密码：<input type=\"password\" id=\"ArticlePasswordCheck_PWDInput_" + articleID + "\" class=\"cssInput\" /><input type=\"submit\" value=\"验证\" class=\"cssButton\" /></form>";

			return DataStr;
		}
	}
}
