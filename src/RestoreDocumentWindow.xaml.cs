/*
 * Provides a reusable read-only window that shows a titled FlowDocument with a Close button and an
 * optional second button, and builds the help and terms documents shown in it. ShowHelp opens the
 * help window modally, and its second button opens the terms as a further modal window owned by
 * the help window. Both documents start from CreateDocument's shared styling. They are filled
 * through small helpers that add headings, plain paragraphs and paragraphs with a red Important
 * prefix.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravonix.AdminBackup.Restore;

public partial class RestoreDocumentWindow : Window
{
    /// <summary>
    /// Null when no second action is given; a click on the second button then does nothing.
    /// </summary>
    private readonly Action? _secondaryAction;

    public RestoreDocumentWindow(string title, FlowDocument document, string? secondaryText = null, Action? secondaryAction = null)
    {
        InitializeComponent();
        Title = title;
        HeaderTitleText.Text = title;
        DocumentViewer.Document = document;
        _secondaryAction = secondaryAction;
        SecondaryButton.Content = secondaryText ?? "";
        // The button is collapsed when the text is null or blank, even if an action was passed.
        SecondaryButton.Visibility = string.IsNullOrWhiteSpace(secondaryText) ? Visibility.Collapsed : Visibility.Visible;
        SecondaryButton.Click += (_, _) => _secondaryAction?.Invoke();
        CloseButton.Click += (_, _) => Close();
        // Preview events tunnel from the window first, so Enter closes the window whichever child
        // has focus, including the second button; setting Handled keeps the key from reaching that
        // child.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        };
    }
}

public static class RestoreHelpService
{
    public static void ShowHelp(Window owner)
    {
        // Declared before construction so the lambda can capture the variable; by the time the
        // button can be clicked, it holds the window, which then becomes the owner of the terms
        // window.
        RestoreDocumentWindow? helpWindow = null;
        helpWindow = new RestoreDocumentWindow(
            "IAB Restore Help",
            CreateHelpDocument(),
            "Terms of Use",
            () => ShowTerms(helpWindow))
        {
            Owner = owner
        };

        // Blocks until the help window closes; the terms dialog opened from it is centred on, and
        // modal to, the help window.
        helpWindow.ShowDialog();
    }

    private static void ShowTerms(Window owner)
    {
        new RestoreDocumentWindow("Terms of Use", CreateTermsDocument())
        {
            // The nested initializer changes the Content of the button that InitializeComponent
            // built, so the terms window shows OK instead of Close; with no second text, its other
            // button stays collapsed.
            Owner = owner,
            CloseButton = { Content = "OK" }
        }.ShowDialog();
    }

    /// <summary>
    /// Builds a new document on every call, since a WPF FlowDocument can be hosted by only one
    /// viewer at a time.
    /// </summary>
    private static FlowDocument CreateHelpDocument()
    {
        var doc = CreateDocument();
        AddHeading(doc, "RESTORE");
        AddParagraph(doc, "IAB Restore reads manifest.json in the selected backup folder and lists every restorable archive and special backup it finds.");
        AddParagraph(doc, "For a scheduled Differential set, start IAR.exe from the week folder. Restore point lets you select the Full backup or a completed Differential point; IAB restores Full first and then applies the selected Differential changes.");
        AddImportantParagraph(doc, "Select only the items you want to restore. Existing files may be overwritten at the selected destination.");
        AddHeading(doc, "LOCAL RESTORE CACHE");
        AddParagraph(doc, "When Local restore is enabled, IAB copies the needed archive files to the selected local cache before extracting them. This can make restore more reliable from a network share, but it needs free local disk space.");
        AddParagraph(doc, "When Local restore is disabled, IAB restores directly from the backup source and does not reserve local cache space.");
        AddHeading(doc, "RESTORE ITEMS");
        AddParagraph(doc, "The number in parentheses beside Restore items shows how many items are selected. Size shows the backup size recorded in the manifest. The status column is updated while restore runs.");
        AddParagraph(doc, "Double-click an item to change its destination. This is useful when restoring on another computer or under another Windows user.");
        AddHeading(doc, "WARNINGS AND LOGS");
        AddParagraph(doc, "Restore continues past individual unreadable files when possible. If warnings occur, the status line becomes a clickable link to the restore log.");
        return doc;
    }

    private static FlowDocument CreateTermsDocument()
    {
        var doc = CreateDocument();
        AddHeading(doc, "SOFTWARE LICENSE AND DISCLAIMER");
        AddParagraph(doc, "1. Ownership and Grant of License");
        AddParagraph(doc, "Bravonix Admin Backup Restore (IAB Restore) is developed and owned by Bravonix Computer Solutions LTD. It is provided for restore support for authorized Bravonix clients and internal Bravonix administration.");
        AddParagraph(doc, "2. Restore Responsibility");
        AddImportantParagraph(doc, "IAB Restore automates restore workflows, but it does not guarantee that every backup is complete, restorable, or suitable for every recovery scenario. Restores must be verified by the user or administrator.");
        AddParagraph(doc, "3. Data and Privacy");
        AddParagraph(doc, "Restore data may contain personal, business, credential-adjacent, or otherwise sensitive information. The user or administrator is responsible for choosing secure destinations and protecting restored files.");
        AddParagraph(doc, "4. External Tools");
        AddParagraph(doc, "Some restore flows may depend on Windows, .NET, Acronis True Image, Hyper-V, Outlook data files, network storage, or other local system components. IAB Restore cannot control failures, permissions, locks, or limits in those external systems.");
        AddParagraph(doc, "5. Disclaimer of Warranties");
        AddImportantParagraph(doc, "The software is provided AS IS and AS AVAILABLE, without warranties of any kind, express or implied.");
        AddParagraph(doc, "6. Limitation of Liability");
        AddParagraph(doc, "Bravonix Computer Solutions LTD, its directors, officers, employees, or agents are not liable for direct, indirect, incidental, consequential, special, or punitive damages, including data loss, failed restore, downtime, or business interruption.");
        AddParagraph(doc, "7. Acceptance");
        AddParagraph(doc, "By using IAB Restore, you acknowledge that you have read and accepted these terms. If you do not agree, do not use the software.");
        return doc;
    }

    /// <summary>
    /// Every paragraph and run inherits the font, size, colour and line height set here unless a
    /// run overrides them.
    /// </summary>
    private static FlowDocument CreateDocument()
    {
        return new FlowDocument
        {
            PagePadding = new Thickness(18),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13.5,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 34, 58)),
            LineHeight = 20
        };
    }

    /// <summary>
    /// The heading run overrides the inherited colour and adds bold and underline; the paragraph
    /// gets 8 units above and below, since Thickness takes left, top, right and bottom.
    /// </summary>
    private static void AddHeading(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text)
        {
            Foreground = new SolidColorBrush(Color.FromRgb(8, 33, 63)),
            FontWeight = FontWeights.Bold,
            TextDecorations = System.Windows.TextDecorations.Underline
        })
        {
            Margin = new Thickness(0, 8, 0, 8)
        });
    }

    /// <summary>
    /// Only a bottom margin is set, so consecutive paragraphs are separated by 8 units.
    /// </summary>
    private static void AddParagraph(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 0, 0, 8)
        });
    }

    private static void AddImportantParagraph(FlowDocument document, string text)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The red bold prefix and the plain text are two runs in one paragraph, so they flow on
        // the same line.
        paragraph.Inlines.Add(new Run("Important: ")
        {
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            FontWeight = FontWeights.Bold,
            TextDecorations = System.Windows.TextDecorations.Underline
        });
        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);
    }
}
