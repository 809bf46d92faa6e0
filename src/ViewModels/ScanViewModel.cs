/*
 * Drives a scanner front end: it lists devices, reads each source's capabilities, binds
 * resolution, colour and format choices, runs previews and scans, and assembles scanned JPEGs into
 * a multi-page document saved as PDF. Control flows from RefreshAsync, which sets SelectedDevice,
 * to LoadSourcesAsync and SelectedSource, then to OnSelectedSourceChanged and BindResolution,
 * which fix the _dpiX/_dpiY pair that AcquireAsync sends to the driver. Several re-entrancy flags
 * mark programmatic property writes so that the generated change handlers skip their usual side
 * effects. Pages are edited (crop, frame, turns, skew, zoom) and recognised by OCR. A draft is
 * saved on every collection change and on every geometry change caught by Watch, and the
 * constructor reloads it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.Extensions.Logging;
using FenbeTia.Scanning;
using FenbeTia.Services;

namespace FenbeTia.ViewModels;

public partial class ScanViewModel : ObservableObject
{
	/// <summary>
	/// Lists devices, reads capabilities and performs the acquisition itself.
	/// </summary>
	readonly IScannerService _scanner;
	/// <summary>
	/// Remembers the last device, colour mode, format and DPI pair. These are read when a source is
	/// selected and written back on user changes.
	/// </summary>
	readonly ISettingsService _settings;
	readonly ILogger<ScanViewModel> _logger;
	/// <summary>
	/// True while RefreshAsync assigns SelectedDevice, so OnSelectedDeviceChanged neither saves the
	/// id nor starts its own LoadSourcesAsync. RefreshAsync awaits that load itself right after.
	/// </summary>
	bool _loadingDevices;
    /// <summary>
    /// True while OnSelectedSourceChanged picks defaults. The colour handler then skips rebinding,
    /// and the default format and DPI are not written to settings as if the user had chosen them.
    /// </summary>
    bool _applyingSource;
    /// <summary>
    /// Set around programmatic writes of SelectedDpi, so OnSelectedDpiChanged does not recompute
    /// the vertical DPI from the horizontal one and overwrite a pair already set by ApplyPair.
    /// </summary>
    bool _suppressDpiSync;
    /// <summary>
    /// True during LoadDraft. Without it, each Pages.Add would call PersistDraft and save the
    /// partly rebuilt list over the stored draft.
    /// </summary>
    bool _loadingDraft;
    /// <summary>
    /// Separates RotationDegrees writes that mirror the selected page (no write-back) from user
    /// edits, which OnRotationDegreesChanged forwards to ApplyRotation.
    /// </summary>
    bool _publishingRotation;
    /// <summary>
    /// Same role for Zoom: a write that mirrors the page must not renormalise the page's zoom or
    /// re-pin its anchor.
    /// </summary>
    bool _syncingZoom;
    /// <summary>
    /// Bumped when an acquisition starts and again when it returns or fails. A progress callback
    /// compares it with the epoch it captured, so reports that arrive after the scan ended cannot
    /// overwrite the final Status or percentage.
    /// </summary>
    int _progressEpoch;
    /// <summary>
    /// The DPI pair actually sent to the driver. SelectedDpi only shows the horizontal value. They
    /// are normally set through ApplyPair (snapped per axis); values restored from settings stay
    /// unsnapped until BindResolution snaps them.
    /// </summary>
    int _dpiX, _dpiY;

    /// <summary>
    /// Every add, remove or clear saves the draft through the handler attached in the constructor.
    /// </summary>
    public ObservableCollection<DocumentPage> Pages { get; } = new();

    /// <summary>Reconnaissance disponible : au moins une page (Tesseract est vérifié au clic).</summary>
    public bool CanRecognizeText => !IsBusy && Pages.Count > 0;

    /// <summary>
    /// These lists are replaced whole rather than mutated, so each assignment is followed by a
    /// manual OnPropertyChanged.
    /// </summary>
    public IReadOnlyList<ScannerDevice> Devices { get; private set; } = Array.Empty<ScannerDevice>();
	public IReadOnlyList<ScanSourceCapabilities> Sources { get; private set; } = Array.Empty<ScanSourceCapabilities>();
	public IReadOnlyList<int> ResolutionChoices { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<NamedValue> ColorModes { get; private set; } = Array.Empty<NamedValue>();
    public IReadOnlyList<NamedValue> BitDepths { get; private set; } = Array.Empty<NamedValue>();
    public IReadOnlyList<ScanFormat> Formats { get; private set; } = Array.Empty<ScanFormat>();

    [ObservableProperty]
    ScannerDevice? selectedDevice;

    [ObservableProperty]
    ScanSourceCapabilities? selectedSource;

    [ObservableProperty]
    int selectedDpi;

    [ObservableProperty]
    NamedValue? selectedColor;

    [ObservableProperty]
    NamedValue? selectedDepth;

    [ObservableProperty]
    ScanFormat? selectedFormat;

    [ObservableProperty]
    bool isBusy;

	[ObservableProperty]
	bool useResolutionList;

	[ObservableProperty]
	int minimumDpi;

	/// <summary>
	/// Starts at 1, and BindResolution clamps it to at least 1, as it does for StepDpi, so a bound
	/// range never gets a zero maximum or zero step.
	/// </summary>
	[ObservableProperty]
	int maximumDpi = 1;

	[ObservableProperty]
	int stepDpi = 1;

	[ObservableProperty]
	string resolutionSummary = "";

	[ObservableProperty]
	string opticalSummary = "";

	[ObservableProperty]
	string status = "Choisis un scanner.";

	[ObservableProperty]
	string? error;

	[ObservableProperty]
	string? warning;

	[ObservableProperty]
	Microsoft.UI.Xaml.Media.ImageSource? preview;

	[ObservableProperty]
	DocumentPage? selectedPage;

    [ObservableProperty]
    bool isScanning;

    [ObservableProperty]
    int scanPercent;

    [ObservableProperty]
    string ocrSummary = "";

    [ObservableProperty]
    double rotationDegrees;

    /// <summary>
    /// Mirrors SelectedPage.Zoom; a page whose stored zoom is below 0.05 is shown as 1.
    /// </summary>
    [ObservableProperty]
    double zoom = 1;

    /// <summary>
    /// Subscribes to Pages before LoadDraft runs. The adds made while loading still raise events,
    /// but _loadingDraft turns them into no-ops, so the loaded draft is not rewritten.
    /// </summary>
    public ScanViewModel(IScannerService scanner, ISettingsService settings, ILogger<ScanViewModel> logger)
	{
		_scanner = scanner;
		_settings = settings;
		_logger = logger;
		Pages.CollectionChanged += (_, _) => PersistDraft();
		LoadDraft();
	}

	/// <summary>
	/// Calls the method directly rather than RefreshCommand.
	/// </summary>
	public async Task InitializeAsync() => await RefreshAsync();

	[RelayCommand]
	async Task RefreshAsync()
	{
		if (IsBusy)
		{
			return;
		}

		try
		{
			IsBusy = true;
			Error = null;
			var devices = await _scanner.ListDevicesAsync();
			Devices = devices;
			OnPropertyChanged(nameof(Devices));

			var remembered = devices.FirstOrDefault(device => device.Id == _settings.LastDeviceId);
			var picked = remembered ?? devices.FirstOrDefault();
			_loadingDevices = true;
			SelectedDevice = picked;
			_loadingDevices = false;

			Status = devices.Count == 0
				? "Aucun scanner détecté. Branche l'imprimante, installe son pilote, puis actualise."
				: $"{devices.Count} scanner(s).";

			// With no device, the null assignment above has already cleared Sources and
			// SelectedSource through OnSelectedDeviceChanged.
			if (picked is not null)
			{
				await LoadSourcesAsync(picked.Id);
			}
		}
		catch (Exception error)
		{
			_logger.LogError(error, "Liste des scanners impossible");
			Error = "Impossible de lister les scanners.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	async Task LoadSourcesAsync(string deviceId)
	{
		try
		{
			IsBusy = true;
			Error = null;
			var sources = await _scanner.ReadCapabilitiesAsync(deviceId);
			// The user may have picked another device during the await. The stale result is
			// dropped, and the later call started by OnSelectedDeviceChanged fills the lists.
			if (SelectedDevice?.Id != deviceId)
			{
				return;
			}

			Sources = sources;
			OnPropertyChanged(nameof(Sources));
			SelectedSource = sources.FirstOrDefault();
			Status = SelectedSource is null
				? "Capacités lues."
				: $"{SelectedSource.Label} : {SelectedSource.Horizontal.Minimum} à {SelectedSource.Horizontal.Maximum} dpi horizontal, {SelectedSource.Vertical.Minimum} à {SelectedSource.Vertical.Maximum} dpi vertical.";
		}
		catch (Exception error)
		{
			_logger.LogError(error, "Lecture des capacités impossible");
			// An InvalidOperationException's message is shown to the user as is; any other
			// exception gets a generic text, and the detail goes to the log. The other catch
			// blocks follow the same rule.
			Error = error is InvalidOperationException ? error.Message : "Impossible de lire les capacités de ce scanner.";
			// Sources are cleared, so capabilities from a previous device cannot stay selected.
			// AcquireAsync refuses to run without a SelectedSource.
			Sources = Array.Empty<ScanSourceCapabilities>();
			OnPropertyChanged(nameof(Sources));
			SelectedSource = null;
		}
		finally
		{
			IsBusy = false;
		}
	}

    // Valeur exacte demandée au pilote (les listes de sauts ne donnent pas toutes les valeurs).
    public double DpiBox
    {
        // Exposed as double for a number box and rounded with Math.Round's default to-even rule:
        // 599.6 gives 600 and 600.5 gives 600. The snapping then happens in OnSelectedDpiChanged.
        get => SelectedDpi;
        set => SelectedDpi = (int)Math.Round(value);
    }

	[RelayCommand]
	void UseMaximum()
	{
		if (SelectedSource is null)
		{
			return;
		}
        var horizontal = ActiveHorizontal(SelectedSource);
        var vertical = ActiveVertical(SelectedSource);
        _suppressDpiSync = true;
        SelectedDpi = horizontal.Maximum;
        _suppressDpiSync = false;
        ApplyPair(SelectedSource, horizontal.Maximum, vertical.Maximum);
        _settings.LastDpiX = _dpiX;
        _settings.LastDpiY = _dpiY;
        UpdateSummaries(SelectedSource);
        OnPropertyChanged(nameof(DpiBox));
	}

	[RelayCommand]
	Task PreviewAsync() => AcquireAsync(true);

	[RelayCommand]
	Task ScanAsync() => AcquireAsync(false);

    async Task AcquireAsync(bool preview)
	{
		if (IsBusy || SelectedDevice is null || SelectedSource is null)
		{
			return;
		}

        // The PDF format is never sent to the driver. Each page is scanned as JPEG into the
        // document folder, and SaveDocumentAsync builds the PDF from those files.
        var buildingPdf = !preview && SelectedFormat?.Id == "application/pdf";
        string directory;
        if (preview)
        {
            directory = AppPaths.Preview;
        }
        else if (buildingPdf)
        {
            directory = AppPaths.Document;
        }
        else
        {
            var chosen = await PickFolderAsync();
            if (string.IsNullOrWhiteSpace(chosen))
            {
                return;
            }

            directory = chosen;
        }

        var formatId = buildingPdf ? "image/jpeg" : SelectedFormat?.Id;
        try
        {
            IsBusy = true;
            IsScanning = true;
            ScanPercent = 0;
            Error = null;
            Status = preview ? "Aperçu en cours… 0 %" : "Scan en cours… 0 %";
            Directory.CreateDirectory(directory);
            // Captured by the progress closure below; see _progressEpoch.
            var epoch = ++_progressEpoch;
            var progress = new Progress<int>(percent =>
            {
                if (epoch != _progressEpoch)
                {
                    return;
                }
                ScanPercent = percent;
                Status = (preview ? "Aperçu en cours… " : "Scan en cours… ") + percent + " %";
            });
            var result = await _scanner.ScanAsync(new ScanRequest
            {
                DeviceId = SelectedDevice.Id,
                Source = SelectedSource.Kind,
                DpiX = _dpiX,
				DpiY = _dpiY,
                ColorMode = SelectedColor?.Value,
                BitDepth = SelectedDepth?.Value,
                FormatId = formatId,
                OutputDirectory = directory,
                Preview = preview,
                Progress = progress
            });

            // Invalidates progress reports still queued from this scan before Status is set to its
            // final text.
            _progressEpoch++;
            if (buildingPdf)
            {
                // The preview comes from the new page's image through OnSelectedPageChanged. The
                // return still runs the finally block, which clears IsBusy.
                AddPage(result);
                Status = $"Page {Pages.Count} ajoutée. Pose la suivante sur la vitre, puis Ajouter une page (Ctrl+Entrée).";
                return;
            }

            // The display path is preferred over the saved file, and the image is decoded at 1600
            // pixels wide.
            Preview = LoadPreview(result.DisplayPath ?? result.FilePath, 1600);
            Status = Describe(result, preview);
        }
        catch (Exception error)
        {
            _progressEpoch++;
            _logger.LogError(error, "Acquisition impossible");
            Error = error is InvalidOperationException ? error.Message : "L'acquisition a échoué. Le détail est dans le journal.";
            Status = "Échec.";
        }
        finally
        {
            IsScanning = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveDocument))]
    async Task SaveDocumentAsync()
    {
        if (Pages.Count == 0)
        {
            return;
        }

        var folder = await PickFolderAsync();
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, ScanFileNames.Build(false, ".pdf"));
        try
        {
            IsBusy = true;
            Error = null;
            // The specs are built on the calling thread before Task.Run, so the background write
            // works from this list rather than from Pages or its page objects.
            var specs = new List<PdfPageSpec>(Pages.Count);
            for (var index = 0; index < Pages.Count; index++)
            {
                var page = Pages[index];
                // page.Runs carries the text from a previous recognition, if any, for the PDF's
                // text layer.
                specs.Add(ToSpec(page, page.Runs));
            }

            await Task.Run(() => PdfDocumentWriter.Write(path, specs));
            Status = $"PDF enregistré. {path}";
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Écriture du PDF impossible");
            Error = error is InvalidOperationException ? error.Message : "Impossible d'enregistrer le PDF.";
            Status = "Échec.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemovePage))]
    void RemovePage()
    {
        if (SelectedPage is null)
        {
            return;
        }

        var page = SelectedPage;
        var position = Pages.IndexOf(page);
        Pages.Remove(page);
        TryDelete(page.JpegPath);
        SelectedPage = Pages.Count == 0 ? null : Pages[Math.Clamp(position, 0, Pages.Count - 1)];
        if (SelectedPage is null)
        {
            // OnSelectedPageChanged only replaces Preview for a non-null page, so the old image
            // must be cleared here.
            Preview = null;
        }
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(ScanLabel));
        OnPropertyChanged(nameof(CanRecognizeText));
        SaveDocumentCommand.NotifyCanExecuteChanged();
        ClearDocumentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSaveDocument))]
    void ClearDocument()
    {
        foreach (var page in Pages)
        {
            TryDelete(page.JpegPath);
        }

        Pages.Clear();
        SelectedPage = null;
        Preview = null;
        OcrSummary = "";
        DraftStore.Delete();
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(ScanLabel));
        OnPropertyChanged(nameof(CanRecognizeText));
        SaveDocumentCommand.NotifyCanExecuteChanged();
        ClearDocumentCommand.NotifyCanExecuteChanged();
        Status = "Document vidé.";
    }

    public void ApplyCrop(int x, int y, int width, int height)
    {
        if (SelectedPage is null)
        {
            return;
        }

        SelectedPage.CropX = x;
        SelectedPage.CropY = y;
        SelectedPage.CropWidth = width;
        SelectedPage.CropHeight = height;
    }

    // Quart publié par le canvas (flèches, recadrage…).
    public void ApplyTurn(int quarterTurns)
    {
        if (SelectedPage is null)
        {
            return;
        }

        // & 3 maps any integer to 0–3: 5 gives 1, and -1 gives 3.
        SelectedPage.QuarterTurns = quarterTurns & 3;
        PublishRotation();
    }

    // Rotation image avant inclinaison (contour blanc, sans mordre).
    public void ApplyRotation(double degrees)
    {
        if (SelectedPage is null)
        {
            return;
        }

        SelectedPage.SkewDegrees = degrees;
        PublishRotation();
        _logger.LogInformation("Angle image {Degrees}°, format inchangé (quart {Quarter})",
            degrees.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), SelectedPage.QuarterTurns & 3);
    }

    public string AngleText => RotationDegrees.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " °";
    /// <summary>
    /// Shows the normalised zoom as a percentage; a zoom of 1.5 that NormalizeZoom leaves unchanged
    /// shows as "150 %".
    /// </summary>
    public string ZoomText => Math.Round(PageFrame.NormalizeZoom(Zoom) * 100).ToString(System.Globalization.CultureInfo.CurrentCulture) + " %";

    // Le cadre (liseré noir) peut être plus petit que la page ; l'image peut dépasser le cadre.
    public void ApplyFrame(double x, double y, double width, double height)
    {
        // No-op when no page is selected.
        SelectedPage?.SetFrame(x, y, width, height);
    }

    // Tourne le cadre du scanner (largeur ↔ hauteur) mais garde l'image visible au même endroit.
    public void ApplyFrameTurn(int turns)
    {
        if (SelectedPage is null)
        {
            return;
        }

        // The turn is reduced to 0–3, and the anchor is pinned afterwards so it reflects the
        // turned frame.
        SelectedPage.FrameTurns = turns & 3;
        SelectedPage.PinContentAnchor();
    }

    void PublishRotation()
    {
        _publishingRotation = true;
        // Shows 0 when no page is selected.
        RotationDegrees = SelectedPage?.SkewDegrees ?? 0;
        _publishingRotation = false;
    }

    [RelayCommand(CanExecute = nameof(CanRemovePage))]
    void RotateLeft() => RotateSelection(-1);

    [RelayCommand(CanExecute = nameof(CanRemovePage))]
    void RotateRight() => RotateSelection(+1);

    void RotateSelection(int delta)
    {
        if (SelectedPage is null)
        {
            return;
        }

        // From 0, a left turn gives (0 - 1) & 3 = 3. The frame turn is reset, so the frame follows
        // the page again.
        SelectedPage.QuarterTurns = (SelectedPage.QuarterTurns + delta) & 3;
        SelectedPage.FrameTurns = 0;
        PublishRotation();
    }

    [RelayCommand(CanExecute = nameof(CanRemovePage))]
    void ResetCrop()
    {
        if (SelectedPage is null)
        {
            return;
        }

        SelectedPage.SetFrame(0, 0, 1, 1);
        SelectedPage.FrameTurns = 0;
        SelectedPage.ImageOffsetX = 0;
        SelectedPage.ImageOffsetY = 0;
        SelectedPage.MoveImage(0, 0);
        _syncingZoom = true;
        Zoom = 1;
        _syncingZoom = false;
        SelectedPage.Zoom = 1;
        Status = "Image replacée sur la page.";
    }

    // Oriente la page (portrait ↔ paysage) pour que le texte se lise à l'endroit, inclinaison comprise.
    [RelayCommand(CanExecute = nameof(CanRemovePage))]
    async Task StraightenAsync()
    {
        var page = SelectedPage;
        if (page is null)
        {
            return;
        }

        try
        {
            Status = "Recherche du sens du texte…";
            _logger.LogInformation("Redresser démarré (quart {Quarter}, inclinaison {Skew}°) — {File}",
                page.QuarterTurns & 3, page.SkewDegrees.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), System.IO.Path.GetFileName(page.JpegPath));
            var (turns, angle) = await PageDeskew.SuggestOrientationAsync(page.JpegPath);
            if (SelectedPage != page)
            {
                return;
            }
            var quarter = turns & 3;
            var fine = Math.Abs(angle) > PageSkew.MaxFineDegrees ? 0.0 : angle;
            var landscape = (quarter & 1) == 1;
            if (quarter == (page.QuarterTurns & 3) && Math.Abs(fine - page.SkewDegrees) < PageSkew.PixelDegrees)
            {
                Status = "Le texte est déjà à l'endroit.";
                _logger.LogInformation("Redresser inchangé (quart {Quarter}, inclinaison {Skew}°)", quarter, fine);
                return;
            }

            page.QuarterTurns = quarter;
            page.FrameTurns = 0;
            page.SkewDegrees = fine;
            PublishRotation();
            _logger.LogInformation("Redresser appliqué ({Format}, quart {Quarter}, inclinaison {Skew}°)",
                landscape ? "paysage" : "portrait", quarter, fine.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            Status = landscape
                ? "Texte à l'endroit, page en paysage."
                : "Texte à l'endroit, page en portrait.";
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Redressement impossible");
            Error = "Impossible de redresser cette page.";
        }
    }

    // Reconnaissance du texte de chaque page ; le PDF recevra une couche cachée.
    public async Task RecognizeDocumentAsync(IProgress<string> progress)
    {
        if (Pages.Count == 0)
        {
            return;
        }
        if (!PageOcr.LanguageReady())
        {
            _logger.LogWarning("Tesseract : français introuvable");
            Warning = "Le français Tesseract est introuvable. Le PDF sera enregistré sans texte.";
            return;
        }

        Warning = null;
        var words = 0;
        try
        {
            for (var index = 0; index < Pages.Count; index++)
            {
                var page = Pages[index];
                progress.Report($"Page {index + 1} sur {Pages.Count}…");
                _logger.LogInformation("OCR demandé — page {Index}, {File}, quart {Quarter}, skew {Skew}°",
                    index + 1, System.IO.Path.GetFileName(page.JpegPath), page.QuarterTurns,
                    page.SkewDegrees.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                var result = await PageOcr.RecognizeAsync(ToSpec(page, Array.Empty<PdfTextRun>()));
                page.SetOcr(result);
                words += result.Boxes.Count;
                _logger.LogInformation("OCR page {Index} : {Count} mot(s)", index + 1, result.Boxes.Count);
            }

            // 0 and 1 take the singular wording; only 2 or more take the plural.
            OcrSummary = words + (words > 1 ? " mots reconnus." : " mot reconnu.");
            Status = OcrSummary;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "OCR indisponible");
            Warning = error is InvalidOperationException ? error.Message : "La reconnaissance a échoué. Le détail est dans le journal.";
            OcrSummary = "";
        }
    }

    static async Task<string?> PickFolderAsync()
	{
		var picker = new FolderPicker { FileTypeFilter = { "*" }, SuggestedStartLocation = PickerLocationId.PicturesLibrary };
		InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
		var folder = await picker.PickSingleFolderAsync();
		return folder?.Path;
	}

    /// <summary>
    /// Shared by the save and clear commands; OnIsBusyChanged and page changes re-raise it.
    /// </summary>
    bool CanSaveDocument() => !IsBusy && Pages.Count > 0;

    bool CanRemovePage() => !IsBusy && SelectedPage is not null;

    // Chaque scan est un fichier à part : les vues sont liées par le chemin et gardent un cache disque.
    void AddPage(ScanResult result)
    {
        var path = result.DisplayPath ?? result.FilePath;
        var picture = JpegPicture.Read(path);
        var page = new DocumentPage
        {
            JpegPath = path,
            PixelWidth = picture.Width,
            PixelHeight = picture.Height,
            DpiX = picture.DpiX ?? result.FileDpi ?? result.RequestedDpiX,
            DpiY = picture.DpiY ?? result.FileDpi ?? result.RequestedDpiY,
            Image = LoadPreview(path, 1400),
            Thumbnail = LoadPreview(path, 160),
            CropWidth = picture.Width,
            CropHeight = picture.Height,
        };
        Watch(page);
        Pages.Add(page);
        SelectedPage = page;
        PersistDraft();
        OrientNewPageAsync(page);
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(ScanLabel));
        SaveDocumentCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRecognizeText));
        ClearDocumentCommand.NotifyCanExecuteChanged();
        RemovePageCommand.NotifyCanExecuteChanged();
    }

    // Le texte se lit dans le sens naturel, orientée ou non (JPEG inchangé, PDF pivoté).
    async Task OrientNewPageAsync(DocumentPage page)
    {
        try
        {
            _logger.LogInformation("Orientation auto — {File}", System.IO.Path.GetFileName(page.JpegPath));
            var (turns, angle) = await PageDeskew.SuggestOrientationAsync(page.JpegPath);
            if (SelectedPage != page)
            {
                return;
            }
            var quarter = turns & 3;
            var fine = Math.Abs(angle) > PageSkew.MaxFineDegrees ? 0.0 : angle;
            if (quarter == (page.QuarterTurns & 3) && Math.Abs(fine - page.SkewDegrees) < PageSkew.PixelDegrees)
            {
                _logger.LogInformation("Orientation auto inchangée (quart {Quarter}, inclinaison {Skew}°)", quarter, fine);
                return;
            }

            page.QuarterTurns = quarter;
            page.SkewDegrees = fine;
            PublishRotation();
            var landscape = (quarter & 1) == 1;
            _logger.LogInformation("Orientation auto appliquée — {Format}, quart {Quarter}, inclinaison {Skew}°",
                landscape ? "paysage" : "portrait", quarter, fine.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            Status = landscape ? "Page mise en paysage pour la lecture." : quarter == 0 ? "Page mise en portrait pour la lecture." : $"Page tournée de {quarter * 90}° pour la lecture.";
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Orientation automatique ignorée");
        }
    }

    /// <summary>
    /// The page's DPI goes into the spec as the fallback DPI. The text argument lets OCR pass an
    /// empty list and saving pass page.Runs.
    /// </summary>
    static PdfPageSpec ToSpec(DocumentPage page, IReadOnlyList<PdfTextRun> text) => new()
    {
        JpegPath = page.JpegPath,
        CropX = page.CropX,
        CropY = page.CropY,
        CropWidth = page.CropWidth,
        CropHeight = page.CropHeight,
        QuarterTurns = page.QuarterTurns,
        SkewDegrees = page.SkewDegrees,
        FrameX = page.FrameX,
        FrameY = page.FrameY,
        FrameWidth = page.FrameWidth,
        FrameHeight = page.FrameHeight,
        Zoom = page.Zoom,
        FrameTurns = page.FrameTurns,
        AnchorX = page.AnchorX,
        AnchorY = page.AnchorY,
        ImageOffsetX = page.ImageOffsetX,
        ImageOffsetY = page.ImageOffsetY,
        FallbackDpiX = page.DpiX,
        FallbackDpiY = page.DpiY,
        Text = text,
    };

    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Fichier encore tenu par une vue.
        }
    }

    // Les listes de sauts servent à l'interface ; la valeur envoyée au pilote est la bonne.
    void BindResolution(ScanSourceCapabilities source, bool useOpticalDefault)
	{
        // Mode Gris/N&B : résolution maximale pour ce rendu (souvent plus dense que la couleur).
        var horizontal = ActiveHorizontal(source);
        var vertical = ActiveVertical(source);
		ResolutionChoices = horizontal.Values ?? Array.Empty<int>();
		UseResolutionList = ResolutionChoices.Count > 0;
		MinimumDpi = horizontal.Minimum;
		MaximumDpi = Math.Max(1, horizontal.Maximum);
		StepDpi = Math.Max(1, horizontal.Step);
		OnPropertyChanged(nameof(ResolutionChoices));
        var startX = useOpticalDefault ? SuggestDpi(horizontal, source.OpticalX) : horizontal.Snap(_dpiX);
        var startY = useOpticalDefault ? SuggestDpi(vertical, source.OpticalY) : vertical.Snap(_dpiY);
        _suppressDpiSync = true;
        SelectedDpi = startX;
        _suppressDpiSync = false;
        ApplyPair(source, startX, startY);
        UpdateSummaries(source);
        OnPropertyChanged(nameof(DpiBox));
    }

    // Rendu mono ou nuances de gris : DPI propre au pilote (souvent nettement plus dense que la couleur).
    ResolutionAxis ActiveHorizontal(ScanSourceCapabilities source) =>
        SelectedColor?.Value == 2 ? source.GrayscaleHorizontal ?? source.Horizontal : source.Horizontal;

    ResolutionAxis ActiveVertical(ScanSourceCapabilities source) =>
        SelectedColor?.Value == 2 ? source.GrayscaleVertical ?? source.Vertical : source.Vertical;

    // Le format d'image suit la page : deux DPI indépendants déformeraient le scan (carré devenu rectangle).
    void ApplyPair(ScanSourceCapabilities source, int dpiX, int dpiY)
    {
        _dpiX = ActiveHorizontal(source).Snap(dpiX);
        _dpiY = ActiveVertical(source).Snap(dpiY);
    }

    /// <summary>
    /// An optical DPI of null, 0 or less falls back to the axis maximum; a positive one is snapped,
    /// so 600 on an axis that allows 600 stays 600.
    /// </summary>
    static int SuggestDpi(ResolutionAxis axis, int? optical) =>
        optical is > 0 ? axis.Snap(optical.Value) : axis.Maximum;

    void UpdateSummaries(ScanSourceCapabilities source)
    {
        ResolutionSummary = $"{_dpiX} × {_dpiY} dpi";
        OpticalSummary = source.OpticalX is > 0 && source.OpticalY is > 0
            ? $"Optique : {source.OpticalX} × {source.OpticalY} dpi"
            : "";
    }

    // Resamplée dès le décodage : l'aperçu d'une page A4 en 11 Mpixels pèse sinon 45 Mo
    // et l'affichage s'arrête net jusqu'au prochain passage du ramasse-miettes.
    static Microsoft.UI.Xaml.Media.ImageSource LoadPreview(string path, int decodeWidth) =>
        new Microsoft.UI.Xaml.Media.Imaging.BitmapImage
        {
            DecodePixelWidth = decodeWidth,
            UriSource = new Uri(path),
        };

    static string Describe(ScanResult result, bool preview)
    {
        var fileDpi = result.FileDpi is int dpi
            ? $"En-tête du fichier : {dpi} dpi."
            : $"L'en-tête du fichier ne répète pas le dpi (demandé {result.RequestedDpiX} × {result.RequestedDpiY}).";
        return $"{(preview ? "Aperçu enregistré." : "Scan enregistré.")} {fileDpi} {result.FilePath}";
    }

    void LoadDraft()
    {
        _loadingDraft = true;
        foreach (var draft in DraftStore.Load())
        {
            var path = Path.Combine(AppPaths.Document, draft.File);
            var page = new DocumentPage
            {
                JpegPath = path,
                PixelWidth = Math.Max(1, draft.PixelWidth),
                PixelHeight = Math.Max(1, draft.PixelHeight),
                DpiX = draft.DpiX,
                DpiY = draft.DpiY,
                Image = LoadPreview(path, 1400),
                Thumbnail = LoadPreview(path, 160),
                CropX = draft.CropX,
                CropY = draft.CropY,
                CropWidth = draft.CropWidth > 0 ? draft.CropWidth : Math.Max(1, draft.PixelWidth),
                CropHeight = draft.CropHeight > 0 ? draft.CropHeight : Math.Max(1, draft.PixelHeight),
                QuarterTurns = draft.QuarterTurns,
                SkewDegrees = draft.SkewDegrees,
                FrameX = draft.FrameX,
                FrameY = draft.FrameY,
                FrameWidth = draft.FrameWidth > 0 ? draft.FrameWidth : 1,
                FrameHeight = draft.FrameHeight > 0 ? draft.FrameHeight : 1,
                Zoom = draft.Zoom < 0.05 ? 1 : draft.Zoom,
                FrameTurns = draft.FrameTurns,
                AnchorX = draft.AnchorX ?? double.NaN,
                AnchorY = draft.AnchorY ?? double.NaN,
                ImageOffsetX = draft.ImageOffsetX,
                ImageOffsetY = draft.ImageOffsetY,
            };
            if (double.IsNaN(page.AnchorX) || double.IsNaN(page.AnchorY))
            {
                page.PinContentAnchor();
            }
            Watch(page);
            Pages.Add(page);
        }

        // Raises OnSelectedPageChanged, which sets Preview, rotation and zoom for the first page.
        SelectedPage = Pages.FirstOrDefault();
        if (Pages.Count > 0)
        {
            OnPropertyChanged(nameof(HasDocument));
            OnPropertyChanged(nameof(CanRecognizeText));
            OnPropertyChanged(nameof(ScanLabel));
            Status = $"{Pages.Count} page(s) reprises. Pose la suivante ou enregistre le PDF.";
        }
        _loadingDraft = false;
    }

    void PersistDraft()
    {
        if (_loadingDraft)
        {
            return;
        }

        DraftStore.Save(Pages.Select(page => new DraftPage
        {
            File = Path.GetFileName(page.JpegPath),
            PixelWidth = page.PixelWidth,
            PixelHeight = page.PixelHeight,
            DpiX = page.DpiX,
            DpiY = page.DpiY,
            CropX = page.CropX,
            CropY = page.CropY,
            CropWidth = page.CropWidth,
            CropHeight = page.CropHeight,
            QuarterTurns = page.QuarterTurns,
            SkewDegrees = page.SkewDegrees,
            FrameX = page.FrameX,
            FrameY = page.FrameY,
            FrameWidth = page.FrameWidth,
            FrameHeight = page.FrameHeight,
            Zoom = page.Zoom,
            FrameTurns = page.FrameTurns,
            AnchorX = double.IsNaN(page.AnchorX) ? null : page.AnchorX,
            AnchorY = double.IsNaN(page.AnchorY) ? null : page.AnchorY,
            ImageOffsetX = page.ImageOffsetX,
            ImageOffsetY = page.ImageOffsetY,
        }).ToList());
    }

    void Watch(DocumentPage page)
    {
        page.PropertyChanged += (_, args) =>
        {
            if (_loadingDraft)
            {
                return;
            }
        switch (args.PropertyName)
        {
            case nameof(DocumentPage.CropX):
            case nameof(DocumentPage.CropY):
            case nameof(DocumentPage.CropWidth):
            case nameof(DocumentPage.CropHeight):
            case nameof(DocumentPage.FrameTurns):
            case nameof(DocumentPage.QuarterTurns):
            case nameof(DocumentPage.ImageOffsetX):
            case nameof(DocumentPage.ImageOffsetY):
            case nameof(DocumentPage.SkewDegrees):
            case nameof(DocumentPage.FrameX):
            case nameof(DocumentPage.FrameY):
            case nameof(DocumentPage.FrameWidth):
            case nameof(DocumentPage.FrameHeight):
            case nameof(DocumentPage.Zoom):
                            page.SetOcr(null);
                if (page == SelectedPage)
                {
                    OcrSummary = "";
                }
                PersistDraft();
                break;
        }
        };
    }

    partial void OnSelectedDeviceChanged(ScannerDevice? value)
    {
        if (_loadingDevices || value is null)
        {
            if (value is null)
            {
                Sources = Array.Empty<ScanSourceCapabilities>();
                OnPropertyChanged(nameof(Sources));
				SelectedSource = null;
			}
			return;
		}

        _settings.LastDeviceId = value.Id;
        _ = LoadSourcesAsync(value.Id);
    }

    partial void OnSelectedSourceChanged(ScanSourceCapabilities? value)
    {
        if (value is null)
        {
            return;
        }

		ColorModes = value.ColorModes;
		BitDepths = value.BitDepths;
		Formats = value.Formats;
		OnPropertyChanged(nameof(ColorModes));
		OnPropertyChanged(nameof(BitDepths));
		OnPropertyChanged(nameof(Formats));

        _applyingSource = true;
        SelectedColor = ColorModes.FirstOrDefault(mode => mode.Value == _settings.LastColorMode)
            ?? ColorModes.FirstOrDefault(mode => mode.Value == 3)
            ?? ColorModes.FirstOrDefault();
        SelectedDepth = BitDepths.FirstOrDefault(mode => mode.Value == 24) ?? BitDepths.LastOrDefault();
        SelectedFormat = Formats.FirstOrDefault(format => format.Id == _settings.LastFormatId) ?? Formats.FirstOrDefault();

        if (_settings.LastDpiX is int storedX and > 0)
        {
            _dpiX = storedX;
            _dpiY = _settings.LastDpiY ?? storedX;
        }
        _applyingSource = false;
        OnPropertyChanged(nameof(ScanLabel));
        BindResolution(value, _settings.LastDpiX is not > 0);

		// The warning appears only when both axis maxima are 300 dpi or less.
		Warning = value.Horizontal.Maximum <= 300 && value.Vertical.Maximum <= 300
			? $"Ce pilote ne déclare que {value.Horizontal.Maximum} dpi. Le pilote de classe Windows bride souvent les multifonctions réseau : installe le pilote du constructeur."
			: null;
	}

    partial void OnSelectedDpiChanged(int value)
    {
        if (_suppressDpiSync || SelectedSource is null)
        {
            return;
        }

        var snapped = ActiveHorizontal(SelectedSource).Snap(value);
        if (snapped != value)
        {
            SelectedDpi = snapped;
            return;
        }

        var partner = ActiveVertical(SelectedSource).Snap(snapped);
        ApplyPair(SelectedSource, snapped, partner);
        if (!_applyingSource)
        {
            _settings.LastDpiX = _dpiX;
            _settings.LastDpiY = _dpiY;
        }
        UpdateSummaries(SelectedSource);
        OnPropertyChanged(nameof(DpiBox));
    }

    partial void OnSelectedColorChanged(NamedValue? value)
    {
        if (_applyingSource || value is null || SelectedSource is null)
        {
            return;
        }

        _settings.LastColorMode = value.Value;
        BindResolution(SelectedSource, useOpticalDefault: false);
    }

    partial void OnSelectedFormatChanged(ScanFormat? value)
    {
        OnPropertyChanged(nameof(ScanLabel));
        if (!_applyingSource && value is not null)
        {
            _settings.LastFormatId = value.Id;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        SaveDocumentCommand.NotifyCanExecuteChanged();
        RemovePageCommand.NotifyCanExecuteChanged();
        ClearDocumentCommand.NotifyCanExecuteChanged();
        ResetCropCommand.NotifyCanExecuteChanged();
        StraightenCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRecognizeText));
        RotateLeftCommand.NotifyCanExecuteChanged();
        RotateRightCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPageChanged(DocumentPage? value)
    {
        _logger.LogDebug("Page sélectionnée : {File}, quart {Quarter}, skew {Skew}°",
            value is null ? "aucune" : Path.GetFileName(value.JpegPath), value?.QuarterTurns ?? 0,
            value?.SkewDegrees.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "0");
        if (value is not null)
        {
            Preview = value.Image;
        }
        RemovePageCommand.NotifyCanExecuteChanged();
        ResetCropCommand.NotifyCanExecuteChanged();
        StraightenCommand.NotifyCanExecuteChanged();
        RotateLeftCommand.NotifyCanExecuteChanged();
        RotateRightCommand.NotifyCanExecuteChanged();
        PublishRotation();
        _syncingZoom = true;
        Zoom = value is null || value.Zoom < 0.05 ? 1 : value.Zoom;
        _syncingZoom = false;
    }

    /// <summary>
    /// Keeps the bound percentage text in step with ScanPercent.
    /// </summary>
    partial void OnScanPercentChanged(int value) => OnPropertyChanged(nameof(ScanPercentText));
    public string ScanPercentText => $"{ScanPercent} %";

    partial void OnRotationDegreesChanged(double value)
    {
        OnPropertyChanged(nameof(AngleText));
        if (_publishingRotation || SelectedPage is null || double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        ApplyRotation(value);
    }

    partial void OnZoomChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomText));
        if (_syncingZoom || SelectedPage is null)
        {
            return;
        }

        SelectedPage.Zoom = PageFrame.NormalizeZoom(value);
        SelectedPage.PinContentAnchor();
    }

    /// <summary>
    /// Shows "Ajouter une page" when the PDF format is selected and "Scanner" otherwise;
    /// HasDocument below is raised by hand wherever Pages changes.
    /// </summary>
    public string ScanLabel => SelectedFormat?.Id == "application/pdf" ? "Ajouter une page" : "Scanner";
    public bool HasDocument => Pages.Count > 0;
}
