/*
 * A settings window that snapshots the current settings when it is created, loads them into its
 * controls once loaded, and on closing either keeps the edits when the saved flag is set or copies
 * the snapshot back. On the revert path it also reapplies theme, language, open windows and tray.
 */
using System.Windows;
using ScreenShotPro.Models;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class SettingsWindow : Window
{
    private bool _loadingValues;
    private bool _saved;
    private bool _applyingFramePreset;
    /// <summary>
    /// Field initializers run before the constructor body, so these snapshots hold the settings as
    /// they were before any edit in this window.
    /// </summary>
    private readonly string _originalTheme = App.Settings.Current.AppTheme;
    private readonly bool _originalFollowWindowsTheme = App.Settings.Current.FollowWindowsTheme;
    private readonly AppSettings _originalSettings = CloneSettings(App.Settings.Current);

    public SettingsWindow()
    {
        InitializeComponent();
        // With handledEventsToo set to true, these window-level handlers still run after a child
        // control has marked the routed event handled.
        AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(RuntimeCheckBox_Click), handledEventsToo: true);
        AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new System.Windows.Controls.SelectionChangedEventHandler(RuntimeSelection_Changed), handledEventsToo: true);
        AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(RuntimeText_Changed), handledEventsToo: true);
        AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(RuntimeSlider_Changed), handledEventsToo: true);
        Loaded += (_, _) =>
        {
            AdaptToWorkArea();
            // The flag is true only while LoadValues runs. The Update calls below run after it is
            // cleared again.
            _loadingValues = true;
            LoadValues();
            _loadingValues = false;
            UpdateCaptureFlowUi();
            UpdateAccessibilityUi();
            UpdateDateOptionsUi();
            UpdateBrandingPreview();
        };
        Closing += (_, _) =>
        {
            if (_saved)
            {
                // Abierta desde IA Visual o la barra rápida, el dueño no es la ventana principal: también ella aplica lo guardado.
                (Application.Current.MainWindow as MainWindow)?.ApplySettingsLivePreview(restoreSavedSettings: true);
                return;
            }

            // The snapshot is copied back into the live settings object first, so the refresh
            // calls that follow see the original values.
            CopySettings(_originalSettings, App.Settings.Current);
            ThemeService.Apply(new AppSettings
            {
                AppTheme = _originalTheme,
                FollowWindowsTheme = _originalFollowWindowsTheme
            });
            LocalizationService.Initialize(_originalSettings.Language);
            LocalizationService.ApplyAllOpenWindows();
            App.Tray.RefreshLanguage();
            // Here the main window is refreshed only when it owns this window, unlike the saved
            // path above.
            if (Owner is MainWindow main)
            {
                main.ApplySettingsLivePreview(restoreSavedSettings: true);
            }
        };
    }
}
