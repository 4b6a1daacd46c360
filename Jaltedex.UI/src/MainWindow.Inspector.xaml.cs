/*
 * Rebuilds the editor's inspector panel from scratch for the primary selected layer, or shows the
 * project inspector when nothing is selected. Each field helper captures only the layer's Id and
 * sends edits through _editor.UpdateLayer with a setter lambda, so changes apply to the layer the
 * editor resolves at commit time. Text and numeric boxes commit on focus loss or Enter, and a
 * per-box committed flag keeps one edit from being sent twice. A content-specific section is
 * picked by the layer's content type, then keyframe and scene rows are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Microsoft.UI.Text;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Input;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace Jaltedex.UI;

public sealed partial class MainWindow
{
    private void RebuildInspector()
    {
        if (_editor is null) return;
        // The lyrics draft id and text are cleared together when no layer with that id still holds
        // LyricsContent, for example after that layer is deleted or its content is replaced.
        if (_lyricsDraftLayerId is { } draftLayerId
            && !_editor.Project.Layers.Any(l =>
                l.Id == draftLayerId && l.Content is LyricsContent))
        {
            _lyricsDraftLayerId = null;
            _lyricsDraftText = null;
        }
        // Every call discards all previous controls and builds new ones, so no control or handler
        // survives from an earlier rebuild.
        InspectorContent.Children.Clear();
        var layer = _editor.PrimarySelection;
        if (layer is null)
        {
            // With no primary selection, the project inspector replaces the layer fields entirely
            // and nothing below runs.
            BuildProjectInspector();
            return;
        }
        // Handlers capture the id, not the layer object, and each setter gets the layer that
        // UpdateLayer passes in when the edit is committed.
        var layerId = layer.Id;

        InspectorContent.Children.Add(BuildNameBox(layer, layerId));
        InspectorContent.Children.Add(new TextBlock
        {
            Text = layer.Kind.ToString(),
            Opacity = 0.5, FontSize = 11,
        });

        // Row 1: Position X/Y; row 2: Size W/H.
        if (layer.Kind.IsDirectlyManipulable())
        {
            // Position, size and rotation appear only for kinds that IsDirectlyManipulable
            // accepts, while opacity is shown for every layer.
            var posRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            posRow.Children.Add(BuildNumericField("X", layer.Transform.Position.X, layerId,
                (l, v) => l.Transform.Position = new NormalizedPoint(v, l.Transform.Position.Y)));
            posRow.Children.Add(BuildNumericField("Y", layer.Transform.Position.Y, layerId,
                (l, v) => l.Transform.Position = new NormalizedPoint(l.Transform.Position.X, v)));
            InspectorContent.Children.Add(posRow);

            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Width and height have a floor of 0.01, so entering 0 or -3 stores 0.01.
            sizeRow.Children.Add(BuildNumericField("W", layer.Transform.Size.Width, layerId,
                (l, v) => l.Transform.Size = new NormalizedSize(Math.Max(0.01, v), l.Transform.Size.Height)));
            sizeRow.Children.Add(BuildNumericField("H", layer.Transform.Size.Height, layerId,
                (l, v) => l.Transform.Size = new NormalizedSize(l.Transform.Size.Width, Math.Max(0.01, v))));
            InspectorContent.Children.Add(sizeRow);

            // Rotation is clamped to [-180, 180], so typing 270 stores 180.
            InspectorContent.Children.Add(BuildNumericField(Strings.Get("inspector.rotation"), layer.Transform.Rotation, layerId,
                (l, v) => l.Transform.Rotation = Math.Clamp(v, -180.0, 180.0)));
        }
        // Opacity is clamped to [0, 1], so 1.5 stores 1 and -0.2 stores 0.
        InspectorContent.Children.Add(BuildNumericField(Strings.Get("inspector.opacity"), layer.Opacity, layerId,
            (l, v) => l.Opacity = Math.Clamp(v, 0.0, 1.0)));

        // At most one content section is added, chosen by the first matching type. Content of any
        // other type gets no section.
        if (layer.Content is TextContent tc)
            InspectorContent.Children.Add(BuildTextSection(tc, layerId));
        else if (layer.Content is LyricsContent lc)
            InspectorContent.Children.Add(BuildLyricsSection(lc, layerId));
        else if (layer.Content is VisualizerContent vc)
            InspectorContent.Children.Add(BuildVisualizerSection(vc, layerId));
        else if (layer.Content is ImageContent ic)
            InspectorContent.Children.Add(BuildImageSection(ic, layerId));
        else if (layer.Content is StickerContent sc)
            InspectorContent.Children.Add(BuildStickerSection(sc, layerId));
        else if (layer.Content is ShapeContent shc)
            InspectorContent.Children.Add(BuildShapeSection(shc, layerId));
        else if (layer.Content is EffectContent ec)
            InspectorContent.Children.Add(BuildEffectSection(ec, layerId));

        InspectorContent.Children.Add(new TextBlock
        {
            Text = Strings.Get("inspector.keyframes"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // Keyframe buttons act on the editor's current selection through the *ForSelection
        // methods, not on the captured layerId.
        InspectorContent.Children.Add(BuildKeyframeRow("Position", EditorViewModel.AnimatableProperty.Position));
        InspectorContent.Children.Add(BuildKeyframeRow("Size", EditorViewModel.AnimatableProperty.Size));
        InspectorContent.Children.Add(BuildKeyframeRow("Rotation", EditorViewModel.AnimatableProperty.Rotation));
        InspectorContent.Children.Add(BuildKeyframeRow("Opacity", EditorViewModel.AnimatableProperty.Opacity));

        // The scene row is added only when the project has at least one scene.
        if (_editor.Project.Scenes.Count > 0)
            InspectorContent.Children.Add(BuildSceneRow(layer, layerId));
    }

    /// <summary>
    /// Builds an "All" button with a null scene id, then one button per project scene in list
    /// order. Clicking a button writes that id to the layer's SceneId.
    /// </summary>
    private StackPanel BuildSceneRow(Jaltedex.Model.Layer layer, Guid layerId)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = Strings.Get("inspector.scene"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });

        var buttons = new List<(Guid? Id, Button Button)>();
        void Add(string label, Guid? id)
        {
            var btn = new Button { Content = label, FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
            // Each Add call has its own id parameter, so every button writes its own scene. "All"
            // writes null.
            btn.Click += (_, _) => _editor?.UpdateLayer(layerId, l => l.SceneId = id);
            row.Children.Add(btn);
            buttons.Add((id, btn));
        }

        Add("All", null);
        foreach (var scene in _editor.Project.Scenes)
            Add(scene.Name, scene.Id);
        // The highlight is set once from layer.SceneId while the row is built. The click handlers
        // do not call ApplySceneSelection.
        ApplySceneSelection(layer.SceneId);
        return row;

        // The button of the layer's scene gets the accent background; the others keep their
        // default style.
        void ApplySceneSelection(Guid? selectedId)
        {
            foreach (var (id, button) in buttons)
                button.Background = id == selectedId ? Theme.Brush(Theme.Accent) : null;
        }
    }

    /// <summary>
    /// Returns a row with one add button and one remove button for a single animatable property.
    /// The label text is passed in by the caller.
    /// </summary>
    private StackPanel BuildKeyframeRow(string label, EditorViewModel.AnimatableProperty property)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = label, FontSize = 12, Width = 60, VerticalAlignment = VerticalAlignment.Center });

        var addBtn = new Button { Content = Strings.Get("inspector.addKeyframe"), FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
        addBtn.Click += (_, _) => _editor?.AddKeyframeForSelection(property);

        var removeBtn = new Button { Content = Strings.Get("inspector.removeKeyframe"), FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
        removeBtn.Click += (_, _) => _editor?.RemoveKeyframeForSelection(property);

        row.Children.Add(addBtn);
        row.Children.Add(removeBtn);
        return row;
    }

    /// <summary>
    /// LostFocus and Enter share one committed flag. Pressing Enter and then leaving the box sends
    /// the name once, not twice.
    /// </summary>
    private TextBox BuildNameBox(Jaltedex.Model.Layer layer, Guid layerId)
    {
        var box = new TextBox { Text = layer.Name, Header = Strings.Get("inspector.name") };
        bool committed = false;
        box.LostFocus += (_, _) => { if (committed) return; committed = true; _editor?.UpdateLayer(layerId, l => l.Name = box.Text); };
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { if (committed) return; committed = true; _editor?.UpdateLayer(layerId, l => l.Name = box.Text); } };
        return box;
    }

    /// <summary>
    /// Builds a text box seeded with the value and commits a parsed double through setter. Any
    /// clamping is left to the setter.
    /// </summary>
    private TextBox BuildNumericField(string header, double value, Guid layerId, Action<Jaltedex.Model.Layer, double> setter, double width = DefaultNumericFieldWidth)
    {
        // The seed text uses invariant culture with at most three decimals, so 0.12345 shows as
        // "0.123" and 2.0 shows as "2".
        string seededText = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        var box = new TextBox { Header = header, Text = seededText, Width = width };
        bool committed = false;
        // An edit after a commit clears the flag, so the box sends it when focus leaves again.
        box.TextChanged += (_, _) => committed = false;
        // The focus-loss commit parses with NumberStyles.Float and invariant culture. A comma
        // decimal such as "0,5" fails the parse.
        box.LostFocus += (_, _) =>
        {
            if (committed || _editor is null) return;
            committed = true;
            // Unparseable text leaves the layer unchanged. The field is already marked committed,
            // so a later Enter on the same box does nothing until the text is edited again.
            if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)) return;
            // A parsed value within 1e-6 of the value the box was built with produces no
            // UpdateLayer call.
            if (Math.Abs(parsed - value) < 1e-6) return;
            _editor.UpdateLayer(layerId, l => setter(l, parsed));
        };
        // Enter uses the same parse and the same committed flag. Unlike focus loss, it has no
        // closeness check, so any parseable text is sent.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { if (committed) return; committed = true; if (_editor is not null && double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)) _editor.UpdateLayer(layerId, l => setter(l, parsed)); } };
        return box;
    }

    /// <summary>
    /// Every setter re-checks that the layer still holds TextContent at commit time, and does
    /// nothing if it does not.
    /// </summary>
    private StackPanel BuildTextSection(TextContent content, Guid layerId)
    {
        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(new TextBlock { Text = Strings.Get("layer.kind.text"), FontWeight = FontWeights.SemiBold, FontSize = 12 });
        stack.Children.Add(BuildTextContentBox(Strings.Get("inspector.text"), content.Text, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Text = v; }, multiline: true));
        stack.Children.Add(BuildTextContentBox(Strings.Get("inspector.font"), content.Style.FontName, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Style.FontName = v; }));
        // Font size has the same 0.01 floor as the transform size.
        stack.Children.Add(BuildNumericField("Size", content.Style.FontSize, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Style.FontSize = Math.Max(0.01, v); }));
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each channel is clamped to [0, 1] and cast to float, and the other three channels are
        // copied from the current color. Entering R = 2 stores 1f and keeps G, B and alpha.
        colorRow.Children.Add(BuildNumericField("R", content.Style.Color.R, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Style.Color = new RGBA((float)Math.Clamp(v, 0, 1), tc.Style.Color.G, tc.Style.Color.B, tc.Style.Color.A); }, width: ThreeUpNumericFieldWidth));
        colorRow.Children.Add(BuildNumericField("G", content.Style.Color.G, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Style.Color = new RGBA(tc.Style.Color.R, (float)Math.Clamp(v, 0, 1), tc.Style.Color.B, tc.Style.Color.A); }, width: ThreeUpNumericFieldWidth));
        colorRow.Children.Add(BuildNumericField("B", content.Style.Color.B, layerId,
            (l, v) => { if (l.Content is TextContent tc) tc.Style.Color = new RGBA(tc.Style.Color.R, tc.Style.Color.G, (float)Math.Clamp(v, 0, 1), tc.Style.Color.A); }, width: ThreeUpNumericFieldWidth));
        stack.Children.Add(colorRow);
        return stack;
    }

    /// <summary>
    /// Builds the sticker controls: tint channels, a music-reactivity toggle, a band menu and a
    /// pulse field. Each setter acts only if the layer still holds StickerContent.
    /// </summary>
    private StackPanel BuildStickerSection(StickerContent content, Guid layerId)
    {
        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(new TextBlock { Text = Strings.Get("layer.kind.sticker"), FontWeight = FontWeights.SemiBold, FontSize = 12 });

        var tintRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Tint channels follow the text color rule: clamp to [0, 1], cast to float, and keep the
        // other channels including alpha.
        tintRow.Children.Add(BuildNumericField("R", content.Tint.R, layerId,
            (l, v) => { if (l.Content is StickerContent sc) sc.Tint = new RGBA((float)Math.Clamp(v, 0, 1), sc.Tint.G, sc.Tint.B, sc.Tint.A); }, width: ThreeUpNumericFieldWidth));
        tintRow.Children.Add(BuildNumericField("G", content.Tint.G, layerId,
            (l, v) => { if (l.Content is StickerContent sc) sc.Tint = new RGBA(sc.Tint.R, (float)Math.Clamp(v, 0, 1), sc.Tint.B, sc.Tint.A); }, width: ThreeUpNumericFieldWidth));
        tintRow.Children.Add(BuildNumericField("B", content.Tint.B, layerId,
            (l, v) => { if (l.Content is StickerContent sc) sc.Tint = new RGBA(sc.Tint.R, sc.Tint.G, (float)Math.Clamp(v, 0, 1), sc.Tint.A); }, width: ThreeUpNumericFieldWidth));
        stack.Children.Add(new TextBlock { Text = Strings.Get("inspector.tint") });
        stack.Children.Add(tintRow);

        // The check mark in the label comes from the reactivity state when the section is built.
        var reactToMusicBtn = new Button
        {
            Content = (content.Reactivity.IsEnabled ? "✓ " : "☐ ") + Strings.Get("inspector.reactToMusic"),
            // Toggle buttons shouldn't intercept the next keypress. Without
            // this, after a click on "React to music ☑" the space bar (or
            // any arrow key) hits the just-focused toggle and re-toggles
            // it, instead of reaching the transport.
            AllowFocusOnInteraction = false,
        };
        // The click flips IsEnabled on the layer's current content, not on the content captured
        // here.
        reactToMusicBtn.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
        {
            if (l.Content is StickerContent sc) sc.Reactivity.IsEnabled = !sc.Reactivity.IsEnabled;
        });
        stack.Children.Add(reactToMusicBtn);

        var bandBtn = new Button
        {
            Content = BandLabel(content.Reactivity.Band),
            AllowFocusOnInteraction = false,
        };
        {
            var menu = new MenuFlyout();
            // The menu lists four bands in a fixed order. Each item's handler captures its own
            // loop variable, so every item sets the band it shows.
            foreach (ReactiveBand band in new[] { ReactiveBand.Bass, ReactiveBand.Mid, ReactiveBand.Treble, ReactiveBand.FullRange })
            {
                var item = new MenuFlyoutItem { Text = BandLabel(band) };
                item.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
                {
                    if (l.Content is StickerContent sc) sc.Reactivity.Band = band;
                });
                menu.Items.Add(item);
            }
            bandBtn.Flyout = menu;
        }
        stack.Children.Add(new TextBlock { Text = Strings.Get("inspector.band") });
        stack.Children.Add(bandBtn);

        // Pulse is clamped to [0, 1], so 1.2 stores 1.
        stack.Children.Add(BuildNumericField(Strings.Get("inspector.pulse"), content.Reactivity.Pulse, layerId,
            (l, v) => { if (l.Content is StickerContent sc) sc.Reactivity.Pulse = Math.Clamp(v, 0.0, 1.0); }));

        return stack;
    }
}
