/*
 * Builds the editor window's whole interface in code: a toolbar docked on top, then a three-column
 * body with a scrolling tool list, a zoomable editing surface and a 300-pixel property panel. The
 * fields keep the controls that event handlers elsewhere in the class read and update. The surface
 * stacks the base image, an object canvas that takes the mouse input, and a guide canvas for snap
 * lines that ignores hit testing. ClosestSnap picks the smallest in-tolerance offset between
 * candidate edges and snap targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenShotPro.Windows;

public partial class EditorWindow : Window
{
    private sealed record EditorAction(Action Undo, Action Redo);
    private sealed partial record DesignerState(Rect Bounds, double Rotation);

    private Slider ZoomSlider;
    private TextBlock ZoomText;
    private TextBlock EditorStatus;
    private Button SelectButton;
    private Button ArrowToolButton;
    private Button LineToolButton;
    private Button RectToolButton;
    private Button EllipseToolButton;
    private Button DrawButton;
    private Button HighlightButton;
    private ScrollViewer EditorScroll;
    private Border SurfaceHost;
    private ScaleTransform EditorScale;
    private Grid EditorSurface;
    private Image BaseImage;
    private Canvas ObjectCanvas;
    private Canvas GuideCanvas;
    private System.Windows.Shapes.Line VerticalSnapGuide;
    private System.Windows.Shapes.Line HorizontalSnapGuide;
    private TextBlock SelectedTypeText;
    private TextBox XBox;
    private TextBox YBox;
    private TextBox WBox;
    private TextBox HBox;
    private TextBox RotationBox;
    private Slider OpacitySlider;
    private ComboBox ColorBox;
    private TextBox HexColorBox;
    private Slider ThicknessSlider;
    private ComboBox StylePresetBox;
    private Border ArrowOptionsPanel;
    private ComboBox ArrowStyleBox;
    private ComboBox ArrowHeadTypeBox;
    private ComboBox ArrowDirectionBox;
    private CheckBox DashedBox;
    private Slider ArrowHeadSlider;
    private ComboBox ArrowAnimationBox;
    private Border ShapeOptionsPanel;
    private CheckBox ShapeFillBox;
    private CheckBox LineDashedBox;
    private Slider FillOpacitySlider;
    private Border TextOptionsPanel;
    private ComboBox FontSizeBox;
    private ComboBox FontFamilyBox;
    private CheckBox BoldBox;
    private CheckBox ItalicBox;
    private CheckBox UnderlineBox;
    private ComboBox TextAlignmentBox;
    private CheckBox TextBackgroundBox;
    private CheckBox TextBorderBox;
    private CheckBox TextAutoFitBox;
    private ComboBox TextBackgroundColorBox;
    private Slider TextBackgroundOpacitySlider;
    private Slider TextPaddingSlider;
    private Border CheckboxOptionsPanel;
    private ComboBox QuickPositionBox;
    private Button LockButton;
    private ListBox LayersList;

    /// <summary>
    /// Assigns every control field before calling FillEditorOptions last, so that call can reach
    /// any of them.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += Window_PreviewKeyDown;

        var root = new DockPanel();

        var toolbar = new WrapPanel { Margin = new Thickness(4) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        CreateButton(toolbar, "Save", Save_Click);
        CreateButton(toolbar, "Save GIF", SaveAnimatedGif_Click);
        CreateButton(toolbar, "Save PDF", SavePdf_Click);
        CreateButton(toolbar, "Copy", Copy_Click);
        CreateButton(toolbar, "Pin", Pin_Click);
        CreateButton(toolbar, "Read aloud", ReadAloud_Click);
        CreateButton(toolbar, "Undo", Undo_Click);
        CreateButton(toolbar, "Redo", Redo_Click);
        CreateButton(toolbar, "Print", Print_Click);
        CreateButton(toolbar, "E-mail", Email_Click);

        ZoomSlider = AddControl(toolbar, new Slider { Width = 140, Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center });
        ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
        ZoomText = AddControl(toolbar, new TextBlock { Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center });
        CreateButton(toolbar, "100%", Zoom100_Click);
        CreateButton(toolbar, "Fit", Fit_Click);
        EditorStatus = AddControl(toolbar, new TextBlock { Margin = new Thickness(8, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center });

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.Children.Add(body);

        var toolsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var tools = new StackPanel { Margin = new Thickness(4) };
        toolsScroll.Content = tools;
        Grid.SetColumn(toolsScroll, 0);
        body.Children.Add(toolsScroll);

        SelectButton = CreateButton(tools, "Select", Select_Click);
        CreateButton(tools, "Text", AddText_Click);
        CreateButton(tools, "Memo", AddMemo_Click);
        CreateButton(tools, "Checkbox", AddCheckbox_Click);
        ArrowToolButton = CreateButton(tools, "Arrow", AddArrow_Click);
        LineToolButton = CreateButton(tools, "Line", AddLine_Click);
        RectToolButton = CreateButton(tools, "Rectangle", AddRect_Click);
        EllipseToolButton = CreateButton(tools, "Ellipse", AddEllipse_Click);
        CreateButton(tools, "Callout", AddCallout_Click);
        CreateButton(tools, "Label", AddLabel_Click);
        CreateButton(tools, "Number", AddNumber_Click);
        CreateButton(tools, "Stamp", AddStamp_Click);
        DrawButton = CreateButton(tools, "Draw", Draw_Click);
        HighlightButton = CreateButton(tools, "Highlight", Highlight_Click);
        CreateButton(tools, "Pixelate", AddPixelate_Click);
        CreateButton(tools, "Blur", AddBlur_Click);
        CreateButton(tools, "Smart redact", SmartRedact_Click);
        CreateButton(tools, "Image", AddImage_Click);
        CreateButton(tools, "Date", AddDate_Click);
        CreateButton(tools, "OCR", OcrPro_Click);
        CreateButton(tools, "Crop", Crop_Click);
        CreateButton(tools, "Rotate left", RotateLeft_Click);
        CreateButton(tools, "Rotate right", RotateRight_Click);
        CreateButton(tools, "Flip horizontal", FlipHorizontal_Click);
        CreateButton(tools, "Flip vertical", FlipVertical_Click);
        CreateButton(tools, "Resize", ResizeImage_Click);

        EditorScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(EditorScroll, 1);
        body.Children.Add(EditorScroll);

        EditorScale = new ScaleTransform();
        EditorSurface = new Grid();
        SurfaceHost = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LayoutTransform = EditorScale,
            Child = EditorSurface
        };
        EditorScroll.Content = SurfaceHost;

        BaseImage = new Image { Stretch = Stretch.Fill };
        EditorSurface.Children.Add(BaseImage);

        ObjectCanvas = new Canvas { Background = Brushes.Transparent };
        ObjectCanvas.PreviewMouseLeftButtonDown += Canvas_Down;
        ObjectCanvas.PreviewMouseMove += Canvas_Move;
        ObjectCanvas.PreviewMouseLeftButtonUp += Canvas_Up;
        EditorSurface.Children.Add(ObjectCanvas);

        GuideCanvas = new Canvas { IsHitTestVisible = false };
        EditorSurface.Children.Add(GuideCanvas);
        VerticalSnapGuide = new System.Windows.Shapes.Line { Stroke = Brushes.DeepPink, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        GuideCanvas.Children.Add(VerticalSnapGuide);
        HorizontalSnapGuide = new System.Windows.Shapes.Line { Stroke = Brushes.DeepPink, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        GuideCanvas.Children.Add(HorizontalSnapGuide);

        var propertiesScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var properties = new StackPanel { Margin = new Thickness(6) };
        propertiesScroll.Content = properties;
        Grid.SetColumn(propertiesScroll, 2);
        body.Children.Add(propertiesScroll);

        SelectedTypeText = AddControl(properties, new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });

        var boundsRow = AddControl(properties, new WrapPanel());
        AddCaption(boundsRow, "X");
        XBox = AddControl(boundsRow, new TextBox { Width = 50, Margin = new Thickness(2) });
        AddCaption(boundsRow, "Y");
        YBox = AddControl(boundsRow, new TextBox { Width = 50, Margin = new Thickness(2) });
        AddCaption(boundsRow, "W");
        WBox = AddControl(boundsRow, new TextBox { Width = 50, Margin = new Thickness(2) });
        AddCaption(boundsRow, "H");
        HBox = AddControl(boundsRow, new TextBox { Width = 50, Margin = new Thickness(2) });
        CreateButton(boundsRow, "Apply", ApplyBounds_Click);

        var rotationRow = AddControl(properties, new WrapPanel());
        AddCaption(rotationRow, "Rotation");
        RotationBox = AddControl(rotationRow, new TextBox { Width = 50, Margin = new Thickness(2) });
        CreateButton(rotationRow, "Apply", ApplyRotation_Click);
        CreateButton(rotationRow, "-15°", RotateMinus15_Click);
        CreateButton(rotationRow, "+15°", RotatePlus15_Click);
        CreateButton(rotationRow, "Reset", RotateReset_Click);

        AddCaption(properties, "Opacity");
        OpacitySlider = AddControl(properties, new Slider());
        OpacitySlider.ValueChanged += OpacitySlider_ValueChanged;

        var groupRow = AddControl(properties, new WrapPanel());
        CreateButton(groupRow, "Group", GroupSelected_Click);
        CreateButton(groupRow, "Ungroup", UngroupSelected_Click);

        var alignRow = AddControl(properties, new WrapPanel());
        CreateButton(alignRow, "Left", AlignSelectionLeft_Click);
        CreateButton(alignRow, "Center", AlignSelectionCenterH_Click);
        CreateButton(alignRow, "Right", AlignSelectionRight_Click);
        CreateButton(alignRow, "Top", AlignSelectionTop_Click);
        CreateButton(alignRow, "Middle", AlignSelectionCenterV_Click);
        CreateButton(alignRow, "Bottom", AlignSelectionBottom_Click);
        CreateButton(alignRow, "Distribute H", DistributeSelectionH_Click);
        CreateButton(alignRow, "Distribute V", DistributeSelectionV_Click);

        var quickColors = AddControl(properties, new WrapPanel());
        foreach (var hex in new[] { "#FFE53935", "#FFFB8C00", "#FFFDD835", "#FF43A047", "#FF1E88E5", "#FF8E24AA", "#FF000000", "#FFFFFFFF", "#FF757575" })
        {
            var swatch = CreateButton(quickColors, string.Empty, QuickColor_Click);
            swatch.Width = 22;
            swatch.Height = 22;
            swatch.Tag = hex;
            swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        AddCaption(properties, "Color");
        ColorBox = AddControl(properties, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        ColorBox.SelectionChanged += ColorBox_SelectionChanged;

        var hexRow = AddControl(properties, new WrapPanel());
        CreateButton(hexRow, "Pick", PickEditorColor_Click);
        CreateButton(hexRow, "Use hex", UseHexColor_Click);
        HexColorBox = AddControl(hexRow, new TextBox { Width = 90, Margin = new Thickness(2) });

        AddCaption(properties, "Thickness");
        ThicknessSlider = AddControl(properties, new Slider());

        var styleRow = AddControl(properties, new WrapPanel());
        CreateButton(styleRow, "Apply color", ApplyColor_Click);
        CreateButton(styleRow, "Copy style", CopyStyle_Click);
        CreateButton(styleRow, "Paste style", PasteStyle_Click);

        AddCaption(properties, "Style preset");
        StylePresetBox = AddControl(properties, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        CreateButton(properties, "Apply preset", ApplyStylePreset_Click);

        ArrowOptionsPanel = new Border();
        var arrowOptions = AddSection(properties, ArrowOptionsPanel);
        AddCaption(arrowOptions, "Arrow style");
        ArrowStyleBox = AddControl(arrowOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(arrowOptions, "Head type");
        ArrowHeadTypeBox = AddControl(arrowOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(arrowOptions, "Direction");
        ArrowDirectionBox = AddControl(arrowOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        DashedBox = AddControl(arrowOptions, new CheckBox { Content = "Dashed", Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(arrowOptions, "Head size");
        ArrowHeadSlider = AddControl(arrowOptions, new Slider());
        AddCaption(arrowOptions, "Animation");
        ArrowAnimationBox = AddControl(arrowOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        CreateButton(arrowOptions, "Apply arrow style", ApplyArrowStyle_Click);

        ShapeOptionsPanel = new Border();
        var shapeOptions = AddSection(properties, ShapeOptionsPanel);
        ShapeFillBox = AddControl(shapeOptions, new CheckBox { Content = "Fill", Margin = new Thickness(0, 2, 0, 2) });
        LineDashedBox = AddControl(shapeOptions, new CheckBox { Content = "Dashed", Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(shapeOptions, "Fill opacity");
        FillOpacitySlider = AddControl(shapeOptions, new Slider());
        CreateButton(shapeOptions, "Apply style", ApplyAdvancedStyle_Click);

        TextOptionsPanel = new Border();
        var textOptions = AddSection(properties, TextOptionsPanel);
        AddCaption(textOptions, "Font size");
        FontSizeBox = AddControl(textOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        FontSizeBox.SelectionChanged += (s, e) => { if (!_syncingProperties) ApplyFontSize_Click(s, e); };
        AddCaption(textOptions, "Font");
        FontFamilyBox = AddControl(textOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        var fontStyleRow = AddControl(textOptions, new WrapPanel());
        BoldBox = AddControl(fontStyleRow, new CheckBox { Content = "Bold", Margin = new Thickness(2) });
        ItalicBox = AddControl(fontStyleRow, new CheckBox { Content = "Italic", Margin = new Thickness(2) });
        UnderlineBox = AddControl(fontStyleRow, new CheckBox { Content = "Underline", Margin = new Thickness(2) });
        AddCaption(textOptions, "Alignment");
        TextAlignmentBox = AddControl(textOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        TextBackgroundBox = AddControl(textOptions, new CheckBox { Content = "Background", Margin = new Thickness(0, 2, 0, 2) });
        TextBackgroundBox.Checked += TextAppearance_Changed;
        TextBackgroundBox.Unchecked += TextAppearance_Changed;
        TextBorderBox = AddControl(textOptions, new CheckBox { Content = "Border", Margin = new Thickness(0, 2, 0, 2) });
        TextBorderBox.Checked += TextAppearance_Changed;
        TextBorderBox.Unchecked += TextAppearance_Changed;
        TextAutoFitBox = AddControl(textOptions, new CheckBox { Content = "Auto fit", Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(textOptions, "Background color");
        TextBackgroundColorBox = AddControl(textOptions, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        AddCaption(textOptions, "Background opacity");
        TextBackgroundOpacitySlider = AddControl(textOptions, new Slider());
        AddCaption(textOptions, "Padding");
        TextPaddingSlider = AddControl(textOptions, new Slider());
        var textButtons = AddControl(textOptions, new WrapPanel());
        CreateButton(textButtons, "Remove background", RemoveTextBackground_Click);
        CreateButton(textButtons, "Apply appearance", ApplyTextAppearance_Click);
        CreateButton(textButtons, "Apply text style", ApplyTextStyle_Click);
        CreateButton(textButtons, "Edit text", EditSelectedText_Click);
        CreateButton(textButtons, "Auto fit", AutoFitText_Click);

        CheckboxOptionsPanel = new Border();
        var checkboxOptions = AddSection(properties, CheckboxOptionsPanel);
        var checkboxButtons = AddControl(checkboxOptions, new WrapPanel());
        CreateButton(checkboxButtons, "Toggle", ToggleCheckbox_Click);
        CreateButton(checkboxButtons, "Edit text", EditSelectedText_Click);

        var arrangeRow = AddControl(properties, new WrapPanel());
        CreateButton(arrangeRow, "Bring to front", BringFront_Click);
        CreateButton(arrangeRow, "Send to back", SendBack_Click);
        CreateButton(arrangeRow, "Duplicate", DuplicateSelected_Click);
        CreateButton(arrangeRow, "Center H", CenterHorizontal_Click);
        CreateButton(arrangeRow, "Center V", CenterVertical_Click);
        CreateButton(arrangeRow, "Align left", AlignLeft_Click);
        CreateButton(arrangeRow, "Align top", AlignTop_Click);

        AddCaption(properties, "Quick position");
        QuickPositionBox = AddControl(properties, new ComboBox { Margin = new Thickness(0, 2, 0, 2) });
        CreateButton(properties, "Apply position", ApplyQuickPosition_Click);

        var selectionRow = AddControl(properties, new WrapPanel());
        LockButton = CreateButton(selectionRow, "Lock", Lock_Click);
        CreateButton(selectionRow, "Delete", DeleteSelected_Click);

        AddCaption(properties, "Layers");
        LayersList = AddControl(properties, new ListBox { Height = 160, Margin = new Thickness(0, 2, 0, 2) });
        LayersList.SelectionChanged += LayersList_SelectionChanged;

        var insertRow = AddControl(properties, new WrapPanel());
        CreateButton(insertRow, "Insert date", InsertConfiguredDate_Click);
        CreateButton(insertRow, "Insert logo", InsertConfiguredLogo_Click);
        CreateButton(insertRow, "Insert watermark", InsertConfiguredWatermark_Click);
        CreateButton(insertRow, "Insert marks", InsertConfiguredMarks_Click);
        CreateButton(insertRow, "Clear", Clear_Click);

        Content = root;
        FillEditorOptions();
    }

    /// <summary>
    /// Returns the button so callers can keep it in a field or restyle it, as the color swatches
    /// do.
    /// </summary>
    private static Button CreateButton(Panel panel, string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
        button.Click += handler;
        panel.Children.Add(button);
        return button;
    }

    private static T AddControl<T>(Panel panel, T control) where T : UIElement
    {
        panel.Children.Add(control);
        return control;
    }

    private static void AddCaption(Panel panel, string text)
    {
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(2, 4, 2, 0), VerticalAlignment = VerticalAlignment.Center });
    }

    /// <summary>
    /// Puts a StackPanel inside the given Border and returns it for filling; the Border stays in
    /// its field so the whole section can be handled as one element.
    /// </summary>
    private static StackPanel AddSection(Panel parent, Border border)
    {
        var content = new StackPanel();
        border.Margin = new Thickness(0, 4, 0, 4);
        border.Child = content;
        parent.Children.Add(border);
        return content;
    }

    /// <summary>
    /// Example with tolerance 5, sources [10, 50] and targets [12, 47]: 10→12 gives 2, 50→47 gives
    /// -3 and loses, so the result is (2, 12).
    /// </summary>
    private static (double Delta, double? Target) ClosestSnap(double[] sources, List<double> targets, ref SnapSearch search)
    {
        // Starting just above tolerance means only deltas within tolerance can replace it.
        var bestDelta = search.tolerance + 1;
        var bestDeltaValue = 0.0;
        double? bestTarget = null;

        foreach (var source in sources)
        {
            foreach (var target in targets)
            {
                var delta = target - source;
                // The strict comparison keeps the first pair found when deltas tie.
                if (Math.Abs(delta) >= bestDelta)
                {
                    continue;
                }

                bestDelta = Math.Abs(delta);
                bestDeltaValue = delta;
                bestTarget = target;
            }
        }

        // Empty inputs or no match within tolerance give (0, null).
        return bestDelta <= search.tolerance ? (bestDeltaValue, bestTarget) : (0, null);
    }
}
