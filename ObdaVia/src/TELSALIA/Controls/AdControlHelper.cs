/*
 * Content control that places itself as the content of one chosen parent control. It is reached
 * through the lazily created Default instance, because the constructor is private. Moving it to
 * another parent empties the previous parent first.
 */
using System.Windows;
using System.Windows.Controls;


using System.Windows.Resources;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;

namespace TELSALIA.Controls
{
    /// <summary>
    /// Helper class to add an ad control on a ContentControl
    /// </summary>
    public class AdControlHelper : ContentControl
    {
        #region Properties

        ContentControl _parentControl;
        static AdControlHelper _default;

        public static AdControlHelper Default
        {
            get
            {
                // The instance is created on the first read of Default, and every later read
                // returns that same object.
                if (_default == null)
                    _default = new AdControlHelper();
                return _default;
            }
        }

        /// <summary>
        /// Parent control where the Ad control will be added
        /// </summary>
        public ContentControl ParentControl
        {
            set
            {
                // A UI element can be the content of only one parent, so the old parent's Content
                // is cleared before this control is handed to the new one.
                if (_parentControl != null) _parentControl.Content = null;
                _parentControl = value;
                _parentControl.Content = this;
            }

            get
            {
                return _parentControl;
            }
        }

        public bool AdMobEnable { get; set; }

        public bool AdBingEnable { get; set; }

        #endregion



        #region Constructor
        /// <summary>
        /// Private so that Default is the way to obtain this control.
        /// </summary>
        private AdControlHelper()
            : base()
        {

        }
        #endregion
    }
}
