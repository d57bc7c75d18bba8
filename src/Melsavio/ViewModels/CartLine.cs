namespace Melsavio.ViewModels;

/// <summary>One line of the store cart.</summary>
public sealed class CartLine
{
    public CartLine(StorePill pill)
    {
        Pill = pill;
    }

    public StorePill Pill { get; }

    public string Label => Pill.Title;

    public string Price => Pill.Price;
}
