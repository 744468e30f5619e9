using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace System
{
    /// <summary>
    /// Message text helpers. Attachments are written into a message as markers such as
    /// "[[Image:TM-1234.jpg]]", placed before the text.
    /// </summary>
    public static class StringExtensions
    {
        static readonly Regex attachmentRegex = new Regex(@"\[\[[A-Za-z]+:[^\[\]]+\]\]");
        static readonly Regex attachmentLineRegex = new Regex(@"\[\[[A-Za-z]+:[^\[\]]+\]\]\r?\n?");
        static readonly Regex tagRegex = new Regex(@"</?[A-Za-z][^>]*>");

        /// <summary>
        /// Text smileys and the emoji shown for them. Longer forms come first so ":-)" is not
        /// taken for ":" followed by "-)".
        /// </summary>
        static readonly string[,] smileys =
        {
            { ":-)", "\U0001F642" },
            { ":)", "\U0001F642" },
            { ":-(", "\U0001F641" },
            { ":(", "\U0001F641" },
            { ";-)", "\U0001F609" },
            { ";)", "\U0001F609" },
            { ":-D", "\U0001F600" },
            { ":D", "\U0001F600" },
            { ":-P", "\U0001F61B" },
            { ":P", "\U0001F61B" },
            { ":-O", "\U0001F62E" },
            { ":O", "\U0001F62E" },
            { ":'(", "\U0001F622" },
            { "<3", "\u2764" }
        };

        /// <summary>
        /// The attachment markers found in the text, in order of appearance.
        /// </summary>
        public static List<string> GetAttachments(this string text)
        {
            var attachments = new List<string>();
            if (text == null)
                return attachments;

            foreach (Match match in attachmentRegex.Matches(text))
                attachments.Add(match.Value);

            return attachments;
        }

        /// <summary>
        /// The text without its attachment markers (and the line break that follows them).
        /// </summary>
        public static string ParsedForAttachments(this string text)
        {
            if (text == null)
                return "";

            return attachmentLineRegex.Replace(text, "").Trim();
        }

        /// <summary>
        /// Replaces the text smileys by their emoji.
        /// </summary>
        public static string ReplaceSmileys(this string text)
        {
            if (text == null)
                return "";

            for (int i = 0; i < smileys.GetLength(0); i++)
                text = text.Replace(smileys[i, 0], smileys[i, 1]);

            return text;
        }

        /// <summary>
        /// Turns HTML into plain lines: paragraphs, line breaks and list items become new lines,
        /// white space is collapsed and entities are decoded. Bold and italic tags are kept.
        /// </summary>
        public static string ParsedForHTML(this string html)
        {
            if (html == null)
                return "";

            string text = Regex.Replace(html, @"\s+", " ");
            text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<p(\s[^>]*)?>|<div(\s[^>]*)?>|<h[1-6](\s[^>]*)?>|</?ul[^>]*>|</?ol[^>]*>|</li\s*>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</p\s*>|</div\s*>|</h[1-6]\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<li[^>]*>", "\n\u2022 ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(/?)strong\s*>", "<$1b>", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(/?)em\s*>", "<$1i>", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @" *\n *", "\n");
            text = WebUtility.HtmlDecode(text);

            return text.Trim();
        }

        /// <summary>
        /// The text without its tags.
        /// </summary>
        public static string TagLess(this string text)
        {
            if (text == null)
                return "";

            return tagRegex.Replace(text, "");
        }
    }
}
