/*
 * Serves a Sina user's posts as an RSS feed in place of HTML. Each property re-reads the query
 * string or app settings on every access and falls back to a default when the key is missing.
 * Render hands off to GenerateRSSFeed, which runs Authentication, copies every option onto a
 * SinaFeedManager, fetches the posts and streams the feed XML as the whole response. Any failed
 * check or unparsable value throws before output starts.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Text;
using Cyratec.App.SinaFeed.Lib;
using System.Configuration;

namespace Cyratec.App.SinaFeed.Web
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// True only for the text "true" in any letter case; any other value, or a missing key,
        /// means false rather than an error.
        /// </summary>
        protected bool CleanDB
        {
            get
            {
                var cleanDB = Request.QueryString["CleanDB"];
                return (cleanDB != null) && (cleanDB.ToLower() == "true");
            }
        }

        /// <summary>
        /// Has no default: reading it throws when the query string lacks SinaUserId, and both
        /// Authentication and GenerateRSSFeed read it.
        /// </summary>
        protected string SinaUserId
        {
            get
            {
                var sinaUserId = Request.QueryString["SinaUserId"];
                if (sinaUserId == null)
                    throw new Exception("SinaUserId is a must!");
                return sinaUserId;
            }
        }

        /// <summary>
        /// The name also goes to Encoding.GetEncoding for the response, so an unknown encoding name
        /// throws there.
        /// </summary>
        protected string TweetEncoding
        {
            get
            {
                var tweetEncoding = Request.QueryString["Encoding"];
                return tweetEncoding == null ? "UTF-8" : tweetEncoding;
            }
        }

        /// <summary>
        /// These default-true flags are false only when the parameter says so; bool.Parse accepts
        /// "true" or "false" in any case and throws FormatException on anything else, such as "1"
        /// or "yes".
        /// </summary>
        protected bool UseOriginalImage
        {
            get
            {
                var useOriginalImage = Request.QueryString["UseOriginalImage"];
                return useOriginalImage == null || bool.Parse(useOriginalImage);
            }
        }

        protected bool UseFullTitle
        {
            get
            {
                var useFullTitle = Request.QueryString["UseFullTitle"];
                return useFullTitle == null || bool.Parse(useFullTitle);
            }
        }

        protected bool RemoveQuotation
        {
            get
            {
                var removeQuotation = Request.QueryString["RemoveQuotation"];
                return removeQuotation == null || bool.Parse(removeQuotation);
            }
        }

        /// <summary>
        /// Missing means 140; non-numeric text makes int.Parse throw.
        /// </summary>
        protected int TitleMaxLength
        {
            get
            {
                var titleMaxLength = Request.QueryString["TitleMaxLength"];
                return titleMaxLength == null ? 140 : int.Parse(titleMaxLength);
            }
        }

        protected Int32 RssMaxItemCount
        {
            get
            {
                var rssMaxItemCount = Request.QueryString["RssMaxItemCount"];
                return rssMaxItemCount == null ? 100 : Int32.Parse(rssMaxItemCount);
            }
        }

        /// <summary>
        /// A missing query value becomes the empty string so it can be compared with AuthCodeConfig
        /// without a null check.
        /// </summary>
        protected string AuthCode
        {
            get
            {
                var qAuthCode = Request.QueryString["AuthCode"];
                return qAuthCode == null ? "" : qAuthCode;
            }
        }

        /// <summary>
        /// An empty or missing setting turns the AuthCode check off in Authentication.
        /// </summary>
        protected string AuthCodeConfig
        {
            get
            {
                var sAuthCodeConfig = ConfigurationManager.AppSettings["AuthCodeConfig"];
                return sAuthCodeConfig == null ? "" : sAuthCodeConfig;
            }
        }

        protected string AdminAuthCode
        {
            get
            {
                var qAdminAuthCode = Request.QueryString["AdminAuthCode"];
                return qAdminAuthCode == null ? "" : qAdminAuthCode;
            }
        }

        protected string AdminAuthCodeConfig
        {
            get
            {
                var sAdminAuthCodeConfig = ConfigurationManager.AppSettings["AdminAuthCodeConfig"];
                return sAdminAuthCodeConfig == null ? "" : sAdminAuthCodeConfig;
            }
        }

        /// <summary>
        /// Comma-separated list; empty or missing allows every user id.
        /// </summary>
        protected string AllowedUserIds
        {
            get
            {
                var sAllowedUserIds = ConfigurationManager.AppSettings["AllowedUserIds"];
                return sAllowedUserIds == null ? "" : sAllowedUserIds;
            }
        }

        protected bool AttachImageToEnclosure
        {
            get
            {
                var attachImageToEnclosure = Request.QueryString["AttachImageToEnclosure"];
                return attachImageToEnclosure == null || bool.Parse(attachImageToEnclosure);
            }
        }

        /// <summary>
        /// Unlike the other image flags, these two default to false when the parameter is absent.
        /// </summary>
        protected bool AttachImageToTitle
        {
            get
            {
                var attachImageToTitle = Request.QueryString["AttachImageToTitle"];
                return attachImageToTitle != null && bool.Parse(attachImageToTitle);
            }
        }

        protected bool AttachImageToDescription
        {
            get
            {
                var attachImageToDescription = Request.QueryString["AttachImageToDescription"];
                return attachImageToDescription != null && bool.Parse(attachImageToDescription);
            }
        }

        protected bool AttachOriginalMblogToRT
        {
            get
            {
                var attachOriginalMblogToRT = Request.QueryString["AttachOriginalMblogToRT"];
                return attachOriginalMblogToRT == null || bool.Parse(attachOriginalMblogToRT);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// base.Render is not called, so the page's form markup is never written; the response body
        /// is the feed alone.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            GenerateRSSFeed();
        }

        protected void GenerateRSSFeed()
        {
            // Runs first so a rejected request throws before CleanDB can touch the database or any
            // fetch starts.
            Authentication();

            var sfm = new SinaFeedManager();
            // Cleaning happens before the user id and options are set on the manager.
            if (CleanDB) sfm.CleanDB();
            sfm.SinaUserId = SinaUserId;
            sfm.TweetEncoding = TweetEncoding;
            sfm.UseOriginalImage = UseOriginalImage;
            sfm.UseFullTitle = UseFullTitle;
            sfm.RemoveQuotaion = RemoveQuotation;
            sfm.TitleMaxLength = TitleMaxLength;
            sfm.RssMaxItemCount = RssMaxItemCount;
            sfm.AttachImageToEnclosure = AttachImageToEnclosure;
            sfm.AttachImageToTitle = AttachImageToTitle;
            sfm.AttachImageToDescription = AttachImageToDescription;
            sfm.AttachOriginalMblogToRT = AttachOriginalMblogToRT;
            // Must follow all the settings above, since the fetch uses them.
            sfm.GetSinaTweets();

            // Discards anything already buffered so the body holds only the XML.
            Response.Clear();
            Response.Charset = TweetEncoding;
            // Charset and ContentEncoding take the same name, so the declared charset matches the
            // bytes written.
            Response.ContentEncoding = Encoding.GetEncoding(TweetEncoding);
            Response.ContentType = "text/xml";

            sfm.WriteRSSFeed(Response.OutputStream);

            Response.Flush();
            // Ends the request here so no further page output follows the feed.
            Response.End();
        }

        /// <summary>
        /// Passes silently when all checks succeed; each failure throws a plain Exception, which
        /// ends the request without a feed.
        /// </summary>
        private void Authentication()
        {
            if (AuthCodeConfig != String.Empty)
            {
                if (AuthCode != AuthCodeConfig)
                    throw new Exception("Authentication Failed!");
            }

            if (AllowedUserIds != String.Empty)
            {
                // Ids are split on ',' with no trimming and compared exactly, so "123, 456" holds
                // " 456" and does not match "456".
                var aAllowedUserIds = AllowedUserIds.Split(',');
                if (!aAllowedUserIds.Contains(SinaUserId))
                    throw new Exception(String.Format("The Sina id {0} is not allowed!", SinaUserId));
            }

            // Emptying the database is for the administrator alone, never for a feed's readers.
            if (CleanDB && (AdminAuthCodeConfig == String.Empty || AdminAuthCode != AdminAuthCodeConfig))
                throw new Exception("CleanDB Authentication Failed!");
        }
    }
}
