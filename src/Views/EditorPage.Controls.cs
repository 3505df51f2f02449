/*
 * Builds the editor page's whole visual tree in code. It has a toolbar with save, cancel,
 * formatting and insert buttons, a two-column body holding the wiki editor beside a preview
 * WebView, and two hidden overlays for picking images and notes. Colors are tied to dynamic
 * resource keys, so theme changes reach every control without rebuilding it. WireEditorEvents
 * dereferences EditorBody and WikiEditor, so it must run after InitializeComponent has assigned
 * them.
 */
using System.IO;
using AngleSharp.Html.Parser;
using FoxNotes.Controls;
using FoxNotes.Helpers;
using FoxNotes.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace FoxNotes.Views;

public partial class EditorPage : ContentPage
{
    /// <summary>
    /// Every control field is null until InitializeComponent assigns it.
    /// </summary>
    private Grid EditorRoot;
    private Label EditorTitleLabel;
    private Label ToolbarStatusLabel;
    private Button BtnSaveEditor;
    private Button BtnCancelEditor;
    private Button BtnUndo;
    private Button BtnRedo;
    private Button BtnBold;
    private Button BtnItalic;
    private Button BtnUnderline;
    private Button BtnCodeInline;
    private Button BtnCodeBlock;
    private Button BtnH1;
    private Button BtnH2;
    private Button BtnH3;
    private Button BtnNoteLink;
    private Button BtnManualLink;
    private Button BtnExistingImage;
    private Button BtnImportImage;
    private Button BtnTable;
    private Grid EditorBody;
    private ScrollView EditorScrollHost;
    private WikiRichEditor WikiEditor;
    private WebView PreviewWebView;
    private Grid ImagePickerOverlay;
    private Label ImagePickerTitleLabel;
    private Button BtnCloseImagePicker;
    private Entry ImagePickerSearchEntry;
    private Button BtnImagePickerPrev;
    private Label ImagePickerPageLabel;
    private Button BtnImagePickerNext;
    private FlexLayout ImagePickerFlex;
    private Grid NotePickerOverlay;
    private Label NotePickerTitleLabel;
    private Button BtnCloseNotePicker;
    private VerticalStackLayout NotePickerList;

    private void WireEditorEvents()
    {
        // Any resize of the editor body rebuilds the image picker cards.
        EditorBody.SizeChanged += (_, _) =>
        {
            BuildImagePickerCards();
        };

        WikiEditor.CursorPositionChanged += (_, pos) =>
        {
            // Errors from formatting analysis are only logged, so they never escape the editor's
            // event handler.
            try
            {
                UpdateFormattingState(FormattingStateTracker.Analyze(WikiEditor.Text, pos));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[EditorPage CursorPositionChanged] {ex}");
            }
        };
        WikiEditor.SelectionChanged += (_, _) =>
        {
            try
            {
                // This event carries no position, so the editor's current CursorPosition is read
                // instead.
                UpdateFormattingState(FormattingStateTracker.Analyze(WikiEditor.Text, WikiEditor.CursorPosition));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[EditorPage SelectionChanged] {ex}");
            }
        };
    }

