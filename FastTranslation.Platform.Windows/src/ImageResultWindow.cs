/*
 * Shows screenshot translation results in a borderless, always-on-top WPF window. The window shows
 * a spinner while work runs, then the translated picture, the recognized source text in an
 * editable box, or an error message. Callers start each capture with ShowLoading, then call
 * ShowResult, possibly more than once as text and picture arrive, or ShowError. They answer the
 * SaveRequested event with MarkSaved or ShowSaveError. The per-capture fields _jpegBytes, _saved
 * and _recognizedOriginal carry state between these calls, and ShowLoading clears them. ShowResult
 * switches which grid row takes the spare height, so the image or the text fills the window.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

public sealed partial class ImageResultWindow : IDisposable
{
    private const double DefaultWidth = 780;
    private const double DefaultHeight = 620;
    /// <summary>
    /// Fixed height of the recognized-text box while it sits under an image or a pending-picture
    /// spinner. When no picture is shown, the height becomes NaN and the max becomes infinity, so
    /// the box fills its star row.
    /// </summary>
    private const double RecognizedHeight = 132;
    private const string LoadingText = "正在快马加鞭翻译~";
    private const string PictureLoadingText = "正在生成译图~";

    private readonly Window _window;
    private readonly TextBlock _caption;
    private readonly Image _image;
    private readonly Grid _imageHost;
    private readonly StackPanel _loadingPanel;
    private readonly TextBlock _loadingText;
    private readonly Ellipse _spinner;
    private readonly RotateTransform _spinnerRotate = new RotateTransform();
    private readonly TextBlock _recognizedLabel;
    private readonly TextBox _recognized;
    private readonly Button _copy;
    private readonly Button _saveAs;
    private readonly Button _saveNote;
    private readonly RowDefinition _imageRow;
    private readonly RowDefinition _recognizedRow;
    private readonly TextBlock _noteStatus;

    /// <summary>
    /// The exact bytes of the picture now on screen, which SaveImage writes to disk unchanged. They
    /// are null whenever no decoded image is shown.
    /// </summary>
    private byte[]? _jpegBytes;
    /// <summary>
    /// Set by MarkSaved and cleared only by ShowLoading. It keeps the save button disabled across
    /// later ShowResult refreshes of the same capture.
    /// </summary>
    private bool _saved;
    private ImageNoteContext _noteContext = ImageNoteContext.Empty;
    /// <summary>
    /// Trimmed copy of the last recognized text written into the box. ShowResult uses it to tell a
    /// new recognition from a refresh, and RequestSave passes it alongside the edited text.
    /// </summary>
    private string _recognizedOriginal = string.Empty;

    /// <summary>
    /// Raised only from RequestSave, and only for a draft with non-empty SourceText. The window
    /// does not mark itself saved; that waits for a call to MarkSaved.
    /// </summary>
    public event Action<ImageNoteDraft>? SaveRequested;

    public ImageResultWindow()
    {
        _caption = FtTheme.Bind(new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, TextBlock.ForegroundProperty, "FtTextPrimaryBrush");

        // Hidden until ShowResult decodes a usable bitmap. Until then, the loading panel in the
        // same grid cell takes its place.
        _image = new Image { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };

        _spinner = new Ellipse
        {
            Width = 18,
            Height = 18,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 6, 2.5 },
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
            RenderTransform = _spinnerRotate,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Visibility = Visibility.Collapsed
        };
        FtTheme.Bind(_spinner, Ellipse.StrokeProperty, "FtBrandBrush");

        _loadingText = FtTheme.Bind(new TextBlock
        {
            Text = LoadingText,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.ForegroundProperty, "FtTextSecondaryBrush");

        _loadingPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        _loadingPanel.Children.Add(_spinner);
        _loadingPanel.Children.Add(_loadingText);

        // Both children share one grid cell, so the spinner or error text draws where the picture
        // would be.
        _imageHost = new Grid();
        _imageHost.Children.Add(_image);
        _imageHost.Children.Add(_loadingPanel);

        _copy = Pill("复制图片", FtTheme.Primary());
        _copy.Click += (_, _) => CopyImage();
        _saveAs = Pill("另存为…", FtTheme.Ghost());
        _saveAs.Click += (_, _) => SaveImage();

        _recognizedLabel = FtTheme.Bind(new TextBlock
        {
            Text = "识别到的原文（可修改后保存）",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Bottom
        }, TextBlock.ForegroundProperty, "FtTextSecondaryBrush");
        _recognized = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = RecognizedHeight,
            MaxHeight = RecognizedHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 4, 6, 4)
        };

        _saveNote = Pill("保存到单词本", FtTheme.Ghost());
        _saveNote.Click += (_, _) => RequestSave();

        var hide = Pill("关闭", FtTheme.PillGhost());
        hide.Click += (_, _) => Hide();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(_copy);
        actions.Children.Add(_saveAs);
        actions.Children.Add(_saveNote);
        actions.Children.Add(hide);

        // The actions are docked right and added before the caption. The caption, as the last
        // child, gets the remaining width and trims with an ellipsis.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(_caption);

        _noteStatus = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Bottom,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var recognizedHeader = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
        DockPanel.SetDock(_noteStatus, Dock.Right);
        recognizedHeader.Children.Add(_noteStatus);
        recognizedHeader.Children.Add(_recognizedLabel);

        // Rows are, in order: header, image host, text label, text box. The image row and text row
        // are kept as fields so ShowResult can choose which gets the star share.
        _imageRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        _recognizedRow = new RowDefinition { Height = GridLength.Auto };
        var content = new Grid { Margin = new Thickness(14, 12, 14, 14) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(_imageRow);
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(_recognizedRow);
        content.Children.Add(header);
        content.Children.Add(_imageHost);
        Grid.SetRow(_imageHost, 1);
        content.Children.Add(recognizedHeader);
        Grid.SetRow(recognizedHeader, 2);
        content.Children.Add(_recognized);
        Grid.SetRow(_recognized, 3);

        var outer = new Grid();
        outer.Children.Add(content);
        AddResizeGrips(outer);

        var shell = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = outer
        };
        FtTheme.Bind(shell, Border.BackgroundProperty, "FtSurfaceBrush");
        FtTheme.Bind(shell, Border.BorderBrushProperty, "FtHairBrush");

        // WPF only allows AllowsTransparency with WindowStyle.None. The transparent backdrop lets
        // the rounded shell border show its corners.
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            Topmost = true,
            SizeToContent = SizeToContent.Manual,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FontFamily = FtTheme.UiFont,
            MinWidth = 520,
            MinHeight = 360,
            Content = shell
        };
        FtTheme.Attach(_window);
        // Runs before the window has a handle, so CurrentMonitor sizes against the monitor under
        // the cursor.
        SizeToDefault();

        // 无边框窗口不能用系统标题栏拖动，改由内容区域接管。
        shell.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so other button states are ignored.
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            // A press that starts on a resize Thumb belongs to that grip. Calling DragMove here
            // would capture the mouse and stop the resize.
            if (e.OriginalSource is System.Windows.DependencyObject source && FindAncestor<Thumb>(source) != null)
            {
                return;
            }

            _window.DragMove();
        };

        _window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Hide();
        };
    }

    /// <summary>
    /// Resets everything tied to the previous capture: image, bytes, buttons, text, and saved
    /// state. A new capture can then be shown and saved from scratch.
    /// </summary>
    public void ShowLoading(string caption)
    {
        _caption.Text = caption;
        _image.Source = null;
        _image.Visibility = Visibility.Collapsed;
        _jpegBytes = null;
        StartSpinner(LoadingText);
        _copy.Visibility = Visibility.Collapsed;
        _saveAs.Visibility = Visibility.Collapsed;
        _saveNote.Visibility = Visibility.Collapsed;
        _saveNote.IsEnabled = false;
        _recognizedLabel.Visibility = Visibility.Collapsed;
        _noteStatus.Visibility = Visibility.Collapsed;
        _recognized.Visibility = Visibility.Collapsed;
        _recognized.Text = string.Empty;
        _recognizedOriginal = string.Empty;
        _saved = false;
        ResetSaveState();
        // Restores the image-first layout, which ShowResult may have collapsed to a text-only
        // layout.
        _imageRow.Height = new GridLength(1, GridUnitType.Star);
        _recognizedRow.Height = GridLength.Auto;
        Present();
    }

    public void ShowError(string message)
    {
        _caption.Text = "截图翻译失败";
        // StopSpinner also collapses the loading panel, so the message text and the panel's
        // visibility must be set after it.
        StopSpinner();
        _loadingText.Text = message;
        _loadingPanel.Visibility = Visibility.Visible;
        _copy.Visibility = Visibility.Collapsed;
        _saveAs.Visibility = Visibility.Collapsed;
        _saveNote.Visibility = Visibility.Collapsed;
        _recognizedLabel.Visibility = Visibility.Collapsed;
        _recognized.Visibility = Visibility.Collapsed;
        _noteStatus.Visibility = Visibility.Collapsed;
        Present();
    }

    public void ShowResult(
        byte[]? imageBytes,
        string caption,
        string? recognized,
        bool showActions,
        ImageNoteContext? note = null,
        bool picturePending = false)
    {
        _caption.Text = caption;
        _copy.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
        _saveAs.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
        // The save button is always visible in a result, but it is enabled below only when
        // recognized text exists and nothing was saved yet.
        _saveNote.Visibility = Visibility.Visible;
        _noteContext = note ?? ImageNoteContext.Empty;
        // After MarkSaved, a refresh keeps the saved label and status instead of resetting them.
        if (!_saved)
        {
            ResetSaveState();
        }

        if (recognized == null)
        {
            _recognizedLabel.Visibility = Visibility.Collapsed;
            _recognized.Visibility = Visibility.Collapsed;
            _recognized.Text = string.Empty;
            _recognizedOriginal = string.Empty;
            _saveNote.IsEnabled = false;
        }
        else
        {
            _recognizedLabel.Visibility = Visibility.Visible;
            _recognized.Visibility = Visibility.Visible;
            // 重译刷新时保留用户已编辑过的原文，只在识别结果本身变化时覆盖。
            if (!string.Equals(_recognizedOriginal, recognized.Trim(), StringComparison.Ordinal))
            {
                _recognized.Text = recognized;
                _recognizedOriginal = recognized.Trim();
            }

            _saveNote.IsEnabled = !_saved;
        }

        // There are three outcomes: a usable image is shown, a picture is still pending, or there
        // is text only.
        if (imageBytes != null && imageBytes.Length > 0)
        {
            var bitmap = Decode(imageBytes);
            if (bitmap != null && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
            {
                StopSpinner();
                _jpegBytes = imageBytes;
                _image.Source = bitmap;
                _image.Visibility = Visibility.Visible;
                _imageRow.Height = new GridLength(1, GridUnitType.Star);
                // Without recognized text, the image row and the hidden text row share the spare
                // height equally. With text, the text row sizes to the fixed-height box.
                _recognizedRow.Height = recognized == null
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto;
                _recognized.Height = recognized == null ? double.NaN : RecognizedHeight;
                _recognized.MaxHeight = recognized == null ? double.PositiveInfinity : RecognizedHeight;
                Present();
                return;
            }
        }

        // The text is ready but the picture is still being made, so the spinner runs over the
        // empty image cell with the picture message. The box keeps its fixed height.
        if (picturePending)
        {
            StartSpinner(PictureLoadingText);
            _jpegBytes = null;
            _image.Source = null;
            _image.Visibility = Visibility.Collapsed;
            _imageRow.Height = new GridLength(1, GridUnitType.Star);
            _recognizedRow.Height = GridLength.Auto;
            _recognized.Height = RecognizedHeight;
            _recognized.MaxHeight = RecognizedHeight;
        }
        else
        {
            // No picture will come, so the image row drops to zero height and the text box grows
            // to fill the window.
            StopSpinner();
            _jpegBytes = null;
            _image.Source = null;
            _image.Visibility = Visibility.Collapsed;
            _loadingPanel.Visibility = Visibility.Collapsed;
            _imageRow.Height = new GridLength(0);
            _recognizedRow.Height = new GridLength(1, GridUnitType.Star);
            _recognized.Height = double.NaN;
            _recognized.MaxHeight = double.PositiveInfinity;
        }

        Present();
    }

    public void MarkSaved(string kind = "单词")
    {
        // The flag outlives later ShowResult calls for this capture, so they cannot re-enable the
        // button.
        _saved = true;
        _saveNote.Content = "已保存";
        _saveNote.IsEnabled = false;
        // The kind is put inside the message. For example, "单词" gives "已保存到单词本"; the App
        // passes none, so the message names the notebook as the save button does.
        ShowSaveStatus("已保存到" + kind + "本", "FtTextSecondaryBrush");
    }

    public void ShowSaveError(string message)
    {
        ShowSaveStatus(message, "FtDangerBrush");
    }

    /// <summary>
    /// Shared by the saved message, save failures, and image-save failures.
    /// </summary>
    private void ShowSaveStatus(string text, string brushKey)
    {
        _noteStatus.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows later theme
        // changes.
        _noteStatus.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        _noteStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Puts the button back to its unsaved label and enabled state. ShowResult may then disable it
    /// again when there is no recognized text.
    /// </summary>
    private void ResetSaveState()
    {
        _saveNote.Content = "保存到单词本";
        _saveNote.IsEnabled = true;
        _noteStatus.Text = string.Empty;
        _noteStatus.Visibility = Visibility.Collapsed;
    }

    private void RequestSave()
    {
        // The draft gets both the untouched recognition and the possibly edited box text, plus the
        // context from the latest ShowResult.
        var draft = ImageNoteDraft.Create(_recognizedOriginal, _recognized.Text, _noteContext);
        if (draft.SourceText.Length > 0)
        {
            SaveRequested?.Invoke(draft);
        }
    }

    /// <summary>
    /// The window is positioned only when it goes from hidden to visible. Refreshes of an open
    /// window leave the user's placement alone.
    /// </summary>
    private void Present()
    {
        if (!_window.IsVisible)
        {
            var (left, top) = KeepInsideWorkArea();
            _window.Show();
            // Applied again after Show, in physical pixels, once the window has a handle on the
            // target monitor.
            MonitorWorkArea.SetPhysicalPosition(_window, left, top);
        }

        // Raised and activated on every call, so a refreshed result comes to the front even if the
        // window is already open.
        _window.Topmost = true;
        _window.Activate();
    }

    /// <summary>
    /// Works in physical pixels, converting the DIP size with the monitor's scale. It returns
    /// physical coordinates and also sets Left and Top in DIPs.
    /// </summary>
    private (int Left, int Top) KeepInsideWorkArea()
    {
        var monitor = CurrentMonitor();
        var work = monitor.WorkPhysical;
        var width = (int)Math.Round(_window.Width * monitor.ScaleX);
        var height = (int)Math.Round(_window.Height * monitor.ScaleY);

        int left;
        int top;
        // A window shown before keeps its last screen rectangle. Otherwise it is centred in the
        // work area. Example: a 1920-wide work area at X 0 and a 780 DIP window at scale 1.5 (1170
        // px) give left = (1920 − 1170) / 2 = 375.
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle != IntPtr.Zero &&
            NativeMethods.GetWindowRect(handle, out var rect) &&
            rect.Right > rect.Left &&
            rect.Bottom > rect.Top)
        {
            left = rect.Left;
            top = rect.Top;
        }
        else
        {
            left = work.X + ((work.Width - width) / 2);
            top = work.Y + ((work.Height - height) / 2);
        }

        // The Math.Max upper bound keeps min ≤ max, which Math.Clamp requires. A window wider than
        // the work area pins to its left edge instead of throwing.
        left = Math.Clamp(left, work.X, Math.Max(work.X, work.X + work.Width - width));
        top = Math.Clamp(top, work.Y, Math.Max(work.Y, work.Y + work.Height - height));
        _window.Left = left / monitor.ScaleX;
        _window.Top = top / monitor.ScaleY;
        return (left, top);
    }

    private void SizeToDefault()
    {
        var monitor = CurrentMonitor();
        // Caps the default size at 90% of the monitor. Example: a monitor width of 800 gives
        // min(780, 720) = 720.
        _window.Width = Math.Min(DefaultWidth, monitor.Width * 0.9);
        _window.Height = Math.Min(DefaultHeight, monitor.Height * 0.9);
    }

    private MonitorWorkArea.Placement CurrentMonitor()
    {
        // With no handle yet (first show), the window belongs to the monitor under the cursor.
        // After that, it uses the monitor holding the window.
        if (new WindowInteropHelper(_window).Handle == IntPtr.Zero)
        {
            return MonitorWorkArea.ForPoint(WindowsSelectionCapture.CurrentCursorPoint());
        }

        return MonitorWorkArea.ForWindow(_window);
    }

    private void StartSpinner(string text)
    {
        _loadingText.Text = text;
        _loadingPanel.Visibility = Visibility.Visible;
        _spinner.Visibility = Visibility.Visible;
        // Starting a new animation on the property replaces any running one, so repeated calls do
        // not stack. Each full turn takes 0.8 s, and it repeats forever.
        _spinnerRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(0.8),
            RepeatBehavior = RepeatBehavior.Forever
        });
    }

    private void StopSpinner()
    {
        // A null animation removes the running one, so the angle returns to its base value.
        _spinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        _spinner.Visibility = Visibility.Collapsed;
        _loadingPanel.Visibility = Visibility.Collapsed;
    }

    // 无边框窗口默认没有尺寸拖拽，补右边、下边和右下角的拖拽条承接。
    private void AddResizeGrips(Grid outer)
    {
        // Thin 6 px strips cover the right and bottom edges, with an 18 px square in the corner.
        // NaN leaves the stretched dimension to the layout. Only these edges move, so the top-left
        // corner stays fixed during resizes.
        var right = Grip(Cursors.SizeWE, HorizontalAlignment.Right, VerticalAlignment.Stretch, 6, double.NaN);
        right.DragDelta += (_, e) => ResizeBy(e.HorizontalChange, 0);
        var bottom = Grip(Cursors.SizeNS, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, 6);
        bottom.DragDelta += (_, e) => ResizeBy(0, e.VerticalChange);
        var corner = Grip(Cursors.SizeNWSE, HorizontalAlignment.Right, VerticalAlignment.Bottom, 18, 18);
        corner.DragDelta += (_, e) => ResizeBy(e.HorizontalChange, e.VerticalChange);

        // Two short diagonal strokes mark the corner grip. They ignore hit testing so presses
        // reach the corner Thumb beneath them.
        var marks = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 0,10 L 10,0 M 5,15 L 15,5"),
            StrokeThickness = 1,
            StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 4),
            IsHitTestVisible = false
        };
        FtTheme.Bind(marks, System.Windows.Shapes.Path.StrokeProperty, "FtTextMutedBrush");

        // Added after the content, so the grips sit above it in z-order and receive mouse presses
        // at the edges.
        outer.Children.Add(right);
        outer.Children.Add(bottom);
        outer.Children.Add(corner);
        outer.Children.Add(marks);
    }

    private static Thumb Grip(Cursor cursor, HorizontalAlignment h, VerticalAlignment v, double width, double height)
    {
        var thumb = new Thumb { Cursor = cursor, HorizontalAlignment = h, VerticalAlignment = v };
        thumb.Width = width;
        thumb.Height = height;
        // A transparent brush, unlike a null one, still receives mouse hits across the whole grip.
        thumb.Background = Brushes.Transparent;
        return thumb;
    }

    private void ResizeBy(double dx, double dy)
    {
        // Drag deltas add directly to the size, clamped at the minimums. Example: width 520 with
        // dx −30 stays 520.
        _window.Width = Math.Max(_window.MinWidth, _window.Width + dx);
        _window.Height = Math.Max(_window.MinHeight, _window.Height + dy);
    }

    private static Button Pill(string text, Style style)
    {
        return new Button
        {
            Content = text,
            Style = style,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(8, 0, 0, 0)
        };
    }

    private static BitmapSource? Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap immutable, which WPF requires for a bitmap used from threads
        // other than the one that made it.
        bitmap.Freeze();
        return bitmap;
    }

    private void CopyImage()
    {
        // Copies the decoded bitmap rather than the stored bytes. It does nothing while no image
        // is shown.
        if (_image.Source is not BitmapSource source)
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetImage(source);
        }
        catch
        {
            // 剪贴板被其它进程独占，忽略即可。
        }
    }

    private void SaveImage()
    {
        // Writes the received bytes unchanged. Nothing is written when no picture is on screen.
        var bytes = _jpegBytes;
        if (bytes == null || bytes.Length == 0)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"翻译结果-{DateTime.Now:yyyyMMdd-HHmmss}.jpg",
            DefaultExt = ".jpg",
            Filter = "JPEG 图片|*.jpg"
        };
        // ShowDialog returns a nullable bool, so cancel (false) and null both end here.
        if (dialog.ShowDialog(_window) != true)
        {
            return;
        }

        try
        {
            System.IO.File.WriteAllBytes(dialog.FileName, bytes);
        }
        catch (Exception)
        {
            // A failed write shows in the note status line in the danger colour, the same slot
            // used for save messages.
            ShowSaveError("图片没能保存，请换个位置再试。");
        }
    }

    public void Hide()
    {
        if (!_window.IsVisible)
        {
            return;
        }

        // Stops the animation so it does not keep running while hidden. The next Show call
        // rebuilds the loading panel state.
        StopSpinner();
        _window.Hide();
    }

    public void RefreshTheme()
    {
        FtTheme.Refresh();
    }

    public void Dispose()
    {
        // WPF cannot show a window again after Close, so the instance is finished after this.
        _window.Close();
    }

    /// <summary>
    /// The nearest element of type T at or above the source. Content elements such as a Run are not
    /// visuals, so their parent comes from the logical tree.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Climbs one parent per step until it finds a T or runs out of parents, in which case it
        // returns null.
        while (current is not null and not T)
        {
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return current as T;
    }
}
