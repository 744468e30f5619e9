// Stand-in for the phone's isolated storage: a folder of the device (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Every store path goes through Full and resolves under the device folder's IsolatedStore
    /// directory, and streams, file operations and settings all sit on that folder. Settings are
    /// written there as JSON that pairs each value's type name with its serialized form.
    /// </summary>
    public class IsolatedStorageException : Exception
    {
        public IsolatedStorageException(string message) : base(message) { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, IsolatedStorageFile isf) : this(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.None, isf) { }
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, IsolatedStorageFile isf) : this(path, mode, access, FileShare.None, isf) { }
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, FileShare share, IsolatedStorageFile isf)
            : base((isf ?? IsolatedStorageFile.GetUserStoreForApplication()).Full(path), mode, access, share) { }
    }

    public sealed class IsolatedStorageFile : IDisposable
    {
        readonly string root;

        IsolatedStorageFile(string root) { this.root = root; }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(Microsoft.Phone.Device.PathOf("IsolatedStore"));
        }

        internal string Full(string path)
        {
            var full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/', '\\').Replace('\\', '/')));
            if (!full.StartsWith(root)) throw new IsolatedStorageException("Path outside the store: " + path);
            return full;
        }

        public bool FileExists(string path) { return File.Exists(Full(path)); }
        public bool DirectoryExists(string path) { return Directory.Exists(Full(path)); }
        public void CreateDirectory(string dir) { Directory.CreateDirectory(Full(dir)); }

        public void DeleteFile(string file)
        {
            if (!FileExists(file)) throw new IsolatedStorageException("No such file: " + file);
            File.Delete(Full(file));
        }

        public void MoveFile(string sourceFileName, string destinationFileName) { File.Move(Full(sourceFileName), Full(destinationFileName)); }
        public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite) { File.Copy(Full(sourceFileName), Full(destinationFileName), overwrite); }
        public void CopyFile(string sourceFileName, string destinationFileName) { CopyFile(sourceFileName, destinationFileName, false); }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode) { return new IsolatedStorageFileStream(path, mode, this); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access) { return new IsolatedStorageFileStream(path, mode, access, this); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share) { return new IsolatedStorageFileStream(path, mode, access, share, this); }

        public string[] GetFileNames() { return GetFileNames("*"); }
        public string[] GetFileNames(string searchPattern)
        {
            var dir = Path.GetDirectoryName(searchPattern) ?? "";
            var full = Full(dir);
            return Directory.Exists(full) ? Directory.GetFiles(full, Path.GetFileName(searchPattern)).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public string[] GetDirectoryNames() { return Directory.GetDirectories(root).Select(Path.GetFileName).ToArray(); }
        public string[] GetDirectoryNames(string searchPattern) { return Directory.GetDirectories(root, searchPattern).Select(Path.GetFileName).ToArray(); }
        public void Remove() { Directory.Delete(root, true); }
        public void Dispose() { }
    }

    /// <summary>The app's settings dictionary, kept in the store as JSON on Save.</summary>
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        static IsolatedStorageSettings application;
        static string device;

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                // A new device folder (another phone in the same process) has its own settings.
                if (application == null || device != Microsoft.Phone.Device.Folder)
                {
                    device = Microsoft.Phone.Device.Folder;
                    application = Load();
                }
                return application;
            }
        }

        static string File_ { get { return Path.Combine(Microsoft.Phone.Device.PathOf("IsolatedStore"), "__ApplicationSettings"); } }

        static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            if (!File.Exists(File_)) return settings;
            var stored = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(File_));
            foreach (var pair in stored)
            {
                var type = Type.GetType(pair.Value[0]);
                if (type != null) settings[pair.Key] = JsonSerializer.Deserialize(pair.Value[1], type);
            }
            return settings;
        }

        public bool Contains(string key) { return ContainsKey(key); }

        public void Save()
        {
            var stored = this.Where(p => p.Value != null).ToDictionary(p => p.Key, p => new[] { p.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(p.Value, p.Value.GetType()) });
            File.WriteAllText(File_, JsonSerializer.Serialize(stored));
        }
    }
}
