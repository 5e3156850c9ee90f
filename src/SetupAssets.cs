/*
 * Setup file helpers: a unique folder name for each run, a file write that goes through a
 * temporary sibling, and ZIP extraction kept inside one destination.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace OpenVPNManager
{
    internal static class SetupAssets
    {
        internal static string NewRunDirectory(string programDirectory)
        {
            // Local time to the second plus 8 hex digits of a GUID, so two runs started in the
            // same second still get different folders.
            return Path.Combine(programDirectory, "setup", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        internal static void WriteFile(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temporary file sits beside the target, so Replace or Move stays on one volume.
            // The finally removes it if the write or the swap threw.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static void Extract(byte[] zip, string destination)
        {
            // root ends with a separator, so a sibling folder such as "dest2" cannot pass the
            // StartsWith test for "dest".
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(root, relative));
                    // An entry with a rooted path, a colon, or a ".." that climbs out of root,
                    // such as "../x", throws before it is written.
                    if (Path.IsPathRooted(relative) || relative.Contains(":") || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Güvenli olmayan ZIP yolu.");
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
