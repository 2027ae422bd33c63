/*
 * Edits the stored NAS username and password through a credential store. Settings load once the
 * window is shown, the saved password is never put back in the box, and Save hands the trimmed
 * username and the typed password to the store.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore;

public partial class RestoreNasAccessWindow : Window
{
    private readonly NasAccessCredentialStore _store = new();

    public RestoreNasAccessWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _store.Load();
        // A fixed default username is shown when the store returns nothing or a blank name.
        UsernameBox.Text = string.IsNullOrWhiteSpace(settings?.Username) ? "nasuser" : settings!.Username;
        PasswordBox.Password = "";
        PasswordStatusText.Text = _store.IsPasswordConfigured() ? "configured" : "not configured";
        RefreshPasswordPlaceholder();
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        RefreshPasswordPlaceholder();
    }

    private void RefreshPasswordPlaceholder()
    {
        // The hint overlays the box and is shown only while the box is empty.
        PasswordPlaceholderText.Visibility = string.IsNullOrEmpty(PasswordBox.Password)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _store.SaveUsernameAndOptionalPassword(UsernameBox.Text.Trim(), PasswordBox.Password);
            // Reports success to a ShowDialog caller; on failure, the window stays open after the
            // warning.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to save NAS access settings: " + ex.Message, "NAS Access", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter saves, whichever control has focus.
        SaveButton_Click(sender, e);
        e.Handled = true;
    }
}
