/*
 * Connects a scanning view model to an interactive page preview: it mirrors the chosen resolution
 * into a list and a number box, follows the selected document page, and redraws when page or model
 * properties change. Hook moves the page subscription and starts ShowPageAsync, which decodes a
 * page's JPEG once per path, caches the pixels and uses a generation counter to drop stale
 * results. PlaceCrop sizes the sheet, places the rotated, scaled and shifted image inside it and
 * overlays word highlights. Pointer handlers give Ctrl+wheel zoom around the cursor, middle-button
 * scrolling, left-drag image moves and an angle wheel at eight pixels per degree. Recognize_Click
 * runs text recognition behind a progress dialog that cannot be dismissed until the work ends.
 */
namespace FenbeTia.Pages;

using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Serilog;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FenbeTia.Scanning;
using FenbeTia.Services;
using FenbeTia.ViewModels;

/// <summary>Page de numérisation et de retouche.</summary>
public sealed partial class ScanPage : Page
{
	/// <summary>
	/// Static logger shared by every instance of the page.
	/// </summary>
	private static readonly Serilog.ILogger Log = AppLog.For("ScanPage");

	/// <summary>
	/// Raised while ShowResolution writes the resolution controls, so their change handlers don't
	/// send the same value back to the view model.
	/// </summary>
	private bool _updatingResolution;
	/// <summary>
	/// Stays false until the first navigation has hooked a page; ZoomSlider_ValueChanged ignores
	/// slider values before then.
	/// </summary>
	private bool _zoomReady;
	/// <summary>
	/// The page whose PropertyChanged is subscribed, kept so Hook can detach it before attaching
	/// another.
	/// </summary>
	private DocumentPage? _hooked;
	/// <summary>
	/// Set to Move by a stage press and back to None on release; Stage_PointerMoved acts only while
	/// it is not None.
	/// </summary>
	private DragMode _mode = DragMode.None;
	/// <summary>
	/// Wheel drag state: the press position and rotation are kept so each move computes an absolute
	/// angle from them instead of accumulating small steps.
	/// </summary>
	private bool _wheelDrag;
	private double _wheelStartX;
	private double _wheelStartAngle;
	/// <summary>
	/// Middle-button scrolling state: pointer position and scroll offsets captured at the press.
	/// </summary>
	private bool _panView;
	private double _panX;
	private double _panY;
	private double _panOffsetX;
	private double _panOffsetY;
	/// <summary>
	/// Incremented by each ShowPageAsync call; a call that finds a different value after an await
	/// has been superseded and discards its result.
	/// </summary>
	private int _previewGeneration;
	/// <summary>
	/// Decoded pixels of _decodedPath, reused when the same JPEG is shown again so only the bitmap
	/// conversion reruns.
	/// </summary>
	private byte[]? _decodedPixels;
	private int _decodedWidth;
	private int _decodedHeight;
	private string? _decodedPath;
	/// <summary>
	/// Last stage pointer position during an image move; each move applies only the distance since
	/// the previous event.
	/// </summary>
	private double _viewX;
	private double _viewY;

	/// <summary>Crée la page, son modèle et l’écoute de ses changements.</summary>
	public ScanPage()
	{
		// Resolved before InitializeComponent so the property is already set when the XAML is
		// loaded.
		ViewModel = App.Services.GetRequiredService<ScanViewModel>();
		InitializeComponent();
		Log.Debug("ScanPage initialisée");
		// Routes model changes: resolution changes refresh the resolution controls, a new page or
		// document rehooks the page, and rotation or angle text changes redraw the wheel.
		ViewModel.PropertyChanged += (_, args) =>
		{
			if (args.PropertyName is nameof(ScanViewModel.SelectedDpi)
				or nameof(ScanViewModel.ResolutionChoices))
			{
				ShowResolution(ViewModel.SelectedDpi);
			}

			if (args.PropertyName is nameof(ScanViewModel.SelectedPage)
				or nameof(ScanViewModel.HasDocument))
			{
				Hook(ViewModel.SelectedPage);
			}

			if (args.PropertyName is nameof(ScanViewModel.RotationDegrees)
				or nameof(ScanViewModel.AngleText))
			{
				this.DrawWheel();
			}
		};
	}

