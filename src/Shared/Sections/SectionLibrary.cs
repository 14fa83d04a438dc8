/*
 * Reads section libraries from XML files into LibrarySection records for pickers. LibraryFolder
 * locates the folder, ListLibraries names the XML files in it, and Load parses one file once per
 * path into a process-wide cache guarded by a lock. Filter and Categories then narrow or group an
 * already loaded list in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Shared.Sections
{
    // One section: all of its XML numbers (dimensions, section properties, mass).
    public sealed class LibrarySection
    {
        public string Library = "";
        public string Category = "";
        public string Label = "";       // display name
        public string Designation = ""; // e.g. UC 203x203x46
        public string Units = "mm";
        /// <summary>
        /// Keyed case-insensitively by XML element name; only text that parsed as a number is
        /// stored.
        /// </summary>
        public readonly Dictionary<string, double> Values =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the value of the first key that is present and positive, so zero or negative
        /// entries count as missing and 0 means none found. Example: a pipe with OD 168.3 and no D
        /// or HT gives Depth 168.3.
        /// </summary>
        public double Get(params string[] keys)
        {
            foreach (var k in keys)
            {
                double v;
                if (Values.TryGetValue(k, out v) && v > 0) return v;
            }
            return 0;
        }
        public double Depth
        { get { return Get("D", "HT", "OD", "CBBRB_Height"); } }
        public double Width
        { get { return Get("BF", "B", "OD", "CBBRB_Width"); } }
        public double Tf
        { get { return Get("TF", "TDES"); } }
        public double Tw
        { get { return Get("TW", "TDES"); } }
        public double Area
        { get { return Get("A"); } }

        public override string ToString() => Label;
    }

    // Reads the library XML files from the AMS property library folder.
    public static class SectionLibrary
    {
        /// <summary>
        /// Keyed by the lower-cased full file path; entries, including empty lists for missing
        /// files, are kept for the life of the process.
        /// </summary>
        static readonly Dictionary<string, List<LibrarySection>> cache =
            new Dictionary<string, List<LibrarySection>>(StringComparer.OrdinalIgnoreCase);

        // control sections that never contain a physical shape
        static readonly HashSet<string> Skip = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "CONTROL", "AUTO_SELECT_LIST" };

        /// <summary>
        /// Looks for the loaded AMSPRO assembly and reads its static theApplicationData field by
        /// reflection, using the Property Libraries subfolder only if it exists; reflection errors
        /// are ignored.
        /// </summary>
        public static string LibraryFolder()
        {
            // "Property Libraries" under the AMS application data folder
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(asm.GetName().Name, "AMSPRO",
                        StringComparison.OrdinalIgnoreCase))
                        continue;
                    var gl = asm.GetType("AMSPRO.Myglobals", false);
                    var fi = gl?.GetField("theApplicationData",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static);
                    var ad = fi?.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(ad))
                    {
                        var p = System.IO.Path.Combine(ad, "Property Libraries");
                        if (System.IO.Directory.Exists(p))
                            return p;
                    }
                }
            }
            catch { }
            // This fallback path is returned without checking that it exists.
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AMS", "Property Libraries");
        }

        /// <summary>
        /// Returns names without the .xml extension, sorted ignoring case, or an empty list when
        /// the folder is null or missing.
        /// </summary>
        public static List<string> ListLibraries(string folder)
        {
            var r = new List<string>();
            if (folder != null && System.IO.Directory.Exists(folder))
                foreach (var f in System.IO.Directory.GetFiles(folder, "*.xml"))
                    r.Add(System.IO.Path.GetFileNameWithoutExtension(f));
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }

        /// <summary>
        /// Accepts a library name with or without .xml. Every caller for a path gets the same list
        /// instance, and a missing file caches an empty list, so later calls do not check the disk
        /// again.
        /// </summary>
        public static List<LibrarySection> Load(string folder, string library)
        {
            if (string.IsNullOrWhiteSpace(library)) return new List<LibrarySection>();
            var name = library.Trim();
            if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            var path = System.IO.Path.Combine(folder ?? "", name + ".xml");
            string key = path.ToLowerInvariant();
            lock (cache)
            {
                List<LibrarySection> cached;
                if (cache.TryGetValue(key, out cached)) return cached;
                // Parsing inside the lock means concurrent first loads read a file once; malformed
                // XML throws out of Load and leaves nothing cached.
                List<LibrarySection> loaded = System.IO.File.Exists(path)
                    ? Parse(System.IO.File.ReadAllText(path), name)
                    : new List<LibrarySection>();
                cache[key] = loaded;
                return loaded;
            }
        }

        /// <summary>
        /// Each child element of the root becomes one section with its element name as Category,
        /// except CONTROL and AUTO_SELECT_LIST.
        /// </summary>
        public static List<LibrarySection> Parse(string xml, string library)
        {
            var list = new List<LibrarySection>();
            var doc = new System.Xml.XmlDocument();
            // With no resolver, external resources referenced by the XML are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            var root = doc.DocumentElement;
            if (root == null) return list;

            string defUnits = "mm";
            foreach (System.Xml.XmlNode n in root.ChildNodes)
            {
                var el = n as System.Xml.XmlElement;
                if (el == null) continue;
                if (el.LocalName == "CONTROL")
                {
                    // LENGTH_UNITS applies only to sections after CONTROL in the file; earlier
                    // ones keep mm.
                    foreach (System.Xml.XmlNode c in el.ChildNodes)
                        if (c.LocalName == "LENGTH_UNITS" &&
                            !string.IsNullOrWhiteSpace(c.InnerText))
                            defUnits = c.InnerText.Trim();
                    continue;
                }
                if (Skip.Contains(el.LocalName)) continue;

                var s = new LibrarySection
                {
                    Library = library,
                    Category = el.LocalName,
                    Units = defUnits
                };
                foreach (System.Xml.XmlNode c in el.ChildNodes)
                {
                    if (!(c is System.Xml.XmlElement)) continue;
                    string v = (c.InnerText ?? "").Trim();
                    if (c.LocalName == "LABEL") { s.Label = v; continue; }
                    if (c.LocalName == "DESIGNATION") { s.Designation = v; continue; }
                    // If an element name repeats, the first value that parsed is kept; non-numeric
                    // text is dropped.
                    if (s.Values.ContainsKey(c.LocalName)) continue;
                    double d;
                    if (double.TryParse(v,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d))
                        s.Values[c.LocalName] = d;
                }
                // Sections with no LABEL are left out.
                if (s.Label.Length > 0) list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// A null or empty category matches every section; the trimmed search text matches anywhere
        /// in Label or Designation ignoring case, and an empty search matches all.
        /// </summary>
        public static List<LibrarySection> Filter(IEnumerable<LibrarySection> all,
            string category, string search)
        {
            string q = (search ?? "").Trim();
            return all.Where(s =>
                (string.IsNullOrEmpty(category) ||
                 string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase)) &&
                (q.Length == 0 ||
                 s.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 s.Designation.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        /// <summary>
        /// Distinct category names, ignoring case, in the order they first appear.
        /// </summary>
        public static List<string> Categories(IEnumerable<LibrarySection> all)
            => all.Select(s => s.Category).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
