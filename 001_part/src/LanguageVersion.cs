/// <summary>
/// Language codes used as member names; en is the default value, 0.
/// </summary>
public enum LanguageVersion
{
    en,
    ja,
    fr,
    it,
    de,
    es,
    zhs,
    zht,
    pt,
    ru,
    ko
}
