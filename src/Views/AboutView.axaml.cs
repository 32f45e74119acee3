/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace JalveLia.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
