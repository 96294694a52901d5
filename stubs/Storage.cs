// Stand-in for XNA's Xbox-only Microsoft.Xna.Framework.Storage, which MonoGame lacks.
// The device is a save folder on disk: FLAP_SAVE_DIR when set, else "Flap" under the user's
// local application data. A container is a subfolder of it; its files are real files.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private readonly string _folder;

        private StorageDevice(string folder)
        {
            _folder = folder;
        }

        // There is no selector to show: the device is chosen at once and the callback runs now.
        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            string folder = Environment.GetEnvironmentVariable("FLAP_SAVE_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flap");
            }
            return Complete(new StorageDevice(folder), callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((CompletedResult)result).Value;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            string folder = Path.Combine(_folder, displayName);
            Directory.CreateDirectory(folder);
            return Complete(new StorageContainer(folder), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((CompletedResult)result).Value;
        }

        private static IAsyncResult Complete(object value, AsyncCallback callback, object state)
        {
            CompletedResult result = new CompletedResult(value, state);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        private class CompletedResult : IAsyncResult
        {
            public readonly object Value;

            public CompletedResult(object value, object state)
            {
                Value = value;
                AsyncState = state;
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    public class StorageContainer : IDisposable
    {
        private readonly string _folder;

        internal StorageContainer(string folder)
        {
            _folder = folder;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(_folder, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(_folder, file), mode);
        }

        /// <summary>
        /// Dispose does nothing in this stub, and the container stays usable afterwards. Files are
        /// written only when their own streams close. XNA's Dispose commits the container, and
        /// later calls on a disposed container throw.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
