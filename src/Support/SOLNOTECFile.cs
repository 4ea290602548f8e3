using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Files by folder and name, as the licence and debug code names them.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The names of the files in folder that fit pattern; none when the folder is missing.
        /// </summary>
        public static List<string> List(string folder, string pattern)
        {
            List<string> result = new List<string>();
            if (!Directory.Exists(folder))
                return result;
            foreach (string path in Directory.GetFiles(folder, pattern))
                result.Add(Path.GetFileName(path));
            return result;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes a temporary file beside the target and moves it into place, so a reader never
        /// sees half a file.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string content)
        {
            EnsureDirectory(folder);
            string temporary = Path.Combine(folder, "." + name + ".tmp");
            File.WriteAllText(temporary, content);
            File.Move(temporary, Path.Combine(folder, name), true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }

    /// <summary>
    /// A flag that is set while a file exists; the file is watched and each change raised.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public const int cWatchMilliseconds = 500;

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string folder;
        private readonly string name;
        private Timer watch;

        public bool isSet { get; private set; }

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public void Start()
        {
            check(null);
            watch = new Timer(check, null, cWatchMilliseconds, cWatchMilliseconds);
        }

        private void check(object state)
        {
            try
            {
                bool now = SOLNOTECFile.Exists(folder, name);
                if (now == isSet)
                    return;
                isSet = now;
                onChanged?.Invoke(now);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.check", e);
            }
        }

        public void Dispose()
        {
            watch?.Dispose();
            watch = null;
        }
    }
}
