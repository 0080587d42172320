/*
 * Keeps the Tag table and the comma-separated Tag column of articles consistent. Names are
 * HTML-encoded with Function.HTMLEncode, and single quotes are doubled, before being embedded in
 * SQL text. Articles are found with four patterns that match a name as the only, first, last or
 * middle list item. Insert adds tags or refreshes their counts; Delete and Update remove or rename
 * a tag in both places; Count recomputes article counts. Delete, Update and both Count methods
 * collect their statements into one batch and send it in a single call.
 */
using System;
using System.Data;

namespace Valretia.Base
{
    public class TagOperate
    {
        //编码Tag名并转义为SQL字符串内容
        private static string SqlLiteral(string name)
        {
            // Encodes a name the same way stored tags are written, then doubles each single quote
            // so it can sit inside '...' in SQL. For example, a'b becomes a''b if the encoding
            // leaves the quote alone.
            return Function.HTMLEncode(name).Replace("'", "''");
        }
        //插入Tag操作
        public static void Insert(string[] tagName)
        {
            try
            {
                foreach (string a in tagName)
                {
                    // Null and blank entries are skipped, so they never create a tag row.
                    if (a != null)
                    {
                        if (a.Trim() != "")
                        {
                            // Every '#' is removed before the name is looked up or stored.
                            string tagN = a.Replace("#","");
                            //插入到数据表
                            if (Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Tag + "] WHERE [Name] = '" + SqlLiteral(tagN) + "'").ToString()) == 0)
                            {
                                // A new tag is inserted with its article count computed now, while
                                // an existing tag only gets a recount. The patterns "x", "x,%",
                                // "%,x" and "%,x,%" match "x" as a whole list item, so "xy" is not
                                // counted.
                                Function.ExecuteNonQuery("INSERT INTO [" + Global.TableName_Tag + "] ([Name],[ArticleCount]) VALUES ('" + SqlLiteral(tagN) + "'," + Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + SqlLiteral(tagN) + "' OR [Tag] LIKE '" + SqlLiteral(tagN) + ",%' OR [Tag] LIKE '%," + SqlLiteral(tagN) + "' OR [Tag] LIKE '%," + SqlLiteral(tagN) + ",%'").ToString()) + ")");
                            }
                            else
                            {
                                Function.ExecuteNonQuery("UPDATE [" + Global.TableName_Tag + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + SqlLiteral(tagN) + "' OR [Tag] LIKE '" + SqlLiteral(tagN) + ",%' OR [Tag] LIKE '%," + SqlLiteral(tagN) + "' OR [Tag] LIKE '%," + SqlLiteral(tagN) + ",%') WHERE [Name] = '" + SqlLiteral(tagN) + "'");
                            }
                        }
                    }
                }
            }
            catch
            {
                // The caller shows the failure instead of reporting the tags as saved.
                throw;
            }
        }
        public static void Delete(string[] tagName)
        {
            try
            {
                // Statements are only collected inside the loop, so if a read throws, nothing has
                // been written yet.
                string SQLString = String.Empty;
                foreach (string s in tagName)
                {
                    SQLString += "DELETE FROM [" + Global.TableName_Tag + "] WHERE [Name] = '" + SqlLiteral(s) + "';";
                    // Candidate articles are those where the encoded name is a whole item of the
                    // Tag list.
                    DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + SqlLiteral(s) + "' OR [Tag] LIKE '" + SqlLiteral(s) + ",%' OR [Tag] LIKE '%," + SqlLiteral(s) + "' OR [Tag] LIKE '%," + SqlLiteral(s) + ",%'", Global.TableName_Article);
                    foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
                    {
                        // An article whose entire Tag value is this tag has the value cleared to
                        // an empty string.
                        if (dr["Tag"].ToString() == Function.HTMLEncode(s))
                        {
                            SQLString += "UPDATE [" + Global.TableName_Article + "] SET [Tag] = '' WHERE [ID] = " + dr["ID"].ToString() + ";";
                        }
                        else
                        {
                            // Only the whole item goes: with commas around the list, ",b," in
                            // ",a,b,c," becomes "," and the trim gives "a,c", while "ab" stays.
                            SQLString += "UPDATE [" + Global.TableName_Article + "] SET [Tag] = '" + ("," + dr["Tag"].ToString() + ",").Replace("," + Function.HTMLEncode(s) + ",", ",").Trim(',').Replace("'", "''") + "' WHERE [ID] = " + dr["ID"].ToString() + ";";
                        }
                    }
                    ds.Dispose();
                }
                // All tag deletions and article updates go out together in one call.
                Function.ExecuteNonQuery(SQLString);
            }
            catch
            {
                // The caller shows the failure instead of reporting the deletion as done.
                throw;
            }
        }
        public static void Update(string oldName, string newName)
        {
            // '#' is stripped from both names, just as Insert does, so the old name matches what
            // Insert stored.
            oldName=oldName.Replace("#","");
            newName=newName.Replace("#","");
            try
            {
                string SQLString = String.Empty;
                SQLString += "UPDATE [" + Global.TableName_Tag + "] SET [Name] = '" + SqlLiteral(newName) + "' WHERE [Name] = '" + SqlLiteral(oldName) + "';";
                DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + SqlLiteral(oldName) + "' OR [Tag] LIKE '" + SqlLiteral(oldName) + ",%' OR [Tag] LIKE '%," + SqlLiteral(oldName) + "' OR [Tag] LIKE '%," + SqlLiteral(oldName) + ",%'", Global.TableName_Article);
                foreach (DataRow dr in ds.Tables[Global.TableName_Article].Rows)
                {
                    if (dr["Tag"].ToString() == Function.HTMLEncode(oldName))
                    {
                        // An article whose entire Tag value is the old name gets the new name as
                        // its whole value.
                        SQLString += "UPDATE [" + Global.TableName_Article + "] SET [Tag] = '" + SqlLiteral(newName) + "' WHERE [ID] = " + dr["ID"].ToString() + ";";
                    }
                    else
                    {
                        // Renaming middle, first or last items, whole items only: with commas
                        // around the list, ",old," becomes ",new," and "xold" stays.
                        SQLString += "UPDATE [" + Global.TableName_Article + "] SET [Tag] = '" + ("," + dr["Tag"].ToString() + ",").Replace("," + Function.HTMLEncode(oldName) + ",", "," + Function.HTMLEncode(newName) + ",").Trim(',').Replace("'", "''") + "' WHERE [ID] = " + dr["ID"].ToString() + ";";
                    }
                }
                ds.Dispose();
                // The tag rename and every article change are sent as one batch.
                Function.ExecuteNonQuery(SQLString);
            }
            catch
            {
                // The caller shows the failure instead of reporting the rename as done.
                throw;
            }
        }
        /// <summary>
        /// Recounts articles for every stored tag. It returns the number of Tag rows read, even
        /// when the batch update then fails, because the catch discards the error.
        /// </summary>
        public static int Count()
        {
            int i = 0;
            try
            {
                string SQLString = String.Empty;
                DataSet ds = Function.GetDS("SELECT * FROM [" + Global.TableName_Tag + "]", Global.TableName_Tag);
                foreach (DataRow dr in ds.Tables[Global.TableName_Tag].Rows)
                {
                    i++;
                    // Stored names are already in encoded form, so only quotes are doubled here
                    // and no encoding is applied again.
                    string tagN = dr["Name"].ToString().Replace("'", "''");
                    SQLString += "UPDATE [" + Global.TableName_Tag + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + tagN + "' OR [Tag] LIKE '" + tagN + ",%' OR [Tag] LIKE '%," + tagN + "' OR [Tag] LIKE '%," + tagN + ",%') WHERE [Name] = '" + tagN + "';";
                }
                Function.ExecuteNonQuery(SQLString);
            }
            catch
            {
            }
            return i;
        }
        /// <summary>
        /// The return is the number of names given, not the number of tags found or updated, and
        /// any error is discarded.
        /// </summary>
        public static int Count(string[] tagName)
        {
            int i = 0;
            try
            {
                string SQLString = String.Empty;
                foreach (string s in tagName)
                {
                    i++;
                    SQLString += "UPDATE [" + Global.TableName_Tag + "] SET [ArticleCount] = (SELECT COUNT(*) FROM [" + Global.TableName_Article + "] WHERE [Tag] = '" + SqlLiteral(s) + "' OR [Tag] LIKE '" + SqlLiteral(s) + ",%' OR [Tag] LIKE '%," + SqlLiteral(s) + "' OR [Tag] LIKE '%," + SqlLiteral(s) + ",%') WHERE [Name] = '" + SqlLiteral(s) + "';";
                }
                Function.ExecuteNonQuery(SQLString);
            }
            catch
            { }
            return i;
        }
    }
}
