/*
 * Builds the whole settings page in code: InitializeComponent sets up the control fields, stacks
 * them into sections inside a scroll view, adds a Cancel/Save footer, and lays a hidden ANSI
 * color-picker overlay over both. Each color field comes from CreateColorRow, whose 🎨 button
 * carries the entry's name as its CommandParameter. The same names are registered in a NameScope
 * on the page, so the picker handler can find the target Entry from the string. Colors are bound
 * through FoxSettings* dynamic resources, so a change to those resources restyles the page without
 * rebuilding it.
 */
using Microsoft.Maui.Layouts;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace FoxNotes.Views;

public partial class SettingsView : ContentPage
{
    // ==========================================
    // CONSTRUCCIÓN DE LA INTERFAZ
    // ==========================================

    private readonly Label LblSettingsGlobalTitle = new();
    private readonly Label LblAboutAppName        = new();
    private readonly Label LblAboutAuthor         = new();
    private readonly Button LblAboutWeb           = new();
    private readonly Button LblAboutKofi          = new();
    private readonly Entry DeviceIdEntry          = new();
    private readonly Entry DeviceAliasEntry       = new();
    private readonly Button BtnPresetDark         = new();
    private readonly Button BtnPresetLight        = new();
    private readonly Label LblPresetHint          = new();
    private readonly Label LblSectionInterface    = new();
    private readonly Label LblAppBg               = new();
    private readonly Entry AppBgEntry             = new();
    private readonly Label LblAppText             = new();
    private readonly Entry AppTextEntry           = new();
    private readonly Label LblSectionTitleBar     = new();
    private readonly Label LblTitleBg             = new();
    private readonly Entry TitleBgEntry           = new();
    private readonly Label LblTitleText           = new();
    private readonly Entry TitleTextEntry         = new();
    private readonly Label LblSectionRendering    = new();
    private readonly Label LblNoteBg              = new();
    private readonly Entry BgColorEntry           = new();
    private readonly Label LblNoteFontColor       = new();
    private readonly Entry FontColorEntry         = new();
    private readonly Label LblNoteLinkColor       = new();
    private readonly Entry LinkColorEntry         = new();
    private readonly Label LblFontSize            = new();
    private readonly Entry FontSizeEntry          = new();
    private readonly Label LblSectionTables       = new();
    private readonly Label LblTableHeaderBg       = new();
    private readonly Entry TableHeaderBgEntry     = new();
    private readonly Label LblTableHeaderText     = new();
    private readonly Entry TableHeaderTextEntry   = new();
    private readonly Label LblTableBorder         = new();
    private readonly Entry TableBorderEntry       = new();
    private readonly Label LblSectionCode         = new();
    private readonly Label LblCodeBlockBg         = new();
    private readonly Entry CodeBlockBgEntry       = new();
    private readonly Label LblCodeBlockText       = new();
    private readonly Entry CodeBlockTextEntry     = new();
    private readonly Button BtnCancelConfig       = new();
    private readonly Button BtnSaveConfig         = new();
    /// <summary>
    /// Hidden until the picker opens. It spans both root rows and has ZIndex 100, so it covers the
    /// scroll content and the footer; its dark backdrop has InputTransparent set.
    /// </summary>
    private readonly Grid ColorPickerModal        = new();
    /// <summary>
    /// Its 368×368 size matches the fixed 368-unit middle row of the picker grid. The picker
    /// handler runs when a touch or click ends (EndInteraction), not when it starts.
    /// </summary>
    private readonly GraphicsView AnsiColorCanvas = new();

