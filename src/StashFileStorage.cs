using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeldeBex.TeamStash
{
    // Where each world's stash file lives, and reading and writing it without ever leaving a
    // half-written file in place of the last good one.
    internal static class StashFileStorage
    {
        /// <summary>
        /// One file per world in directory. Letters, digits, '_' and '-' are kept; every other
        /// character becomes '%' and its four hex digits, so distinct names give distinct files and
        /// no name can reach outside the directory.
        /// </summary>
        public static string PathFor(string directory, string worldName)
        {
            var name = new StringBuilder();
            foreach (char c in worldName)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-')
                    name.Append(c);
                else
                    name.Append('%').Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            }
            return Path.Combine(directory, name + ".stash");
        }

        /// <summary>
        /// Reads the file at path. A file that cannot be read as a stash is moved aside to
        /// path + ".damaged-" + stamp, or left where it is when it cannot be moved.
        /// </summary>
        public static LoadResult Load(string path, string stamp)
        {
            if (!File.Exists(path))
                return new LoadResult { Status = LoadStatus.Missing };

            StashData data = null;
            string error;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                StashFile.TryRead(bytes, out data, out error);
            }
            catch (Exception e)
            {
                error = "could not read it: " + e.Message;
            }
            if (data != null)
                return new LoadResult { Status = LoadStatus.Ok, Data = data, Model = data.Model };

            string movedTo = path + ".damaged-" + stamp;
            try
            {
                File.Move(path, movedTo);
            }
            catch (Exception)
            {
                movedTo = null;
            }
            return new LoadResult { Status = LoadStatus.Corrupt, Error = error, MovedTo = movedTo };
        }

        /// <summary>
        /// Writes bytes to a temporary file beside path, flushes it to disk and only then puts it in
        /// place. Null when saved, else what went wrong.
        /// </summary>
        public static string Save(string path, byte[] bytes)
        {
            string temp = path + ".tmp";
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
                return null;
            }
            catch (Exception e)
            {
                try
                {
                    File.Delete(temp);
                }
                catch (Exception)
                {
                }
                return e.Message;
            }
        }
    }
}
