/*
 * Shows how the bytes of a saved .3dm file are spread across archive tables, objects, layers,
 * blocks, groups, textures and plug-in data, inside a Rhino panel. A caller stores a request with
 * RequestAnalysis, and TryBeginPendingAnalysis hands it to the live Instance. That happens as soon
 * as both the request and the panel exist: right away, after the constructor's idle pass, or when
 * the panel is shown. BeginAnalysis runs FileSizeAnalyzer.Analyze on a worker task and marshals
 * the result back to the UI thread, where ApplyReport fills seven grids and the chart follows the
 * selected tab. A generation counter drops results that a newer run has replaced. The selection
 * buttons map grid rows back to live document objects by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace Corgi
{
    /// <summary>
    /// AnalyzeFileSize — saved-file only.
    /// </summary>
    [System.Runtime.InteropServices.Guid("761F627B-CCB6-4D8D-9B8B-834FE57C3E56")]
    public class AnalyzeFileSizePanel : Panel, IPanel
    {
        /// <summary>
        /// Static so that the static request path can reach the panel. The constructor sets it to
        /// the newest panel, and PanelClosing clears it only while it still points at that panel.
        /// </summary>
        public static AnalyzeFileSizePanel Instance { get; private set; }
        /// <summary>
        /// Reads the value of the Guid attribute on this class, so the panel id and the attribute
        /// stay one value.
        /// </summary>
        public static Guid PanelId => typeof(AnalyzeFileSizePanel).GUID;

        /// <summary>
        /// Runtime serial number of the document whose file was last analyzed. Refresh and
        /// selection look the document up with it and fall back to the active document when it is
        /// gone.
        /// </summary>
        private uint _analysisDocumentSerialNumber;
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly Label _summaryLabel;
        private readonly Label _chartTitleLabel;
        private readonly FileSizeChart _chart;
        private readonly TabControl _tabs;
        private readonly Splitter _splitter;
        private readonly GridView _tableGrid;
        private readonly GridView _objectGrid;
        private readonly GridView _layerGrid;
        private readonly GridView _blockGrid;
        private readonly GridView _groupGrid;
        private readonly GridView _textureGrid;
        private readonly GridView _pluginGrid;
        private readonly Button _refreshButton;
        /// <summary>
        /// Null until a run succeeds, and reset to null when each run starts. While it is null,
        /// CopySummary and RebuildChartForSelectedTab return without doing anything.
        /// </summary>
        private FileSizeReport _report;
        /// <summary>
        /// Incremented by each accepted BeginAnalysis call. The continuation compares its captured
        /// value with this field, so only the newest run's report reaches the UI.
        /// </summary>
        private int _analysisGeneration;
        private sealed class PendingAnalysis
        {
            public string Path { get; set; }
            public uint DocumentSerialNumber { get; set; }
            public bool DocumentModified { get; set; }
        }

        /// <summary>
        /// Static so that a request can be stored before any panel exists. It holds at most one
        /// request, and a newer request overwrites an unconsumed older one.
        /// </summary>
        private static PendingAnalysis _pendingAnalysis;


        public AnalyzeFileSizePanel(uint documentSerialNumber)
        {
            // Assigned before any control is built, so that a pending request can find this panel
            // once it is ready.
            Instance = this;
            _analysisDocumentSerialNumber = documentSerialNumber;

            _titleLabel = new Label
            {
                Text = "File Size Analysis",
                Font = SystemFonts.Bold(15)
            };
            _statusLabel = new Label
            {
                Text = "Run AnalyzeFileSize to inspect the active file."
            };
            _summaryLabel = new Label
            {
                Wrap = WrapMode.Word
            };
            _chartTitleLabel = new Label
            {
                Text = "Top archive tables",
                Font = SystemFonts.Bold()
            };
            _chart = new FileSizeChart();
            // Each size grid binds the same FileSizeItem columns and differs only in its first and
            // last header texts.
            _tableGrid = CreateSizeGrid("Table / archive section", "Details");
            _objectGrid = CreateObjectGrid();
            _layerGrid = CreateSizeGrid("Layer", "Objects");
            _blockGrid = CreateSizeGrid("Block definition", "Members / instances");
            _groupGrid = CreateSizeGrid("Rhino group", "Members");
            _textureGrid = CreateSizeGrid("Texture / embedded file", "Storage");
            _pluginGrid = CreateSizeGrid("Plug-in", "Plug-in ID");

            _refreshButton = new Button { Text = "Refresh" };
            _refreshButton.ToolTip = "Re-analyze the last saved file after it changes. Initial analysis runs automatically.";
            _refreshButton.Click += (sender, args) => RefreshCurrentDocument();
            var copyButton = new Button { Text = "Copy Summary" };
            copyButton.Click += (sender, args) => CopySummary();
            var selectButton = new Button { Text = "Select Object" };
            selectButton.Click += (sender, args) => SelectObject(false);
            var selectZoomButton = new Button { Text = "Select + Zoom" };
            selectZoomButton.Click += (sender, args) => SelectObject(true);
            var selectLayerButton = new Button { Text = "Select Layer" };
            selectLayerButton.Click += (sender, args) => SelectSizeItem(_layerGrid, false);
            var selectBlockButton = new Button { Text = "Select Block Instances" };
            selectBlockButton.Click += (sender, args) => SelectSizeItem(_blockGrid, false);
            var selectGroupButton = new Button { Text = "Select Group" };
            selectGroupButton.Click += (sender, args) => SelectSizeItem(_groupGrid, false);

            _tabs = new TabControl();
            _tabs.Pages.Add(new TabPage { Text = "Tables", Content = _tableGrid });
            _tabs.Pages.Add(new TabPage { Text = "Objects", Content = WithButtons(_objectGrid, selectButton, selectZoomButton) });
            _tabs.Pages.Add(new TabPage { Text = "Layers", Content = WithButtons(_layerGrid, selectLayerButton) });
            _tabs.Pages.Add(new TabPage { Text = "Blocks", Content = WithButtons(_blockGrid, selectBlockButton) });
            _tabs.Pages.Add(new TabPage { Text = "Groups", Content = WithButtons(_groupGrid, selectGroupButton) });
            _tabs.Pages.Add(new TabPage { Text = "Textures", Content = _textureGrid });
            _tabs.Pages.Add(new TabPage { Text = "Plug-in Data", Content = _pluginGrid });
            // Switching tabs points the chart at that tab's category of the current report, then
            // lays it out again.
            _tabs.SelectedIndexChanged += (sender, args) =>
            {
                RebuildChartForSelectedTab();
                RefreshChartLayout();
            };

            var top = new DynamicLayout
            {
                DefaultSpacing = new Size(8, 6),
                Padding = new Padding(10)
            };
            // The null cell works as a stretching spacer, which keeps the two buttons at the right
            // edge of the title row.
            top.AddRow(_titleLabel, null, _refreshButton, copyButton);
            top.AddRow(_statusLabel);
            top.AddRow(_summaryLabel);
            top.AddRow(_chartTitleLabel);
            top.AddRow(_chart);

            // Stacks the scrollable summary and chart above the tab pages, starting at half
            // height. The minimum sizes keep either part from collapsing.
            _splitter = new Splitter
            {
                Orientation = Orientation.Vertical,
                RelativePosition = 0.5,
                Panel1MinimumSize = 150,
                Panel2MinimumSize = 180,
                SplitterWidth = 7,
                Panel1 = new Scrollable { Content = top },
                Panel2 = _tabs,
                Size = new Size(900, 900)
            };

            Content = _splitter;
            Size = new Size(900, 900);

            // The panel is ready before Eto finishes applying its initial control layout.
            // Give Rhino/Eto one idle pass so the automatic first analysis is not immediately torn down.
            Application.Instance.AsyncInvoke(TryBeginPendingAnalysis);
        }

        public string Title => "File Size Analysis";

        /// <summary>
        /// Queue a saved-file analysis in a static singleton, then let the command open Rhino's panel.
        /// This avoids requiring a Refresh click when the panel is created while the command is still starting.
        /// </summary>
        public static void RequestAnalysis(string path, uint documentSerialNumber, bool documentModified)
        {
            // Replaces any request that no panel has taken yet.
            _pendingAnalysis = new PendingAnalysis
            {
                Path = path,
                DocumentSerialNumber = documentSerialNumber,
                DocumentModified = documentModified
            };
            // Starts the run at once if a panel already exists. Otherwise the request waits for
            // the constructor's idle callback or for PanelShown.
            TryBeginPendingAnalysis();
        }

        public static void TryBeginPendingAnalysis()
        {
            var panel = Instance;
            var pending = _pendingAnalysis;
            if (panel == null || pending == null)
                return;

            // Cleared before BeginAnalysis, so the several callers of this method cannot start the
            // same request twice.
            _pendingAnalysis = null;
            panel.BeginAnalysis(pending.Path, pending.DocumentSerialNumber, pending.DocumentModified);
        }

        public void BeginAnalysis(string path, uint documentSerialNumber, bool documentModified)
        {
            // Rejects a path that is missing or not on disk with a status message only. The
            // generation stays the same, so a run already in progress can still apply its result.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _statusLabel.Text = "The document must be saved before it can be analyzed.";
                return;
            }

            // Captured by the continuation. Calling BeginAnalysis again before the worker finishes
            // makes this value stale, and that older result is then ignored.
            int generation = ++_analysisGeneration;
            _analysisDocumentSerialNumber = documentSerialNumber;
            _report = null;
            _refreshButton.Enabled = false;
            _statusLabel.Text = "Analyzing the saved .3dm archive... The chart will appear automatically; Refresh is not required.";
            _summaryLabel.Text = documentModified
                ? "The document has unsaved changes. This report represents the last saved version on disk."
                : string.Empty;
            ShowChartMessage("Reading archive tables and object records...", true);

            // The continuation runs whether the analysis succeeded or threw. AsyncInvoke moves the
            // handling back onto the UI thread before any control is touched.
            System.Threading.Tasks.Task
                .Run(() => FileSizeAnalyzer.Analyze(path, documentSerialNumber, documentModified))
                .ContinueWith(task => Application.Instance.AsyncInvoke(() =>
                {
                    if (generation != _analysisGeneration)
                        return;

                    _refreshButton.Enabled = true;
                    if (task.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException of the task, so the
                        // message comes from the innermost error the analyzer threw.
                        string message = task.Exception == null ? "Unknown analysis error." : task.Exception.GetBaseException().Message;
                        _statusLabel.Text = "Analysis failed: " + message;
                        RhinoApp.WriteLine("AnalyzeFileSize failed: " + message);
                        return;
                    }

                    // The result is read only after the fault check, so a failed run never reaches
                    // ApplyReport.
                    ApplyReport(task.Result);
                }));
        }

        private void ApplyReport(FileSizeReport report)
        {
            _report = report;
            // Rewrites plug-in row names before the grids bind, so the Plug-in Data tab shows the
            // names Rhino reports where it has them.
            ResolvePlugInNames(report);
            _titleLabel.Text = Path.GetFileName(report.Path) + " — " + FileSizeText.Format(report.FileBytes);
            _statusLabel.Text = "Analyzed " + report.AnalyzedAt.ToString("g") + " in " + report.AnalysisDuration.TotalSeconds.ToString("0.0") + "s" + (report.DocumentModified ? " (last saved version; document has unsaved changes)" : string.Empty);
            _summaryLabel.Text = report.Summary;

            _tableGrid.DataStore = new ObservableCollection<FileSizeItem>(report.Tables);
            // The Objects grid shows at most the first 500 entries. The chart still draws from the
            // full Objects list of the report.
            _objectGrid.DataStore = new ObservableCollection<FileObjectSizeItem>(report.Objects.Take(500));
            _layerGrid.DataStore = new ObservableCollection<FileSizeItem>(report.Layers);
            _blockGrid.DataStore = new ObservableCollection<FileSizeItem>(report.Blocks);
            _groupGrid.DataStore = new ObservableCollection<FileSizeItem>(report.Groups);
            _textureGrid.DataStore = new ObservableCollection<FileSizeItem>(report.Textures);
            _pluginGrid.DataStore = new ObservableCollection<FileSizeItem>(report.PlugIns);

            // Draws the chart for whichever tab is open, not always the Tables tab.
            RebuildChartForSelectedTab();
            RhinoApp.WriteLine(report.CommandLineSummary);
        }

        private static void ResolvePlugInNames(FileSizeReport report)
        {
            foreach (var item in report.PlugIns)
            {
                // Rows with an empty id keep the analyzer's name. A failed lookup is swallowed, so
                // the name stays as it was.
                if (item.Id == Guid.Empty)
                    continue;
                try
                {
                    var info = Rhino.PlugIns.PlugIn.GetPlugInInfo(item.Id);
                    if (info != null && !string.IsNullOrWhiteSpace(info.Name))
                        item.Name = info.Name;
                }
                catch { }
            }
        }

        private void RebuildChartForSelectedTab()
        {
            if (_report == null)
                return;

            IEnumerable<FileSizeItem> source;
            string title;
            // The case numbers follow the order in which the constructor adds the tab pages, so
            // reordering the tabs means updating these cases. Index 0, and any other index, falls
            // to Tables.
            switch (_tabs.SelectedIndex)
            {
                case 1: source = _report.Objects; title = "Largest objects"; break;
                case 2: source = _report.Layers; title = "Largest layers"; break;
                case 3: source = _report.Blocks; title = "Largest block definitions"; break;
                case 4: source = _report.Groups; title = "Largest groups (inclusive totals)"; break;
                case 5: source = _report.Textures; title = "Largest textures and embedded files"; break;
                case 6: source = _report.PlugIns; title = "Largest plug-in data records"; break;
                default: source = _report.Tables; title = "Largest archive tables"; break;
            }
            _chartTitleLabel.Text = title;
            // Drops rows with zero bytes, sorts by size and keeps the top 12. For example, 20
            // layers of which 3 are empty give a chart of the largest 12 of the remaining 17.
            var rows = source.Where(item => item.Bytes > 0).OrderByDescending(item => item.Bytes).Take(12).ToList();
            if (rows.Count == 0)
            {
                // Passes false so that the title still names the category that has no data.
                ShowChartMessage("No stored bytes were found for this category.", false);
                return;
            }

            _chart.SetRows(rows);
            RefreshChartLayout();
        }

        private void ShowChartMessage(string message, bool replaceTitle = true)
        {
            // The generic title is used while loading, because no category applies yet.
            if (replaceTitle)
                _chartTitleLabel.Text = "File size chart";
            _chart.SetMessage(message);
            RefreshChartLayout();
        }

        /// <summary>
        /// Repaint from the fully assembled Eto control hierarchy.
        /// </summary>
        private void RefreshChartLayout()
        {
            // Walks from the chart's parent up to the root and updates each layout, then repaints
            // the chart and its children with sizes that are current.
            for (Container parent = _chart.Parent; parent != null; parent = parent.Parent)
                parent.UpdateLayout();
            _chart.Invalidate(true);
        }
        private void RefreshCurrentDocument()
        {
            // Falls back to the active document when the analyzed one has been closed.
            var doc = RhinoDoc.FromRuntimeSerialNumber(_analysisDocumentSerialNumber) ?? RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(doc.Path) || !File.Exists(doc.Path))
            {
                _statusLabel.Text = "The active document must be saved before it can be analyzed.";
                return;
            }
            // Passes the serial number of whichever document was found, so after a fallback the
            // later selections also target that document.
            BeginAnalysis(doc.Path, doc.RuntimeSerialNumber, doc.Modified);
        }

        private void CopySummary()
        {
            // Does nothing before the first report, or while a new run has cleared it.
            if (_report == null)
                return;
            new Clipboard().Text = _report.CopyText;
            _statusLabel.Text = "Summary copied to the clipboard.";
        }

        private void SelectObject(bool zoom)
        {
            // Rows with an empty id cannot be matched to an object and are ignored.
            var row = _objectGrid.SelectedItem as FileObjectSizeItem;
            if (row == null || row.Id == Guid.Empty)
                return;
            SelectIds(new[] { row.Id }, zoom);
        }

        private void SelectSizeItem(GridView grid, bool zoom)
        {
            var row = grid.SelectedItem as FileSizeItem;
            // A row without stored object ids, such as a table or texture row, gives nothing to
            // select.
            if (row == null || row.ObjectIds == null || row.ObjectIds.Count == 0)
                return;
            SelectIds(row.ObjectIds, zoom);
        }

        private void SelectIds(IEnumerable<Guid> ids, bool zoom)
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_analysisDocumentSerialNumber) ?? RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            // Keeps only ids that still exist in the document and removes duplicates. Objects
            // deleted since the save are dropped here.
            var found = ids.Where(id => doc.Objects.FindId(id) != null).Distinct().ToList();
            if (found.Count == 0)
            {
                _statusLabel.Text = "These saved objects are not available in the current document state.";
                return;
            }
            // Replaces the current selection rather than adding to it.
            doc.Objects.UnselectAll();
            doc.Objects.Select(found);
            // Zooms only when asked and when an active view exists.
            if (zoom && doc.Views.ActiveView != null)
                doc.Views.ActiveView.ActiveViewport.ZoomExtentsSelected();
            doc.Views.Redraw();
        }

        private static Control WithButtons(Control content, params Button[] buttons)
        {
            // Puts the button row above the grid.
            var layout = new DynamicLayout { DefaultSpacing = new Size(5, 5), Padding = new Padding(5) };
            var row = buttons.Cast<Control>().ToList();
            // The trailing null stretches, so the buttons line up on the left.
            row.Add(null);
            layout.AddRow(row.ToArray());
            // Lets the grid take all the remaining width and height.
            layout.Add(content, true, true);
            return layout;
        }

        private static GridView CreateSizeGrid(string nameHeader, string detailHeader)
        {
            var grid = new GridView { AllowMultipleSelection = false };
            // A null Name or Detail shows as an empty cell. Size and percent come preformatted
            // from the item.
            grid.Columns.Add(new GridColumn { HeaderText = nameHeader, Width = 280, DataCell = new TextBoxCell { Binding = Binding.Property((FileSizeItem row) => row.Name ?? string.Empty) } });
            grid.Columns.Add(new GridColumn { HeaderText = "Size", Width = 100, DataCell = new TextBoxCell { Binding = Binding.Property((FileSizeItem row) => row.SizeText) } });
            grid.Columns.Add(new GridColumn { HeaderText = "% of file", Width = 80, DataCell = new TextBoxCell { Binding = Binding.Property((FileSizeItem row) => row.PercentText) } });
            grid.Columns.Add(new GridColumn { HeaderText = detailHeader, Width = 300, DataCell = new TextBoxCell { Binding = Binding.Property((FileSizeItem row) => row.Detail ?? string.Empty) } });
            return grid;
        }

        private static GridView CreateObjectGrid()
        {
            // Only one row can be selected, because SelectObject reads only SelectedItem.
            var grid = new GridView { AllowMultipleSelection = false };
            grid.Columns.Add(new GridColumn { HeaderText = "Object", Width = 220, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.Name ?? string.Empty) } });
            grid.Columns.Add(new GridColumn { HeaderText = "Type", Width = 110, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.Type ?? string.Empty) } });
            grid.Columns.Add(new GridColumn { HeaderText = "Layer", Width = 240, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.Layer ?? string.Empty) } });
            grid.Columns.Add(new GridColumn { HeaderText = "Size", Width = 100, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.SizeText) } });
            grid.Columns.Add(new GridColumn { HeaderText = "% of file", Width = 80, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.PercentText) } });
            grid.Columns.Add(new GridColumn { HeaderText = "Why it may be large", Width = 300, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.Detail ?? string.Empty) } });
            grid.Columns.Add(new GridColumn { HeaderText = "ID", Width = 260, DataCell = new TextBoxCell { Binding = Binding.Property((FileObjectSizeItem row) => row.IdText) } });
            return grid;
        }
        // ---- Rhino.UI.IPanel lifecycle hooks ----
        public void PanelShown(uint documentSerialNumber, Rhino.UI.ShowPanelReason reason)
        {
            // Delivers a request that was stored while the panel was still hidden.
            TryBeginPendingAnalysis();
        }

        public void PanelHidden(uint documentSerialNumber, Rhino.UI.ShowPanelReason reason)
        {
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            // Clears the static reference only if no newer panel has replaced it, so closing an
            // older panel cannot detach the current one.
            if (ReferenceEquals(Instance, this))
                Instance = null;
        }
    }
}
