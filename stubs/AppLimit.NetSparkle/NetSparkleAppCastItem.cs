// Stand-in for AppLimit.NetSparkle (see Sparkle.cs): one item of the app cast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AppLimit.NetSparkle
{
    /// <summary>
    /// One version offered by the app cast: an RSS item whose enclosure (or the item itself) holds
    /// the url and the sparkle: attributes or elements version, dsaSignature, releaseNotesLink,
    /// minimumSystemVersion, maximumSystemVersion and minNetFramework.
    /// </summary>
    public class NetSparkleAppCastItem : IComparable<NetSparkleAppCastItem>
    {
        public string AppName;
        public string AppVersionInstalled;
        public string Version;
        public string ReleaseNotesLink;
        public string DownloadLink;
        public string DSASignature;
        public string MinimumSystemVersion;
        public string MaximumSystemVersion;
        public string MinNetFramework;

        internal Version ParsedVersion => System.Version.TryParse(Version, out Version version) ? version : null;

        /// <summary>
        /// Orders by version; an item without a readable version comes first.
        /// </summary>
        public int CompareTo(NetSparkleAppCastItem other)
        {
            if (other == null)
            {
                return 1;
            }

            Version mine = ParsedVersion, theirs = other.ParsedVersion;
            return mine == null ? (theirs == null ? 0 : -1) : mine.CompareTo(theirs);
        }

        internal static IEnumerable<NetSparkleAppCastItem> ReadAppCast(string appCast, string installedVersion)
        {
            XElement channel = XDocument.Parse(appCast).Descendants("channel").First();
            string appName = (string)channel.Element("title");
            foreach (XElement item in channel.Elements("item"))
            {
                XElement enclosure = item.Element("enclosure") ?? item;
                Func<string, string> value = name =>
                    enclosure.Attributes().Concat(item.Attributes()).FirstOrDefault(a => a.Name.LocalName == name)?.Value
                    ?? item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                yield return new NetSparkleAppCastItem
                {
                    AppName = appName,
                    AppVersionInstalled = installedVersion,
                    Version = value("version"),
                    ReleaseNotesLink = value("releaseNotesLink"),
                    DownloadLink = value("url"),
                    DSASignature = value("dsaSignature"),
                    MinimumSystemVersion = value("minimumSystemVersion"),
                    MaximumSystemVersion = value("maximumSystemVersion"),
                    MinNetFramework = value("minNetFramework")
                };
            }
        }
    }
}
