/*
 * Pairs a service id with the full request URL that the configuration loader builds for it.
 */
using GalaSoft.MvvmLight;
using TELSALIA.Utilities;
using Newtonsoft.Json;
using System.Windows;

namespace ObdaVia.Model
{
    /// <summary>
    /// Plain id/value pair.
    /// </summary>
    public class Service
    {
        public string Id { get; set; }
        /// <summary>
        /// The configured base URL followed by the service's own path.
        /// </summary>
        public string Value { get; set; }
    }
}
