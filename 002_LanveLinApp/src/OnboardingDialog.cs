/*
 * Builds a modal first-run window in WPF code with no markup: a header, a scrolling list of
 * numbered step cards and a row of action buttons. The constructor reads the workspace flag, model
 * readiness and saved profile once. The two flags decide which cards and buttons appear. The
 * caller shows the dialog, then reads RequestedModelSetup, ProfileDisplayName and
 * ProfileAvatarMonogram to learn which button was pressed and what was typed. Every card comes
 * from StepShell, and the profile card reaches back into that card's layout to add its text boxes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanveLin.Core;

namespace LanveLin.App;

// First-run/setup dialog.
public sealed class OnboardingDialog : Window
{
    /// <summary>
    /// Both boxes are created in the constructor and placed inside the first card. The profile
    /// properties below read their Text live, so they return whatever is in the boxes at the moment
    /// of reading.
    /// </summary>
    private readonly TextBox _displayName;
    private readonly TextBox _avatar;

    /// <summary>
    /// Only the setup button sets this to true, and that button exists only when no chat model is
    /// ready. It stays false if the window is closed any other way, such as the title-bar close
    /// button, which also leaves DialogResult unset.
    /// </summary>
    public bool RequestedModelSetup { get; private set; }
    /// <summary>
    /// These return the box text exactly as typed. Nothing here trims it or checks for blank, so
    /// the caller receives an empty name or monogram unchanged.
    /// </summary>
    public string ProfileDisplayName => _displayName.Text;
    public string ProfileAvatarMonogram => _avatar.Text;

    public OnboardingDialog(
        DetectedHardwareFacts hardware,
        bool hasPreservedWorkspace,
        bool chatModelReady,
        LocalProfileState profile)
    {
        // profile is read below to fill the text boxes, so it is checked before any window state
        // is set.
        ArgumentNullException.ThrowIfNull(profile);

        Title = "Welcome to SYRINEX-AI";
        Width = 720;
        Height = 650;
        MinWidth = 620;
        MinHeight = 570;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = new SolidColorBrush(Color.FromRgb(4, 17, 31));
        Foreground = new SolidColorBrush(Color.FromRgb(234, 247, 255));

        // The header and action rows size to their content, and the middle row takes the remaining
        // height, so only the step list scrolls when the window is small.
        var root = new Grid { Margin = new Thickness(28) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "SYRINEX-AI",
            FontSize = 34,
            FontWeight = FontWeights.Bold
        });
        header.Children.Add(new TextBlock
        {
            Text = "PRIVATE FIRST • LOCAL AI • CONNECT BY CHOICE",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(118, 221, 255)),
            Margin = new Thickness(0, 5, 0, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = "Set a local profile, confirm local AI readiness and start in LOCAL ONLY mode. Connections are optional and can be configured later.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 18),
            Foreground = new SolidColorBrush(Color.FromRgb(156, 197, 221))
        });
        root.Children.Add(header);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 1);
        var list = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        scroll.Content = list;

        // Local identity editor.
        var profileStep = StepShell(
            "01", "LOCAL PROFILE",
            "Stored only in SYRINEX local state. No cloud account, phone or email is required.",
            ready: true);
        // This relies on the card StepShell builds: its Child is a Grid whose child at index 1 is
        // the title/detail StackPanel. Reordering the children in StepShell would make these casts
        // throw InvalidCastException.
        var profileStack = (StackPanel)((Grid)profileStep.Child).Children[1];
        // MaxLength caps typing at 80 characters here and 4 for the initials. Text taken from the
        // saved profile is placed as is.
        _displayName = new TextBox
        {
            Text = profile.DisplayName,
            MaxLength = 80,
            Margin = new Thickness(0, 8, 0, 3)
        };
        _avatar = new TextBox
        {
            Text = profile.AvatarMonogram,
            MaxLength = 4,
            Margin = new Thickness(0, 3, 0, 0)
        };
        profileStack.Children.Add(new TextBlock
        {
            Text = "Display name",
            Margin = new Thickness(0, 5, 0, 2),
            Foreground = new SolidColorBrush(Color.FromRgb(156, 197, 221))
        });
        profileStack.Children.Add(_displayName);
        profileStack.Children.Add(new TextBlock
        {
            Text = "Avatar initials",
            Margin = new Thickness(0, 5, 0, 2),
            Foreground = new SolidColorBrush(Color.FromRgb(156, 197, 221))
        });
        profileStack.Children.Add(_avatar);
        list.Children.Add(profileStep);
        // This is the only card whose badge can read SETUP. With chatModelReady false, the badge
        // turns orange and the text says a verified model is required first.
        list.Children.Add(Step("02", "LOCAL AI",
            chatModelReady ? "Verified Qwen local chat model is ready" : "A verified local chat model is required before conversation can start",
            chatModelReady));
        list.Children.Add(Step("03", "PRIVACY",
            "LOCAL ONLY is the startup mode. Connected extensions are disabled in the current Class One deployment profile.",
            ready: true));
        list.Children.Add(Step("04", "OPTIONAL CONNECTIONS",
            "Skip now. Intelligence/work/data/tool connections remain separate and can be configured later in Settings > Connections.",
            ready: true));
        // Card 05 appears only when a preserved workspace was detected, so the list holds four or
        // five cards.
        if (hasPreservedWorkspace)
        {
            list.Children.Add(Step("05", "PRESERVED WORKSPACE",
                "Local project/Knowledge state was detected and remains governed by the reconciliation flow.",
                ready: true));
        }
        root.Children.Add(scroll);

        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(actions, 2);
        // With no ready model, "SET UP LOCAL AI" is the primary button and the other button reads
        // "CONTINUE"; with a ready model only "START SYRINEX" is shown.
        if (!chatModelReady)
        {
            var setup = ActionButton("SET UP LOCAL AI", primary: true);
            // WPF allows setting DialogResult only on a window shown with ShowDialog, so the
            // caller must show this dialog modally. A true result together with
            // RequestedModelSetup true marks a request for model setup.
            setup.Click += (_, _) =>
            {
                RequestedModelSetup = true;
                DialogResult = true;
                Close();
            };
            actions.Children.Add(setup);
        }

        // Pressing this always yields DialogResult true with RequestedModelSetup false, whether or
        // not a model is ready.
        var continueButton = ActionButton(chatModelReady ? "START SYRINEX" : "CONTINUE", primary: false);
        continueButton.Click += (_, _) =>
        {
            RequestedModelSetup = false;
            DialogResult = true;
            Close();
        };
        actions.Children.Add(continueButton);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// Step only forwards to StepShell. The profile card calls StepShell directly but gets an
    /// identical card.
    /// </summary>
    private static Border Step(string index, string title, string detail, bool ready)
        => StepShell(index, title, detail, ready);

    /// <summary>
    /// Each card has three columns: 54 pixels for the index number, a star column for title and
    /// detail that takes the leftover width, and an auto column for the badge. The constructor
    /// depends on the child order of index, text stack, badge.
    /// </summary>
    private static Border StepShell(string index, string title, string detail, bool ready)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(10, 33, 52)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(40, 81, 106)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = index,
            FontFamily = new FontFamily("Consolas"),
            Foreground = new SolidColorBrush(Color.FromRgb(118, 221, 255)),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        });

        var textStack = new StackPanel();
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold
        });
        textStack.Children.Add(new TextBlock
        {
            Text = detail,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 197, 221))
        });
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        // ready picks both label and colour: READY in green or SETUP in orange.
        var badge = new TextBlock
        {
            Text = ready ? "READY" : "SETUP",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ready
                ? new SolidColorBrush(Color.FromRgb(72, 203, 154))
                : new SolidColorBrush(Color.FromRgb(245, 154, 50)),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 2, 0, 0)
        };
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// primary only switches the background to the brighter blue. The left margin of 8 spaces
    /// buttons apart inside the right-aligned WrapPanel, which moves them to a new line when the
    /// window is too narrow.
    /// </summary>
    private static Button ActionButton(string text, bool primary)
    {
        return new Button
        {
            Content = text,
            Padding = new Thickness(18, 10, 18, 10),
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 130,
            Background = new SolidColorBrush(primary
                ? Color.FromRgb(20, 116, 200)
                : Color.FromRgb(49, 91, 120)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
    }
}
