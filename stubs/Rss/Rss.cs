// Stand-in for RSS.NET (namespace Rss), which no package registry serves: only the members that
// SinaFeedManager calls, writing real RSS 2.0 XML in the feed's encoding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Rss
{
    public class RssFeed
    {
        private readonly Encoding encoding;

        public RssFeed(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public List<RssChannel> Channels { get; } = new List<RssChannel>();

        /// <summary>Writes the feed; the stream is left open.</summary>
        public void Write(Stream stream)
        {
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, Indent = true }))
            {
                writer.WriteStartElement("rss");
                writer.WriteAttributeString("version", "2.0");
                foreach (RssChannel channel in Channels)
                {
                    writer.WriteStartElement("channel");
                    WriteElement(writer, "title", channel.Title);
                    WriteElement(writer, "link", channel.Link);
                    WriteElement(writer, "description", channel.Description);
                    WriteElement(writer, "copyright", channel.Copyright);
                    WriteElement(writer, "lastBuildDate", channel.LastBuildDate);
                    WriteElement(writer, "generator", channel.Generator);
                    WriteElement(writer, "docs", channel.Docs);
                    foreach (RssItem item in channel.Items)
                    {
                        writer.WriteStartElement("item");
                        WriteElement(writer, "title", item.Title);
                        WriteElement(writer, "link", item.Link);
                        WriteElement(writer, "description", item.Description);
                        if (item.Enclosure != null)
                        {
                            writer.WriteStartElement("enclosure");
                            writer.WriteAttributeString("url", item.Enclosure.Url.ToString());
                            writer.WriteAttributeString("length", item.Enclosure.Length.ToString(CultureInfo.InvariantCulture));
                            writer.WriteAttributeString("type", item.Enclosure.Type);
                            writer.WriteEndElement();
                        }
                        WriteElement(writer, "guid", item.Guid.Name);
                        WriteElement(writer, "pubDate", item.PubDate);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        public void Write(String fileName)
        {
            using (FileStream stream = File.Create(fileName))
                Write(stream);
        }

        private static void WriteElement(XmlWriter writer, String name, Object value)
        {
            // RFC 822; a date without a kind is taken as UTC already
            if (value is DateTime date)
                value = (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date).ToString("r", CultureInfo.InvariantCulture);
            if (value != null)
                writer.WriteElementString(name, value.ToString());
        }
    }

    public class RssChannel
    {
        public String Title { get; set; }
        public String Description { get; set; }
        public DateTime LastBuildDate { get; set; }
        public Uri Link { get; set; }
        public String Generator { get; set; }
        public String Copyright { get; set; }
        public String Docs { get; set; }
        public List<RssItem> Items { get; } = new List<RssItem>();
    }

    public class RssItem
    {
        public String Title { get; set; }
        public String Description { get; set; }
        public Uri Link { get; set; }
        public RssEnclosure Enclosure { get; set; }
        public RssGuid Guid { get; set; }
        public DateTime PubDate { get; set; }
    }

    public class RssEnclosure
    {
        public Uri Url { get; set; }
        public String Type { get; set; }
        public Int32 Length { get; set; }
    }

    public class RssGuid
    {
        public String Name { get; set; }
    }
}
