/*
 * Tests SinaFeedManager end to end: a local HttpListener answers every request with the JSON in
 * the shared static reply, Fetch sets that reply and then calls GetSinaTweets, and Items or Titles
 * read the items back out of the RSS that WriteRSSFeed writes. Each test first deletes the
 * database file, so posts persist only within one test, even across new manager instances. xUnit
 * runs the tests of one class one after another, which keeps the shared reply and database file
 * from being used by two tests at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Cyratec.App.SinaFeed.Lib;
using Xunit;

namespace Cyratec.App.SinaFeed.Tests
{
    public class SinaFeedManagerTests
    {
        const String Pic = "http://ww1.sinaimg.cn/thumbnail/a1.jpg";
        /// <summary>
        /// The repost fragment; its rootuid matches the at-map value that some tests pass, and its
        /// rtreason carries a quoted older reply.
        /// </summary>
        const String Repost = "\"rt\":{\"rootuid\":1700000002,\"rootid\":\"zB2\",\"fromuid\":1700000002,\"rtnick\":\"rtnick\",\"rturl\":\"\",\"rtreason\":\"good //@older:quoted\",\"rootrtnum\":7}";
        /// <summary>
        /// Written by the test thread and read by the listener thread at request time, so each
        /// request is answered with whatever the most recent Fetch set.
        /// </summary>
        static volatile String reply;

        static SinaFeedManagerTests()
        {
            // the widget service, answering every request with the reply that the test set
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18931/");
            listener.Start();
            // A background thread, so it does not keep the test process alive; GetContext blocks
            // until the next request arrives.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public SinaFeedManagerTests()
        {
            // File.Delete does not fail when the file is already absent, so the first test runs
            // without one.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db", "SinaFeed.mdb"));
        }

        /// <summary>
        /// The text, pic and at arguments go into the JSON without escaping, so they must not
        /// contain quotes or backslashes; rt is appended after a comma only when given.
        /// </summary>
        static String Post(String mblogid, int time, String text, String pic = "", String at = "{}", String rt = "")
        {
            return "{\"mblogid\":\"" + mblogid + "\",\"uid\":\"1700000001\",\"time\":" + time + ",\"strtime\":\"\",\"source\":\"\",\"rtnum\":0,\"cmtnum\":0,"
                + "\"content\":{\"text\":\"" + text + "\",\"pic\":\"" + pic + "\",\"at\":" + at + "}" + (rt == "" ? "" : "," + rt) + "}";
        }

        static SinaFeedManager Fetch(SinaFeedManager manager, params String[] posts)
        {
            // Sets count to the number of posts to match the result array.
            reply = "{\"errno\":0,\"errmsg\":\"\",\"count\":" + posts.Length + ",\"result\":[" + String.Join(",", posts) + "]}";
            manager.SinaUserId = "1700000001";
            manager.GetSinaTweets();
            return manager;
        }

        static XElement[] Items(SinaFeedManager manager)
        {
            MemoryStream stream = new MemoryStream();
            manager.WriteRSSFeed(stream);
            // Writing leaves the stream at its end, so it is rewound before loading.
            stream.Position = 0;
            return XDocument.Load(stream).Descendants("item").ToArray();
        }

        static String[] Titles(SinaFeedManager manager)
        {
            return Items(manager).Select(item => (String)item.Element("title")).ToArray();
        }

        [Fact]
        public void GetSinaTweetsStoresThePosts()
        {
            SinaFeedManager manager = Fetch(new SinaFeedManager(), Post("zA2", 200, "second"), Post("zA1", 100, "first"));
            Assert.Equal(new[] { "second", "first" }, Titles(manager));
        }

        [Fact]
        public void WriteRSSFeedToStreamWritesRss20()
        {
            MemoryStream stream = new MemoryStream();
            Fetch(new SinaFeedManager(), Post("zA1", 86400, "first")).WriteRSSFeed(stream);
            // A byte-order mark, if written, decodes to U+FEFF, which XDocument.Parse would reject
            // as text before the root element.
            XElement rss = XDocument.Parse(Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF')).Root;
            Assert.Equal("2.0", (String)rss.Attribute("version"));
            Assert.Equal("http://t.sina.com.cn/1700000001", (String)rss.Element("channel").Element("link"));
            XElement item = rss.Element("channel").Element("item");
            Assert.Equal("http://t.sina.com.cn/1700000001/zA1", (String)item.Element("guid"));
            Assert.Equal("http://t.sina.com.cn/1700000001/zA1", (String)item.Element("link"));
            // A time of 86400 seconds is one day after the Unix epoch, which is 2 January 1970,
            // written in GMT.
            Assert.Equal("Fri, 02 Jan 1970 00:00:00 GMT", (String)item.Element("pubDate"));
        }

        [Fact]
        public void WriteRSSFeedToFileWritesTheFeed()
        {
            String fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "feed.xml");
            Fetch(new SinaFeedManager(), Post("zA1", 100, "first")).WriteRSSFeed(fileName);
            Assert.Equal("first", (String)XDocument.Load(fileName).Descendants("item").Single().Element("description"));
        }

        [Fact]
        public void CleanDBEmptiesTheStoredPosts()
        {
            SinaFeedManager manager = Fetch(new SinaFeedManager(), Post("zA1", 100, "first"));
            manager.CleanDB();
            Assert.Empty(Items(manager));
            // Fetching the same post again stores it again, so CleanDB also forgets which posts
            // were already seen.
            Assert.Equal(new[] { "first" }, Titles(Fetch(manager, Post("zA1", 100, "first"))));
        }

        [Fact]
        public void GetRtUserNameGivesTheAtNamedUser()
        {
            SinaFeedManager manager = Fetch(new SinaFeedManager(), Post("zA2", 200, "original", at: "{\"nick\":\"1700000002\"}", rt: Repost), Post("zA1", 100, "first"));
            Assert.Equal("nick", manager.GetRtUserName(1));
            // Index 1 gives "nick", the at-map key whose value matches the rootuid 1700000002;
            // index 2 gives null.
            Assert.Null(manager.GetRtUserName(2));
        }

        [Fact]
        public void ASecondFetchStoresOnlyNewPosts()
        {
            SinaFeedManager manager = Fetch(new SinaFeedManager(), Post("zA1", 100, "first"));
            // zA1 comes again with zA2, yet appears only once, so a post already stored is
            // skipped.
            Fetch(manager, Post("zA2", 200, "second"), Post("zA1", 100, "first"));
            Assert.Equal(new[] { "second", "first" }, Titles(manager));
        }

        [Fact]
        public void ARepostReadsReasonThenOriginal()
        {
            Fetch(new SinaFeedManager(), Post("zA1", 100, "original", at: "{\"nick\":\"1700000002\"}", rt: Repost));
            Fetch(new SinaFeedManager { RemoveQuotaion = false }, Post("zA2", 200, "original", rt: Repost));
            // Quote removal happens when posts are stored: zA1, stored with defaults, loses
            // "//@older:quoted" and names the original's author by the at-map key "nick", while
            // zA2, stored with RemoveQuotaion false, keeps the quote and, having no at entry,
            // falls back to rtnick; zA2 comes first because it is newer.
            Assert.Equal(new[] { "good //@older:quoted //@rtnick:original", "good //@nick:original" }, Titles(new SinaFeedManager { SinaUserId = "1700000001" }));
            Assert.Equal("good //@older:quoted", Titles(new SinaFeedManager { SinaUserId = "1700000001", AttachOriginalMblogToRT = false })[0]);
        }

        [Fact]
        public void ALongTextIsCutInTheTitleOnly()
        {
            String text = new String('x', 60);
            // Sixty characters give a title of the first 50 plus "..." when UseFullTitle is false,
            // while the description keeps all 60.
            XElement item = Items(Fetch(new SinaFeedManager { UseFullTitle = false }, Post("zA1", 100, text)))[0];
            Assert.Equal(new String('x', 50) + "...", (String)item.Element("title"));
            Assert.Equal(text, (String)item.Element("description"));
        }

        [Fact]
        public void TheImageGoesWhereTheOptionsSay()
        {
            SinaFeedManager manager = Fetch(new SinaFeedManager(), Post("zA2", 200, "photo", Pic), Post("zA1", 100, "text"));
            XElement[] items = Items(manager);
            Assert.Equal("http://ww1.sinaimg.cn/large/a1.jpg", (String)items[0].Element("enclosure").Attribute("url"));
            Assert.Equal("image/jpeg", (String)items[0].Element("enclosure").Attribute("type"));
            Assert.Equal("photo", (String)items[0].Element("title"));
            Assert.Null(items[1].Element("enclosure"));

            // These options are changed without another fetch, so image placement is decided when
            // the feed is written, not when posts are stored.
            manager.UseOriginalImage = false;
            manager.AttachImageToEnclosure = false;
            manager.AttachImageToTitle = true;
            manager.AttachImageToDescription = true;
            items = Items(manager);
            Assert.Null(items[0].Element("enclosure"));
            // With UseOriginalImage false the thumbnail URL is kept and appended after a space.
            Assert.Equal("photo " + Pic, (String)items[0].Element("title"));
            Assert.Equal("photo " + Pic, (String)items[0].Element("description"));
            Assert.Equal("text", (String)items[1].Element("title"));
        }

        [Fact]
        public void ItemsComeNewestFirstUpToRssMaxItemCount()
        {
            // Posts arrive out of time order; sorting by time gives 300, 200 and 100, and a limit
            // of 2 drops the post at 100.
            SinaFeedManager manager = Fetch(new SinaFeedManager { RssMaxItemCount = 2 }, Post("zA1", 100, "old"), Post("zA3", 300, "new"), Post("zA2", 200, "mid"));
            Assert.Equal(new[] { "new", "mid" }, Titles(manager));
        }
    }
}
