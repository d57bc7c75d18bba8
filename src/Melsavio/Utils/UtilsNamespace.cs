namespace Melsavio.Utils;

/// <summary>
/// Anchors the <c>Melsavio.Utils</c> namespace that RouteCatalogUpdates.cs and
/// EmailViewerViewModel.cs import; the helpers they use now live beside their callers.
/// </summary>
internal static class UtilsNamespace
{
}
