using Microsoft.UI.Xaml.Controls;

namespace CageSetup.WinUI.Controls;

/// <summary>
/// A page's own heading: a small eyebrow line (the step), the title and one lead sentence.
/// </summary>
public partial class PageHeader : UserControl
{
    public PageHeader()
    {
        InitializeComponent();
    }

    public string Eyebrow
    {
        get => EyebrowText.Text;
        set => EyebrowText.Text = value;
    }

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    public string Lead
    {
        get => LeadText.Text;
        set => LeadText.Text = value;
    }
}
