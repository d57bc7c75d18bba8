using Melsavio.Controls;

namespace Melsavio.Localization;

// {localization:Localized Key}: the same catalog lookup as {controls:LocalizedText Key}.
public sealed class LocalizedExtension : LocalizedTextExtension
{
    public LocalizedExtension(string key) : base(key)
    {
    }
}
