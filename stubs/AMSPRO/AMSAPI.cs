// Stand-in for the AMS PRO host (a CAD program that can't be had here): its API over an
// in-memory model read from a small text file. The bookkeeping is real; each change, commit
// and roll-back prints one line to standard output. Nothing is drawn or analysed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AMSPRO
{
    public class AMSAPI : IAMSApi, IAMSSectionApi, IAMSSectionEditApi, IAMSModelingApi, IAMSGraphicsApi, IAMSShellQueryApi
    {
        sealed class Section { public int Index; public string Name; public double Depth, Width; public int Material; }

        public sealed class Group { public int Index; public string Name; public List<int> Frames = new List<int>(), Shells = new List<int>(); }

        readonly SortedDictionary<int, JointData> joints = new SortedDictionary<int, JointData>();
        readonly SortedDictionary<int, FrameListItem> frames = new SortedDictionary<int, FrameListItem>();
        readonly SortedDictionary<int, Section> sections = new SortedDictionary<int, Section>();
        readonly SortedDictionary<int, MaterialInfo> materials = new SortedDictionary<int, MaterialInfo>();
        readonly SortedDictionary<int, ShellData> shells = new SortedDictionary<int, ShellData>();
        readonly List<int> selected = new List<int>();
        public readonly List<Group> Groups = new List<Group>();
        public sealed class PolyLine { public List<GraphicPoint3> Points; public bool Closed; }

        public readonly List<PolyLine> PolyLines = new List<PolyLine>();
        /// <summary>Undo steps of the open transaction; null when none is open.</summary>
        List<Action> undo;
        internal Form DockedForm;

        public AmsLanguage CurrentLanguage { get; set; }

        public static AMSAPI Load(string path) => FromLines(File.ReadAllLines(path));

        /// <summary>One item a line: language, joint, material, section, frame, shell, select; '#' starts a comment.</summary>
        public static AMSAPI FromLines(IEnumerable<string> lines)
        {
            var m = new AMSAPI();
            foreach (var raw in lines)
            {
                var w = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                int id = w.Length > 1 && int.TryParse(w[1], out var n) ? n : 0;
                switch (w[0])
                {
                    case "language": m.CurrentLanguage = (AmsLanguage)Enum.Parse(typeof(AmsLanguage), w[1], true); break;
                    case "joint": m.joints[id] = new JointData { Index = id, X = Num(w[2]), Y = Num(w[3]), Z = Num(w[4]) }; break;
                    case "material": m.materials[id] = new MaterialInfo { Index = id, Name = w[2], IsSteel = w[3] == "steel" }; break;
                    case "section": m.sections[id] = new Section { Index = id, Name = w[2], Depth = Num(w[3]), Width = Num(w[4]) }; break;
                    case "frame": m.frames[id] = new FrameListItem { Index = id, StartJoint = int.Parse(w[2]), EndJoint = int.Parse(w[3]), Section = int.Parse(w[4]) }; break;
                    case "shell":
                        m.shells[id] = new ShellData { Index = id, Kind = w[2] == "wall" ? ShellKind.Wall : ShellKind.Slab, Name = w[3], Joints = w.Skip(4).Select(int.Parse).ToList() };
                        break;
                    case "select": m.selected.AddRange(w.Skip(1).Select(int.Parse)); break;
                    default: throw new FormatException("unknown model line: " + raw);
                }
            }
            return m;
        }

        static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static int Next<T>(SortedDictionary<int, T> items) => items.Count == 0 ? 1 : items.Keys.Last() + 1;

        /// <summary>Prints the change and, inside a transaction, keeps the step that undoes it.</summary>
        void Change(string message, Action undoStep)
        {
            Console.WriteLine("model: " + message);
            undo?.Add(undoStep);
        }

        public void ShowDock(Form form)
        {
            DockedForm = form;
            form.Show();
        }

        public void RefreshView() { }

        public IAMSTransaction BeginTransaction(string name)
        {
            undo = new List<Action>();
            return new Transaction(this, name);
        }

        sealed class Transaction : IAMSTransaction
        {
            readonly AMSAPI model; readonly string name; bool done;
            public Transaction(AMSAPI model, string name) { this.model = model; this.name = name; }

            public void Commit()
            {
                done = true;
                model.undo = null;
                Console.WriteLine("model: commit " + name);
            }

            public void Dispose()
            {
                if (done) return;
                done = true;
                var steps = model.undo ?? new List<Action>();
                model.undo = null;
                for (int i = steps.Count - 1; i >= 0; i--) steps[i]();
                Console.WriteLine("model: roll back " + name + " (" + steps.Count + " changes undone)");
            }
        }

        public bool TryGetJointData(int jointIndex, out JointData joint) => joints.TryGetValue(jointIndex, out joint);

        public int FindJoint(double x, double y, double z, double tolerance)
        {
            int best = 0;
            double bestD = tolerance;
            foreach (var j in joints.Values)
            {
                double d = Math.Sqrt((j.X - x) * (j.X - x) + (j.Y - y) * (j.Y - y) + (j.Z - z) * (j.Z - z));
                if (d <= bestD) { bestD = d; best = j.Index; }
            }
            return best;
        }

        public int AddJoint(double x, double y, double z, double tolerance, bool allowNearby)
        {
            if (!allowNearby)
            {
                int near = FindJoint(x, y, z, tolerance);
                if (near > 0) return near;
            }
            int id = Next(joints);
            joints[id] = new JointData { Index = id, X = x, Y = y, Z = z };
            Change(string.Format(CultureInfo.InvariantCulture, "joint {0} added at ({1:0.###}, {2:0.###}, {3:0.###})", id, x, y, z), () => joints.Remove(id));
            return id;
        }

        public IReadOnlyList<FrameListItem> GetFrameList() => frames.Values.ToList();

        public AddFramesResult AddFrames(IList<FrameRequest> requests, CancellationToken cancel)
        {
            var r = new AddFramesResult();
            foreach (var q in requests)
            {
                if (cancel.IsCancellationRequested) break;
                if (!joints.ContainsKey(q.StartJoint) || !joints.ContainsKey(q.EndJoint) || !sections.ContainsKey(q.Section)) continue;
                int id = Next(frames);
                frames[id] = new FrameListItem { Index = id, StartJoint = q.StartJoint, EndJoint = q.EndJoint, Section = q.Section };
                Change("frame " + id + " added: joints " + q.StartJoint + "-" + q.EndJoint + ", section " + sections[q.Section].Name, () => frames.Remove(id));
                r.Created++;
                r.FrameIndices.Add(id);
            }
            return r;
        }

        public IReadOnlyList<SectionListItem> GetSectionList() => sections.Values.Select(s => new SectionListItem { Index = s.Index, Name = s.Name }).ToList();

        public bool SectionExists(int sectionIndex) => sections.ContainsKey(sectionIndex);

        public bool TryGetSectionProfile(int sectionIndex, out SectionProfileInfo profile)
        {
            profile = sections.TryGetValue(sectionIndex, out var s) ? new SectionProfileInfo { Depth = s.Depth, Width = s.Width } : null;
            return profile != null;
        }

        public IReadOnlyList<MaterialInfo> GetMaterials() => materials.Values.ToList();

        public int EnsureMaterial(string name, double elasticModulus, double poisson, double density, double fy, double fu)
        {
            var found = materials.Values.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found.Index;
            int id = Next(materials);
            materials[id] = new MaterialInfo { Index = id, Name = name, IsSteel = name.IndexOf("steel", StringComparison.OrdinalIgnoreCase) >= 0 };
            Change("material " + id + " " + name + " added", () => materials.Remove(id));
            return id;
        }

        int AddSection(string name, double depth, double width, int material, string how)
        {
            var found = sections.Values.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found.Index;
            int id = Next(sections);
            sections[id] = new Section { Index = id, Name = name, Depth = depth, Width = width, Material = material };
            Change(string.Format(CultureInfo.InvariantCulture, "section {0} {1} {2} ({3:0.###} x {4:0.###}, material {5})", id, name, how, depth, width, material), () => sections.Remove(id));
            return id;
        }

        public int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dimensions, int materialIndex)
            => AddSection(name, dimensions.Depth, dimensions.Width, materialIndex, "added");

        public IReadOnlyList<string> GetSectionLibraries()
        {
            string folder = Path.Combine(Myglobals.theApplicationData, "Property Libraries");
            if (!Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList();
        }

        public int ImportSectionFromLibrary(string library, string sectionName)
            => ImportSectionFromLibrary(library, sectionName, materials.Count > 0 ? materials.Keys.First() : 0);

        /// <summary>Finds the section by its LABEL in the library file; sizes are turned into metres.</summary>
        public int ImportSectionFromLibrary(string library, string sectionName, int materialIndex)
        {
            string path = Path.Combine(Myglobals.theApplicationData, "Property Libraries", library + ".xml");
            if (!File.Exists(path)) throw new FileNotFoundException("section library not found: " + library);
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(path);
            string units = doc.DocumentElement.SelectSingleNode("CONTROL/LENGTH_UNITS")?.InnerText.Trim() ?? "mm";
            double scale = units == "m" ? 1 : units == "cm" ? 0.01 : 0.001;
            foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (!string.Equals(el["LABEL"]?.InnerText.Trim(), sectionName, StringComparison.OrdinalIgnoreCase)) continue;
                Func<string[], double> size = keys => keys.Select(k => el[k] != null && double.TryParse(el[k].InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).FirstOrDefault(v => v > 0) * scale;
                return AddSection(sectionName, size(new[] { "D", "HT", "OD" }), size(new[] { "BF", "B", "OD" }), materialIndex, "imported from " + library);
            }
            throw new ArgumentException("section " + sectionName + " not found in library " + library);
        }

        public virtual int EnsureGroup(string name)
        {
            var found = Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found.Index;
            var group = new Group { Index = Groups.Count + 1, Name = name };
            Groups.Add(group);
            Change("group " + group.Index + " " + name + " added", () => Groups.Remove(group));
            return group.Index;
        }

        public void AddToGroup(int groupIndex, IList<int> frames, IList<int> shells)
        {
            var group = Groups.FirstOrDefault(g => g.Index == groupIndex) ?? throw new ArgumentException("no group " + groupIndex);
            var newFrames = (frames ?? new int[0]).Where(f => !group.Frames.Contains(f)).Distinct().ToList();
            var newShells = (shells ?? new int[0]).Where(s => !group.Shells.Contains(s)).Distinct().ToList();
            group.Frames.AddRange(newFrames);
            group.Shells.AddRange(newShells);
            Change("group " + group.Name + ": " + newFrames.Count + " frames and " + newShells.Count + " shells added",
                () => { group.Frames.RemoveAll(newFrames.Contains); group.Shells.RemoveAll(newShells.Contains); });
        }

        public int AddPolyLine(GraphicSpace space, IList<GraphicPoint3> points, bool closed, int layer)
        {
            var line = new PolyLine { Points = new List<GraphicPoint3>(points), Closed = closed };
            PolyLines.Add(line);
            Change(string.Format(CultureInfo.InvariantCulture, "polyline {0} added: {1} points{2}, from ({3:0.###}, {4:0.###})", PolyLines.Count, points.Count, closed ? ", closed" : "", points[0].X, points[0].Y), () => PolyLines.Remove(line));
            return PolyLines.Count;
        }

        public IReadOnlyList<int> GetSelectedShells() => selected.ToList();

        public bool TryGetShellData(int shellIndex, out ShellData shell) => shells.TryGetValue(shellIndex, out shell);
    }
}
