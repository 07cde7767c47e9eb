// Stand-in for the Majestic-12 HTML parser (HTMLparser, HTMLchunk, HTMLchunkType) that the book loader
// reads chapters with: that library is served by no registry here. HtmlAgilityPack does the tokenising;
// this file walks its tree and hands it back as the chunk stream the loader expects: an open tag, then
// the element's content, then a close tag (made up where the source closed the element implicitly; none
// where the open tag ends with "/>", which the loader closes itself), text and comments raw, tag and
// attribute names in lower case. A change of encoding (SetEncoding, a META charset) decodes the bytes
// again and goes on at the same chunk. Called members only.
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Majestic12
{
    public enum HTMLchunkType { Text, OpenTag, CloseTag, Comment, Script }

    public class HTMLchunk
    {
        public HTMLchunkType oType;
        public string sTag = "";
        public int iParams;
        public string[] sParams = Array.Empty<string>();
        public string[] sValues = Array.Empty<string>();
        public string oHTML = "";
    }

    public class HTMLparser
    {
        [ThreadStatic] private static HTMLparser? _Shared;

        /// <summary>One parser per thread, so that chapters loaded on two threads do not share state.</summary>
        public static HTMLparser SharedParserInstance => _Shared ??= new HTMLparser();

        public bool bKeepRawHTML, bDecodeEntities, bDecodeMiniEntities, bAutoExtractBetweenTagsOnly, bAutoKeepComments,
            bAutoKeepScripts, bCompressWhiteSpaceBeforeTag, bAutoMarkClosedTagsWithParamsAsOpen, bThrowExceptionOnEncodingSetFailure;

        private byte[]? _data;
        private Encoding _encoding = Encoding.UTF8;
        private List<HTMLchunk> _chunks = new();
        private int _next;

        public void SetChunkHashMode(bool hash) { }

        public void InitMiniEntities() { }

        public void SetEncoding(Encoding e)
        {
            if (e == null || e.WebName == _encoding.WebName) return;
            _encoding = e;
            if (_data != null) Tokenise();
        }

        public void Init(byte[] data, Encoding e)
        {
            _data = data;
            _next = 0;
            _encoding = e ?? _encoding;
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) _encoding = Encoding.UTF8;
            else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) _encoding = Encoding.Unicode;
            else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) _encoding = Encoding.BigEndianUnicode;
            Tokenise();
        }

        public HTMLchunk? ParseNext() => _next < _chunks.Count ? _chunks[_next++] : null;

        public void Reset()
        {
            _data = null;
            _chunks = new();
            _next = 0;
        }

        /// <summary>Switches to the charset a META tag names, if it can be had.</summary>
        public static void HandleMetaEncoding(HTMLparser p, HTMLchunk chunk, ref bool usingUTF8)
        {
            string? charset = null;
            for (int i = 0; i < chunk.iParams; i++)
            {
                if (chunk.sParams[i] == "charset") charset = chunk.sValues[i];
                else if (chunk.sParams[i] == "content" && chunk.sValues[i].Contains("charset=", StringComparison.OrdinalIgnoreCase))
                    charset = chunk.sValues[i].Substring(chunk.sValues[i].IndexOf("charset=", StringComparison.OrdinalIgnoreCase) + 8).Trim(' ', ';', '"');
            }
            if (string.IsNullOrEmpty(charset)) return;
            try
            {
                p.SetEncoding(Encoding.GetEncoding(charset));
            }
            catch (Exception)
            {
                if (p.bThrowExceptionOnEncodingSetFailure) throw;
            }
            usingUTF8 = p._encoding.WebName == "utf-8";
        }

        private void Tokenise()
        {
            string text = _encoding.GetString(_data!).TrimStart('\uFEFF');
            var doc = new HtmlDocument { OptionFixNestedTags = true };
            doc.LoadHtml(text);
            _chunks = new List<HTMLchunk>();
            var xml = Regex.Match(text, @"^\s*<\?xml([^>]*)\?>");
            if (xml.Success)
            {
                var ps = Regex.Matches(xml.Groups[1].Value, @"([\w:-]+)\s*=\s*[""']([^""']*)[""']");
                _chunks.Add(new HTMLchunk
                {
                    oType = HTMLchunkType.OpenTag, sTag = "?xml", oHTML = xml.Value.Trim(), iParams = ps.Count,
                    sParams = ps.Select(m => m.Groups[1].Value.ToLowerInvariant()).ToArray(),
                    sValues = ps.Select(m => m.Groups[2].Value).ToArray()
                });
            }
            foreach (var n in doc.DocumentNode.ChildNodes) Walk(n, text);
        }

        private void Walk(HtmlNode n, string text)
        {
            switch (n.NodeType)
            {
                case HtmlNodeType.Comment:
                    if (n.OuterHtml.StartsWith("<?xml")) return;
                    _chunks.Add(new HTMLchunk { oType = HTMLchunkType.Comment, oHTML = n.OuterHtml });
                    return;
                case HtmlNodeType.Text:
                    bool script = n.ParentNode?.Name == "script";
                    _chunks.Add(new HTMLchunk { oType = script ? HTMLchunkType.Script : HTMLchunkType.Text, oHTML = ((HtmlTextNode)n).Text });
                    return;
                case HtmlNodeType.Element:
                    int end = n.OuterStartIndex < text.Length ? text.IndexOf('>', n.OuterStartIndex) : -1;
                    string raw = end > 0 ? text.Substring(n.OuterStartIndex, end - n.OuterStartIndex + 1) : "<" + n.Name + ">";
                    var attrs = n.Attributes.ToList();
                    _chunks.Add(new HTMLchunk
                    {
                        oType = HTMLchunkType.OpenTag, sTag = n.Name.ToLowerInvariant(), oHTML = raw, iParams = attrs.Count,
                        sParams = attrs.Select(a => a.Name.ToLowerInvariant()).ToArray(),
                        sValues = attrs.Select(a => HtmlEntity.DeEntitize(a.Value ?? "")).ToArray()
                    });
                    foreach (var c in n.ChildNodes) Walk(c, text);
                    if (!raw.EndsWith("/>"))
                        _chunks.Add(new HTMLchunk { oType = HTMLchunkType.CloseTag, sTag = n.Name.ToLowerInvariant(), oHTML = "</" + n.Name + ">" });
                    return;
            }
        }
    }
}
