// Stand-in for the phone itself: the device folder (isolated storage, media library, device id) and
// what the OS shows over the app (message box, photo chooser, mail, store page, vibration).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Phone")]
[assembly: InternalsVisibleTo("ObdaVia.Tests")]

namespace Microsoft.Phone
{
    internal static class Device
    {
        static string folder;

        /// <summary>The device's folder; PHONE_DEVICE names it, else ./device.</summary>
        internal static string Folder
        {
            get
            {
                if (folder == null) Folder = Environment.GetEnvironmentVariable("PHONE_DEVICE") ?? "device";
                return folder;
            }
            set
            {
                folder = Path.GetFullPath(value);
                Directory.CreateDirectory(folder);
            }
        }

        internal static string PathOf(string part)
        {
            var path = Path.Combine(Folder, part);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>False for a phone started without a push service: no channel can be made.</summary>
        internal static bool PushAvailable = true;

        internal static readonly object Gate = new object();

        /// <summary>The message box the OS shows, until the user answers it.</summary>
        internal static Microsoft.Xna.Framework.GamerServices.MessageBoxRequest MessageBox;

        /// <summary>The photo chooser the OS shows, until the user picks a file or cancels.</summary>
        internal static Microsoft.Phone.Tasks.PhotoChooserTask PhotoChooser;

        /// <summary>OS screens shown since the user last looked: mails, store pages, vibrations.</summary>
        internal static readonly List<string> Shown = new List<string>();

        internal static void Show(string text)
        {
            lock (Gate) Shown.Add(text);
        }
    }
}