    /// <summary>
    /// The primary and danger styles are BasedOn the tool style, so they only swap colors and
    /// boldness. Both overlays are added to EditorRoot last, so they draw above the toolbar and
    /// body.
    /// </summary>
    private void InitializeComponent()
    {
        SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxEditorPageBackground");

        Style toolButtonStyle = new(typeof(Button));
        toolButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 36d });
        toolButtonStyle.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 38d });
        toolButtonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 4) });
        toolButtonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 10 });
        toolButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
        toolButtonStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "FoxToolbarButtonBackground"));
        toolButtonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "FoxToolbarButtonText"));
        toolButtonStyle.Setters.Add(DynamicSetter(Button.BorderColorProperty, "FoxToolbarButtonBorder"));
        toolButtonStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        Resources.Add("EditorToolButtonStyle", toolButtonStyle);

        Style primaryButtonStyle = new(typeof(Button)) { BasedOn = toolButtonStyle };
        primaryButtonStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "FoxAccentColor"));
        primaryButtonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "FoxAccentTextColor"));
        primaryButtonStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
        Resources.Add("EditorPrimaryButtonStyle", primaryButtonStyle);

        Style dangerButtonStyle = new(typeof(Button)) { BasedOn = toolButtonStyle };
        dangerButtonStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "FoxDangerButtonBackground"));
        dangerButtonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "FoxDangerButtonText"));
        Resources.Add("EditorDangerButtonStyle", dangerButtonStyle);

        EditorRoot = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)),
            Padding = new Thickness(10, 28, 10, 10),
            RowSpacing = 10,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };

        // Toolbar
        Border toolbarBorder = new()
        {
            Padding = new Thickness(12),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Stroke = DynamicBrush("FoxToolbarBorder"),
        };
        Grid.SetRow(toolbarBorder, 0);
        toolbarBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxToolbarBackground");

        Grid toolbarGrid = new()
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            RowSpacing = 10,
            ColumnSpacing = 10,
        };

        VerticalStackLayout titleStack = new() { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        Grid.SetRow(titleStack, 0);
        Grid.SetColumn(titleStack, 0);

        EditorTitleLabel = new Label
        {
            Text = "FoxNotes",
            FontFamily = "OpenSansSemibold",
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        EditorTitleLabel.SetDynamicResource(Label.TextColorProperty, "FoxPrimaryText");
        titleStack.Children.Add(EditorTitleLabel);

        ToolbarStatusLabel = new Label
        {
            Text = "",
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        ToolbarStatusLabel.SetDynamicResource(Label.TextColorProperty, "FoxSecondaryText");
        titleStack.Children.Add(ToolbarStatusLabel);
        toolbarGrid.Children.Add(titleStack);

        HorizontalStackLayout actionStack = new()
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetRow(actionStack, 0);
        Grid.SetColumn(actionStack, 1);
        BtnSaveEditor = CreateButton(primaryButtonStyle, OnSaveClicked);
        actionStack.Children.Add(BtnSaveEditor);
        BtnCancelEditor = CreateButton(dangerButtonStyle, OnCancelClicked);
        actionStack.Children.Add(BtnCancelEditor);
        toolbarGrid.Children.Add(actionStack);

        ScrollView toolScroll = new()
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
        };
        Grid.SetRow(toolScroll, 1);
        Grid.SetColumnSpan(toolScroll, 2);

        HorizontalStackLayout toolStack = new() { Spacing = 10 };

        HorizontalStackLayout historyGroup = new() { Spacing = 5 };
        BtnUndo = CreateButton(toolButtonStyle, OnUndoClicked);
        historyGroup.Children.Add(BtnUndo);
        BtnRedo = CreateButton(toolButtonStyle, OnRedoClicked);
        historyGroup.Children.Add(BtnRedo);
        toolStack.Children.Add(historyGroup);
        toolStack.Children.Add(CreateToolbarSeparator());

        HorizontalStackLayout inlineGroup = new() { Spacing = 5 };
        BtnBold = CreateButton(toolButtonStyle, OnBoldClicked);
        BtnBold.FontAttributes = FontAttributes.Bold;
        inlineGroup.Children.Add(BtnBold);
        BtnItalic = CreateButton(toolButtonStyle, OnItalicClicked);
        BtnItalic.FontAttributes = FontAttributes.Italic;
        inlineGroup.Children.Add(BtnItalic);
        BtnUnderline = CreateButton(toolButtonStyle, OnUnderlineClicked);
        inlineGroup.Children.Add(BtnUnderline);
        BtnCodeInline = CreateButton(toolButtonStyle, OnCodeInlineClicked);
        inlineGroup.Children.Add(BtnCodeInline);
        BtnCodeBlock = CreateButton(toolButtonStyle, OnCodeBlockClicked);
        inlineGroup.Children.Add(BtnCodeBlock);
        toolStack.Children.Add(inlineGroup);
        toolStack.Children.Add(CreateToolbarSeparator());

        HorizontalStackLayout headingGroup = new() { Spacing = 5 };
        BtnH1 = CreateButton(toolButtonStyle, OnH1Clicked);
        headingGroup.Children.Add(BtnH1);
        BtnH2 = CreateButton(toolButtonStyle, OnH2Clicked);
        headingGroup.Children.Add(BtnH2);
        BtnH3 = CreateButton(toolButtonStyle, OnH3Clicked);
        headingGroup.Children.Add(BtnH3);
        toolStack.Children.Add(headingGroup);
        toolStack.Children.Add(CreateToolbarSeparator());

        HorizontalStackLayout insertGroup = new() { Spacing = 5 };
        BtnNoteLink = CreateButton(toolButtonStyle, OnInsertNoteLinkClicked);
        insertGroup.Children.Add(BtnNoteLink);
        BtnManualLink = CreateButton(toolButtonStyle, OnLinkClicked);
        insertGroup.Children.Add(BtnManualLink);
        BtnExistingImage = CreateButton(toolButtonStyle, OnInsertExistingImageClicked);
        insertGroup.Children.Add(BtnExistingImage);
        BtnImportImage = CreateButton(toolButtonStyle, OnInsertImageClicked);
        insertGroup.Children.Add(BtnImportImage);
        BtnTable = CreateButton(toolButtonStyle, OnInsertTableClicked);
        insertGroup.Children.Add(BtnTable);
        toolStack.Children.Add(insertGroup);

        toolScroll.Content = toolStack;
        toolbarGrid.Children.Add(toolScroll);
        toolbarBorder.Content = toolbarGrid;
        EditorRoot.Children.Add(toolbarBorder);

        // Editor and preview
        EditorBody = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };
        Grid.SetRow(EditorBody, 1);

        Border editorBorder = new()
        {
            Padding = new Thickness(0),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
            Stroke = DynamicBrush("FoxEditorPanelBorder"),
        };
        Grid.SetColumn(editorBorder, 0);
        editorBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxEditorPanelBackground");

        EditorScrollHost = new ScrollView
        {
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };

        WikiEditor = new WikiRichEditor
        {
            Margin = new Thickness(10),
            FontFamily = "SpaceMono",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };
        WikiEditor.TextChanged += OnWikiEditorTextChanged;
        WikiEditor.SetDynamicResource(Editor.TextColorProperty, "FoxEditorText");
        WikiEditor.SetDynamicResource(Editor.PlaceholderColorProperty, "FoxEditorPlaceholder");
        WikiEditor.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxEditorPanelBackground");
        EditorScrollHost.Content = WikiEditor;
        editorBorder.Content = EditorScrollHost;
        EditorBody.Children.Add(editorBorder);

        Border previewBorder = new()
        {
            Padding = new Thickness(0),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
            Stroke = DynamicBrush("FoxPreviewBorder"),
        };
        Grid.SetColumn(previewBorder, 1);
        previewBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxPreviewBackground");

        PreviewWebView = new WebView
        {
            Margin = new Thickness(0),
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };
        PreviewWebView.Navigating += PreviewWebView_Navigating;
        PreviewWebView.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxPreviewBackground");
        previewBorder.Content = PreviewWebView;
        EditorBody.Children.Add(previewBorder);
        EditorRoot.Children.Add(EditorBody);

        // Image picker overlay
        ImagePickerOverlay = CreateOverlayGrid();

        Border imagePickerBorder = CreateOverlayPanel();

        Grid imagePickerGrid = new()
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
            RowSpacing = 12,
            WidthRequest = 760,
        };

        Grid imagePickerHeader = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12,
        };
        Grid.SetRow(imagePickerHeader, 0);

        ImagePickerTitleLabel = CreateOverlayTitleLabel();
        imagePickerHeader.Children.Add(ImagePickerTitleLabel);

        BtnCloseImagePicker = CreateButton(dangerButtonStyle, OnCloseImagePickerClicked);
        Grid.SetColumn(BtnCloseImagePicker, 1);
        imagePickerHeader.Children.Add(BtnCloseImagePicker);
        imagePickerGrid.Children.Add(imagePickerHeader);

        Grid imagePickerSearchRow = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
        };
        Grid.SetRow(imagePickerSearchRow, 1);

        ImagePickerSearchEntry = new Entry { VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(ImagePickerSearchEntry, 0);
        ImagePickerSearchEntry.TextChanged += OnImagePickerSearchTextChanged;
        ImagePickerSearchEntry.SetDynamicResource(Entry.TextColorProperty, "FoxEditorText");
        ImagePickerSearchEntry.SetDynamicResource(Entry.PlaceholderColorProperty, "FoxEditorPlaceholder");
        ImagePickerSearchEntry.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxEditorPanelBackground");
        imagePickerSearchRow.Children.Add(ImagePickerSearchEntry);

        BtnImagePickerPrev = CreateButton(toolButtonStyle, OnImagePickerPrevClicked);
        BtnImagePickerPrev.Text = "<<";
        Grid.SetColumn(BtnImagePickerPrev, 1);
        imagePickerSearchRow.Children.Add(BtnImagePickerPrev);

        ImagePickerPageLabel = new Label
        {
            Text = "1 / 1",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 80,
        };
        Grid.SetColumn(ImagePickerPageLabel, 2);
        ImagePickerPageLabel.SetDynamicResource(Label.TextColorProperty, "FoxSecondaryText");
        imagePickerSearchRow.Children.Add(ImagePickerPageLabel);

        BtnImagePickerNext = CreateButton(toolButtonStyle, OnImagePickerNextClicked);
        BtnImagePickerNext.Text = ">>";
        Grid.SetColumn(BtnImagePickerNext, 3);
        imagePickerSearchRow.Children.Add(BtnImagePickerNext);
        imagePickerGrid.Children.Add(imagePickerSearchRow);

        ScrollView imagePickerScroll = new()
        {
            HeightRequest = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
        };
        Grid.SetRow(imagePickerScroll, 2);

        ImagePickerFlex = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
            JustifyContent = FlexJustify.Start,
        };
        ImagePickerFlex.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("BindingContext", source: ImagePickerFlex));
        imagePickerScroll.Content = ImagePickerFlex;
        imagePickerGrid.Children.Add(imagePickerScroll);

        imagePickerBorder.Content = imagePickerGrid;
        ImagePickerOverlay.Children.Add(imagePickerBorder);
        EditorRoot.Children.Add(ImagePickerOverlay);

        // Note picker overlay
        NotePickerOverlay = CreateOverlayGrid();

        Border notePickerBorder = CreateOverlayPanel();

        Grid notePickerGrid = new()
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)),
            RowSpacing = 12,
            WidthRequest = 560,
            HeightRequest = 560,
        };

        Grid notePickerHeader = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12,
        };
        Grid.SetRow(notePickerHeader, 0);

        NotePickerTitleLabel = CreateOverlayTitleLabel();
        notePickerHeader.Children.Add(NotePickerTitleLabel);

        BtnCloseNotePicker = CreateButton(dangerButtonStyle, OnCloseNotePickerClicked);
        Grid.SetColumn(BtnCloseNotePicker, 1);
        notePickerHeader.Children.Add(BtnCloseNotePicker);
        notePickerGrid.Children.Add(notePickerHeader);

        ScrollView notePickerScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        Grid.SetRow(notePickerScroll, 1);
        NotePickerList = new VerticalStackLayout { Spacing = 6 };
        notePickerScroll.Content = NotePickerList;
        notePickerGrid.Children.Add(notePickerScroll);

        notePickerBorder.Content = notePickerGrid;
        NotePickerOverlay.Children.Add(notePickerBorder);
        EditorRoot.Children.Add(NotePickerOverlay);

        Content = EditorRoot;
    }

    /// <summary>
    /// Wrapping the key in DynamicResource makes a style setter resolve the key at runtime and
    /// follow later resource changes.
    /// </summary>
    static Setter DynamicSetter(BindableProperty property, string key) =>
        new() { Property = property, Value = new Microsoft.Maui.Controls.Internals.DynamicResource(key) };

    /// <summary>
    /// Border.Stroke takes a Brush rather than a Color, so the color resource is bound to a brush's
    /// ColorProperty.
    /// </summary>
    static SolidColorBrush DynamicBrush(string key)
    {
        SolidColorBrush brush = new();
        brush.SetDynamicResource(SolidColorBrush.ColorProperty, key);
        return brush;
    }

    static Button CreateButton(Style style, EventHandler clicked)
    {
        Button button = new() { Style = style };
        button.Clicked += clicked;
        return button;
    }

    static BoxView CreateToolbarSeparator()
    {
        BoxView separator = new()
        {
            WidthRequest = 1,
            HeightRequest = 28,
            VerticalOptions = LayoutOptions.Center,
        };
        separator.SetDynamicResource(BoxView.ColorProperty, "FoxToolbarSeparator");
        return separator;
    }

    /// <summary>
    /// The overlay starts hidden and spans both root rows, covering toolbar and body. Its first
    /// child dims everything at 60% opacity black, and that dim layer takes no input itself.
    /// </summary>
    static Grid CreateOverlayGrid()
    {
        Grid overlay = new()
        {
            IsVisible = false,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
        };
        Grid.SetRowSpan(overlay, 2);
        overlay.Children.Add(new BoxView
        {
            Color = new Color(0f, 0f, 0f, 0.6f),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            InputTransparent = true,
        });
        return overlay;
    }

    static Border CreateOverlayPanel()
    {
        Border panel = new()
        {
            Padding = new Thickness(16),
            Margin = new Thickness(30),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Stroke = DynamicBrush("FoxToolbarBorder"),
        };
        panel.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxToolbarBackground");
        return panel;
    }

    static Label CreateOverlayTitleLabel()
    {
        Label label = new()
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(label, 0);
        label.SetDynamicResource(Label.TextColorProperty, "FoxPrimaryText");
        return label;
    }

    async void OnSaveClicked(object? sender, EventArgs e)
    {
        await SaveCurrentNoteAsync();
    }

    /// <summary>
    /// Returns true only when both the save and the close succeed. Any exception is reported in an
    /// alert and gives false. This includes an encrypted note whose password holder is null or
    /// returns no bytes. Images come from the loaded package, or an empty collection when none is
    /// loaded.
    /// </summary>
    async Task<bool> SaveCurrentNoteAsync()
    {
        byte[]? passwordBytes = null;
        try
        {
            if (_isEncrypted)
                passwordBytes = _passwordHolder?.GetPasswordBytes()
                    ?? throw new InvalidOperationException(Lang.PasswordRequiredMessage);

            var package = new FoxNotePackage
            {
                Content = WikiEditor.Text ?? string.Empty,
                IsEncrypted = _isEncrypted,
                Images = _currentPackage?.Images ?? new()
            };
            // The editor closes only after the save finishes, so a failed save leaves it open with
            // the text intact.
            await _fileOrchestrator.SaveNoteAsync(_noteName, package, passwordBytes, _iterations);
            await CloseEditorAsync(true);
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[EditorPage] save error: {ex}");
            await DisplayAlertAsync(Lang.MsgError, string.Format(Lang.EditorSaveFailed, ex.Message), Lang.OkBtn);
            return false;
        }
        finally
        {
            // The password bytes are zeroed on both the success and failure paths.
            if (passwordBytes != null)
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
        }
    }

    /// <summary>
    /// Cancel closes the editor without saving, passing false to CloseEditorAsync.
    /// </summary>
    async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CloseEditorAsync(false);
    }
}
