using Avalonia.Controls;
using Avalonia.Interactivity;

namespace JalveLia.Views
{
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Sets no DataContext, so every binding resolves against an inherited one.
        /// </summary>
        public AboutView()
        {
#pragma warning disable 612, 618
            this.InitializeComponent();
#pragma warning restore 612, 618
        }
    }
}