    /// <summary>
    /// Builds the tree bottom-up and assigns Content only at the end. The names registered in the
    /// NameScope must match, exactly, the entryName strings passed to CreateColorRow. If a pair
    /// drifts, that row's 🎨 button sends a name that finds no Entry.
    /// </summary>
    private void InitializeComponent()
    {
        // Cabecera: título, versión y autoría
        LblSettingsGlobalTitle.Text           = "Configuración Global";
        LblSettingsGlobalTitle.FontAttributes = FontAttributes.Bold;
        LblSettingsGlobalTitle.FontFamily     = "OpenSansSemibold";
        LblSettingsGlobalTitle.FontSize       = 26;
        LblSettingsGlobalTitle.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccentText");

        LblAboutAppName.Text              = "FoxNotes v1.0.2306.1833";
        LblAboutAppName.FontAttributes    = FontAttributes.Bold;
        LblAboutAppName.FontSize          = 13;
        LblAboutAppName.HorizontalOptions = LayoutOptions.Center;
        LblAboutAppName.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccentText");

        LblAboutAuthor.Text              = "Jane Doe (C) 2026";
        LblAboutAuthor.FontSize          = 11;
        LblAboutAuthor.HorizontalOptions = LayoutOptions.Center;
        LblAboutAuthor.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccentText");

        var header = new Border
        {
            Padding         = new Thickness(20, 20, 20, 15),
            StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            StrokeThickness = 0,
            Margin          = new Thickness(0),
            Content         = new VerticalStackLayout
            {
                Spacing  = 3,
                Children = { LblSettingsGlobalTitle, LblAboutAppName, LblAboutAuthor }
            }
        };
        header.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsAccent");

        // Enlaces externos
        SetupControlButton(LblAboutWeb,  "🌐 Web",   OnWebClicked,  36, 8, new Thickness(15, 0));
        SetupControlButton(LblAboutKofi, "🧡 Ko-fi", OnKofiClicked, 36, 8, new Thickness(15, 0));

        var links = new VerticalStackLayout
        {
            Spacing  = 4,
            Margin   = new Thickness(0, 0, 0, 15),
            Children = { LblAboutWeb, LblAboutKofi }
        };

        // Idioma
        var languageTitle = new Label { Text = "Idioma / Language", FontAttributes = FontAttributes.Bold, FontSize = 13 };
        languageTitle.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccent");

        var spanishButton = new Button { Text = "Español", CommandParameter = "es", Margin = new Thickness(0, 0, 10, 0), HeightRequest = 36, CornerRadius = 8 };
        spanishButton.Clicked += OnLanguageClicked;
        ApplyControlColors(spanishButton, Button.TextColorProperty);

        var englishButton = new Button { Text = "English", CommandParameter = "en", HeightRequest = 36, CornerRadius = 8 };
        englishButton.Clicked += OnLanguageClicked;
        ApplyControlColors(englishButton, Button.TextColorProperty);

        var languageSection = new VerticalStackLayout
        {
            Spacing  = 4,
            Children =
            {
                languageTitle,
                new FlexLayout
                {
                    Wrap           = FlexWrap.NoWrap,
                    JustifyContent = FlexJustify.Start,
                    Children       = { spanishButton, englishButton }
                }
            }
        };

        // Identidad del dispositivo
        var deviceTitle = new Label { Text = "Identidad del dispositivo", FontAttributes = FontAttributes.Bold, FontSize = 13 };
        deviceTitle.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccent");

        var deviceIdLabel = new Label { Text = "Device ID (estable, solo lectura)", FontSize = 11 };
        deviceIdLabel.SetDynamicResource(Label.TextColorProperty, "FoxSettingsSecondaryText");

        DeviceIdEntry.IsReadOnly = true;
        DeviceIdEntry.FontFamily = "SpaceMono";
        DeviceIdEntry.Margin     = new Thickness(0, 0, 0, 6);
        DeviceIdEntry.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsReadOnlyBackground");
        DeviceIdEntry.SetDynamicResource(Entry.TextColorProperty, "FoxSettingsSecondaryText");

        var deviceAliasLabel = new Label { Text = "Alias del dispositivo (editable)", FontSize = 11 };
        deviceAliasLabel.SetDynamicResource(Label.TextColorProperty, "FoxSettingsSecondaryText");

        DeviceAliasEntry.Placeholder = "Ej: Mi-PC, Tablet RCA...";
        DeviceAliasEntry.Margin      = new Thickness(0, 0, 0, 4);
        ApplyControlColors(DeviceAliasEntry, Entry.TextColorProperty);

        var deviceSection = new VerticalStackLayout
        {
            Spacing  = 6,
            Children = { deviceTitle, deviceIdLabel, DeviceIdEntry, deviceAliasLabel, DeviceAliasEntry }
        };

        // Presets de tema
        var presetsTitle = new Label { Text = "⚡ Presets de Tema", FontSize = 12, FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 0, 0, 8) };
        presetsTitle.SetDynamicResource(Label.TextColorProperty, "FoxSettingsSecondaryText");

