// Stand-in for the AMS PRO host (a CAD program that can't be had here): the model API
// interfaces and their data types. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AMSPRO
{
    public static class Myglobals
    {
        /// <summary>The host's application data folder; "Property Libraries" lies under it.</summary>
        public static string theApplicationData = "";
    }

    public interface IAMSTransaction : IDisposable
    {
        void Commit();
    }

    public interface IAMSApi
    {
        IReadOnlyList<SectionListItem> GetSectionList();
        bool SectionExists(int sectionIndex);
        IAMSTransaction BeginTransaction(string name);
        int FindJoint(double x, double y, double z, double tolerance);
        int AddJoint(double x, double y, double z, double tolerance, bool allowNearby);
        AddFramesResult AddFrames(IList<FrameRequest> requests, CancellationToken cancel);
        IReadOnlyList<FrameListItem> GetFrameList();
        bool TryGetJointData(int jointIndex, out JointData joint);
        void RefreshView();
    }

    public interface IAMSSectionApi
    {
        bool TryGetSectionProfile(int sectionIndex, out SectionProfileInfo profile);
    }

    public interface IAMSSectionEditApi
    {
        IReadOnlyList<MaterialInfo> GetMaterials();
        int EnsureMaterial(string name, double elasticModulus, double poisson, double density, double fy, double fu);
        int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dimensions, int materialIndex);
        int ImportSectionFromLibrary(string library, string sectionName);
        int ImportSectionFromLibrary(string library, string sectionName, int materialIndex);
        IReadOnlyList<string> GetSectionLibraries();
    }

    public interface IAMSModelingApi
    {
        int EnsureGroup(string name);
        void AddToGroup(int groupIndex, IList<int> frames, IList<int> shells);
    }

    public interface IAMSGraphicsApi
    {
        int AddPolyLine(GraphicSpace space, IList<GraphicPoint3> points, bool closed, int layer);
    }

    public interface IAMSShellQueryApi
    {
        IReadOnlyList<int> GetSelectedShells();
        bool TryGetShellData(int shellIndex, out ShellData shell);
    }

    public sealed class JointData
    {
        public int Index;
        public double X, Y, Z;
    }

    public sealed class FrameListItem
    {
        public int Index, StartJoint, EndJoint, Section;
    }

    public sealed class SectionListItem
    {
        public int Index;
        public string Name;
        public override string ToString() => Index + " " + Name;
    }

    public sealed class SectionProfileInfo
    {
        public double Depth, Width;
    }

    public sealed class MaterialInfo
    {
        public int Index;
        public string Name;
        public bool IsSteel;
    }

    public enum FrameSectionShape { Rect }

    public sealed class FrameSectionDimensions
    {
        public double Depth, Width;
        public static FrameSectionDimensions Rect(double depth, double width) => new FrameSectionDimensions { Depth = depth, Width = width };
    }

    public sealed class FrameRequest
    {
        public int StartJoint, EndJoint, Section;
        public double Angle;
        public FrameRequest(int startJoint, int endJoint, int section, double angle)
        {
            StartJoint = startJoint; EndJoint = endJoint; Section = section; Angle = angle;
        }
    }

    public sealed class AddFramesResult
    {
        public int Created;
        public List<int> FrameIndices = new List<int>();
    }

    public enum GraphicSpace { Model }

    public struct GraphicPoint3
    {
        public double X, Y, Z;
        public GraphicPoint3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public enum ShellKind { Slab, Wall }

    public sealed class ShellData
    {
        public int Index;
        public string Name;
        public ShellKind Kind;
        public List<int> Joints = new List<int>();
    }
}
