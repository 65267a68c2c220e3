namespace ObnoTra.Services;

/// <summary>"metin".T() is L10n.T("metin"), for code that translates many literals in a row.</summary>
public static class L10nExtensions
{
    public static string T(this string tr) => L10n.T(tr);
}
