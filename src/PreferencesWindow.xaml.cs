/*
 * Edits six media folder paths, audio and video for each of three targets. The constructor copies
 * the given preferences into the text boxes, and Save builds a new record from them, writes it to
 * the store, reloads it and closes the dialog with a true result.
 */
using System.Windows;

namespace Interchanger.Windows;

public partial class PreferencesWindow : Window
{
    internal PreferencesWindow(MediaFolderPreferences preferences)
    {
        // Set before the boxes are filled, so Preferences keeps the passed-in values if the window
        // closes without saving.
        Preferences = preferences;
        InitializeComponent();
        PtAudioBox.Text = preferences.PtAudio;
        PtVideoBox.Text = preferences.PtVideo;
        ReaperAudioBox.Text = preferences.ReaperAudio;
        ReaperVideoBox.Text = preferences.ReaperVideo;
        SteinbergAudioBox.Text = preferences.SteinbergAudio;
        SteinbergVideoBox.Text = preferences.SteinbergVideo;
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => WindowsThemeManager.ApplyNativeChrome(this);

    internal MediaFolderPreferences Preferences { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Preferences = new MediaFolderPreferences(
            PtAudioBox.Text, PtVideoBox.Text,
            ReaperAudioBox.Text, ReaperVideoBox.Text,
            SteinbergAudioBox.Text, SteinbergVideoBox.Text);
        MediaFolderPreferenceStore.Save(Preferences);
        // Reloading makes Preferences hold what the store returns rather than the raw box text.
        Preferences = MediaFolderPreferenceStore.Load();
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
