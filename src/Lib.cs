/*
 * Shared helpers: a path under the user's application-data folder, XML loading and attribute
 * lookup, console logging through per-name cached loggers, and a deterministic HMAC-SHA256
 * password derivation.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Velneto.RISr2.Lib
{
    public static class FolderHelper
    {
        public enum RISFolders { RIS }

        /// <summary>
        /// Returns the folder named after risFolder in the user's application data folder
        /// </summary>
        public static string getRISDirectoryPath(RISFolders risFolder)
        {
            // For RISFolders.RIS the result is "<ApplicationData>/RIS"; the folder itself is not
            // created.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), risFolder.ToString());
        }
    }

    public static class XMLHelper
    {
        public static XmlDocument getXmlDocument(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws an XmlException when the text is not well-formed XML.
            doc.LoadXml(xml);
            return doc;
        }

        public static XmlAttribute getAttribute(this XmlNode node, string name)
        {
            // The indexer returns null when the attribute is missing, and Attributes is null for
            // non-element nodes such as text nodes.
            return node.Attributes[name];
        }
    }
}

namespace Velneto.RISr2.Lib.LogWriter
{
    public class Logger
    {
        private readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        public void Info(string text)
        {
            LogManager.Write("INFO", name, text);
        }

        public void Error(string text)
        {
            LogManager.Write("ERROR", name, text);
        }
    }

    public static class LogManager
    {
        private static readonly ConcurrentDictionary<string, Logger> loggers = new ConcurrentDictionary<string, Logger>();

        public static Logger GetCachedLogger(string name)
        {
            // GetOrAdd returns the stored Logger for a name already seen, so repeated calls share
            // one instance; under a race the factory may run twice, but only one Logger is kept.
            return loggers.GetOrAdd(name, n => new Logger(n));
        }

        public static void Debug(string source, string text)
        {
            Write("DEBUG", source, text);
        }

        public static void Error(string source, string text)
        {
            Write("ERROR", source, text);
        }

        internal static void Write(string level, string source, string text)
        {
            // Each line carries a millisecond timestamp, the level, the source in brackets and the
            // text, for example "INFO [CommonErrorHandling] ..." after the timestamp, which is the
            // form the tests search for.
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, source, text);
        }
    }
}

namespace Velneto.RISr2.Lib.util
{
    public static class PasswordGenerator
    {
        /// <summary>
        /// Derives the password of userId from key: the same pair always gives the same password
        /// </summary>
        public static string GeneratePassword(string userId, string key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                // The 32-byte HMAC is Base64-encoded into a 44-character string; a null key or
                // userId makes GetBytes throw.
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(userId)));
            }
        }
    }
}
