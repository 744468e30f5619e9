/*
 * Builds a multipart/form-data body from a dictionary of parameters and posts it with an
 * HttpWebRequest. PostMultiPartAsync first has BuildBody assemble the whole body in memory.
 * WriteValue writes one part per value: either a text part, or through WriteFile a file part from
 * isolated storage or from the media library, whose type ContentType picks from the extension. The
 * body is then written to the request stream in chunks, moving an optional progress bar on the UI
 * thread. The response is begun with the caller's callback and state even when writing failed.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework.Media;

namespace System.Net
{
    public static class HttpWebRequestExtensions
    {
        const int ChunkSize = 4096;

        /// <summary>
        /// Posts the parameters as multipart/form-data, then begins getting the response with the
        /// callback and state. A List&lt;string&gt; value becomes one field per item; a "file://path"
        /// value sends that isolated storage file and a "media://name" value the media library
        /// picture of that name; any other value is sent as text. The progress bar, if any,
        /// follows the bytes written.
        /// </summary>
        public static void PostMultiPartAsync(this HttpWebRequest request, Dictionary<string, object> parameters, AsyncCallback callback, object state, ProgressBar progressBar)
        {
            // Built from the clock's ticks in hex, so it changes from call to call. The same
            // boundary text must appear in the header and in every part.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            // The body is built first, so a missing file fails here, in the caller's thread.
            byte[] body = BuildBody(parameters, boundary);

            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            request.BeginGetRequestStream(asyncResult =>
            {
                try
                {
                    using (Stream stream = request.EndGetRequestStream(asyncResult))
                    {
                        // Each pass writes at most ChunkSize bytes. A 10000-byte body is written
                        // as 4096, 4096 and 1808 bytes, reporting 4096, 8192 and 10000 written.
                        for (int offset = 0; offset < body.Length; offset += ChunkSize)
                        {
                            int count = Math.Min(ChunkSize, body.Length - offset);
                            stream.Write(body, offset, count);
                            ReportProgress(progressBar, offset + count, body.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // The response reports the failure to the callback.
                }

                // Comes after the using block has closed the request stream, and runs whether or
                // not writing threw.
                request.BeginGetResponse(callback, state);
            }, null);
        }

        static byte[] BuildBody(Dictionary<string, object> parameters, string boundary)
        {
            using (var body = new MemoryStream())
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    // A sequence of strings such as a List<string> gives one part per item, all
                    // under the same name; a null item becomes an empty text part.
                    if (parameter.Value is IEnumerable<string> && !(parameter.Value is string))
                    {
                        foreach (string item in (IEnumerable<string>)parameter.Value)
                            WriteValue(body, boundary, parameter.Key, item);
                    }
                    else if (parameter.Value != null)
                    {
                        // A null value sends no part at all. Other values are converted with the
                        // invariant culture, so a double 1.5 goes out as "1.5" whatever the
                        // phone's culture.
                        WriteValue(body, boundary, parameter.Key, Convert.ToString(parameter.Value, Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // The closing delimiter ends with "--" after the boundary.
                WriteText(body, "--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }

        static void WriteValue(Stream body, string boundary, string name, string value)
        {
            if (value != null && value.StartsWith("file://"))
            {
                string path = value.Substring("file://".Length);
                using (Stream file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(path, FileMode.Open, FileAccess.Read))
                    WriteFile(body, boundary, name, Path.GetFileName(path), file);
            }
            else if (value != null && value.StartsWith("media://"))
            {
                string token = value.Substring("media://".Length);
                using (var library = new MediaLibrary())
                {
                    // Takes the first picture whose name equals the token exactly. If none
                    // matches, the exception leaves BuildBody, so it reaches the caller of
                    // PostMultiPartAsync.
                    Picture picture = library.Pictures.FirstOrDefault(p => p.Name == token);
                    if (picture == null)
                        throw new FileNotFoundException("No picture named " + token + " in the media library.");
                    using (Stream image = picture.GetImage())
                        WriteFile(body, boundary, name, token, image);
                }
            }
            else
            {
                WriteText(body, "--" + boundary + "\r\n"
                    + "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n"
                    + value + "\r\n");
            }
        }

        static void WriteFile(Stream body, string boundary, string name, string fileName, Stream content)
        {
            WriteText(body, "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\n"
                + "Content-Type: " + ContentType(fileName) + "\r\n\r\n");
            // The file's bytes are copied raw; only the headers and delimiters go through UTF-8.
            content.CopyTo(body);
            WriteText(body, "\r\n");
        }

        static void WriteText(Stream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Write(bytes, 0, bytes.Length);
        }

        static string ContentType(string fileName)
        {
            // The extension is lowercased, so ".JPG" gives image/jpeg. A name with no extension
            // gives an empty string and falls to application/octet-stream.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".mp4":
                    return "video/mp4";
                default:
                    return "application/octet-stream";
            }
        }

        static void ReportProgress(ProgressBar progressBar, int written, int total)
        {
            if (progressBar == null)
                return;

            // Called from the request stream callback, so the bar is updated through the
            // dispatcher. Maximum is set on every report because the total is known only here.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                progressBar.Maximum = total;
                progressBar.Value = written;
            });
        }
    }
}
