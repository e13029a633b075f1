/*
 * Code-behind for a help window that shows a local HTML help page in a WebBrowser control, with a
 * topic list and a search box. The constructor fills the topic list and starts loading the page.
 * The first LoadCompleted event marks the document ready and applies any section or search passed
 * to the constructor. From then on, topic clicks, Enter, F3 and the Find/Prev/Next buttons call
 * the page's `jumpToSection` and `searchHelp` functions through HelpBrowserInterop. Typing in the
 * search box only filters the topic list; it doesn't search the page.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Help
{
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Kept until the page has loaded, because navigation and search need a loaded document.
        /// </summary>
        private readonly string? _initialSectionId;
        private readonly string? _initialSearch;
        /// <summary>
        /// Gates all page scripting. It is set by the first LoadCompleted, or at once when the
        /// fallback "not found" page is shown.
        /// </summary>
        private bool _documentReady;
        /// <summary>
        /// Set while PopulateTopics replaces the list, so the SelectionChanged events this raises
        /// don't jump the page.
        /// </summary>
        private bool _suppressTopicSelection;

        public HelpWindow(string? sectionId = null, string? searchQuery = null)
        {
            _initialSectionId = sectionId;
            _initialSearch = searchQuery;

            // Must run before PopulateTopics and LoadHelpDocument, which use the LstTopics and
            // Browser controls it creates.
            InitializeComponent();
            PopulateTopics(HelpNavigation.GetTopics());
            LoadHelpDocument();
        }

        private static string GetHelpFilePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "Help", "help.html");
        }

        private void LoadHelpDocument()
        {
            // Resolves to the Help folder beside the application binaries.
            var path = GetHelpFilePath();
            if (!File.Exists(path))
            {
                // When the file is missing, an inline page is shown instead. LoadCompleted is
                // never subscribed on this path, so the initial section and search are not
                // applied.
                Browser.NavigateToString(
                    "<html><body style='font-family:Segoe UI;padding:24px'>" +
                    "<h2>Help file not found</h2>" +
                    $"<p>Expected: <code>{path}</code></p>" +
                    "<p>Reinstall Silica Accounts Lite to restore the Help folder.</p>" +
                    "</body></html>");
                _documentReady = true;
                return;
            }

            var html = File.ReadAllText(path);
            var baseDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                var baseHref = new Uri(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).AbsoluteUri;
                // Content loaded by NavigateToString has no file location of its own, so relative
                // links and images in the page resolve only through this injected base element.
                html = EnsureBaseHref(html, baseHref);
            }

            Browser.LoadCompleted += Browser_LoadCompleted;
            // Re-applied on every navigation, including clicks on links inside the page.
            Browser.Navigated += (_, _) => SuppressScriptErrors(Browser, true);
            Browser.NavigateToString(html);
        }

        private static void SuppressScriptErrors(WebBrowser browser, bool hide)
        {
            try
            {
                // Reaches the control's private ActiveX browser object by reflection and sets its
                // Silent property, which stops script error dialogs. If the field is absent,
                // nothing is changed.
                var axField = typeof(WebBrowser).GetField(
                    "_axIWebBrowser2",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var ax = axField?.GetValue(browser);
                if (ax == null)
                {
                    return;
                }

                ax.GetType().InvokeMember(
                    "Silent",
                    BindingFlags.SetProperty,
                    null,
                    ax,
                    new object[] { hide });
            }
            catch
            {
                // Best-effort: Help still works without script-error suppression
            }
        }

        private static string EnsureBaseHref(string html, string baseHref)
        {
            // Any existing `<base ` tag, matched case-insensitively, is left in place and no
            // second one is added.
            if (html.Contains("<base ", StringComparison.OrdinalIgnoreCase))
            {
                return html;
            }

            var headClose = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            // Without a closing head tag, the HTML is returned unchanged and relative paths stay
            // unresolved.
            if (headClose < 0)
            {
                return html;
            }

            return html.Insert(headClose, $"  <base href=\"{baseHref}\" />{Environment.NewLine}");
        }

        private void Browser_LoadCompleted(object? sender, NavigationEventArgs e)
        {
            // Only the first completed load applies the initial navigation; later loads return
            // here.
            if (_documentReady)
            {
                return;
            }

            _documentReady = true;
            ApplyInitialNavigation();
        }

        private void ApplyInitialNavigation()
        {
            if (!string.IsNullOrWhiteSpace(_initialSectionId))
            {
                JumpToSection(_initialSectionId);
            }

            // Runs after the section jump, so the search starts from the section already shown.
            if (!string.IsNullOrWhiteSpace(_initialSearch))
            {
                TxtSearch.Text = _initialSearch;
                RunSearch(forward: true, jumpToTopic: true);
            }
        }

        private void PopulateTopics(IEnumerable<HelpNavigation.HelpTopic> topics, bool clearSelection = true)
        {
            _suppressTopicSelection = true;
            LstTopics.ItemsSource = topics.ToList();
            if (clearSelection)
            {
                // Clearing the selection keeps a stale highlight from pointing at a topic that is
                // no longer in the filtered list.
                LstTopics.SelectedIndex = -1;
            }
            _suppressTopicSelection = false;
        }

        private void FilterTopics()
        {
            var query = TxtSearch.Text.Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                PopulateTopics(HelpNavigation.GetTopics());
                return;
            }

            // Splitting on null separates the query at whitespace. For "tax rate", a topic matches
            // if its Title or Id contains "tax rate", or its Keywords contain "tax" or "rate", all
            // ignoring case.
            var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var matches = HelpNavigation.GetTopics().Where(t =>
                t.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                words.Any(w => t.Keywords.Contains(w, StringComparison.OrdinalIgnoreCase)) ||
                t.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // When nothing matches, the full topic list is shown instead of an empty one.
            PopulateTopics(matches.Count > 0 ? matches : HelpNavigation.GetTopics());
        }

        private void LstTopics_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressTopicSelection || LstTopics.SelectedItem is not HelpNavigation.HelpTopic topic)
            {
                return;
            }

            JumpToSection(topic.Id);
            if (!string.IsNullOrWhiteSpace(TxtSearch.Text))
            {
                // Continues the current search inside the chosen section. jumpToTopic is false so
                // the search doesn't jump away to a different best-matching topic.
                RunSearch(forward: true, jumpToTopic: false);
            }
        }

        private void JumpToSection(string sectionId)
        {
            if (!_documentReady || Browser.Document == null)
            {
                return;
            }

            try
            {
                HelpBrowserInterop.InvokeFunction(Browser, "jumpToSection", sectionId);
            }
            catch
            {
                try
                {
                    // The fallback script is used when calling `jumpToSection` throws. JSON
                    // serialization quotes and escapes the id so it is a valid JavaScript string
                    // literal, and the scroll stops 16 pixels above the element.
                    var escaped = JsonSerializer.Serialize(sectionId);
                    HelpBrowserInterop.ExecuteJavaScript(
                        Browser,
                        $"var el=document.getElementById({escaped}); if(el){{ window.scrollTo(0, el.offsetTop - 16); }}");
                }
                catch
                {
                    // Ignore navigation scripting failures
                }
            }
        }

        private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Only Shift on its own searches backward; Ctrl+Shift+Enter still searches
                // forward.
                RunSearch(forward: Keyboard.Modifiers != ModifierKeys.Shift, jumpToTopic: true);
            }
        }

        private void BtnFind_Click(object sender, RoutedEventArgs e) => RunSearch(forward: true, jumpToTopic: true);
        private void BtnPrev_Click(object sender, RoutedEventArgs e) => RunSearch(forward: false, jumpToTopic: true);
        private void BtnNext_Click(object sender, RoutedEventArgs e) => RunSearch(forward: true, jumpToTopic: true);

        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                RunSearch(forward: Keyboard.Modifiers != ModifierKeys.Shift, jumpToTopic: true);
                e.Handled = true;
            }
        }

        private void RunSearch(bool forward, bool jumpToTopic = true)
        {
            var query = TxtSearch.Text.Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                LblResults.Text = "";
                return;
            }

            if (!_documentReady || Browser.Document == null)
            {
                return;
            }

            // Backward searches never jump to a topic, so Prev stays within the part of the page
            // already in view.
            if (jumpToTopic && forward)
            {
                var topicMatch = FindBestTopicMatch(query);
                if (topicMatch != null)
                {
                    JumpToSection(topicMatch.Id);
                }
            }

            try
            {
                HelpBrowserInterop.InvokeFunction(Browser, "searchHelp", query, forward);

                // Reads a match count and current position back from the page. A null result
                // leaves only a generic status text.
                var summary = HelpBrowserInterop.ReadSearchResult(Browser);

                if (summary.HasValue)
                {
                    var (count, index) = summary.Value;
                    UpdateResultsLabel(count, index);
                }
                else
                {
                    LblResults.Text = "Search complete";
                }
            }
            catch (Exception ex)
            {
                LblResults.Text = "Search error";
                MessageBox.Show($"Search failed:\n{ex.Message}", "Help",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateResultsLabel(int count, int index)
        {
            // For example, count 5 and index 2 display "2 of 5".
            LblResults.Text = count == 0 ? "No matches" : $"{index} of {count}";
        }

        private static HelpNavigation.HelpTopic? FindBestTopicMatch(string query)
        {
            var q = query.Trim();
            // An exact Title or Id match wins first. Otherwise, the first topic whose Keywords
            // contain any query word, or whose Title contains the whole query, is used; ties go to
            // whichever topic GetTopics lists first.
            var exact = HelpNavigation.GetTopics()
                .FirstOrDefault(t => t.Title.Equals(q, StringComparison.OrdinalIgnoreCase) ||
                                     t.Id.Equals(q, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }

            var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return HelpNavigation.GetTopics().FirstOrDefault(t =>
                words.Any(w => t.Keywords.Contains(w, StringComparison.OrdinalIgnoreCase)) ||
                t.Title.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, so the topic list narrows while typing without moving the
            // page.
            FilterTopics();
        }
    }
}
