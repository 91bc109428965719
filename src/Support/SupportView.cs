/*
 * Builds the Support page. A left column lists the user's reports and the known issues, each
 * loaded page by page with a cursor from SupportClient. A right column shows either the picked
 * item's detail or the report composer. The reports, issues and attachments lists hold the state,
 * and the list boxes and the related-issue box are rebuilt from them after each load or change.
 * Every service call runs inside RunAsync, and sending creates the report, reloads reports from
 * the first page and opens the new one.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Interchanger.Windows.Support;

/// <summary>The Support page: known issues, your reports and their messages, and a composer for a new report.</summary>
internal sealed class SupportView : UserControl
{
    private readonly SupportClient client = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly ListBox reportList = new() { MinHeight = 120 };
    private readonly ListBox issueList = new() { MinHeight = 80 };
    private readonly Button moreReports = new() { Content = "Load More Reports" };
    private readonly Button moreIssues = new() { Content = "Load More Known Issues" };
    private readonly StackPanel detail = new();
    private readonly StackPanel composer = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Only the summary is a single line; the other three come from Multiline, and
    /// SetComposeConstrained switches their height between 72 and 40.
    /// </summary>
    private readonly TextBox summary = new(), whatHappened = Multiline(), expected = Multiline(), steps = Multiline();
    private readonly ComboBox category = new() { ItemsSource = new[] { "conversion", "plug-ins", "license", "other" }, SelectedIndex = 0 };
    private readonly ComboBox source = Formats(), target = Formats();
    private readonly ComboBox linkedIssue = new() { DisplayMemberPath = "DisplayText" };
    private readonly ListBox attachmentList = new() { DisplayMemberPath = "DisplayText", MinHeight = 40 };
    /// <summary>
    /// Maximum is 1 because the progress callback in SendAsync sets a fraction, Completed divided
    /// by Total.
    /// </summary>
    private readonly ProgressBar uploadProgress = new() { Height = 4, Maximum = 1, Visibility = Visibility.Collapsed };
    private readonly Button send = new() { Content = "Send Report", IsDefault = false };
    private readonly List<SupportReportDetail> reports = [];
    private readonly List<SupportKnownIssue> issues = [];
    private readonly List<SupportLocalAttachment> attachments = [];
    /// <summary>
    /// Conversion context from the draft that opened the composer, passed on with the report
    /// SendAsync creates; null when the composer opened with no draft.
    /// </summary>
    private SupportConversionContext? conversion;
    private string? reportsCursor, issuesCursor;

    /// <summary>
    /// Raised with the number of unread reports among those loaded, each time the report list is
    /// rebuilt.
    /// </summary>
    internal event Action<int>? UnreadCountChanged;

    internal SupportView()
    {
        var newReport = new Button { Content = "New Report" };
        newReport.Click += (_, _) => Compose(null);
        var refresh = new Button { Content = "Refresh", Margin = new Thickness(8, 2, 0, 2) };
        refresh.Click += async (_, _) => await RefreshAsync();
        moreReports.Click += async (_, _) => await LoadReportsAsync(reportsCursor);
        moreIssues.Click += async (_, _) => await LoadIssuesAsync(issuesCursor);
        reportList.SelectionChanged += async (_, _) =>
        {
            // Rebuilding the list clears its selection and raises this event with no item; the
            // pattern match skips that case, so only a real pick opens a report.
            if (reportList.SelectedItem is ListBoxItem { Tag: SupportReportDetail report }) await OpenAsync(report.PublicId);
        };
        // A cleared selection passes null, which ShowIssue ignores, so the right column stays as
        // it was.
        issueList.SelectionChanged += (_, _) => ShowIssue(issueList.SelectedItem is ListBoxItem { Tag: SupportKnownIssue issue } ? issue : null);

        var lists = new StackPanel { Width = 280, Margin = new Thickness(0, 0, 16, 0) };
        lists.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { newReport, refresh } });
        lists.Children.Add(status);
        lists.Children.Add(Heading("Your reports"));
        lists.Children.Add(reportList);
        lists.Children.Add(moreReports);
        lists.Children.Add(Heading("Known issues"));
        lists.Children.Add(issueList);
        lists.Children.Add(moreIssues);

        var addAttachment = new Button { Content = "Add Attachment…" };
        addAttachment.Click += async (_, _) => await AddAttachmentAsync();
        var removeAttachment = new Button { Content = "Remove", Margin = new Thickness(8, 2, 0, 2) };
        removeAttachment.Click += (_, _) =>
        {
            if (attachmentList.SelectedItem is SupportLocalAttachment selected) attachments.Remove(selected);
            RefreshAttachments();
        };
        var cancel = new Button { Content = "Cancel", Margin = new Thickness(8, 2, 0, 2) };
        cancel.Click += (_, _) => ShowComposer(false);
        send.Click += async (_, _) => await SendAsync();
        foreach (var (label, control) in new (string, FrameworkElement)[]
        {
            ("Summary", summary), ("Category", category), ("What happened", whatHappened), ("What you expected", expected),
            ("Steps to reproduce", steps), ("Source format", source), ("Target format", target), ("Related known issue", linkedIssue),
            ("Attachments", attachmentList)
        })
        {
            composer.Children.Add(Label(label));
            composer.Children.Add(control);
        }
        composer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { addAttachment, removeAttachment } });
        composer.Children.Add(uploadProgress);
        composer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { send, cancel } });

        var right = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { detail, composer } }
        };
        var grid = new Grid { Margin = new Thickness(20, 12, 20, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = lists });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Content = grid;
        // Loaded can fire again each time the page re-enters the window, so data is fetched only
        // while both lists are still empty.
        Loaded += async (_, _) => { if (reports.Count == 0 && issues.Count == 0) await RefreshAsync(); };
    }

    internal bool IsComposing => composer.Visibility == Visibility.Visible;

    /// <summary>
    /// Shrinks the three multiline boxes from 72 to 40 and the attachment list minimum from 40 to
    /// 24 when space is short.
    /// </summary>
    internal void SetComposeConstrained(bool constrained)
    {
        foreach (var box in new[] { whatHappened, expected, steps })
            box.Height = constrained ? 40 : 72;
        attachmentList.MinHeight = constrained ? 24 : 40;
    }

    internal void CloseTransientPopups()
    {
        foreach (var box in new[] { category, source, target, linkedIssue })
            box.IsDropDownOpen = false;
    }

    /// <summary>Opens the composer pre-filled from a failed conversion, with the engine's diagnostic log attached.</summary>
    internal async void ComposeConversionReport(SupportConversionContext? context, string sourceFormat, string targetFormat, string failureText)
    {
        // Compose empties the attachment list first, so this log becomes the only attachment; it
        // is added only when the context names a path that exists.
        Compose(SupportDraft.ForConversionFailure(context, sourceFormat, targetFormat, failureText));
        if (context?.DiagnosticLogPath is { } log && System.IO.File.Exists(log))
            await AttachAsync(log, "diagnosticLog");
    }

    private async Task RefreshAsync()
    {
        // Both lists are emptied because each load appends; the loads run in turn, each in its own
        // RunAsync, so a failed reports load still lets the issues load run.
        reports.Clear();
        issues.Clear();
        await LoadReportsAsync(null);
        await LoadIssuesAsync(null);
    }

    /// <summary>
    /// Appends the fetched page to the loaded reports, so a null cursor belongs only right after
    /// reports.Clear(), or the first page would be listed twice.
    /// </summary>
    private async Task LoadReportsAsync(string? cursor) => await RunAsync(async () =>
    {
        var page = await client.ReportsAsync(cursor, CancellationToken.None);
        reports.AddRange(page.Items);
        reportsCursor = page.NextCursor;
        RefreshReports();
    });

    private async Task LoadIssuesAsync(string? cursor) => await RunAsync(async () =>
    {
        var page = await client.KnownIssuesAsync(cursor, CancellationToken.None);
        issues.AddRange(page.Items);
        issuesCursor = page.NextCursor;
        issueList.Items.Clear();
        foreach (var issue in issues)
            issueList.Items.Add(new ListBoxItem { Content = $"{issue.Title}\n{issue.Status}", Tag = issue });
        linkedIssue.ItemsSource = issues.ToArray();
        moreIssues.Visibility = string.IsNullOrEmpty(issuesCursor) ? Visibility.Collapsed : Visibility.Visible;
    });

    private void RefreshReports()
    {
        reportList.Items.Clear();
        foreach (var report in reports)
            reportList.Items.Add(new ListBoxItem
            {
                Content = $"{(report.Unread ? "● " : "")}{report.Title ?? report.PublicId}\n{report.PublicId} · {report.LastActivityAt.LocalDateTime:g}",
                Tag = report,
                FontWeight = report.Unread ? FontWeights.SemiBold : FontWeights.Normal
            });
        moreReports.Visibility = string.IsNullOrEmpty(reportsCursor) ? Visibility.Collapsed : Visibility.Visible;
        UnreadCountChanged?.Invoke(reports.Count(report => report.Unread));
    }

    // Opening a report shows its messages and marks it read.
    private async Task OpenAsync(string publicId) => await RunAsync(async () =>
    {
        var report = await client.ReportAsync(publicId, CancellationToken.None);
        // If MarkReadAsync throws a SupportException, the cached entry stays unread and the report
        // is not shown.
        if (report.Unread)
        {
            await client.MarkReadAsync(publicId, CancellationToken.None);
            var index = reports.FindIndex(item => item.PublicId == publicId);
            // The record is replaced by a copy with Unread false; the index is -1 when the report
            // is not among the loaded pages.
            if (index >= 0) reports[index] = reports[index] with { Unread = false };
            RefreshReports();
        }
        ShowComposer(false);
        detail.Children.Clear();
        detail.Children.Add(Heading(report.Title ?? report.PublicId));
        detail.Children.Add(Label($"{report.PublicId} · {report.DirectionText} · {report.UserStatus} · {report.CreatedAt.LocalDateTime:g}"));
        if (report.BodyText is { Length: > 0 } body) detail.Children.Add(Text(body));
        foreach (var message in report.Messages)
        {
            detail.Children.Add(Label($"{message.Author} · {message.CreatedAt.LocalDateTime:g}"));
            detail.Children.Add(Text(message.Body));
        }
        var delete = new Button { Content = "Delete Report", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        // After the service deletes the report, it is dropped from the loaded list and the detail
        // is cleared; a failure leaves both unchanged and shows in the status line.
        delete.Click += async (_, _) => await RunAsync(async () =>
        {
            await client.DeleteAsync(publicId, CancellationToken.None);
            reports.RemoveAll(item => item.PublicId == publicId);
            detail.Children.Clear();
            RefreshReports();
            status.Text = "The report was deleted.";
        });
        detail.Children.Add(delete);
    });

    private void ShowIssue(SupportKnownIssue? issue)
    {
        if (issue is null) return;
        ShowComposer(false);
        detail.Children.Clear();
        detail.Children.Add(Heading(issue.Title));
        detail.Children.Add(Label($"{issue.BugPublicId} · {issue.Status}" + (issue.FixedBuild is { } build ? $" · fixed in build {build}" : "")));
        detail.Children.Add(Text(issue.Symptom));
        detail.Children.Add(Label("Workaround"));
        detail.Children.Add(Text(issue.Workaround));
        var report = new Button { Content = "Report This Issue", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        // Pre-fills the summary with the issue title, category conversion and this issue as the
        // related one, which Compose selects if it is among the loaded issues.
        report.Click += (_, _) => Compose(new SupportDraft(issue.Title, "", "", "", "conversion", "", "", issue.BugPublicId));
        detail.Children.Add(report);
    }

    private void Compose(SupportDraft? draft)
    {
        conversion = draft?.Conversion;
        summary.Text = draft?.Summary ?? "";
        whatHappened.Text = draft?.WhatHappened ?? "";
        expected.Text = draft?.Expected ?? "";
        steps.Text = draft?.Steps ?? "";
        category.SelectedItem = draft?.Category ?? "conversion";
        source.SelectedItem = draft?.Source ?? "";
        target.SelectedItem = draft?.Target ?? "";
        // Searches only the loaded issues; a linked id not found among them gives null, so no
        // issue is selected.
        linkedIssue.SelectedItem = issues.FirstOrDefault(issue => issue.BugPublicId == draft?.LinkedBugPublicId);
        attachments.Clear();
        RefreshAttachments();
        detail.Children.Clear();
        ShowComposer(true);
        status.Text = "";
    }

    private void ShowComposer(bool shown)
    {
        composer.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The progress bar is hidden on every switch; SendAsync shows it again only when there are
        // attachments.
        uploadProgress.Visibility = Visibility.Collapsed;
    }

    private async Task AddAttachmentAsync()
    {
        var dialog = new OpenFileDialog { Title = "Attach a file", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AttachAsync(dialog.FileName, "file");
    }

    private async Task AttachAsync(string path, string kind) => await RunAsync(async () =>
    {
        // The static factory turns the file on disk into an attachment of the given kind; a
        // SupportException leaves the list unchanged.
        attachments.Add(await SupportClient.AttachmentFromFileAsync(path, kind, CancellationToken.None));
        RefreshAttachments();
    });

    private void RefreshAttachments()
    {
        // A List<T> raises no change notices, so the source is cleared and set again to make the
        // list box show the current items.
        attachmentList.ItemsSource = null;
        attachmentList.ItemsSource = attachments;
    }

    private async Task SendAsync()
    {
        // Only summary and what happened are required; text made only of spaces counts as empty.
        if (summary.Text.Trim().Length == 0 || whatHappened.Text.Trim().Length == 0)
        {
            status.Text = "Add a summary and what happened.";
            return;
        }
        // Fields are trimmed; with nothing selected the category is sent as other, the formats as
        // empty strings, and no related bug id.
        var draft = new SupportDraft(summary.Text.Trim(), whatHappened.Text.Trim(), expected.Text.Trim(), steps.Text.Trim(),
            category.SelectedItem as string ?? "other", source.SelectedItem as string ?? "", target.SelectedItem as string ?? "",
            (linkedIssue.SelectedItem as SupportKnownIssue)?.BugPublicId, conversion);
        uploadProgress.Visibility = attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Progress created on the UI thread runs its callback there, so it can set controls
        // directly; for example, step 1 of 4 sets the bar to 0.25.
        var progress = new Progress<SupportUploadProgress>(step =>
        {
            uploadProgress.Value = step.Total > 0 ? step.Completed / (double)step.Total : 0;
            status.Text = $"Uploading {step.DisplayName}…";
        });
        await RunAsync(async () =>
        {
            var created = await client.CreateAsync(draft, attachments.ToArray(), progress, CancellationToken.None);
            ShowComposer(false);
            // Reloads from the first page so the new report appears, then opens it; OpenAsync's
            // own RunAsync clears the status, so the thank-you text is set last.
            reports.Clear();
            await LoadReportsAsync(null);
            await OpenAsync(created.PublicId);
            status.Text = $"Thank you. Your report is {created.PublicId}.";
        });
    }

    // Support failures show in the view; they never reach the app.
    private async Task RunAsync(Func<Task> action)
    {
        // Send is disabled during every service call, including loads, opens and deletes, not only
        // while sending.
        send.IsEnabled = false;
        try
        {
            status.Text = "";
            await action();
        }
        catch (SupportException error)
        {
            // Only a SupportException is caught and shown; any other exception reaches the caller
            // once the finally block enables Send again.
            status.Text = error.Message;
        }
        finally
        {
            send.IsEnabled = true;
        }
    }

    private static TextBox Multiline() => new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 72 };

    private static ComboBox Formats() => new() { ItemsSource = new[] { "", "ptx", "rpp", "cpr", "npr" }, SelectedIndex = 0 };

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap };

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap };
        // A resource reference, not a fixed brush, so the label takes SecondaryTextBrush from the
        // applied theme and follows later changes to that resource.
        label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return label;
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
