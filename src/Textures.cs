using System;
using System.Collections.Generic;
using System.IO;

namespace Pritanex.Revit
{
    /// <summary>Resolves stored texture asset references to files on this machine. References may be
    /// absolute paths or names relative to the Autodesk Shared\Materials\Textures folders; a stored
    /// value may hold several references separated by "|".</summary>
    public static class Textures
    {
        /// <summary>Existing Autodesk Shared texture folders: the x86 common program files one first,
        /// then the native common program files one. Missing folders are skipped.</summary>
        private static List<string> roots;
        private static List<string> Roots()
        {
            if (roots != null) return roots;
            roots = new List<string>();
            Environment.SpecialFolder[] bases = { Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles };
            foreach (var b in bases)
            {
                string d = Path.Combine(Environment.GetFolderPath(b), "Autodesk Shared", "Materials", "Textures");
                // Both special folders can resolve to the same path; it is kept once.
                if (Directory.Exists(d) && !roots.Contains(d)) roots.Add(d);
            }
            return roots;
        }

        /// <summary>Resolves a stored asset path: an existing absolute path as is, otherwise for each
        /// texture root the path relative to it, then a recursive search for the file name. A stored
        /// value can be several references joined with "|"; the first one that resolves wins.</summary>
        public static string Find(string stored)
        {
            foreach (string candidate in stored.Split('|'))
            {
                string s = candidate.Trim();
                if (s.Length == 0) continue;
                // Any IO or path error on one reference moves on to the next reference.
                try
                {
                    if (Path.IsPathRooted(s) && File.Exists(s)) return s;      // existing absolute path
                    foreach (string r in Roots())
                    {
                        // A rooted reference comes back unchanged here, so a missing absolute file
                        // falls through to the file-name search.
                        string p = Path.Combine(r, s);
                        if (File.Exists(p)) return p;
                        // Each root gets both checks before the next root is tried, so a file-name
                        // match under the first root wins over an exact relative match under the
                        // second. Among duplicate names, the first file GetFiles returns is used.
                        // A folder that can't be searched moves on to the next root.
                        string[] hits;
                        try { hits = Directory.GetFiles(r, Path.GetFileName(s), SearchOption.AllDirectories); }
                        catch (Exception) { continue; }
                        if (hits.Length > 0) return hits[0];
                    }
                }
                catch (Exception) { }
            }
            // Also returned for blank input or when every reference fails.
            return null;
        }

        /// <summary>PNG for the viewer: original if small enough, else downscaled.</summary>
        public static string Ready(string path, string tmpDir, int limit, out bool scaled) => Images.Ready(path, tmpDir, limit, out scaled);
    }
}
