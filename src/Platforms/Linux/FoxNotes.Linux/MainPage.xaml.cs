using FoxNotes.Services;
using FoxNotes.Views;
using Microsoft.Maui.Controls;

namespace FoxNotes;

[XamlFilePath("MainPage.xaml")]
public partial class MainPage : ContentPage
{
}
