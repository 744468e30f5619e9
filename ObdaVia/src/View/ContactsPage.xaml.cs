/*
 * Contacts screen; its constructor only loads the XAML and sets LayoutRoot as the AnimationContext
 * for page animations.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ObdaVia.Assets.AppResources;
using GalaSoft.MvvmLight.Messaging;
using TELSALIA.Utilities;
using Clarity.Phone.Controls.Animations;

namespace ObdaVia.View
{
    public partial class ContactsPage : ObdaViaPage
    {
        public ContactsPage()
        {
            InitializeComponent();
            AnimationContext = LayoutRoot;
        }
    }
}
