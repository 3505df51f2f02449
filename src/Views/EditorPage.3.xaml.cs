using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls;

namespace FoxNotes.Views;

public partial class EditorPage : ContentPage
{
    [StructLayout(LayoutKind.Auto)]
    private struct ImagePickerLookup
    {
        public Dictionary<string, ImagePickerItem> itemsByName;
    }
}