	/// <summary>Le modèle de vue de cette page.</summary>
	public ScanViewModel ViewModel { get; }

	/// <summary>
	/// Ignores changes made by ShowResolution and selections that are not an int, such as a cleared
	/// selection.
	/// </summary>
	private void ResolutionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_updatingResolution && this.ResolutionList.SelectedItem is int dpi)
		{
			this.ViewModel.SelectedDpi = dpi;
		}
	}

	private void ResolutionBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
	{
		// Skips echoes from ShowResolution, the case with no selected source, and an emptied box,
		// which reports NaN.
		if (_updatingResolution || this.ViewModel.SelectedSource == null
			|| double.IsNaN(args.NewValue))
		{
			return;
		}

		// Math.Round rounds halves to even, so 300.5 becomes 300.
		this.ViewModel.SelectedDpi = (int)Math.Round(args.NewValue);
	}

	/// <summary>
	/// Writes dpi to both controls under the guard flag. The list is changed only when dpi is one
	/// of the offered choices, so a custom value leaves the list selection as it was; the box is
	/// written only when empty or off by more than 0.1.
	/// </summary>
	private void ShowResolution(int dpi)
	{
		_updatingResolution = true;
		if (this.ViewModel.ResolutionChoices.Contains(dpi))
		{
			this.ResolutionList.SelectedItem = dpi;
		}

		if (double.IsNaN(this.ResolutionBox.Value) || Math.Abs(this.ResolutionBox.Value - dpi) > 0.1)
		{
			this.ResolutionBox.Value = dpi;
		}

		_updatingResolution = false;
	}

	/// <summary>Charge les périphériques si nécessaire et relie la page sélectionnée.</summary>
	protected override async void OnNavigatedTo(NavigationEventArgs e)
	{
		// Devices are loaded only when the list is still empty, so returning to the page doesn't
		// reload them.
		base.OnNavigatedTo(e);
		Log.Debug("ScanPage navigation — appareils {Count}", this.ViewModel.Devices.Count);
		if (this.ViewModel.Devices.Count == 0)
		{
			await this.ViewModel.InitializeAsync();
		}

		this.Hook(this.ViewModel.SelectedPage);
		// Set only after hooking, so earlier slider value changes are not forwarded to the model.
		_zoomReady = true;
	}

	/// <summary>
	/// Detaches the previous page first so only one page drives updates; a null page just detaches.
	/// </summary>
	private void Hook(DocumentPage? page)
	{
		if (_hooked != null)
		{
			_hooked.PropertyChanged -= this.Page_PropertyChanged;
		}

		_hooked = page;
		if (page != null)
		{
			page.PropertyChanged += this.Page_PropertyChanged;
		}

		// Fire-and-forget; ShowPageAsync's own generation checks discard its work if a later Hook
		// starts another load.
		_ = this.ShowPageAsync();
		// View zoom returns to 1 on every page change.
		_viewZoom = 1.0;
		this.LayoutView();
	}

	private void Page_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Rotation changes re-place the sheet and also redraw the wheel, which shows the page
		// skew; the method returns here.
		if (e.PropertyName is nameof(DocumentPage.QuarterTurns)
			or nameof(DocumentPage.SkewDegrees))
		{
			this.PlaceCrop();
			this.DrawWheel();
			return;
		}

		if (e.PropertyName is nameof(DocumentPage.FrameX) or nameof(DocumentPage.FrameY)
			or nameof(DocumentPage.FrameWidth) or nameof(DocumentPage.FrameHeight)
			or nameof(DocumentPage.FrameTurns)
			or nameof(DocumentPage.Zoom)
			or nameof(DocumentPage.ImageOffsetX) or nameof(DocumentPage.ImageOffsetY))
		{
			this.PlaceCrop();
		}

		if (e.PropertyName == nameof(DocumentPage.WordCount))
		{
			this.PlaceCrop();
		}

		if (e.PropertyName is
			nameof(DocumentPage.CropX) or nameof(DocumentPage.CropY)
			or nameof(DocumentPage.CropWidth) or nameof(DocumentPage.CropHeight))
		{
			this.PlaceCrop();
		}
	}

	/// <summary>
	/// Sheet width divided by the image's long side, recomputed by PlaceCrop.
	/// </summary>
	private double _displayScale = 1;

	private void Stage_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Centers the rotate handle horizontally, at 0 when the stage is narrower than the handle,
		// 6 pixels from the top.
		Canvas.SetLeft(this.RotateHandle, Math.Max(0, (this.Stage.ActualWidth - this.RotateHandle.Width) / 2));
		Canvas.SetTop(this.RotateHandle, 6);
		this.LayoutView();
	}

	/// <summary>Ctrl + molette grandit ou réduit la feuille, sans déplacer l’image sous le curseur.</summary>
	private void PageView_Wheel(object sender, PointerRoutedEventArgs e)
	{
		// Only Ctrl+wheel over a selected page zooms; a plain wheel falls through to normal
		// scrolling.
		if (this.ViewModel.SelectedPage == null
			|| !e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Control))
		{
			return;
		}

		var wheel = e.GetCurrentPoint(this.PageView).Properties.MouseWheelDelta;
		if (wheel == 0)
		{
			return;
		}

		var point = e.GetCurrentPoint(this.PageView).Position;
		// Each notch multiplies or divides by 1.12 within 0.5 to 6, for example 1.0 to 1.12 to
		// 1.2544.
		var zoom = Math.Clamp(_viewZoom * (wheel > 0 ? 1.12 : 1 / 1.12), 0.5, 6);
		// At a limit the zoom doesn't change, but the event is still marked handled so the view
		// doesn't scroll instead.
		if (Math.Abs(zoom - _viewZoom) < 0.001)
		{
			e.Handled = true;
			return;
		}

		// Turns the cursor into a fraction across the page box, after removing the centering
		// padding; the clamp keeps it in 0 to 1 when the cursor is over the padding.
		var oldW = Math.Max(1.0, this.PageBox.Width);
		var oldH = Math.Max(1.0, this.PageBox.Height);
		var x = this.PageView.HorizontalOffset + point.X;
		var y = this.PageView.VerticalOffset + point.Y;
		var oldPadX = Math.Max(0.0, (this.PageHost.Width - oldW) / 2);
		var oldPadY = Math.Max(0.0, (this.PageHost.Height - oldH) / 2);
		var relX = Math.Clamp((x - oldPadX) / oldW, 0.0, 1.0);
		var relY = Math.Clamp((y - oldPadY) / oldH, 0.0, 1.0);

		_viewZoom = zoom;
		this.LayoutView();

		// After relayout, scrolls so the same fraction sits under the cursor: a cursor at 200 over
		// an 800-wide box gives 0.25, and at 896 wide the scroll becomes 0.25 × 896 − 200 = 24.
		var newPadX = Math.Max(0.0, (this.PageHost.Width - this.PageBox.Width) / 2);
		var newPadY = Math.Max(0.0, (this.PageHost.Height - this.PageBox.Height) / 2);
		this.PageView.ChangeView(
			newPadX + (relX * this.PageBox.Width) - point.X,
			newPadY + (relY * this.PageBox.Height) - point.Y,
			null,
			disableAnimation: true);
		Log.Debug("Aperçu zoom {Zoom}", _viewZoom.ToString("0.00", CultureInfo.InvariantCulture));
		e.Handled = true;
	}

	private void PageView_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// Middle-button press starts scrolling the view; other buttons are left to the stage
		// handlers.
		if (this.ViewModel.SelectedPage == null
			|| !e.GetCurrentPoint(this.PageHost).Properties.IsMiddleButtonPressed)
		{
			return;
		}

		var point = e.GetCurrentPoint(this.PageView).Position;
		_panView = true;
		_panX = point.X;
		_panY = point.Y;
		_panOffsetX = this.PageView.HorizontalOffset;
		_panOffsetY = this.PageView.VerticalOffset;
		// Capture keeps move events arriving when the pointer leaves the host.
		this.PageHost.CapturePointer(e.Pointer);
		e.Handled = true;
	}

	private void PageView_PointerMoved(object sender, PointerRoutedEventArgs e)
	{
		if (!_panView)
		{
			return;
		}
		// If the middle button is no longer down, the scroll ends on the next move even without a
		// release event.
		if (!e.GetCurrentPoint(this.PageHost).Properties.IsMiddleButtonPressed)
		{
			this.StopPan(e);
			return;
		}

		var point = e.GetCurrentPoint(this.PageView).Position;
		// Scroll offset moves opposite to the pointer so the content follows it: dragging right 50
		// pixels scrolls 50 to the left.
		this.PageView.ChangeView(
			_panOffsetX - (point.X - _panX),
			_panOffsetY - (point.Y - _panY),
			null,
			disableAnimation: true);
		e.Handled = true;
	}

	private void PageView_PointerReleased(object sender, PointerRoutedEventArgs e)
	{
		if (_panView)
		{
			this.StopPan(e);
		}
	}

	private void StopPan(PointerRoutedEventArgs e)
	{
		_panView = false;
		this.PageHost.ReleasePointerCapture(e.Pointer);
		Log.Debug("Aperçu déplacé, défilement {X},{Y}",
			this.PageView.HorizontalOffset.ToString("0", CultureInfo.InvariantCulture),
			this.PageView.VerticalOffset.ToString("0", CultureInfo.InvariantCulture));
		e.Handled = true;
	}

	private double _viewZoom = 1.0;

	/// <summary>
	/// The page box is the stage size times the view zoom and the host is never smaller than the
	/// stage, so below zoom 1 the box sits inside a stage-sized host; e.g. stage 1000x700 at 0.5
	/// gives host 1000x700 and box 500x350. Nothing changes before the stage has a size.
	/// </summary>
	private void LayoutView()
	{
		var width = this.Stage.ActualWidth;
		var height = this.Stage.ActualHeight;
		if (width < 1 || height < 1)
		{
			return;
		}

		var shownWidth = width * _viewZoom;
		var shownHeight = height * _viewZoom;
		this.PageHost.Width = Math.Max(width, shownWidth);
		this.PageHost.Height = Math.Max(height, shownHeight);
		this.PageBox.Width = shownWidth;
		this.PageBox.Height = shownHeight;
	}

	private void Wheel_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		this.DrawWheel();
	}

	private void Wheel_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// Rotation by the wheel is refused with no page or while the model is busy.
		if (this.ViewModel.SelectedPage == null || this.ViewModel.IsBusy)
		{
			return;
		}

		_wheelDrag = true;
		_wheelStartX = e.GetCurrentPoint(this.AngleWheel).Position.X;
		_wheelStartAngle = this.ViewModel.RotationDegrees;
		this.AngleWheel.CapturePointer(e.Pointer);
	}

	private void Wheel_PointerMoved(object sender, PointerRoutedEventArgs e)
	{
		if (!_wheelDrag)
		{
			return;
		}

		var x = e.GetCurrentPoint(this.AngleWheel).Position.X;
		var move = _wheelStartX - x;
		// Dragging left raises the angle at 8 pixels per degree, so 40 pixels left of the press
		// adds 5°.
		this.ViewModel.ApplyRotation(_wheelStartAngle + (move / 8));
	}

	private void Wheel_PointerReleased(object sender, PointerRoutedEventArgs e)
	{
		if (!_wheelDrag)
		{
			return;
		}

		_wheelDrag = false;
		this.AngleWheel.ReleasePointerCapture(e.Pointer);
	}

	/// <summary>
	/// Rebuilds the ruler from scratch on each call; below 40 pixels wide it stays empty.
	/// </summary>
	private void DrawWheel()
	{
		this.AngleWheel.Children.Clear();
		var width = this.AngleWheel.ActualWidth;
		if (width < 40)
		{
			return;
		}

		// The page skew is shown when a page exists; the model rotation only when none is
		// selected.
		var angle = this.ViewModel.SelectedPage?.SkewDegrees ?? this.ViewModel.RotationDegrees;
		var center = width / 2;
		var pixelsPerDegree = 8.0;
		// Degrees visible from center to edge plus one, so edge ticks aren't missed: a 400-pixel
		// wheel gives 26.
		var radius = (width / 2 / pixelsPerDegree) + 1;
		var first = (int)Math.Floor(angle - radius);
		var last = (int)Math.Ceiling(angle + radius);
		var paint = new SolidColorBrush(Windows.UI.Color.FromArgb(230, 255, 255, 255));
		for (var mark = first; mark <= last; mark++)
		{
			// One tick per whole degree, offset from the center by (mark − angle) × 8, so a
			// fractional angle slides every tick.
			var x = center + ((mark - angle) * pixelsPerDegree);
			if (x < 0 || x > width)
			{
				continue;
			}

			// Multiples of 10 are tallest and thicker, multiples of 5 medium, others short, all
			// ending at y 42; C# remainder keeps the sign, so −10 still counts as major.
			var major = mark % 10 == 0;
			var medium = mark % 5 == 0;
			var top = major ? 28.0 : (medium ? 18.0 : 9.0);
			this.AngleWheel.Children.Add(new Line
			{
				X1 = x,
				X2 = x,
				Y1 = 42 - top,
				Y2 = 42,
				Stroke = paint,
				StrokeThickness = major ? 1.6 : 1.0,
			});
		}

		// Fixed center line marking the current angle.
		this.AngleWheel.Children.Add(new Line
		{
			X1 = center,
			X2 = center,
			Y1 = 2,
			Y2 = 44,
			Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 117, 31)),
			StrokeThickness = 2,
		});
	}

	private async Task ShowPageAsync()
	{
		var page = this.ViewModel.SelectedPage;
		if (page == null || page.PixelWidth < 1 || page.PixelHeight < 1)
		{
			return;
		}

		Log.Debug(
			"Affichage page {File} {W}x{H}",
			System.IO.Path.GetFileName(page.JpegPath),
			page.PixelWidth,
			page.PixelHeight);
		Log.Debug(
			"État page {File} : quart {Quarter}, skew {Skew}°, zoom {Zoom}, quart sélection {FrameTurns}, cadre plein {Full}",
			System.IO.Path.GetFileName(page.JpegPath),
			page.QuarterTurns,
			page.SkewDegrees.ToString("0.00", CultureInfo.InvariantCulture),
			page.Zoom.ToString("0.00", CultureInfo.InvariantCulture),
			page.FrameTurns,
			page.IsFullFrame);
		var generation = ++_previewGeneration;
		// Lays out the sheet before decoding so transforms match the new page while the old image
		// is still shown.
		this.PlaceCrop();
		try
		{
			// Decodes only when the path changed or nothing is cached.
			if (_decodedPath != page.JpegPath || _decodedPixels == null)
			{
				var decoded = await PagePreview.DecodeAsync(
					page.JpegPath,
					page.PixelWidth,
					page.PixelHeight).ConfigureAwait(true);
				// After each await, returns without touching the cache or the view if a newer call
				// started or the selection changed.
				if (generation != _previewGeneration || this.ViewModel.SelectedPage != page)
				{
					return;
				}
				_decodedPixels = decoded.Pixels;
				_decodedWidth = decoded.Width;
				_decodedHeight = decoded.Height;
				_decodedPath = page.JpegPath;
			}

			var buffer = _decodedPixels;
			var width = _decodedWidth;
			var height = _decodedHeight;
			if (generation != _previewGeneration || this.ViewModel.SelectedPage != page)
			{
				return;
			}
			var image = await PagePreview.ToImageAsync(buffer, width, height).ConfigureAwait(true);
			if (generation != _previewGeneration || this.ViewModel.SelectedPage != page)
			{
				return;
			}
			this.PageImage.Source = image;
			this.ZoomImage.Source = image;
			this.PlaceCrop();
		}
		catch (Exception)
		{
			if (generation != _previewGeneration || this.ViewModel.SelectedPage != page)
			{
				return;
			}
			this.PageImage.Source = page.Image;
			this.ZoomImage.Source = page.Image;
			this.PlaceCrop();
		}
	}

	private void PlaceCrop()
	{
		var page = this.ViewModel.SelectedPage;
		if (page == null || page.PixelWidth < 1 || page.PixelHeight < 1)
		{
			return;
		}

		// An odd number of quarter turns selects the other sheet from IsoA4.SheetPixels and uses
		// the pixel height as the long side.
		var odd = (page.QuarterTurns & 1) == 1;
		var sheet = IsoA4.SheetPixels(odd);
		var raw = IsoA4.ImageDisplay(page.PixelWidth, page.PixelHeight, page.DpiX, page.DpiY);
		var longSide = odd ? page.PixelHeight : page.PixelWidth;
		// Example: a 600-wide sheet and a 2400-pixel long side give 0.25.
		_displayScale = sheet.W / Math.Max(1, longSide);

		this.Sheet.Width = sheet.W;
		this.Sheet.Height = sheet.H;
		// Clips to the sheet so the rotated or zoomed image is hidden beyond its edges.
		this.Sheet.Clip = new RectangleGeometry
		{
			Rect = new Windows.Foundation.Rect(0, 0, sheet.W, sheet.H),
		};
		this.PlaceSpin(page, raw.Width, raw.Height, sheet.W, sheet.H);
		// Crop outline, shade, handles, rotate handle and zoom overlay are cleared or hidden on
		// each call; only word highlights are drawn.
		this.CropShape.Points = new PointCollection();
		this.CropShade.Data = null;
		this.HandleCanvas.Children.Clear();
		this.RotateHandle.Visibility = Visibility.Collapsed;
		this.DrawWords(page);
		this.ZoomHost.Visibility = Visibility.Collapsed;
	}

	private void ZoomSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
	{
		// Forwards only after first navigation and when the value differs by at least 0.0001,
		// which stops model-driven slider updates from being written back.
		if (!_zoomReady || Math.Abs(this.ViewModel.Zoom - e.NewValue) < 0.0001)
		{
			return;
		}

		this.ViewModel.Zoom = e.NewValue;
	}

	/// <summary>
	/// The main and zoom layers get the same size, center-origin spin and shift so they stay
	/// aligned.
	/// </summary>
	private void PlaceSpin(DocumentPage page, double rawWidth, double rawHeight, double sheetWidth, double sheetHeight)
	{
		this.SpinHost.Width = rawWidth;
		this.SpinHost.Height = rawHeight;
		this.PageImage.Width = rawWidth;
		this.PageImage.Height = rawHeight;
		this.SpinHost.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
		this.SpinHost.RenderTransform = PageSpin(page, sheetWidth, sheetHeight);

		var move = ImageShift(page, sheetWidth, sheetHeight);
		this.SpinMove.RenderTransform = new TranslateTransform { X = move.X, Y = move.Y };

		this.ZoomSpin.Width = rawWidth;
		this.ZoomSpin.Height = rawHeight;
		this.ZoomImage.Width = rawWidth;
		this.ZoomImage.Height = rawHeight;
		this.ZoomSpin.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
		this.ZoomSpin.RenderTransform = PageSpin(page, sheetWidth, sheetHeight);
		this.ZoomMove.RenderTransform = new TranslateTransform { X = move.X, Y = move.Y };
	}

	/// <summary>
	/// Offsets are fractions of the sheet: 0.1 on a 600-wide sheet moves 60 pixels.
	/// </summary>
	private static (double X, double Y) ImageShift(DocumentPage page, double width, double height)
	{
		return (page.ImageOffsetX * width, page.ImageOffsetY * height);
	}

	/// <summary>
	/// Rotation combines quarter turns and skew, then a uniform scale from the normalized zoom is
	/// applied, both about the center origin set by the caller.
	/// </summary>
	private static Transform PageSpin(DocumentPage page, double sheetWidth, double sheetHeight)
	{
		var angle = PageRotation.Combine(page.QuarterTurns, page.SkewDegrees);
		var zoom = PageFrame.NormalizeZoom(page.Zoom);
		var group = new TransformGroup();
		group.Children.Add(new RotateTransform { Angle = angle });
		group.Children.Add(new ScaleTransform { ScaleX = zoom, ScaleY = zoom });
		return group;
	}

	/// <summary>
	/// The overlay shows only when the frame changes pixels; its clip is the frame in display
	/// pixels, so frame X 0.2 on a 500-wide display starts at 100. It is scaled about the page's
	/// content anchor, then turned by the frame's quarter turns modulo 4.
	/// </summary>
	private void PlaceZoom(DocumentPage page, double displayWidth, double displayHeight, PageFrame frame)
	{
		if (!ReferenceEquals(this.ZoomImage.Source, this.PageImage.Source))
		{
			this.ZoomImage.Source = this.PageImage.Source;
		}

		if (displayWidth < 1 || displayHeight < 1 || !frame.ChangesPixels(page.FrameTurns, page.Zoom))
		{
			this.ZoomHost.Visibility = Visibility.Collapsed;
			return;
		}

		this.ZoomHost.Visibility = Visibility.Visible;
		this.ZoomHost.Width = displayWidth;
		this.ZoomHost.Height = displayHeight;
		var clip = new Windows.Foundation.Rect(
			frame.X * displayWidth,
			frame.Y * displayHeight,
			frame.Width * displayWidth,
			frame.Height * displayHeight);
		this.ZoomHost.Clip = new RectangleGeometry { Rect = clip };
		var scale = frame.ContentScale(displayWidth, displayHeight, page.FrameTurns, page.Zoom);
		var anchor = page.ContentAnchor;
		this.ZoomFrame.RenderTransformOrigin = new Windows.Foundation.Point(anchor.X, anchor.Y);
		this.ZoomFrame.RenderTransform = new TransformGroup
		{
			Children =
			{
				new ScaleTransform { ScaleX = scale, ScaleY = scale },
				new RotateTransform { Angle = (page.FrameTurns & 3) * 90 },
			},
		};
	}

	private void Stage_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// Ignored with no page or while busy; a middle-button press also returns here, since it
		// belongs to view scrolling.
		if (this.ViewModel.SelectedPage == null || this.ViewModel.IsBusy)
		{
			return;
		}

		var start = e.GetCurrentPoint(this.Stage).Position;
		if (e.GetCurrentPoint(this.Stage).Properties.IsMiddleButtonPressed)
		{
			return;
		}

		this.Stage.CapturePointer(e.Pointer);
		_mode = DragMode.Move;
		_viewX = start.X;
		_viewY = start.Y;
	}

	private void Stage_PointerMoved(object sender, PointerRoutedEventArgs e)
	{
		if (_mode == DragMode.None || this.ViewModel.SelectedPage == null)
		{
			return;
		}

		var point = e.GetCurrentPoint(this.Stage).Position;
		if (!e.GetCurrentPoint(this.Stage).Properties.IsLeftButtonPressed)
		{
			return;
		}
		var page = this.ViewModel.SelectedPage;
		// Maps the sheet corners into stage coordinates to get its on-screen size including zoom;
		// dividing the pointer step by it gives a fraction, so 30 pixels on a 600-pixel sheet
		// moves 0.05.
		var origin = this.Sheet.TransformToVisual(this.Stage).TransformPoint(new Windows.Foundation.Point(0, 0));
		var corner = this.Sheet.TransformToVisual(this.Stage).TransformPoint(
			new Windows.Foundation.Point(this.Sheet.Width, this.Sheet.Height));
		var width = corner.X - origin.X;
		var height = corner.Y - origin.Y;
		// Avoids dividing by a near-zero sheet size.
		if (Math.Abs(width) < 1 || Math.Abs(height) < 1)
		{
			return;
		}

		page.MoveImage((point.X - _viewX) / width, (point.Y - _viewY) / height);
		_viewX = point.X;
		_viewY = point.Y;
	}

	private void Stage_PointerReleased(object sender, PointerRoutedEventArgs e)
	{
		_mode = DragMode.None;
		this.Stage.ReleasePointerCapture(e.Pointer);
	}

	private async void Recognize_Click(object sender, RoutedEventArgs e)
	{
		if (!this.ViewModel.CanRecognizeText)
		{
			return;
		}

		// Without the French language data only a warning is set and no recognition runs.
		if (!PageOcr.LanguageReady())
		{
			this.ViewModel.Warning = "Le français Tesseract est introuvable. Le PDF sera enregistré sans texte.";
			return;
		}

		var message = new TextBlock
		{
			Text = "Lecture en cours…",
			TextWrapping = TextWrapping.Wrap,
		};
		var content = new StackPanel { Spacing = 12, MinWidth = 260 };
		content.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left });
		content.Children.Add(message);
		var finished = false;
		var dialog = new ContentDialog
		{
			Title = "Reconnaissance du texte",
			Content = content,
			XamlRoot = this.XamlRoot,
		};
		// Closing is cancelled until recognition finishes, so the user can't dismiss the dialog
		// midway.
		dialog.Closing += (_, args) =>
		{
			if (!finished)
			{
				args.Cancel = true;
			}
		};
		// Not awaited here, so recognition runs while the dialog is open.
		var shown = dialog.ShowAsync();
		// Progress<T> captures the UI synchronization context at construction, so reports update
		// the message on the UI thread.
		var progress = new Progress<string>(text => message.Text = text);
		try
		{
			await this.ViewModel.RecognizeDocumentAsync(progress);
		}
		finally
		{
			// Set before Hide, even when recognition throws, so the Closing handler lets the
			// dialog close.
			finished = true;
			dialog.Hide();
		}

		try
		{
			// Errors from the dialog's own task are only logged.
			await shown;
		}
		catch (Exception ex)
		{
			Log.Debug(ex, "Fermeture de la fenêtre de reconnaissance");
		}
	}

	private void DrawWords(DocumentPage page)
	{
		this.WordCanvas.Children.Clear();
		this.WordCanvas.RenderTransform = null;
		var hideForFrame = page.Frame.ChangesPixels(page.FrameTurns, page.Zoom);
		// Highlights appear only when the frame leaves pixels unchanged, the frame is full and
		// words exist.
		if (hideForFrame || !page.IsFullFrame || page.Words.Count == 0)
		{
			Log.Debug(
				"Surlignages masqués : modifié {Changes}, plein {Full}, mots {Words}",
				hideForFrame,
				page.IsFullFrame,
				page.Words.Count);
			return;
		}

		Log.Debug("Surlignages : {Count} mot(s) dessinés", page.Words.Count);

		var sheet = IsoA4.SheetPixels((page.QuarterTurns & 1) == 1);
		var raw = IsoA4.ImageDisplay(page.PixelWidth, page.PixelHeight, page.DpiX, page.DpiY);
		// With odd quarter turns the displayed width and height swap.
		var scaleX = (page.QuarterTurns & 1) == 1 ? raw.Height : raw.Width;
		var scaleY = (page.QuarterTurns & 1) == 1 ? raw.Width : raw.Height;
		// Centers the image area on the sheet; the canvas then gets the same shift as the image.
		var offsetX = (sheet.W - scaleX) / 2;
		var offsetY = (sheet.H - scaleY) / 2;
		var shift = ImageShift(page, sheet.W, sheet.H);
		this.WordCanvas.RenderTransform = new TranslateTransform { X = shift.X, Y = shift.Y };

		foreach (var word in page.Words)
		{
			var rectangle = new Rectangle
			{
				Width = Math.Max(1, word.Width * scaleX),
				Height = Math.Max(1, word.Height * scaleY),
				Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(70, 255, 214, 80)),
			};
			// Word boxes are fractions of the image: X 0.5 on a 400-wide area lands at 200 plus
			// the offset, and sizes never drop below 1 pixel.
			Canvas.SetLeft(rectangle, offsetX + (word.X * scaleX));
			Canvas.SetTop(rectangle, offsetY + (word.Y * scaleY));
			this.WordCanvas.Children.Add(rectangle);
		}
	}

	/// <summary>
	/// Stage drag states held in _mode.
	/// </summary>
	private enum DragMode
	{
		None,
		Draw,
		Move,
		Rotate,
		Resize,
	}
}
