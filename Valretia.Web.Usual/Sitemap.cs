/*
 * Writes an XML sitemap straight to the response instead of returning it. It starts with one entry
 * for the site root, then adds entries for articles, categories, tags and pages, each with loc,
 * lastmod, changefreq and priority. Every entry uses the same fixed change frequency and priority,
 * and each query is capped at Num rows. Articles and pages are listed twice, once by label and
 * once by ID.
 */
using System;
using System.Data;
using System.Globalization;
using System.Web;

using Valretia.Base;

namespace Valretia.Web.Usual
{
	public class Sitemap
	{
		public static void Display()
		{
			// The content type is set before any output, so the reply is served as XML.
			HttpContext.Current.Response.ContentType = "text/xml";

			string URL = Global.GetSetting("URL");

			string ChangeFreq = "always";

			string Priority = "0.8";

			string DateFormat = "yyyy-MM-dd";

			// Row cap passed to each GetDS call: at most 1000 articles, categories, tags and
			// pages, each taken from the start of its ordering.
			long Num = 1000;

			string DataStr = "";

			DataStr += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";

			DataStr += "<urlset xmlns=\"http://www.google.com/schemas/sitemap/0.84\">\n";

			DataStr += "<url>\n";
			// The root entry is dated today in the invariant yyyy-MM-dd form, so the format does
			// not follow the server culture.
			DataStr += "<loc>" + URL + "/</loc>\n";
			DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
			DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";
			DataStr += "<priority>" + Priority + "</priority>\n";
			DataStr += "</url>\n";

			// Articles are fetched newest first by Publish, and the same rows feed both article
			// loops.
			DataSet article = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "] ORDER BY [Publish] DESC", 0, Num, Global.TableName_Article);

			foreach (DataRow Item in article.Tables[Global.TableName_Article].Rows)
			{
				DataStr += "<url>\n";

				// Labels are HTML-decoded before URL-encoding, so the URL carries the plain label
				// text.
				DataStr += "<loc>" + URL + "/Article/" + Function.URLEncode(Function.HTMLDecode(Item["Label"].ToString())) + ".aspx</loc>\n";
				
				// lastmod comes from Publish. If DateTime.Parse fails on it, today's date is
				// written instead, so every entry keeps a lastmod.
				try
				{
					DataStr += "<lastmod>" + System.DateTime.Parse(Item["Publish"].ToString()).ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				}
				catch
				{
					DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				}
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			// A second pass over the same articles writes the ID-based URL form.
			foreach (DataRow Item in article.Tables[Global.TableName_Article].Rows)
			{
				DataStr += "<url>\n";

				DataStr += "<loc>" + URL + "/Article/" + Item["ID"].ToString() + ".aspx</loc>\n";
				
				try
				{
					DataStr += "<lastmod>" + System.DateTime.Parse(Item["Publish"].ToString()).ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				}
				catch
				{
					DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				}
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			article.Reset();

			DataSet category = Function.GetDS("SELECT * FROM [" + Global.TableName_Category + "] ORDER BY [Sorting] ASC", 0, Num, Global.TableName_Category);

			// Categories are addressed by ID only, and no date is read from them, so their lastmod
			// is today.
			foreach (DataRow Item in category.Tables[Global.TableName_Category].Rows)
			{
				DataStr += "<url>\n";

				DataStr += "<loc>" + URL + "/Category/" + Item["ID"].ToString() + ".aspx</loc>\n";
				
				DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			category.Reset();

			DataSet tag = Function.GetDS("SELECT * FROM [" + Global.TableName_Tag + "] ORDER BY [ArticleCount] DESC", 0, Num, Global.TableName_Tag);

			foreach (DataRow Item in tag.Tables[Global.TableName_Tag].Rows)
			{
				DataStr += "<url>\n";

				// Tags use their Name, decoded and encoded like article labels, and come ordered
				// by ArticleCount, largest first.
				DataStr += "<loc>" + URL + "/Tag/" + Function.URLEncode(Function.HTMLDecode(Item["Name"].ToString())) + ".aspx</loc>\n";
				
				DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			tag.Reset();

			DataSet page = Function.GetDS("SELECT * FROM [" + Global.TableName_Page + "] ORDER BY [Sorting] ASC", 0, Num, Global.TableName_Page);

			foreach (DataRow Item in page.Tables[Global.TableName_Page].Rows)
			{
				DataStr += "<url>\n";

				DataStr += "<loc>" + URL + "/Page/" + Function.URLEncode(Function.HTMLDecode(Item["Label"].ToString())) + ".aspx</loc>\n";
				
				DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			// A second pass over the pages writes the ID URL form, as for the articles.
			foreach (DataRow Item in page.Tables[Global.TableName_Page].Rows)
			{
				DataStr += "<url>\n";

				DataStr += "<loc>" + URL + "/Page/" + Item["ID"].ToString() + ".aspx</loc>\n";
				
				DataStr += "<lastmod>" + System.DateTime.Now.ToString(DateFormat, DateTimeFormatInfo.InvariantInfo) + "</lastmod>\n";
				
				DataStr += "<changefreq>" + ChangeFreq +"</changefreq>\n";

				DataStr += "<priority>" + Priority + "</priority>\n";

				DataStr += "</url>\n";
			}

			page.Dispose();

			DataStr += "</urlset>\n";

			// The whole document is built in memory and written in one call.
			HttpContext.Current.Response.Write(DataStr);
		}
	}
}
