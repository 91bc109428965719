/*
 * A WPF window that shows this computer's license state and lets the user activate with a key or
 * deactivate, with the licensing work done by NativeLicenseBridge. It keeps its own copy of the
 * state and masked key. Each click handler locks the controls through SetBusy, awaits the bridge,
 * and stores the returned state. It then rebuilds visibility and enablement in RefreshPresentation
 * and raises LicenseChanged. DetachForEmbedding lets another host reuse the content tree instead
 * of showing this window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Interchanger.Windows;

public partial class LicenseWindow : Window
{
    private NativeLicenseState state;
    private string? maskedKey;
    private bool busy;

    internal event Action? LicenseChanged;

    /// <summary>
    /// Hides the close button, takes the content out of the window so another parent can host it,
    /// then closes the now-empty window and returns that content.
    /// </summary>
    internal FrameworkElement DetachForEmbedding()
    {
        CloseLicenseButton.Visibility = Visibility.Collapsed;
        var content = (FrameworkElement?)Content!;
        Content = null;
        Close();
        return content;
    }

    internal LicenseWindow(NativeLicenseState state)
    {
        this.state = state;
        // The masked key is fetched only for a Paid state; otherwise it stays null and
        // RefreshPresentation shows empty text.
        maskedKey = state == NativeLicenseState.Paid ? NativeLicenseBridge.CurrentState().MaskedKey : null;
        InitializeComponent();
        RefreshPresentation();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) =>
        WindowsThemeManager.ApplyNativeChrome(this);

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Activating…", "SecondaryTextBrush");
        var result = await NativeLicenseBridge.ActivateAsync(KeyBox.Text);
        // The returned state replaces the stored one even when activation fails, so the view
        // always follows the bridge's answer.
        state = result.State;
        maskedKey = result.MaskedKey;
        if (state == NativeLicenseState.Paid)
        {
            // Link Guest-era job history to the account now that the machine
            // holds a paid license. Failures are ignored.
            try
            {
                await new Support.SupportClient(null, null, null, null).LinkGuestHistoryIfPaidAsync(System.Threading.CancellationToken.None);
            }
            catch (Support.SupportException)
            {
            }
        }
        // The key box is cleared whatever the outcome.
        KeyBox.Clear();
        SetBusy(false,
            result.Message ?? (state == NativeLicenseState.Paid
                ? "Interchanger is activated on this computer."
                : "Activation was not completed."),
            state == NativeLicenseState.Paid ? "SuccessBrush" : "ErrorBrush");
        RefreshPresentation();
        LicenseChanged?.Invoke();
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Deactivating…", "SecondaryTextBrush");
        var result = await NativeLicenseBridge.DeactivateAsync();
        state = result.State;
        // The masked key is dropped whatever the result. The message uses the success brush only
        // when the state is now Trial and the service was reachable.
        maskedKey = null;
        SetBusy(false,
            result.Message ?? "Interchanger is now running in Trial.",
            state == NativeLicenseState.Trial && !result.ServiceUnavailable ? "SuccessBrush" : "ErrorBrush");
        RefreshPresentation();
        LicenseChanged?.Invoke();
    }

    private void SetBusy(bool busy, string message, string messageBrush)
    {
        // The busy flag is stored before UpdateActivateAvailability reads it, so the Activate
        // button is disabled for the whole await.
        this.busy = busy;
        UpdateActivateAvailability();
        DeactivateButton.IsEnabled = !busy && state == NativeLicenseState.Paid;
        KeyBox.IsEnabled = !busy;
        MessageText.Text = message;
        MessageText.SetResourceReference(ForegroundProperty, messageBrush);
    }

    private void RefreshPresentation()
    {
        var paid = state == NativeLicenseState.Paid;
        LicenseHeading.Text = paid ? "License Active" : "Activate License";
        LicensedStatusPanel.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        MaskedKeyText.Text = paid ? maskedKey ?? string.Empty : string.Empty;
        // The handlers set MessageText before calling this method, so a non-empty message stays
        // visible unless the state is Paid.
        MessageText.Visibility = paid || string.IsNullOrEmpty(MessageText.Text) ? Visibility.Collapsed : Visibility.Visible;

        KeyBox.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        ActivateButton.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        PurchaseSeparator.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        BuyWebsiteButton.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        DeactivateButton.IsEnabled = paid && !busy;
        // A Locked state blocks key entry; UpdateActivateAvailability also keeps Activate disabled
        // then.
        KeyBox.IsEnabled = state != NativeLicenseState.Locked && !busy;
        UpdateActivateAvailability();
        UpdateKeyHint();
    }

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateActivateAvailability();
        UpdateKeyHint();
    }

    private void UpdateActivateAvailability()
    {
        // Named elements may still be null if TextChanged fires while InitializeComponent is
        // running, so this returns early instead of throwing.
        if (ActivateButton == null || KeyBox == null)
        {
            return;
        }

        ActivateButton.IsEnabled = !busy
                                   && state != NativeLicenseState.Locked
                                   && !string.IsNullOrWhiteSpace(KeyBox.Text);
    }

    private void UpdateKeyHint()
    {
        if (KeyHintText == null || KeyBox == null)
        {
            return;
        }

        // The hint appears only when the license is not Paid and nothing has been typed yet.
        KeyHintText.Visibility = state != NativeLicenseState.Paid &&
                                 string.IsNullOrEmpty(KeyBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void BuyWebsite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the operating system open the address in the default browser.
        Process.Start(new ProcessStartInfo("https://purchase.example") { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
