/*
 * A plain data holder for one discussion: seven public auto-properties, all freely settable, and
 * an empty parameterless constructor, so instances can be built with object initializers. It has
 * no logic, defaults or validation of its own.
 */
#region using

using System.Windows.Resources;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Windows;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using GalaSoft.MvvmLight.Command;
using Microsoft.Phone.Controls;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ObdaVia.ViewModel;
using Microsoft.Phone.Shell;
#endregion

namespace ObdaVia.Model {
    public class Discussion {

		public string Id { get; set; }

		public int ToSeen { get; set; }

		public string Title { get; set; }

		public string Message { get; set; }

		public long FileTime { get; set; }

		public string FileName { get; set; }

		public string Recipients { get; set; }

        public Discussion() {
		}

	}
}
