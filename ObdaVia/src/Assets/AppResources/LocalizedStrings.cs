using System.Resources;

namespace ObdaVia.Assets.AppResources
{
    /// <summary>
    /// This class is used to bind the localized strings in the declarative XAML.
    /// It indirectly retieves the strings from the AppResources.
    /// </summary>
    public class LocalizedStrings
    {
        /// <summary>
        /// This constructor initializes a new <see cref="LocalizedStrings"/> instance.
        /// </summary>
        public LocalizedStrings()
        {
        }

        /// <summary>
        /// This property returns the LocalizedResources object.
        /// </summary>
        public AppResources LocalizedResources
        {
            // One AppResources instance is shared by every LocalizedStrings, so each XAML binding
            // resolves the same strongly typed resource properties.
            get
            {
                return localizedResources;
            }
        }

        /// <summary>
        /// Static so that all LocalizedStrings instances declared in XAML reuse one AppResources
        /// object instead of creating one each.
        /// </summary>
        private static AppResources localizedResources = new AppResources();
    }
}
