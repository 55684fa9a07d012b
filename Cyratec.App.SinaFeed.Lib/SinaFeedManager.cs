/*
 * Fetches one user's microblog posts as JSON from a configurable widget endpoint and keeps the new
 * ones in a Jet (Access) database over OLE DB. It also turns the stored posts into an RSS channel.
 * GetSinaTweets reads the reply through GetServerJson and skips posts that IsMblogExists already
 * finds. It then writes each remaining post through StoreMblog, StoreMblogContent, StoreMblogAt
 * and StoreRt, linking the rows by the identity values those methods return, and ends with one
 * CreateLog row. WriteRSSFeed reads those rows back through GenerateChannel, GetMblogs,
 * GetRtByMblogId and GetRtUserName. SinaUserId has to be set before either path runs, since it
 * fills both the request URL and the query filter.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Net;
using System.Configuration;
using System.Web;

using Rss;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyratec.App.SinaFeed.Lib
{
    /// <summary>
    /// 将新浪微博数据抓取并整理成RSS的类
    /// 使用新浪微博中的Widget JSON数据
    /// </summary>
    /// <remarks>
    /// 　　修改Web.config里的配置，将SinaUserId设置成你想要抓取的微博用户的ID，如：
    ///    &lt;add key="SinaUserId" value="用户ID" /&gt;
    /// </remarks>
    public class SinaFeedManager
    {
        /// <summary>
        /// 新浪微博JSON数据抓取接口URL
        /// </summary>
        protected String SinaBaseServiceUrl
        {
            get
            {
                // The setting is read again on every access. A configured value replaces the
                // default format, and its {0} slot receives SinaUserId in SinaServiceUrl.
                object o = System.Configuration.ConfigurationManager.AppSettings["SinaBaseServiceUrl"];
                return o == null ? "http://v.t.sina.com.cn/widget/getusermblog.php?uid={0}" : (String)o;
            }
        }

        /// <summary>
        /// Uses the configured connection string when there is one; otherwise it builds a Jet 4.0
        /// string pointing at db\SinaFeed.mdb under the site root or the application base
        /// directory.
        /// </summary>
        protected String SinaFeedDBConnectionString
        {
            get
            {
                object o = ConfigurationManager.AppSettings["SinaFeedDBConnectionString"];
                if (o == null)
                {
                    String dbDir = String.Empty;

                    // Outside a web request there is no HttpContext, so the app base directory is
                    // used instead. Both paths must end in a separator, which the "db\\" suffix
                    // relies on; an AppDomain's base may lack it (one made by a test runner under
                    // Mono), so it is added there.
                    if (HttpContext.Current != null)
                    {
                        dbDir = HttpContext.Current.Server.MapPath("~/");
                    }
                    else
                    {
                        // Example: a base of C:\app and a base of C:\app\ both become C:\app\, so
                        // the data source becomes C:\app\db\SinaFeed.mdb.
                        dbDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    }
                    return String.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data source={0}db\\SinaFeed.mdb", dbDir);
                }
                return (String)o;
            }
        }

        protected Boolean UseProxy
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["UseProxy"];
                // bool.Parse ignores case, but any text other than true or false makes it throw,
                // and every call to GetServerJson would then fail.
                return o == null ? false : bool.Parse((String)o);
            }
        }

        /// <summary>
        /// ProxyAddress, ProxyPort, ProxyDomain, ProxyUserName and ProxyUserPassword are read only
        /// by GetServerJson, and only when UseProxy is true.
        /// </summary>
        protected String ProxyAddress
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["ProxyAddress"];
                return o == null ? "" : (String)o;
            }
        }

        protected Int32 ProxyPort
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["ProxyPort"];
                // A non-numeric setting makes Int32.Parse throw when the proxy is built.
                return o == null ? 8080 : Int32.Parse((String)o);
            }
        }

        protected String ProxyDomain
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["ProxyDomain"];
                return o == null ? "exampledomain" : (String)o;
            }
        }

        protected String ProxyUserName
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["ProxyUserName"];
                return o == null ? "proxyuser" : (String)o;
            }
        }

        protected String ProxyUserPassword
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["ProxyUserPassword"];
                return o == null ? "<proxy-password>" : (String)o;
            }
        }

        /// <summary>
        /// 获取接口URL
        /// </summary>
        protected String SinaServiceUrl
        {
            get
            {
                // Example: with SinaUserId set to 12345, the default format ends in uid=12345.
                // With the default empty id, the uid query value is empty.
                return String.Format(SinaBaseServiceUrl, SinaUserId);
            }
        }

        /// <summary>
        /// RSS的channel页URL
        /// </summary>
        protected String RssChannelUrl
        {
            get
            {
                Object o = System.Configuration.ConfigurationManager.AppSettings["RssChannelUrl"];
                // GenerateChannel passes this value to new Uri, so a configured value must be an
                // absolute URL or building the channel throws.
                return o == null ? "http://t.sina.com.cn/" + this.SinaUserId : (String)o;
            }
        }

        protected String RssBaseGuid
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["RssBaseGuid"];
                // The default base ends with a slash because GenerateChannel appends each post's
                // id directly to it to form the item guid and link.
                return o == null ? "http://t.sina.com.cn/" + this.SinaUserId + "/" : (String)o;
            }
        }

        protected String RssTitle
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["RssTitle"];
                return o == null ? "Example Author Sina Micro Blog" : (String)o;
            }
        }

        protected String RssDescription
        {
            get
            {
                object o = System.Configuration.ConfigurationManager.AppSettings["RssDescription"];
                return o == null ? "Example Author Sina Micro Blog RSS Feed." : (String)o;
            }
        }

        #region properties of feed building
        /// <summary>
        /// Formatted as text into the TOP clause of GetMblogs rather than passed as a parameter, so
        /// it caps how many of the newest stored posts the feed holds.
        /// </summary>
        private Int32 rssMaxItemCount = 100;
        /// <summary>
        /// 生成RSS的item记录数
        /// </summary>
        public Int32 RssMaxItemCount
        {
            get
            {
                return this.rssMaxItemCount;
            }
            set
            {
                this.rssMaxItemCount = value;
            }
        }

        /// <summary>
        /// Empty by default. It fills the service URL, the default channel link and guid base, and
        /// the Uid filter in GetMblogs, so it must be set before fetching or writing a feed.
        /// </summary>
        private String sinaUserId = "";
        /// <summary>
        /// 抓取微博的新浪用户的UID
        /// </summary>
        public String SinaUserId
        {
            set
            {
                this.sinaUserId = value;
            }
            get
            {
                return this.sinaUserId;
            }
        }
        private String tweetEncoding = "UTF-8";
        /// <summary>
        /// 抓取JSON数据的编码格式
        /// </summary>
        public String TweetEncoding
        {
            set
            {
                this.tweetEncoding = value;
            }
            get { return this.tweetEncoding; }
        }
        /// <summary>
        /// When true, GenerateChannel replaces every "thumbnail" in the stored picture URL with
        /// "large". The stored URL itself is never changed.
        /// </summary>
        private Boolean useOriginalImage = true;
        /// <summary>
        /// 是否使用原始图片
        /// 如果为false，则使用缩略图
        /// 否则取得原始分辨率的图片
        /// 一般情况原始图片都会很大，会导致生成的RSS正文过大而无法显示
        /// </summary>
        public Boolean UseOriginalImage
        {
            set
            {
                this.useOriginalImage = value;
            }
            get
            {
                return this.useOriginalImage;
            }
        }

        /// <summary>
        /// When false, GenerateChannel cuts titles longer than TitleMaxLength; when true,
        /// TitleMaxLength is ignored.
        /// </summary>
        private Boolean useFullTitle = true;
        /// <summary>
        /// 是否使用微博全部内容作为RSS的标题
        /// 如果为false，则取标题的前N位数
        /// 使用N位标题时，如果有更新，网页可以正确读取，内位是新内容，但您订阅器的RSS更新时无法识别新旧内容，因此默认情况下会设置为 true
        /// </summary>
        public Boolean UseFullTitle
        {
            set
            {
                this.useFullTitle = value;
            }
            get
            {
                return this.useFullTitle;
            }
        }

        /// <summary>
        /// Applied in GetSinaTweets at store time. Changing it later does not alter repost reasons
        /// already in the database.
        /// </summary>
        private Boolean removeQuotation = true;
        /// <summary>
        /// 是否去掉微博内容中被重复的引用内容
        /// </summary>
        public Boolean RemoveQuotaion
        {
            set
            {
                this.removeQuotation = value;
            }
            get { return this.removeQuotation; }
        }
        /// <summary>
        /// Example: with 50 and a 80-character text, the title is the first 50 characters plus
        /// "...", 53 characters in all. Texts of 50 characters or fewer stay whole.
        /// </summary>
        private Int32 titleMaxLength = 50;
        /// <summary>
        /// 使用前N个标题作为RSS生成时的标题
        /// </summary>
        public Int32 TitleMaxLength
        {
            set
            {
                this.titleMaxLength = value;
            }
            get
            {
                return this.titleMaxLength;
            }
        }
        /// <summary>
        /// The three image flags are independent. Any combination may be set, and each one only
        /// takes effect when the row has a picture.
        /// </summary>
        private Boolean attachImageToEnclosure = true;
        /// <summary>
        /// 是否将图片摘要附加到RSS item的enclosure元素中，阅读器通常使用该元素控制着附件，一般显示在内容的最后。
        /// 设置为true时会附加到enclosure元素中
        /// </summary>
        public Boolean AttachImageToEnclosure
        {
            set
            {
                this.attachImageToEnclosure = value;
            }
            get
            {
                return this.attachImageToEnclosure;
            }
        }

        private Boolean attachImageToTitle = false;
        /// <summary>
        /// 是否将图片摘要附加到RSS item的Title元素中
        /// 设置为true时会将图片地址附加到标题后
        /// </summary>
        public Boolean AttachImageToTitle
        {
            set
            {
                this.attachImageToTitle = value;
            }
            get
            {
                return this.attachImageToTitle;
            }
        }

        private Boolean attachImageToDescription = false;
        /// <summary>
        /// 是否将图片摘要附加到RSS item的Description元素中
        /// 设置为true时会将图片地址附加到全文中的最后
        /// </summary>
        public Boolean AttachImageToDescription
        {
            set
            {
                this.attachImageToDescription = value;
            }
            get
            {
                return this.attachImageToDescription;
            }
        }
        /// <summary>
        /// When true, a repost item shows the repost reason followed by " //@", the root user's
        /// name, ":" and the stored content text. When false, only the reason is shown.
        /// </summary>
        private Boolean attachOriginalMblogToRT = true;
        /// <summary>
        /// 是否将引用(Reference)的原始微博内容也附加到RSS中
        /// 如果该微博是一个对其他微博的引用，则如果为True则会将其引用的原始微博内容也附加到RSS生成的微博内容中
        /// </summary>
        public Boolean AttachOriginalMblogToRT
        {
            set
            {
                this.attachOriginalMblogToRT = value;
            }
            get
            {
                return this.attachOriginalMblogToRT;
            }
        }
        #endregion

        #region public method
        /// <summary>
        /// 抓取用户的微博，并存储尚未存储的微博
        /// </summary>
        public void GetSinaTweets()
        {
            // A WebException other than a timeout, or a malformed reply, propagates out of here
            // before anything is stored or logged.
            String reply = GetServerJson(SinaServiceUrl);
            // A timed-out fetch gives an empty reply: nothing new is stored.
            if (reply == "") return;
            JObject json = JObject.Parse(reply);
            int count = 0;
            foreach (JToken mblog in json["result"])
            {
                // Duplicates are detected by the service's mblogid string alone, so re-running the
                // fetch only adds posts not seen before.
                if (IsMblogExists((String)mblog["mblogid"])) continue;
                // time is stored as received; GenerateChannel later reads it as seconds since
                // 1970. The local clock is stored separately as CreateTime.
                int mblogId = StoreMblog((String)mblog["mblogid"], (String)mblog["uid"], (int)mblog["time"], (String)mblog["strtime"],
                    (String)mblog["source"], (int)mblog["rtnum"], (int)mblog["cmtnum"], DateTime.Now);
                JToken content = mblog["content"];
                // The returned content id is what links each at-mention row, and GenerateChannel
                // later uses it to find the root user's name.
                int contentId = StoreMblogContent(mblogId, (String)content["text"], (String)content["pic"]);
                // The "at" value is walked as a JSON object. Each property name is stored as
                // AtUserKey and its value as AtUserValue, one row per property.
                foreach (JProperty at in content["at"])
                    StoreMblogAt(contentId, at.Name, (String)at.Value);
                JToken rt = mblog["rt"];
                if (rt != null)
                {
                    String rtreason = (String)rt["rtreason"];
                    /// 去掉转发理由中再次引用的 //@ 之后的内容
                    int quotation = rtreason.IndexOf("//@");
                    if (RemoveQuotaion && quotation >= 0) rtreason = rtreason.Substring(0, quotation).Trim();
                    StoreRt((int)rt["rootuid"], (String)rt["rootid"], (int)rt["fromuid"], (String)rt["rtnick"], (String)rt["rturl"],
                        rtreason, (int)rt["rootrtnum"], mblogId);
                }
                // Counts only posts stored by this run; skipped duplicates are not counted.
                count++;
            }
            // Runs once after the loop, logging the reply's errno and errmsg with the number of
            // new posts. A timed-out fetch returns earlier and writes no log row.
            CreateLog((int)json["errno"], (String)json["errmsg"], count, DateTime.Now);
        }

        /// <summary>
        /// 爬取数据，并生成RSS
        /// </summary>
        public void WriteRSSFeed(Stream stream)
        {
            // Both overloads build the same channel and a UTF-8 feed; they differ only in whether
            // it goes to a stream or a file.
            RssChannel channel = GenerateChannel();

            RssFeed rssFeed = new RssFeed(System.Text.Encoding.UTF8);
            rssFeed.Channels.Add(channel);
            rssFeed.Write(stream);
        }

        /// <summary>
        /// 爬取数据，并生成RSS
        /// </summary>
        public void WriteRSSFeed(String fileName)
        {
            RssChannel channel = GenerateChannel();

            RssFeed rssFeed = new RssFeed(System.Text.Encoding.UTF8);
            rssFeed.Channels.Add(channel);
            rssFeed.Write(fileName);
        }
        #endregion

        #region protected method
        /// <summary>
        /// 生成RSS的channel
        /// </summary>
        protected RssChannel GenerateChannel()
        {
            ///填入要显示的RSS Channel元素信息
            RssChannel channel = new RssChannel();
            channel.Title = RssTitle;
            channel.Description = RssDescription;
            channel.LastBuildDate = DateTime.Now;
            // new Uri throws here if RssChannelUrl is not an absolute URL, before any rows are
            // read.
            channel.Link = new Uri(RssChannelUrl);
            channel.Generator = "http://www.feedauthor.example";
            channel.Copyright = "@Example Author";
            channel.Docs = "http://www.feedauthor.example";

            // Rows arrive newest first by Time, at most RssMaxItemCount of them, and only for the
            // current SinaUserId.
            DataTable table = GetMblogs();

            foreach (DataRow row in table.Rows)
            {
                RssItem rssItem = new RssItem();
                String firstImg = String.Empty;
                // A database null converts to an empty string with ToString, so the length test is
                // what skips rows without a picture.
                if (row["Pic"] != null && row["Pic"].ToString().Length > 0)
                {
                    String img = row["Pic"].ToString();
                    if (UseOriginalImage)
                        firstImg = img.Replace("thumbnail", "large");
                    else
                        firstImg = img;
                }

                // Both joined tables have an Id column, so the result names them by alias. b.Id
                // keys the repost lookup and c.Id keys the at-mention lookup.
                int mainMblogId = (int)row["b.Id"];
                int contentId = (int)row["c.Id"];
                String cText = String.Empty;
                DataTable rtTable = GetRtByMblogId(mainMblogId);
                // Only the first repost row is used. Its reason, not the content text, becomes the
                // start of the item.
                if (rtTable.Rows.Count > 0)
                {
                    cText = rtTable.Rows[0]["Rtreason"].ToString();
                    if (AttachOriginalMblogToRT)
                    {
                        // The most recently stored at-mention key for this content is taken as the
                        // root user's name, with the stored repost nickname as the fallback.
                        // Example: reason "Agree", name "x" and text "hello" give "Agree
                        // //@x:hello".
                        String rootUserName = GetRtUserName(contentId);
                        if (string.IsNullOrEmpty(rootUserName)) rootUserName = rtTable.Rows[0]["Rtnick"].ToString();
                        cText = cText + " //@" + rootUserName + ":" + row["CText"].ToString();

                    }
                }
                else
                {
                    cText = row["CText"].ToString();
                }
                String title = string.Empty;
                // The title is cut before any image URL is appended. With AttachImageToTitle set,
                // the URL therefore follows the "..." rather than being cut off.
                if (cText.Length > TitleMaxLength && !UseFullTitle)
                {
                    title = cText.Substring(0, TitleMaxLength) + "...";
                }
                else
                {
                    title = cText;
                }
                rssItem.Title = title;
                rssItem.Description = cText;

                if (firstImg.Length > 0)
                {
                    if (AttachImageToEnclosure)
                    {
                        RssEnclosure enclosure = new RssEnclosure();
                        // The picture URL must be absolute, or new Uri throws and the whole
                        // channel fails to build.
                        enclosure.Url = new Uri(firstImg);
                        // The type comes only from the URL's ending; see GetMIMEType.
                        enclosure.Type = GetMIMEType(firstImg);
                        enclosure.Length = 1;
                        rssItem.Enclosure = enclosure;
                    }

                    if (AttachImageToTitle)
                        rssItem.Title += " " + firstImg;

                    if (AttachImageToDescription)
                        rssItem.Description = rssItem.Description + " " + firstImg;
                }

                // Time is read as Unix seconds from midnight 1970-01-01. Example: 86400 gives
                // midnight 1970-01-02.
                int createDate = (int)row["Time"];
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                dt = dt.AddSeconds(createDate);
                /// 信息更新时间
                rssItem.PubDate = dt;

                /// guid，这个值必须是全站唯一的
                String guid = RssBaseGuid + row["b.Mblogid"].ToString().Replace("\"","");
                // Double quotes are removed from the stored id before it is appended to
                // RssBaseGuid. The same string serves as both guid and item link, so it must form
                // an absolute URL.
                RssGuid rssGuid = new RssGuid();
                rssGuid.Name = guid;
                rssItem.Guid = rssGuid;
                rssItem.Link = new Uri(guid);
                ///填写RSS Item元素信息

                channel.Items.Add(rssItem);
            }
            return channel;
        }
        #endregion

        #region protected internal methods for database operations
        protected String GetMIMEType(String url)
        {
            // Only the lower-cased ending is tested, so "A.PNG" gives image/png. A URL with a
            // query string or an unknown ending falls through to image/jpeg.
            String str = url.ToLower();
            if (str.EndsWith("jpe") || str.EndsWith("jpg") || str.EndsWith("jpeg"))
                return "image/jpeg";
            else
                if (str.EndsWith("gif"))
                    return "image/gif";
                else
                    if (str.EndsWith("png"))
                        return "image/png";
                    else
                        if (str.EndsWith("bmp"))
                            return "image/bmp";
                        else
                            return "image/jpeg";
        }

        protected DataTable GetMblogs()
        {
            // The join yields one row per content row of each post. The item cap is formatted into
            // the text, while the user id goes in as a parameter.
            String sql = String.Format("SELECT TOP {0} * FROM Mblog b INNER JOIN MblogContent c ON b.Id=c.MblogId WHERE Uid=@Uid ORDER BY b.[Time] DESC", this.RssMaxItemCount);
            return OleDbHelper.ExecuteDataset(SinaFeedDBConnectionString, CommandType.Text, sql, new OleDbParameter[] { new OleDbParameter("@Uid", SinaUserId) }).Tables[0];
        }
        public String GetRtUserName(int contentId)
        {
            // Ordering by Id descending makes the last-inserted at-mention for the content win.
            // The method returns null when the content has no mentions.
            String sql = String.Format("SELECT * FROM MblogAt WHERE ContentId=@ContentId ORDER BY [Id] DESC");
            DataTable res = OleDbHelper.ExecuteDataset(SinaFeedDBConnectionString, CommandType.Text, sql,
                new OleDbParameter[] { new OleDbParameter("@ContentId", contentId) }).Tables[0];
            if (res.Rows.Count > 0)
                return res.Rows[0]["AtUserKey"].ToString();
            return null;
        }

        /// <summary>
        /// 从服务器抓取JSON
        /// </summary>
        protected String GetServerJson(String url)
        {
            /// 新建Web请求
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            /// 连接超时时间
            request.Timeout = 15000;
            /// 保持连接
            request.KeepAlive = true;
            /// 阻止缓存
            request.AllowWriteStreamBuffering = false;
            /// 设置访问时不自动跳转
            request.AllowAutoRedirect = false;
            // The proxy is attached only when UseProxy is true; otherwise the request keeps its
            // default proxy settings.
            if (this.UseProxy)
            {
                System.Net.WebProxy p = new WebProxy(ProxyAddress, ProxyPort);
                /// 要修改成你的身份：（当抓取其他主机的信息时，服务器会检查Credential，而proxy的NetworkCredential)
                p.Credentials = new System.Net.NetworkCredential(ProxyUserName, ProxyUserPassword, ProxyDomain);
                request.Proxy = p;
            }

            // Declared outside the try so that the finally block can close a response that was
            // obtained before a read failed.
            HttpWebResponse response = null;
            try
            {
                /// 取得服务器响应结果
                response = (HttpWebResponse)request.GetResponse();
                /// 获取服务器编码格式
                System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");
                /// 创建读取流
                Stream stream = response.GetResponseStream();
                /// 创建读取器
                StreamReader reader = new StreamReader(stream, encoding);
                /// 读取全部内容
                string result = reader.ReadToEnd();
                /// 关闭对象
                reader.Close();
                // The response is closed here and again in finally; closing an already closed
                // response has no further effect.
                stream.Close();
                response.Close();
                return result;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
            {
                /// 连接超时
                return "";
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit: after a normal return, after a timeout that returns an empty
                // string, and after a rethrown error.
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// 创建一个日志
        /// </summary>
        protected void CreateLog(int errno, String errmsg, int count, DateTime dt)
        {
            // OLE DB binds these parameters by position rather than by name, so the array order
            // must match the order of the placeholders in the SQL. The same holds for every insert
            // below.
            String sql = "INSERT INTO Log(Errno, Errmsg, [Count], CreateTime) VALUES( @Errno, @Errmsg, @Count, @CreateTime)";
            OleDbHelper.ExecuteNonQuery(SinaFeedDBConnectionString, CommandType.Text, sql,
                new OleDbParameter[] { 
                    new OleDbParameter("@Errno",errno) ,
                    new OleDbParameter("@Errmsg",errmsg),
                    new OleDbParameter("@Count",count),
                    new OleDbParameter("@CreateTime",dt.ToString())
                });
        }

        /// <summary>
        /// 判断项目是否已经存在
        /// </summary>
        protected Boolean IsMblogExists(String mblogid)
        {
            // Counts rows with the given mblogid; any count above zero means the post is already
            // stored.
            String sql = "SELECT COUNT(*) FROM Mblog WHERE Mblogid=@Mblogid";
            Int32 ret = (Int32)OleDbHelper.ExecuteScalar(SinaFeedDBConnectionString, CommandType.Text, sql,
                new OleDbParameter[] {  new OleDbParameter("@Mblogid",mblogid) });
            return ret > 0;
        }

        /// <summary>
        /// 存储微博数据，并返回它的自动编号
        /// </summary>
        protected Int32 StoreMblog(String mblogid, String uid, int time, String strtime, String source, int rtnum, int cmtnum, DateTime dateTime)
        {
            // The insert and the SELECT @@IDENTITY query share one open connection. @@IDENTITY
            // reports the last identity created on that same connection, so it returns this row's
            // Id.
            String sql = "INSERT INTO Mblog(Mblogid, Uid, [Time], Strtime, Source, Rtnum, Cmtnum, CreateTime) VALUES( @Mblogid, @Uid, @Time, @Strtime, @Source, @Rtnum, @Cmtnum, @CreateTime)";
            String sql2 = "Select @@IDENTITY";
            using (OleDbConnection con = new OleDbConnection(SinaFeedDBConnectionString))
            {
                OleDbHelper.ExecuteNonQuery(con, CommandType.Text, sql,
                    new OleDbParameter[] { 
                    new OleDbParameter("@Mblogid",mblogid) ,
                    new OleDbParameter("@Uid",uid),
                    new OleDbParameter("@Time",time),
                    new OleDbParameter("@Strtime",strtime),
                    new OleDbParameter("@Source",source),
                    new OleDbParameter("@Rtnum",rtnum),
                    new OleDbParameter("@Cmtnum",cmtnum),
                    new OleDbParameter("@CreateTime",dateTime.ToString())
                    });
                // The returned Id becomes the MblogId of the content row and of any repost row.
                return (Int32)OleDbHelper.ExecuteScalar(con, CommandType.Text, sql2);
            }
        }

        /// <summary>
        /// 存储微博内容，并返回它的自动编号
        /// </summary>
        protected Int32 StoreMblogContent(int mblogId, String text, String pic)
        {
            /// 去掉首尾引号
            if (text.StartsWith("\"")) text = text.Substring(1);
            // Removes at most one leading and one trailing double quote. Example: "hi" wrapped in
            // quotes becomes hi, while a lone quote becomes an empty string.
            if (text.EndsWith("\"")) text = text.Substring(0, text.Length - 1);

            String sql = "INSERT INTO MblogContent(Ctext, Pic, MblogId) VALUES( @Ctext, @Pic, @MblogId)";
            String sql2 = "Select @@IDENTITY";
            using (OleDbConnection con = new OleDbConnection(SinaFeedDBConnectionString))
            {
                OleDbHelper.ExecuteNonQuery(con, CommandType.Text, sql,
                    new OleDbParameter[] { 
                    new OleDbParameter("@Ctext",text),
                    new OleDbParameter("@Pic",pic),
                    new OleDbParameter("@MblogId",mblogId),
                    });
                // This identity, read on the same connection as the insert, is the ContentId that
                // the at-mention rows point to.
                return (Int32)OleDbHelper.ExecuteScalar(con, CommandType.Text, sql2);
            }
        }

        /// <summary>
        /// k and v are one property name and value from the post's "at" object. The returned
        /// identity is not used by GetSinaTweets.
        /// </summary>
        protected Int32 StoreMblogAt(int newMblogContentId, String k, String v)
        {
            String sql = "INSERT INTO MblogAt(AtUserKey, AtUserValue, ContentId) VALUES( @AtUserKey, @AtUserValue, @ContentId)";
            String sql2 = "Select @@IDENTITY";
            using (OleDbConnection con = new OleDbConnection(SinaFeedDBConnectionString))
            {
                OleDbHelper.ExecuteNonQuery(con, CommandType.Text, sql,
                    new OleDbParameter[] { 
                    new OleDbParameter("@AtUserKey",k) ,
                    new OleDbParameter("@AtUserValue",v),
                    new OleDbParameter("@ContentId",newMblogContentId)
                    });
                return (Int32)OleDbHelper.ExecuteScalar(con, CommandType.Text, sql2);
            }
        }
        /// <summary>
        /// mblogId ties the repost details to the Mblog row, and GenerateChannel finds them again
        /// by that key through GetRtByMblogId.
        /// </summary>
        protected Int32 StoreRt(int rootuid, String rootid, int fromuid, String rtnick, String rturl, String rtreason, int rootrtnum, int mblogId)
        {
            String sql = "INSERT INTO MblogRt(Rootuid, Rootid, Fromuid, Rtnick, Rturl, Rtreason, Rootrtnum, MblogId) VALUES( @Rootuid, @Rootid, @Fromuid, @Rtnick, @Rturl, @Rtreason, @Rootrtnum, @MblogId)";
            String sql2 = "Select @@IDENTITY";
            using (OleDbConnection con = new OleDbConnection(SinaFeedDBConnectionString))
            {
                OleDbHelper.ExecuteNonQuery(con, CommandType.Text, sql,
                    new OleDbParameter[] { 
                    new OleDbParameter("@Rootuid",rootuid) ,
                    new OleDbParameter("@Rootid",rootid),
                    new OleDbParameter("@Fromuid",fromuid),
                    new OleDbParameter("@Rtnick",rtnick),
                    new OleDbParameter("@Rturl",rturl),
                    new OleDbParameter("@Rtreason",rtreason),
                    new OleDbParameter("@Rootrtnum",rootrtnum),
                    new OleDbParameter("@MblogId",mblogId),
                    });
                return (Int32)OleDbHelper.ExecuteScalar(con, CommandType.Text, sql2);
            }
        }
        protected DataTable GetRtByMblogId(int mblogid)
        {
            // Returns every repost row for the post, possibly none. GenerateChannel reads only the
            // first row.
            String sql = String.Format("SELECT * FROM MblogRt WHERE MblogId=@MblogId");
            return OleDbHelper.ExecuteDataset(SinaFeedDBConnectionString, CommandType.Text, sql, new OleDbParameter[] { new OleDbParameter("@MblogId", mblogid) })
                .Tables[0];
        }

        /// <summary>
        /// Empties the Mblog and Log tables. IsMblogExists then finds no posts, so the next
        /// GetSinaTweets stores every post in the reply again.
        /// </summary>
        public void CleanDB()
        {
            String sql = "DELETE FROM Mblog";
            OleDbHelper.ExecuteNonQuery(SinaFeedDBConnectionString, CommandType.Text, sql);
            String sql1 = "DELETE FROM Log";
            OleDbHelper.ExecuteNonQuery(SinaFeedDBConnectionString, CommandType.Text, sql1);
        }
        #endregion
    }
}
