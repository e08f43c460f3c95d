// Stand-in for Aspose.Words, a paid document renderer that cannot be had here, and for
// Aspose.Zip's licence. The Document keeps the text of the HTML part of an MHTML file and
// writes that text as UTF-8 in whatever format is asked for: it lays nothing out.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Words.Loading;
using MimeKit;

namespace Aspose.Words
{
    public enum LoadFormat { Mhtml }

    public enum SaveFormat { Pdf, Doc, Docx, Tiff }

    public class License
    {
        // No licence key can be checked here, so every licence is refused.
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Words stand-in accepts no licence.");
    }

    public class Document
    {
        private readonly string _text;

        // The text is all that is kept, so no resource that the page names is ever loaded and the
        // options' resource callback is never asked.
        public Document(Stream stream, LoadOptions loadOptions)
        {
            string html = MimeMessage.Load(stream).HtmlBody ?? "";
            html = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|pre)\s*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</t[hd]\s*>", " ", RegexOptions.IgnoreCase);
            _text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\n\s*\n\s*\n+", "\n\n").Trim();
        }

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            var bytes = Encoding.UTF8.GetBytes(_text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Aspose.Words.Loading
{
    public enum ResourceLoadingAction { Default, Skip }

    /// <summary>Decides whether a resource that a loaded page names is loaded.</summary>
    public interface IResourceLoadingCallback
    {
        ResourceLoadingAction ResourceLoading(string uri);
    }

    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; }
        public IResourceLoadingCallback ResourceLoadingCallback { get; set; }
    }
}

namespace Aspose.Zip
{
    public class License
    {
        // No licence key can be checked here, so every licence is refused.
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Zip stand-in accepts no licence.");
    }
}
