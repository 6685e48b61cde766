/// <summary>
/// Four preferred-width behaviors: fixed, expand, contract, or fit to content.
/// </summary>
public enum PreferredWidthBehavior
{
    Fixed,
    ExpandToContent,
    ContractToContent,
    FitContent
}
