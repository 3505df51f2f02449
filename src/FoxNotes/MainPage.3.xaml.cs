using Microsoft.Maui.Controls;

namespace FoxNotes;

public partial class MainPage : ContentPage
{
}
