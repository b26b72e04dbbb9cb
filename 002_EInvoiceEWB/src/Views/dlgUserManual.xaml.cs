/*
 * Shows a help window that loads a Markdown or plain-text manual from a Documents folder beside
 * the running assembly, splits it into topics at "## " headings, and lists their titles for
 * browsing and searching. Loading runs on the window's Loaded event: the file path is resolved,
 * the text is parsed into _allTopics, the titles are pushed into the list box, and the first title
 * is selected so its content shows. Search filters _allTopics and redisplays titles, while
 * selection looks the content up again by title. Static helpers locate and launch a separate HTML
 * manual through the shell and can be called without opening the window.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EInvoiceEWB.Services;

namespace EInvoiceEWB.Views
{
    public partial class dlgUserManual : Window
    {
        /// <summary>
        /// Topics in display order, rebuilt by ParseTopics; the list box and the search filter both
        /// read from it, and selection maps a title back to its entry here.
        /// </summary>
        private List<ManualTopic> _allTopics = new List<ManualTopic>();
        /// <summary>
        /// Path of the manual file actually found; stays empty when none exists, which sends the
        /// loader to the built-in text and the external-open button to a temporary copy.
        /// </summary>
        private string _fullManualPath = string.Empty;
        /// <summary>
        /// Folder opened by the folder button; set even when it does not exist, and repointed to
        /// the manual's folder when the manual is found two levels up.
        /// </summary>
        private string _documentsDirPath = string.Empty;

        public dlgUserManual()
        {
            InitializeComponent();
            // Content loading waits for Loaded; each time it is raised, LoadManualContent clears
            // and rebuilds the topics.
            this.Loaded += DlgUserManual_Loaded;
        }

        private void DlgUserManual_Loaded(object sender, RoutedEventArgs e)
        {
            LoadManualContent();
        }

        private void LoadManualContent()
        {
            try
            {
                // When the directory name comes back null, the app domain's base directory is used
                // instead.
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                _documentsDirPath = Path.Combine(baseDir, "Documents");
                string mdPath = Path.Combine(_documentsDirPath, "EInvoiceEWB_UserManual.md");
                string txtPath = Path.Combine(_documentsDirPath, "Readme.txt");

                // Lookup order is the Markdown manual, then Readme.txt in the same folder, then
                // the Markdown manual two folders above the base directory.
                if (File.Exists(mdPath))
                {
                    _fullManualPath = mdPath;
                }
                else if (File.Exists(txtPath))
                {
                    _fullManualPath = txtPath;
                }
                else
                {
                    // Search upwards for dev root
                    string devMdPath = Path.Combine(baseDir, "..", "..", "Documents", "EInvoiceEWB_UserManual.md");
                    if (File.Exists(devMdPath))
                    {
                        // The full path resolves the ".." segments, and the documents folder
                        // follows the file so the folder button opens where the manual was found.
                        _fullManualPath = Path.GetFullPath(devMdPath);
                        _documentsDirPath = Path.GetDirectoryName(_fullManualPath);
                    }
                }

                // With no file found, _fullManualPath is empty, File.Exists returns false for it,
                // and the built-in text is used.
                string textContent = File.Exists(_fullManualPath) ? File.ReadAllText(_fullManualPath) : GetEmbeddedFallbackManual();

                ParseTopics(textContent);
                DisplayTopics(_allTopics);

                // Selecting the first entry raises SelectionChanged, which fills the content box.
                if (lstTopics.Items.Count > 0)
                {
                    lstTopics.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure in locating, reading or parsing ends here and is shown in place of
                // the manual text.
                txtManualContent.Text = "Error loading user manual: " + ex.Message;
            }
        }

        private void ParseTopics(string fullText)
        {
            _allTopics.Clear();

            // Only second-level headings at the start of a line split the text; a heading on the
            // very first line has no preceding newline and stays in section 0. For example, "#
            // Title\nintro\n## Setup\nstep" gives sections "# Title\nintro" and "Setup\nstep", so
            // the topics are "Quick Overview", "Setup" and the complete guide.
            string[] sections = fullText.Split(new string[] { "\n## " }, StringSplitOptions.None);
            // Text with no "## " headings yields only the complete-guide topic.
            if (sections.Length > 1)
            {
                string header = sections[0].Trim();
                _allTopics.Add(new ManualTopic { Title = "Quick Overview", Content = header });

                for (int i = 1; i < sections.Length; i++)
                {
                    string section = sections[i];
                    int firstNewLine = section.IndexOf('\n');
                    // A section with no newline, such as a final heading with nothing after it, or
                    // one whose heading line is empty, is skipped.
                    if (firstNewLine > 0)
                    {
                        // Trailing closing hashes are removed, so "Setup ##" becomes "Setup".
                        string title = section.Substring(0, firstNewLine).Trim().Trim('#').Trim();
                        string body = section.Substring(firstNewLine).Trim();
                        _allTopics.Add(new ManualTopic { Title = title, Content = body });
                    }
                }
            }

            // Always appended last, so the whole text stays reachable and searchable even when no
            // headings were found.
            _allTopics.Add(new ManualTopic { Title = "Complete User Guide (All Sections)", Content = fullText });
        }

        private void DisplayTopics(IEnumerable<ManualTopic> topics)
        {
            lstTopics.Items.Clear();
            foreach (var topic in topics)
            {
                lstTopics.Items.Add(topic.Title);
            }
        }

        private void lstTopics_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items during a redisplay leaves the index at -1 and raises this
            // handler; the guard ignores that case.
            if (lstTopics.SelectedIndex < 0) return;

            string selectedTitle = lstTopics.SelectedItem?.ToString();
            // Titles are matched by text, so two sections with the same heading both show the
            // first one's content.
            ManualTopic topic = _allTopics.FirstOrDefault(t => t.Title == selectedTitle);

            if (topic != null)
            {
                txtManualContent.Text = topic.Content;
                scrollContent.ScrollToTop();
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = txtSearch.Text?.Trim() ?? "";
            lblSearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            btnClearSearch.Visibility = string.IsNullOrEmpty(query) ? Visibility.Collapsed : Visibility.Visible;

            // An empty query restores the full list and reselects the first topic.
            if (string.IsNullOrWhiteSpace(query))
            {
                DisplayTopics(_allTopics);
                if (lstTopics.Items.Count > 0) lstTopics.SelectedIndex = 0;
                return;
            }

            // Case-insensitive substring match on title or body; because the complete-guide topic
            // holds the whole text, it appears whenever any section's body matches.
            var filtered = _allTopics.Where(t => 
                t.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || 
                t.Content.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            ).ToList();

            DisplayTopics(filtered);
            if (filtered.Count > 0)
            {
                lstTopics.SelectedIndex = 0;
            }
            else
            {
                // The list is empty here, so the content box is overwritten with a hint instead of
                // stale topic text.
                txtManualContent.Text = "No topics found matching '" + query + "'.\n\nTry searching for: 'morning login', 'designer', '24 hours', 'offline', 'qr code', or 'thermal'.";
            }
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which restores the full topic list.
            txtSearch.Text = "";
            txtSearch.Focus();
        }

        /// <summary>
        /// Returns null when no HTML file exists at either location or when resolving the paths
        /// throws.
        /// </summary>
        public static string GetUserManualHtmlPath()
        {
            try
            {
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                string docsDir = Path.Combine(baseDir, "Documents");
                string htmPath = Path.Combine(docsDir, "UserManual.html");
                if (File.Exists(htmPath)) return htmPath;

                // Search upwards for dev root
                string devHtmPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Documents", "UserManual.html"));
                if (File.Exists(devHtmPath)) return devHtmPath;
            }
            catch { }
            return null;
        }

        public static bool OpenHtmlManual()
        {
            try
            {
                string htmPath = GetUserManualHtmlPath();
                if (!string.IsNullOrEmpty(htmPath) && File.Exists(htmPath))
                {
                    // UseShellExecute makes the operating system open the file with its default
                    // handler rather than run it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmPath) { UseShellExecute = true });
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false so the caller can show its own
                // message.
                EInvoiceEWB.Services.AuditLogger.LogError("UserManual", ex, "Failed to launch HTML user manual");
            }
            return false;
        }

        private void btnOpenHtml_Click(object sender, RoutedEventArgs e)
        {
            if (!OpenHtmlManual())
            {
                // This message also appears when the file exists but launching it failed.
                MessageBox.Show("Could not find 'UserManual.html' in the Documents folder.", 
                                "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnOpenExternal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_fullManualPath) && File.Exists(_fullManualPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_fullManualPath) { UseShellExecute = true });
                }
                else
                {
                    // With no manual file, only the currently displayed content is written to a
                    // fixed temp file name, overwriting any earlier copy, and then opened.
                    string tempPath = Path.Combine(Path.GetTempPath(), "EInvoiceEWB_UserManual.txt");
                    File.WriteAllText(tempPath, txtManualContent.Text);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not launch external text viewer: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_documentsDirPath) && Directory.Exists(_documentsDirPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", _documentsDirPath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("Documents directory not found.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open documents folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private string GetEmbeddedFallbackManual()
        {
            // The built-in text has no "## " headings, so ParseTopics turns it into the
            // complete-guide topic alone.
            return "# InventoryPlus - Free E-Invoice & E-Way Bill Plugin\n" +
                   "WebView2 Portal Automation User Guide\n" +
                   "\n" +
                   "1. Morning Login:\n" +
                   "   Right-click GST tray icon -> 'Start Portal Session (Morning Login)'.\n" +
                   "   Enter the 4-digit CAPTCHA and press Enter. Once logged in, your session stays active all day.\n" +
                   "\n" +
                   "2. POS Billing:\n" +
                   "   When saving any B2B bill with a Buyer GSTIN, the plugin automatically generates Government IRN and signed QR code in the background (1-2 seconds).\n" +
                   "\n" +
                   "3. Bill Printing:\n" +
                   "   In DevExpress Report Designer, bind barcode control to 'header_fld8' and select QRCodeGenerator symbology.\n" +
                   "   Bind IRN to 'header_fld6' and Ack Details to 'header_fld7'.\n" +
                   "\n" +
                   "4. 24-Hour Rule:\n" +
                   "   E-Invoices can only be cancelled within 24 hours. After 24 hours, modifications are legally locked on the portal; create a Credit Note instead.\n" +
                   "\n" +
                   "5. Offline Queue:\n" +
                   "   If internet is down, bills are queued safely. Open Bulk E-Invoice Queue from the tray menu to sync all pending bills with 1 click.";
        }
    }
}
