/*
 * Catalog of files with hash and size, serialized with MessagePack, plus helpers to look up a
 * stored hash by path and to compute a file's SHA-256 as lowercase hex for comparison.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using MessagePack;

namespace Bellaro.Launcher
{
    [MessagePackObject]
    public class AppCatalog
    {
        [Key(0)] public List<FileData> FileDataList { get; set; }

        /// <summary>
        /// Linear, case-sensitive scan; the first entry with a matching path wins, and null means
        /// the path is not listed.
        /// </summary>
        public string GetHash(string path)
        {
            foreach (var data in FileDataList)
            {
                if (data.Path.Equals(path))
                {
                    return data.Hash;
                }
            }

            return null;
        }

        /// <summary>
        /// The caller passes the SHA256 instance so one can serve many files; a missing file yields
        /// an empty string rather than an exception, and hex pairs lose their dashes, e.g. AB-01
        /// becomes "ab01".
        /// </summary>
        public static string CalcHash(string filePath, SHA256 sha256)
        {
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }
            using (var stream = File.OpenRead(filePath))
            {
                return System.BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    [MessagePackObject]
    public class FileData
    {
        [Key(0)] public string Path { get; set; }

        [Key(1)] public string Hash { get; set; }

        [Key(2)] public long Size { get; set; }
    }
}
