/*
 * Sets localized text on the dialog's labels, placeholders and buttons, and picks a random
 * starting emoji. It reports the outcome through OnComplete: a CreateProjectArgs built from
 * normalized inputs on create, or null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Norrebex.UI.Views;

/// <summary>
/// Inline dialog for configuring and creating a new project.
/// </summary>
internal sealed partial class AddProjectDialog : UserControl
{
    /// <summary>
    /// Receives CreateProjectArgs on create or null on cancel; when unset, both handlers do
    /// nothing.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    internal AddProjectDialog()
    {
        InitializeComponent();
        DialogTitle.Text = Language.CreateNewProject;
        EmojiLabel.Text = Language.LabelEmoji;
        NameLabel.Text = Language.LabelName;
        DescLabel.Text = Language.LabelDesc;
        NameBox.PlaceholderText = Language.ProjectNamePlaceholder;
        DescBox.PlaceholderText = Language.ProjectDescPlaceholder;
        CancelBtn.Content = Language.BtnCancel;
        CreateBtn.Content = Language.BtnCreate;

        // Next's upper bound is exclusive, so the index always falls within the array.
        EmojiBox.Text = ProjectEmojis[Random.Shared.Next(ProjectEmojis.Length)];

        // Focus waits until the control is attached to the visual tree, and the caret goes after
        // any existing name text.
        AttachedToVisualTree += (_, _) => InputFocus.Focus(NameBox, InputCaret.End);
    }

    private static readonly string[] ProjectEmojis = {
        "🚀", "📦", "⚡", "🔥", "💡", "⚙️", "🎯", "✨", "🛠️", "🔧",
        "💻", "📱", "🌟", "🏆", "🎨", "🎬", "📊", "📈", "🗂️", "💼",
        "🌱", "🌊", "🔮", "💎", "🎁", "🔑", "🧩", "🧭", "⚖️", "🏗️",
        "🏭", "🌐", "📡", "🎪", "🎭", "🎮", "🎲", "🔬", "🧬", "⚗️",
        "🌿", "☀️", "🌙", "⛰️", "🏔️", "🌋", "📋", "🏷️",
    };

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        var name = DialogInputLogic.NormalizeRequiredText(NameBox.Text);
        // A null name returns without invoking OnComplete, so creation requires a usable name.
        if (name is null) return;

        var emoji = DialogInputLogic.NormalizeEmoji(EmojiBox.Text, fallback: "📦");
        var desc = DialogInputLogic.NormalizeOptionalText(DescBox.Text);
        OnComplete?.Invoke(new ViewModels.CreateProjectArgs(emoji, name, desc));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
