namespace QuaneTia;

/// <summary>A product tab, as BuildProducts makes it from the login's paid products.</summary>
public sealed class ProductItem
{
    public string Name { get; init; } = "";
    public string ProductKind { get; init; } = "";
    public string ServerKind { get; init; } = "";
    public bool IsFixedIp { get; init; }
    public bool CanChooseServer { get; init; }
    public int RemainDays { get; init; }
}
