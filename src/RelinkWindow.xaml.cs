/*
 * A WPF dialog that lets the user pick a replacement file path for each unavailable media item,
 * keyed by the item's Identity. The constructor copies the caller's mappings and shows the initial
 * items. When no eligible items were passed, Window_Loaded asks the engine client for a preview
 * with no folders. Find_Click reruns the preview over the chosen folders with the selected match
 * options, drops mappings whose path is no longer offered, and fills unmapped items with their
 * first candidate. Mouse and keyboard handlers toggle single mappings, and UpdateHeaderStatus
 * keeps the linked flags and counts in step. The searchCancellation field is non-null only while a
 * request runs, and Find stays disabled during that time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;

namespace Interchanger.Windows
{
    public partial class RelinkWindow : Window
    {
        private readonly EngineProtocolClient client;
        private readonly string sourcePath;
        /// <summary>
        /// When null, every item is eligible. Otherwise only items whose Identity is in the set are
        /// shown, and mappings for identities outside it are never pruned.
        /// </summary>
        private readonly IReadOnlySet<string>? eligibleIDs;
        /// <summary>
        /// Working copy of the existing mappings, from Identity to chosen path, so edits made
        /// before Cancel never reach the caller's dictionary.
        /// </summary>
        private readonly Dictionary<string, string> selectedMappings;
        /// <summary>
        /// Set only while a preview request is in flight. RefreshSearchFolders reads it to keep
        /// Find disabled until the request finishes.
        /// </summary>
        private CancellationTokenSource? searchCancellation;
        /// <summary>
        /// Live view of the working mappings, meant to be read after the dialog closes with
        /// DialogResult true.
        /// </summary>
        internal IReadOnlyDictionary<string, string> SelectedMappings => selectedMappings;

        /// <summary>
        /// Folders are kept unique under a case-insensitive comparison by AddFolder_Click and
        /// RemoveFolder_Click.
        /// </summary>
        private readonly List<string> searchFolders = new List<string>();
        /// <summary>
        /// Current rows of MissingList. UpdateHeaderStatus writes IsLinked onto these same objects.
        /// </summary>
        private IReadOnlyList<EngineRelinkItem> items = Array.Empty<EngineRelinkItem>();

        internal RelinkWindow(
            EngineProtocolClient client,
            string sourcePath,
            IReadOnlyDictionary<string, string> existingMappings,
            IReadOnlyList<EngineRelinkItem> initialItems,
            IReadOnlySet<string>? eligibleIDs = null)
        {
            InitializeComponent();
            this.client = client;
            this.sourcePath = sourcePath;
            this.eligibleIDs = eligibleIDs;
            selectedMappings = new Dictionary<string, string>(existingMappings);
            items = EligibleItems(initialItems);
            MissingList.ItemsSource = items;
            // Selecting the first row raises MissingList_SelectionChanged, which fills the
            // candidate panel.
            MissingList.SelectedIndex = items.Count > 0 ? 0 : -1;
            UpdateHeaderStatus();
            StatusText.Text = items.Count == 0
                ? "No unavailable identity-owned media was found."
                : "Add one or more folders, then find candidates.";
        }

        private IReadOnlyList<EngineRelinkItem> EligibleItems(IReadOnlyList<EngineRelinkItem> source)
        {
            // Example: with eligibleIDs {A} and items A and B, only A is returned. ToArray fixes
            // the result so the filter is not re-run on every enumeration.
            return eligibleIDs is null ? source : source.Where(item => eligibleIDs.Contains(item.Identity)).ToArray();
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            WindowsThemeManager.ApplyNativeChrome(this);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A non-empty initial list is kept as is, and nothing is fetched until the user runs
            // Find.
            if (items.Count > 0) return;
            searchCancellation?.Cancel();
            searchCancellation?.Dispose();
            searchCancellation = new CancellationTokenSource();
            StatusText.Text = "Loading missing media…";
            try
            {
                // Runs with no search folders and plain "name" matching, so the result only lists
                // the missing items.
                items = await client.RelinkPreviewAsync(
                    sourcePath,
                    Array.Empty<string>(),
                    "name",
                    MatchFormatBox.IsChecked == true,
                    MatchDurationBox.IsChecked == true,
                    searchCancellation.Token);
                items = EligibleItems(items);
                // Maps each Identity to the candidate paths it may use, compared
                // case-insensitively. ToDictionary throws on a repeated Identity, and the general
                // catch below reports that error.
                var validCandidates = items.ToDictionary(
                    item => item.Identity,
                    item => item.Candidates.Select(candidate => candidate.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));
                // Keys are copied with ToArray because removing entries while enumerating Keys
                // would throw. Example: a mapping A to D:\x.mov survives only if A is still listed
                // and D:\x.mov is among its candidates.
                foreach (var key in selectedMappings.Keys.ToArray())
                {
                    if (eligibleIDs is not null && !eligibleIDs.Contains(key))
                    {
                        continue;
                    }
                    if (validCandidates.TryGetValue(key, out var allowedPaths) == false
                        || allowedPaths.Contains(selectedMappings[key]) == false)
                    {
                        selectedMappings.Remove(key);
                    }
                }
                MissingList.ItemsSource = items;
                MissingList.SelectedIndex = items.Count > 0 ? 0 : -1;
                UpdateHeaderStatus();
                StatusText.Text = items.Count == 0
                    ? "No unavailable identity-owned media was found."
                    : "Add one or more folders, then find candidates.";
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from closing the window, so the status text is left as is.
                // The finally block still runs.
                return;
            }
            catch (Exception error)
            {
                StatusText.Text = $"Relink preview failed: {error.Message}";
            }
            finally
            {
                // Clearing the field is what lets RefreshSearchFolders enable Find again.
                searchCancellation?.Dispose();
                searchCancellation = null;
                RefreshSearchFolders();
            }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose folders or drives to search for missing media",
                Multiselect = true
            };
            // ShowDialog returns a nullable bool, and anything other than true means the user
            // dismissed the picker.
            if (dialog.ShowDialog(this) != true) return;
            foreach (var folder in dialog.FolderNames)
            {
                if (searchFolders.Contains(folder, StringComparer.OrdinalIgnoreCase) == false)
                    searchFolders.Add(folder);
            }
            RefreshSearchFolders();
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button carries its folder path in Tag. Any other sender only triggers a
            // refresh.
            if (sender is Button { Tag: string folder })
                searchFolders.RemoveAll(value => string.Equals(value, folder, StringComparison.OrdinalIgnoreCase));
            RefreshSearchFolders();
        }

        private void RefreshSearchFolders()
        {
            // Resetting to null first forces the list to rebind, since reassigning the same List
            // instance would not show additions or removals.
            SearchFoldersList.ItemsSource = null;
            SearchFoldersList.ItemsSource = searchFolders;
            NoFoldersText.Visibility = searchFolders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            FindButton.IsEnabled = searchFolders.Count > 0 && searchCancellation is null;
        }

        private async void Find_Click(object sender, RoutedEventArgs e)
        {
            // Stops any request still tracked, for example the initial load, before starting a new
            // one.
            searchCancellation?.Cancel();
            searchCancellation?.Dispose();
            // Kept in a local so the finally block disposes this search and clears the field only
            // if no newer search has replaced it.
            var currentSearch = new CancellationTokenSource();
            searchCancellation = currentSearch;
            FindButton.IsEnabled = false;
            SearchProgress.Visibility = Visibility.Visible;
            StatusText.Text = "Searching media folders…";
            try
            {
                // If both boxes are checked, nameAndID wins over fileID, and name is used when
                // neither is checked.
                var matchMode = MatchNameAndIdBox.IsChecked == true ? "nameAndID" :
                    MatchIdBox.IsChecked == true ? "fileID" : "name";
                items = await client.RelinkPreviewAsync(
                    sourcePath,
                    searchFolders,
                    matchMode,
                    MatchFormatBox.IsChecked == true,
                    MatchDurationBox.IsChecked == true,
                    currentSearch.Token);
                items = EligibleItems(items);
                var validCandidates = items.ToDictionary(
                    item => item.Identity,
                    item => item.Candidates.Select(candidate => candidate.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));
                foreach (var key in selectedMappings.Keys.ToArray())
                {
                    if (eligibleIDs is not null && !eligibleIDs.Contains(key))
                    {
                        continue;
                    }
                    if (validCandidates.TryGetValue(key, out var allowedPaths) == false
                        || allowedPaths.Contains(selectedMappings[key]) == false)
                    {
                        selectedMappings.Remove(key);
                    }
                }

                MissingList.ItemsSource = items;
                MissingList.SelectedIndex = items.Count > 0 ? 0 : -1;
                // Existing mappings that survived pruning are kept, and every other item with
                // candidates gets its first one. Example: item B with candidates [p1, p2] and no
                // mapping is mapped to p1.
                foreach (var item in items)
                {
                    if (selectedMappings.ContainsKey(item.Identity)) continue;
                    var first = item.Candidates.FirstOrDefault();
                    if (first is not null) selectedMappings[item.Identity] = first.Path;
                }
                UpdateHeaderStatus();
                StatusText.Text = items.Count == 0
                    ? "No unavailable identity-owned media was found."
                    : "Candidate search complete.";
                // Commit can be used only once at least one mapping exists.
                CommitButton.IsEnabled = selectedMappings.Count > 0;
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Relink search cancelled.";
            }
            catch (Exception error)
            {
                StatusText.Text = $"Relink search failed: {error.Message}";
            }
            finally
            {
                currentSearch.Dispose();
                // A newer search may already own the field. Clearing it then would re-enable Find
                // while that search is still running.
                if (ReferenceEquals(searchCancellation, currentSearch)) searchCancellation = null;
                SearchProgress.Visibility = Visibility.Collapsed;
                RefreshSearchFolders();
            }
        }

        private void MissingList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MissingList.SelectedItem is not EngineRelinkItem item)
            {
                CandidateList.ItemsSource = null;
                CandidateList.Visibility = Visibility.Collapsed;
                CandidateEmptyText.Visibility = Visibility.Visible;
                CandidateEmptyText.Text = "Select a missing file above to see candidates.";
                return;
            }

            CandidateList.ItemsSource = item.Candidates;
            CandidateList.Visibility = item.Candidates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CandidateEmptyText.Visibility = item.Candidates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CandidateEmptyText.Text = "No candidates found in current search areas.";
            // The result is null when the item has no mapping, and then no candidate is matched
            // below.
            var selectedPath = selectedMappings.GetValueOrDefault(item.Identity);
            // Setting SelectedItem raises CandidateList_SelectionChanged, which writes the same
            // path back into the mapping.
            CandidateList.SelectedItem = item.Candidates.FirstOrDefault(candidate =>
                string.Equals(candidate.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            // A mapped path that is not among the candidates falls back to the first candidate.
            // Through CandidateList_SelectionChanged, this replaces the stored path with that
            // candidate.
            if (CandidateList.SelectedItem is null && selectedPath is not null && item.Candidates.Count > 0)
                CandidateList.SelectedIndex = 0;
        }

        private void CandidateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both selections must be present, so clearing the candidate selection to null never
            // adds or removes a mapping.
            if (MissingList.SelectedItem is EngineRelinkItem item
                && CandidateList.SelectedItem is EngineRelinkCandidate candidate)
            {
                selectedMappings[item.Identity] = candidate.Path;
                CommitButton.IsEnabled = true;
                StatusText.Text = $"Selected {System.IO.Path.GetFileName(candidate.Path)} for {item.Name}.";
                UpdateHeaderStatus();
            }
        }

        /// <summary>
        /// Runs before the ListBox changes its selection. Clicking the candidate that is already
        /// mapped removes the mapping instead, and clicking any other candidate falls through to
        /// normal selection.
        /// </summary>
        private void CandidateList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the row that holds the clicked element. The result is null for clicks on empty
            // space or scroll bars, which are ignored.
            var item = ItemsControl.ContainerFromElement(CandidateList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is not EngineRelinkCandidate candidate) return;
            if (MissingList.SelectedItem is not EngineRelinkItem selected
                || selectedMappings.GetValueOrDefault(selected.Identity) is null
                || string.Equals(selectedMappings.GetValueOrDefault(selected.Identity), candidate.Path, StringComparison.OrdinalIgnoreCase) == false)
                return;

            selectedMappings.Remove(selected.Identity);
            CandidateList.SelectedItem = null;
            CommitButton.IsEnabled = selectedMappings.Count > 0;
            StatusText.Text = $"No candidate selected for {selected.Name}.";
            UpdateHeaderStatus();
            // Marking the event handled stops the ListBox from selecting the row again, which
            // would restore the mapping.
            e.Handled = true;
        }

        private void CandidateList_KeyDown(object sender, KeyEventArgs e)
        {
            var selected = MissingList.SelectedItem as EngineRelinkItem;
            var candidate = CandidateList.SelectedItem as EngineRelinkCandidate;
            // Only Space and Enter act, and only when both a missing item and a candidate are
            // selected.
            if ((e.Key != Key.Space && e.Key != Key.Enter) || selected is null || candidate is null) return;

            // The keys toggle: if the selected candidate is already the mapping, it is cleared,
            // and otherwise it becomes the mapping.
            if (string.Equals(selectedMappings.GetValueOrDefault(selected.Identity), candidate.Path, StringComparison.OrdinalIgnoreCase))
            {
                selectedMappings.Remove(selected.Identity);
                CandidateList.SelectedItem = null;
                CommitButton.IsEnabled = selectedMappings.Count > 0;
                StatusText.Text = $"No candidate selected for {selected.Name}.";
                UpdateHeaderStatus();
            }
            else
            {
                selectedMappings[selected.Identity] = candidate.Path;
                CommitButton.IsEnabled = true;
                StatusText.Text = $"Selected {System.IO.Path.GetFileName(candidate.Path)} for {selected.Name}.";
                UpdateHeaderStatus();
            }
            // Marks the key as handled so the ListBox does not process it further.
            e.Handled = true;
        }

        private void UpdateHeaderStatus()
        {
            // Every listed item is flagged from the mappings, and Refresh re-renders the rows so
            // the flags appear.
            foreach (var item in items)
                item.IsLinked = selectedMappings.ContainsKey(item.Identity);
            MissingList.Items.Refresh();
            // Example: 3 items and 2 mappings give "3 missing · 2 linked". The linked count also
            // includes kept mappings for identities not in the list.
            HeaderStatusText.Text = $"{items.Count} missing · {selectedMappings.Count} linked";
        }

        private void Commit_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window, which raises Window_Closing.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels an in-flight request before the window closes. Window_Closing then disposes
            // it.
            searchCancellation?.Cancel();
            DialogResult = false;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Also runs when the window is closed from the title bar, so a running request is
            // always cancelled.
            searchCancellation?.Cancel();
            searchCancellation?.Dispose();
            searchCancellation = null;
        }
    }
}
