/*
 * Builds in code the card shown for one entry: a rounded border around a dock panel, with a source
 * badge on the right and a vertical stack holding the title, subtitle, optional detail line,
 * folder row and photo strip. Nearly every binding gives only a path, so it resolves against the
 * card's inherited data context, which must be the entry. The folder button's command is the one
 * binding that reads from the window instead. Each call returns a new control tree that is not
 * shared with any other card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MelvoBex.Models;

namespace MelvoBex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Nothing here sets a DataContext, so every path-only binding stays empty until a context
        /// is supplied from outside.
        /// </summary>
        private Control BuildEntryCard()
        {
            // The background is a fixed opaque colour literal, while the border brush is looked up
            // by key through Resource.
            var card = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                CornerRadius = new CornerRadius(12),
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF8FAFC)),
                BorderBrush = Resource("NdBorder"),
                BorderThickness = new Thickness(1)
            };

            var dock = new DockPanel();
            card.Child = dock;

            var badge = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 0, 0, 0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4, 8, 4),
                Background = Resource("NdAccentSoft")
            };
            // The badge must be added before the content stack. A DockPanel lays out children in
            // order and lets the last child fill the remaining space by default, so the stack
            // added next takes what the badge leaves.
            DockPanel.SetDock(badge, Dock.Right);
            var badgeText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Resource("NdAccent")
            };
            // The badge text is the entry's SourceBadge value and has no fixed width, so a longer
            // text narrows the content column.
            badgeText.Bind(TextBlock.TextProperty, new Binding("SourceBadge"));
            badge.Child = badgeText;
            dock.Children.Add(badge);

            var content = new StackPanel { Spacing = 6 };
            // Because this stack is the dock's last child, its width is whatever remains after the
            // badge. The wrapping text blocks below therefore wrap before reaching the badge.
            dock.Children.Add(content);

            var title = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 18,
                Foreground = Resource("NdText"),
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 14,
                Foreground = Resource("NdAccent"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            content.Children.Add(subtitle);

            var detail = new TextBlock
            {
                FontSize = 14,
                Foreground = Resource("NdText"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            detail.Bind(TextBlock.TextProperty, new Binding("AnschlussLine"));
            // The detail line takes no space in the stack when HasAnschluss is false, so no gap of
            // the 6-pixel spacing is left for it.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasAnschluss"));
            content.Children.Add(detail);

            // With "*,Auto", the button is sized to its content and the path text gets all the
            // width that is left.
            var folderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var folderText = new TextBlock
            {
                FontSize = 12,
                Foreground = Resource("NdMuted"),
                VerticalAlignment = VerticalAlignment.Center
            };
            folderText.Bind(TextBlock.TextProperty, new Binding("Path"));
            folderRow.Children.Add(folderText);

            var openFolderButton = new Button
            {
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12,
                Content = "Ordner"
            };
            Grid.SetColumn(openFolderButton, 1);
            openFolderButton.Classes.Add("secondary");
            // The card's data context is the entry, so the window-level command is read from the
            // window's view model; a plain "OpenFolderPathCommand" path would look for it on the
            // entry and bind nothing.
            openFolderButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenFolderPathCommand")
            {
                Source = this
            });
            // The parameter is this entry's Path, so one window command serves every card and
            // learns which folder to open from the parameter.
            openFolderButton.Bind(Button.CommandParameterProperty, new Binding("Path"));
            folderRow.Children.Add(openFolderButton);
            content.Children.Add(folderRow);

            // The three columns hold the previous arrow, the photos in the remaining width, and
            // the next arrow.
            var photoRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 2, 0, 0)
            };
            // Hiding the whole row when there are no photos also hides both scroll buttons,
            // whatever NeedsPreviewScroll says.
            photoRow.Bind(Visual.IsVisibleProperty, new Binding("HasPreviews"));

            var previousButton = new Button
            {
                Content = "‹",
                Width = 28,
                Height = 48,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeight.Bold
            };
            Grid.SetColumn(previousButton, 0);
            previousButton.Classes.Add("secondary");
            ToolTip.SetTip(previousButton, "Weitere Fotos");
            // Both arrows share NeedsPreviewScroll, so they appear and disappear together.
            previousButton.Bind(Visual.IsVisibleProperty, new Binding("NeedsPreviewScroll"));
            // Unlike the folder command, the scroll commands come from the entry itself, so each
            // card pages only its own previews.
            previousButton.Bind(Button.CommandProperty, new Binding("PreviewPrevCommand"));
            photoRow.Children.Add(previousButton);

            // BuildPhotoItemsPanel supplies the panel that lays out the photos, and
            // BuildPhotoPreviewItem turns each PhotoPreview into a control. The template's
            // name-scope argument is ignored.
            var photos = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(BuildPhotoItemsPanel),
                ItemTemplate = new FuncDataTemplate<PhotoPreview>((photo, _) => BuildPhotoPreviewItem(photo))
            };
            Grid.SetColumn(photos, 1);
            // The strip shows only what the entry exposes as VisiblePreviews, not a list held by
            // the control.
            photos.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisiblePreviews"));
            photoRow.Children.Add(photos);

            var nextButton = new Button
            {
                Content = "›",
                Width = 28,
                Height = 48,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeight.Bold
            };
            Grid.SetColumn(nextButton, 2);
            nextButton.Classes.Add("secondary");
            ToolTip.SetTip(nextButton, "Weitere Fotos");
            // This uses the same visibility binding as the previous arrow, keeping the strip's
            // width balanced on both sides.
            nextButton.Bind(Visual.IsVisibleProperty, new Binding("NeedsPreviewScroll"));
            nextButton.Bind(Button.CommandProperty, new Binding("PreviewNextCommand"));
            photoRow.Children.Add(nextButton);

            content.Children.Add(photoRow);

            // The card is returned unattached. Its bindings become active once it gets a data
            // context and, for the folder command, once the window's own DataContext is set.
            return card;
        }
    }
}