        SetupControlButton(BtnPresetDark,  "🌙 Oscuro",      OnPresetDarkClicked,  32, 6, new Thickness(12, 0));
        BtnPresetDark.Margin = new Thickness(0, 0, 8, 0);
        SetupControlButton(BtnPresetLight, "☀\uFE0F Claro", OnPresetLightClicked, 32, 6, new Thickness(12, 0));

        LblPresetHint.Text          = "";
        LblPresetHint.FontSize      = 10;
        LblPresetHint.IsVisible     = true;
        LblPresetHint.Opacity       = 0;
        LblPresetHint.HeightRequest = 18;
        LblPresetHint.LineBreakMode = LineBreakMode.TailTruncation;
        LblPresetHint.Margin        = new Thickness(0, 4, 0, 0);
        LblPresetHint.SetDynamicResource(Label.TextColorProperty, "FoxSettingsAccent");

        var presetsSection = new VerticalStackLayout
        {
            Spacing  = 8,
            Margin   = new Thickness(0, 0, 0, 15),
            Padding  = new Thickness(12),
            Children =
            {
                presetsTitle,
                new FlexLayout
                {
                    Wrap           = FlexWrap.NoWrap,
                    JustifyContent = FlexJustify.Start,
                    AlignItems     = FlexAlignItems.Center,
                    AlignContent   = FlexAlignContent.Center,
                    Children       = { BtnPresetDark, BtnPresetLight }
                },
                LblPresetHint
            }
        };
        presetsSection.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsSectionBackground");

        // Secciones de colores
        SetupSectionLabel(LblSectionInterface, "Interfaz Base");
        SetupSectionLabel(LblSectionTitleBar,  "Barra de Título");
        SetupSectionLabel(LblSectionRendering, "Renderizado de Notas");
        SetupSectionLabel(LblSectionTables,    "📊 Colores de Tablas");
        SetupSectionLabel(LblSectionCode,      "💻 Colores de Bloques Code");

        SetupFieldLabel(LblFontSize, "Tamaño de Fuente:");
        ApplyControlColors(FontSizeEntry, Entry.TextColorProperty);
        var fontSizeSection = new VerticalStackLayout { Spacing = 4, Children = { LblFontSize, FontSizeEntry } };

        var tableBorderRow = CreateColorRow(LblTableBorder, "Borde Cuadrícula:", TableBorderEntry, "TableBorderEntry");
        tableBorderRow.Margin = new Thickness(0, 0, 0, 12);

        var content = new VerticalStackLayout
        {
            Spacing  = 18,
            Children =
            {
                header,
                links,
                CreateSeparator(),
                languageSection,
                CreateSeparator(),
                deviceSection,
                CreateSeparator(),
                presetsSection,
                CreateSeparator(),
                LblSectionInterface,
                CreateColorRow(LblAppBg,   "Color de Fondo App:",   AppBgEntry,   "AppBgEntry"),
                CreateColorRow(LblAppText, "Color Texto Interfaz:", AppTextEntry, "AppTextEntry"),
                CreateSeparator(),
                LblSectionTitleBar,
                CreateColorRow(LblTitleBg,   "Fondo del Título:", TitleBgEntry,   "TitleBgEntry"),
                CreateColorRow(LblTitleText, "Texto del Título:", TitleTextEntry, "TitleTextEntry"),
                CreateSeparator(),
                LblSectionRendering,
                CreateColorRow(LblNoteBg,        "Fondo de la Nota:", BgColorEntry,   "BgColorEntry"),
                CreateColorRow(LblNoteFontColor, "Color de Letra:",   FontColorEntry, "FontColorEntry"),
                CreateColorRow(LblNoteLinkColor, "Color de Enlaces:", LinkColorEntry, "LinkColorEntry"),
                fontSizeSection,
                LblSectionTables,
                CreateColorRow(LblTableHeaderBg,   "Fondo Encabezado:", TableHeaderBgEntry,   "TableHeaderBgEntry"),
                CreateColorRow(LblTableHeaderText, "Texto Encabezado:", TableHeaderTextEntry, "TableHeaderTextEntry"),
                tableBorderRow,
                CreateSeparator(),
                LblSectionCode,
                CreateColorRow(LblCodeBlockBg,   "Fondo Code:", CodeBlockBgEntry,   "CodeBlockBgEntry"),
                CreateColorRow(LblCodeBlockText, "Texto Code:", CodeBlockTextEntry, "CodeBlockTextEntry")
            }
        };

