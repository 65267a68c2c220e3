using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ObnoTra.Services;

/// <summary>
/// Güvenli XML ayrıştırma: DTD ve dış varlıklar yasak, belge boyutu ve iç içe
/// derinlik sınırlı.
/// </summary>
public static class SafeXml
{
    /// <summary>İzin verilen en büyük iç içe derinlik.</summary>
    public const int MaxDepth = 256;

    /// <summary>
    /// Prohibit makes any DOCTYPE throw XmlException. A null resolver leaves nothing external to
    /// fetch.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersFromEntities = 0,
        // En fazla 64 MB karakter.
        MaxCharactersInDocument = 64 * 1024 * 1024,
    };

    /// <summary>
    /// Metni önce derinlik için tarar, sınırı aşarsa reddeder; sonra belgeyi yükler.
    /// </summary>
    public static XDocument Parse(string xml)
    {
        // 1. geçiş: derinlik denetimi.
        using (var pre = new StringReader(xml))
        using (var rdr = XmlReader.Create(pre, Settings))
        {
            // This streaming pass rejects an over-deep document before XDocument builds a tree.
            // Depth is 0 at the root element, and text sits one level deeper than its element.
            while (rdr.Read())
                if (rdr.Depth > MaxDepth)
                    throw new XmlException(string.Format(L10n.T("XML çok derin iç içe ({0} seviyeden fazla); reddedildi."), MaxDepth));
        }
        // 2. geçiş: belgeyi yükle.
        using var sr = new StringReader(xml);
        // The same settings apply again here, so the DTD and size limits also hold during the
        // load.
        using var xr = XmlReader.Create(sr, Settings);
        return XDocument.Load(xr);
    }
}
