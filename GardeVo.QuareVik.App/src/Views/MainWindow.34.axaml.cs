/*
 * Code-behind for the main window: it hooks the view model's events once the window opens, and
 * turns printable workspace tables into a PDF preview after asking the user for each parameter
 * value. It also captures the visible frame into a preview dialog, resolves an on-disk data
 * folder, and builds the table pager, header and row controls in code. The print and capture
 * handlers read the view model from DataContext and report results through its StatusMessage and
 * PdfDocument properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// The handler sees clicks even when they are already marked handled, because handledEventsToo is
  /// true.
  /// </summary>
  public MainWindow()
  {
    this.AddHandler(
      Button.ClickEvent,
      OnSidebarPageButtonClick,
      RoutingStrategies.Bubble,
      handledEventsToo: true);

    // Subscriptions happen only here, when the window opens; if DataContext is not a
    // MainWindowViewModel at that moment, no handlers are attached and initialization never runs.
    this.Opened += async (_, _) =>
    {
      if (this.DataContext is
        not MainWindowViewModel viewModel)
      {
        return;
      }

      viewModel.AuthenticationCompleted +=
        OnAuthenticationCompleted;
      viewModel.PrintScreenRequested+=OnPrintScreenRequested;
      viewModel.PdfZoomInRequested += OnPdfZoomInRequested;
      viewModel.PdfZoomOutRequested += OnPdfZoomOutRequested;
      viewModel.PdfZoomResetRequested += OnPdfZoomResetRequested;

      try
      {

        SelectTableNav(viewModel.SelectedNav);

      }
      catch(Exception ex)
      {

      }

      // Each step has its own try, so a failing session check does not stop InitializeAsync from
      // running afterwards.
      try
      {
        viewModel.CheckSession();
      }
      catch (Exception ex)
      {

        AuthLogService.Exception(ex);
      }

      try
      {
        await viewModel.InitializeAsync();
      }
      catch (Exception ex)
      {

        AuthLogService.Exception(ex);
      }
    };
  }

  /// <summary>
  /// The window is brought forward so the user returns to it after authentication completes.
  /// </summary>
  private void OnAuthenticationCompleted(
    object? sender,
    EventArgs e)
  {
    try
    {
      BringToFront();
      Activate();
    }
    catch
    {
    }
  }

	/// <summary>
	/// Each component Id is prompted for only once across all printable tables, compared
	/// case-insensitively; for example "Date" in one table and "date" in another share a single
	/// prompt. Cancelling any prompt aborts the whole print before anything is rendered.
	/// </summary>
	private async void OnPrintTablesClick(
  	object? sender,
  	RoutedEventArgs e)
	{
  	if (DataContext is
    	not MainWindowViewModel viewModel)
  	{
    	return;
  	}

  	var printableTables =
    	viewModel.Workspace.Tables
      	.Where(t => t.IsPrintable)
      	.ToList();

  	if (printableTables.Count == 0)
  	{
    	viewModel.StatusMessage =
      	"No printable tables available.";

    	return;
  	}

  	var parameters =
    	new Dictionary<string, string>(
      	StringComparer.OrdinalIgnoreCase);

  	foreach (var table in printableTables)
  	{
    	foreach (var component in table.Components)
    	{
      	if (parameters.ContainsKey(component.Id))
        	continue;

      	var promptResult =
        	await PromptForValueAsync(
          	component.Label,
          	component.Placeholder,
          	component.DefaultValue);

      	if (promptResult.Cancelled)
        	return;

      	parameters[component.Id] =
        	promptResult.Value;
    	}
  	}

	var printableDocument =
  	TableRenderer.BuildPrintableDocument(
    	viewModel.Workspace,
    	parameters);

	// The file name is fixed, so each print overwrites the previous preview file.
	var tempDirectory =
  	Path.Combine(
    	Path.GetTempPath(),
    	"GardeVo.QuareVik.PrintPreview");

    var tempFile =
      Path.Combine(
        tempDirectory,
        "PrintPreview.pdf");

    TableRenderer.RenderPdf(
      viewModel.Workspace,
      parameters,
      tempFile);

	// The property goes through null before the new document is assigned, so bindings observe two
	// separate changes.
	viewModel.PdfDocument = null;
	viewModel.PdfDocument = new Avalonia.Controls.PdfDocument
	{
  	Source =
    	new Uri(tempFile)
	};

    // Switching to the Pdf tab shows the document that was just rendered.
    viewModel.SelectedNav = ShellTab.Pdf;
    viewModel.StatusMessage =
      $"{printableTables.Count} table(s) printed to PDF preview.";
	}

  /// <summary>
  /// Only Ctrl plus wheel zooms: upward delta zooms in, downward zooms out, and a zero vertical
  /// delta resets. Without Ctrl the event is left unhandled, so normal scrolling continues.
  /// </summary>
  private void OnPdfScroll(
    object? sender,
    PointerWheelEventArgs e)
  {
    if (DataContext is not MainWindowViewModel viewModel)
      return;

    if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
    {
      if (e.Delta.Y > 0)
        viewModel.ZoomInCommand.Execute(null);
      else if (e.Delta.Y < 0)
        viewModel.ZoomOutCommand.Execute(null);
      else
        viewModel.ZoomResetCommand.Execute(null);

      e.Handled = true;
      return;
    }
  }

  private void OnPrintScreenRequested(object? sender, EventArgs e)
  {
    if (DataContext is not MainWindowViewModel viewModel)
      return;

    // The task is not awaited. CapturePdfWithPreviewAsync catches its own exceptions and reports
    // them through StatusMessage.
    _ = CapturePdfWithPreviewAsync(viewModel);
  }

  private async Task CapturePdfWithPreviewAsync(MainWindowViewModel viewModel)
  {
    try
    {
      var dataDir = GetDataDirectory();

      Directory.CreateDirectory(
  Path.Combine(
    dataDir,
    "Debug"));

      // The "N" format gives 32 hex digits with no hyphens, so each capture gets its own temp
      // image.
      var tempImagePath = Path.Combine(
        Path.GetTempPath(),
        $"QuareVik_Capture_{Guid.NewGuid():N}.png");

      var result = await PdfInputProvider.CaptureVisibleFrameAsync(this, tempImagePath);

      if (!result.Success)
      {
        viewModel.StatusMessage = result.ResultMessage ?? "Capture failed.";
        return;
      }

      // The dialog's callback loads the PDF from GetProcessorPath into the viewer.
      var preview = new PrintPreviewWindow(
        tempImagePath,
        "PDF View Capture",
        path =>
        {
          viewModel.PdfDocument = new Avalonia.Controls.PdfDocument
          {
            Source = new Uri(GetProcessorPath())
          };
        });

      await preview.ShowDialog(this);
    }
    catch (Exception ex)
    {
      viewModel.StatusMessage = $"Capture error: {ex.Message}";
      AuthLogService.Exception(ex);
    }
  }

  /// <summary>
  /// The static initializer runs once per process, so the copy in InitProcessorPath happens at most
  /// once. An exception thrown there surfaces as a TypeInitializationException.
  /// </summary>
  private static readonly string _processorPath = InitProcessorPath();

  private static string GetProcessorPath() => _processorPath;

  /// <summary>
  /// The Assets copy takes precedence over a file in the base directory. An existing destination is
  /// never replaced. If neither source exists, the path is still returned even though no file is
  /// there.
  /// </summary>
  private static string InitProcessorPath()
  {
    var dataDir = GetDataDirectory();
    var pdfsDir = Path.Combine(dataDir, "PDFs");
    Directory.CreateDirectory(pdfsDir);

    var destPath = Path.Combine(pdfsDir, "FinalProcessor.pdf");

    if (!File.Exists(destPath))
    {
      var basePath = AppDomain.CurrentDomain.BaseDirectory;
      var srcResource = Path.Combine(basePath, "Assets", "FinalProcessor.pdf");
      var legacyPdf = Path.Combine(basePath, "FinalProcessor.pdf");

      if (File.Exists(srcResource))
        File.Copy(srcResource, destPath, overwrite: true);
      else if (File.Exists(legacyPdf))
        File.Copy(legacyPdf, destPath, overwrite: true);
    }

    return destPath;
  }

  private static string GetDataDirectory()
  {
    // Assembly.Location can be empty, for example in single-file deployments, so the base
    // directory is used instead.
    var location = typeof(MainWindow).Assembly.Location;
    var dir = string.IsNullOrEmpty(location)
      ? AppDomain.CurrentDomain.BaseDirectory
      : Path.GetDirectoryName(new Uri(location).LocalPath) ?? AppDomain.CurrentDomain.BaseDirectory;

    // Walks up from the assembly folder, for example bin/Debug/net9.0, until some ancestor
    // contains the GardeVo.QuareVik.Web.Sample folder.
    while (dir != null)
    {
      if (Directory.Exists(Path.Combine(dir, "GardeVo.QuareVik.Web.Sample")))
      {
        return Path.Combine(dir, "GardeVo.QuareVik.Web.Sample", "App_Data", "QuareVik");
      }
      var parent = Directory.GetParent(dir);
      if (parent == null) break;
      dir = parent.FullName;
    }

    // Fallback: App_Data next to executable
    var fallback = Path.Combine(
      AppDomain.CurrentDomain.BaseDirectory,
      "GardeVo.QuareVik.Web.Sample", "App_Data", "QuareVik");
    // Nothing checks that this fallback exists; callers create the subfolders they need.
    return fallback;
  }

  /// <summary>
  /// The three zoom-request handlers forward to the same commands used by Ctrl+wheel scrolling.
  /// </summary>
  private void OnPdfZoomInRequested(object? sender, EventArgs e)
  {
    if (DataContext is MainWindowViewModel viewModel)
      viewModel.ZoomInCommand.Execute(null);
  }

  private void OnPdfZoomOutRequested(object? sender, EventArgs e)
  {
    if (DataContext is MainWindowViewModel viewModel)
      viewModel.ZoomOutCommand.Execute(null);
  }

  private void OnPdfZoomResetRequested(object? sender, EventArgs e)
  {
    if (DataContext is MainWindowViewModel viewModel)
      viewModel.ZoomResetCommand.Execute(null);
  }

  private static Panel BuildTablePagesPanel()
  {
    return new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4
    };
  }

  /// <summary>
  /// Each button's DataContext is its page item, so the command binding reaches the window's view
  /// model through the element named Root. The empty Binding passes the page item itself as the
  /// parameter.
  /// </summary>
  private static Control BuildTablePageButton()
  {
    var button = new Button
    {
      MinWidth = 32,
      Padding = new Thickness(8, 4, 8, 4)
    };

    button.Classes.Add("table-page");
    button.BindClass("selected", new Binding("IsSelected"), null);
    button[!Button.CommandProperty] =
      new Binding("DataContext.SelectTablePageCommand") { ElementName = "Root" };
    button[!Button.CommandParameterProperty] = new Binding();
    button[!ContentControl.ContentProperty] = new Binding("Label");
    button[!InputElement.IsEnabledProperty] = new Binding("IsEnabled");

    return button;
  }

  private static Panel BuildTableHeaderPanel()
  {
    return new StackPanel
    {
      Orientation = Orientation.Horizontal
    };
  }

  /// <summary>
  /// Clicking a header sends its ColumnId to the sort command.
  /// </summary>
  private static Control BuildTableHeaderButton()
  {
    var button = new Button
    {
      Width = 160,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
      Padding = new Thickness(0)
    };

    button[!Button.CommandProperty] =
      new Binding("DataContext.SortTableColumnCommand") { ElementName = "Root" };
    button.Classes.Add("table-header-button");
    button[!Button.CommandParameterProperty] = new Binding("ColumnId");

    var border = new Border
    {
      BorderThickness = new Thickness(0, 0, 1, 0),
      Padding = new Thickness(12, 13, 12, 13)
    };
    // DynamicResourceExtension keeps the brush in step with runtime changes to the resource, such
    // as a theme switch.
    border[!Border.BorderBrushProperty] =
      new DynamicResourceExtension("QuareVikTableGridLine");

    var header = new TextBlock
    {
      FontSize = 11,
      FontWeight = FontWeight.Bold,
      TextTrimming = TextTrimming.CharacterEllipsis
    };
    header[!TextBlock.TextProperty] = new Binding("Header");
    header[!TextBlock.ForegroundProperty] =
      new DynamicResourceExtension("QuareVikMutedText");

    border.Child = header;
    button.Content = border;

    return button;
  }

  /// <summary>
  /// Row buttons use the same Root binding pattern as page buttons and pass the row item to
  /// SelectTableRowCommand. Each row holds a nested horizontal list of its Cells, laid out by
  /// BuildTableCellsPanel.
  /// </summary>
  private static Control BuildTableRowButton()
  {
    var button = new Button();

    button.Classes.Add("row");
    button.BindClass("selected", new Binding("IsSelected"), null);
    button[!Button.CommandProperty] =
      new Binding("DataContext.SelectTableRowCommand") { ElementName = "Root" };
    button[!Button.CommandParameterProperty] = new Binding();

    var border = new Border
    {
      BorderThickness = new Thickness(0, 0, 0, 1)
    };
    border[!Border.BorderBrushProperty] =
      new DynamicResourceExtension("QuareVikTableGridLine");
    // The background comes from the row item, not from a theme resource.
    border[!Border.BackgroundProperty] = new Binding("Background");

    var cells = new ItemsControl
    {
      ItemsPanel = new FuncTemplate<Panel?>(BuildTableCellsPanel),
      ItemTemplate = new FuncDataTemplate<TablePreviewCellViewModel>(
        (_, _) => BuildTablePreviewCell())
    };
    cells[!ItemsControl.ItemsSourceProperty] = new Binding("Cells");

    border.Child = cells;
    button.Content = border;

    return button;
  }

  /// <summary>
  /// Cells sit side by side within a row, mirroring the horizontal header panel.
  /// </summary>
  private static Panel BuildTableCellsPanel()
  {
    return new StackPanel
    {
      Orientation = Orientation.Horizontal
    };
  }
}