        var scroll = new ScrollView { Padding = new Thickness(20, 20, 20, 8), Content = content };
        Grid.SetRow(scroll, 0);

        // Barra inferior de acciones
        BtnCancelConfig.Text            = "Cancelar";
        BtnCancelConfig.BackgroundColor = Colors.Transparent;
        BtnCancelConfig.HeightRequest   = 40;
        BtnCancelConfig.Clicked        += OnCancelClicked;
        BtnCancelConfig.SetDynamicResource(Button.TextColorProperty, "FoxSettingsSecondaryText");
        Grid.SetColumn(BtnCancelConfig, 0);

        BtnSaveConfig.Text           = "GUARDAR";
        BtnSaveConfig.FontAttributes = FontAttributes.Bold;
        BtnSaveConfig.HeightRequest  = 40;
        BtnSaveConfig.Clicked       += OnSaveSettingsClicked;
        BtnSaveConfig.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsAccent");
        BtnSaveConfig.SetDynamicResource(Button.TextColorProperty, "FoxSettingsAccentText");
        Grid.SetColumn(BtnSaveConfig, 1);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            Padding  = new Thickness(20, 8, 20, 15),
            Children = { BtnCancelConfig, BtnSaveConfig }
        };
        Grid.SetRow(footer, 1);

        // Selector de color ANSI superpuesto
        var pickerTitle = new Label { Text = "Seleccionar Color ANSI", FontAttributes = FontAttributes.Bold, FontSize = 18, Margin = new Thickness(0, 0, 0, 10) };
        pickerTitle.SetDynamicResource(Label.TextColorProperty, "FoxSettingsPrimaryText");
        Grid.SetRow(pickerTitle, 0);

        AnsiColorCanvas.WidthRequest      = 368;
        AnsiColorCanvas.HeightRequest     = 368;
        AnsiColorCanvas.HorizontalOptions = LayoutOptions.Center;
        AnsiColorCanvas.VerticalOptions   = LayoutOptions.Center;
        AnsiColorCanvas.EndInteraction   += OnAnsiColorCanvasReleased;
        Grid.SetRow(AnsiColorCanvas, 1);

        var closePickerButton = new Button { Text = "Cancelar", BackgroundColor = Colors.Transparent, Margin = new Thickness(0, 10, 0, 0), HeightRequest = 36 };
        closePickerButton.Clicked += OnCloseColorPickerClicked;
        closePickerButton.SetDynamicResource(Button.TextColorProperty, "FoxSettingsSecondaryText");
        Grid.SetRow(closePickerButton, 2);

        var pickerPanel = new Border
        {
            WidthRequest      = 410,
            HeightRequest     = 505,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions   = LayoutOptions.Center,
            StrokeShape       = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            StrokeThickness   = 1,
            Content           = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(368)),
                    new RowDefinition(GridLength.Auto)),
                Padding  = new Thickness(15),
                Children = { pickerTitle, AnsiColorCanvas, closePickerButton }
            }
        };
        pickerPanel.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsPageBackground");
        pickerPanel.SetDynamicResource(Border.StrokeProperty, "FoxSettingsBorder");

        ColorPickerModal.IsVisible       = false;
        ColorPickerModal.BackgroundColor = Colors.Transparent;
        ColorPickerModal.ZIndex          = 100;
        Grid.SetRowSpan(ColorPickerModal, 2);
        ColorPickerModal.Children.Add(new BoxView
        {
            Color             = new Color(0f, 0f, 0f, 0.8f),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions   = LayoutOptions.Fill,
            InputTransparent  = true
        });
        ColorPickerModal.Children.Add(pickerPanel);

        // Raíz de la página
        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Padding  = new Thickness(0, 32, 0, 0),
            Children = { scroll, footer, ColorPickerModal }
        };
        root.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsPageBackground");

        // Los campos de color se resuelven por nombre desde el selector
        Microsoft.Maui.Controls.Internals.INameScope nameScope = new Microsoft.Maui.Controls.Internals.NameScope();
        Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);
        foreach (var (name, entry) in new (string, Entry)[]
        {
            ("AppBgEntry", AppBgEntry), ("AppTextEntry", AppTextEntry),
            ("TitleBgEntry", TitleBgEntry), ("TitleTextEntry", TitleTextEntry),
            ("BgColorEntry", BgColorEntry), ("FontColorEntry", FontColorEntry),
            ("LinkColorEntry", LinkColorEntry),
            ("TableHeaderBgEntry", TableHeaderBgEntry), ("TableHeaderTextEntry", TableHeaderTextEntry),
            ("TableBorderEntry", TableBorderEntry),
            ("CodeBlockBgEntry", CodeBlockBgEntry), ("CodeBlockTextEntry", CodeBlockTextEntry)
        })
        {
            nameScope.RegisterName(name, entry);
        }

        Content = root;
    }

    /// <summary>
    /// Returns a label stacked above a two-column grid. The entry fills the star column and the
    /// 45-wide 🎨 button sits in the auto column. Note that the caller's entry is restyled here, not
    /// copied.
    /// </summary>
    private VerticalStackLayout CreateColorRow(Label label, string text, Entry entry, string entryName)
    {
        SetupFieldLabel(label, text);

        ApplyControlColors(entry, Entry.TextColorProperty);
        entry.Margin = new Thickness(0, 0, 10, 0);
        // The column is set as an attached property before the grid is built. The Children
        // initializer then places the entry in column 0 and the button in column 1.
        Grid.SetColumn(entry, 0);

        var pickerButton = new Button { Text = "🎨", CommandParameter = entryName, WidthRequest = 45 };
        pickerButton.Clicked += OnOpenColorPickerClicked;
        pickerButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsPickerButtonBackground");
        Grid.SetColumn(pickerButton, 1);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            Children = { entry, pickerButton }
        };

        return new VerticalStackLayout { Spacing = 4, Children = { label, grid } };
    }

    /// <summary>
    /// A new 1-unit-high line is made on each call, because a view can have only one parent. The
    /// stack reuses this for every gap between sections.
    /// </summary>
    private static BoxView CreateSeparator()
    {
        var separator = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 0, 0, 12) };
        separator.SetDynamicResource(BoxView.ColorProperty, "FoxSettingsBorder");
        return separator;
    }

    private static void SetupSectionLabel(Label label, string text)
    {
        label.Text           = text;
        label.FontAttributes = FontAttributes.Bold;
        label.FontSize       = 13;
        label.SetDynamicResource(Label.TextColorProperty, "FoxSettingsSecondaryText");
    }

    private static void SetupFieldLabel(Label label, string text)
    {
        label.Text     = text;
        label.FontSize = 12;
        label.SetDynamicResource(Label.TextColorProperty, "FoxSettingsPrimaryText");
    }

    /// <summary>
    /// The handler is added with +=, so calling this twice on the same button would fire onClicked
    /// twice per click.
    /// </summary>
    private static void SetupControlButton(Button button, string text, EventHandler onClicked, double height, int cornerRadius, Thickness padding)
    {
        button.Text          = text;
        button.HeightRequest = height;
        button.CornerRadius  = cornerRadius;
        button.Padding       = padding;
        button.Clicked      += onClicked;
        ApplyControlColors(button, Button.TextColorProperty);
    }

    /// <summary>
    /// Sets a shared control background and primary text color as dynamic resources. The caller
    /// passes which text-color property applies (Entry or Button), since each type declares its
    /// own.
    /// </summary>
    private static void ApplyControlColors(VisualElement element, BindableProperty textColorProperty)
    {
        element.SetDynamicResource(VisualElement.BackgroundColorProperty, "FoxSettingsControlBackground");
        element.SetDynamicResource(textColorProperty, "FoxSettingsPrimaryText");
    }
}
