/*
 * Builds the precomputed, read-only state for one row of the layers list from a model layer and
 * whether that layer is selected. Every selected row shares one static highlight brush, and every
 * unselected row shares one transparent brush.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Services;

namespace Jaltedex.UI.Editor;

/// <summary>
/// Precomputed per-row state for the layers list. Passed to every binding.
/// </summary>
public sealed class LayerRowViewModel
{
    // Selected row highlight — a translucent blue fill.
    private static readonly SolidColorBrush SelectedBrush = new(
        Windows.UI.Color.FromArgb(0x40, 0x40, 0x80, 0xFF));
    private static readonly SolidColorBrush UnselectedBrush = new(Colors.Transparent);

    public required Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string KindLabel { get; init; }
    public required SolidColorBrush RowBackground { get; init; }

    /// <summary>
    /// The kind label key lowercases only the first letter of the kind's enum name. For example, a
    /// kind named ImageLayer looks up "layer.kind.imageLayer". A layer with an empty or null name
    /// shows the localized untitled text.
    /// </summary>
    public static LayerRowViewModel From(Jaltedex.Model.Layer layer, bool isSelected) => new()
    {
        Id = layer.Id,
        DisplayName = string.IsNullOrEmpty(layer.Name) ? Strings.Get("layer.untitled") : layer.Name,
        KindLabel = Strings.Get($"layer.kind.{char.ToLowerInvariant(layer.Kind.ToString()[0])}{layer.Kind.ToString()[1..]}"),
        RowBackground = isSelected ? SelectedBrush : UnselectedBrush,
    };
}
