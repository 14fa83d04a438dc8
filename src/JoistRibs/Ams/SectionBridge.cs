/*
 * Gives the add-in one way to find and create sections and materials in the AMS model. Each method
 * first reuses what the model already has, then calls IAMSSectionEditApi directly when the api
 * object casts to it; EnsureRect and ImportFromLibrary otherwise find that interface by full name
 * and invoke it through reflection. Failures are not thrown: they come back as null with the
 * exception text in an out parameter, or as a default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    // Wrapper around IAMSSectionEditApi / IAMSApi library section APIs,
    // with a reflection fallback when the edit interface is not directly castable (AMS API 2.9+).
    internal static class SectionBridge
    {
        public static bool IsEditAvailable(IAMSApi api)
        {
            if (api == null) return false;
            try
            {
                // A TypeLoadException from this type test is swallowed so the name-based lookup
                // below still runs.
                if (api is IAMSSectionEditApi) return true;
            }
            catch (TypeLoadException) { }
            return GetEditInterface(api) != null;
        }

        /// <summary>
        /// Matches by full name, not type identity, so the interface is found on the runtime object
        /// even when the cast fails; any reflection error gives null.
        /// </summary>
        private static Type GetEditInterface(IAMSApi api)
        {
            if (api == null) return null;
            try
            {
                var t = api.GetType();
                return t.GetInterfaces()
                    .FirstOrDefault(i => i.FullName == "AMSPRO.IAMSSectionEditApi");
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps preferred when the model has a material with that Index; otherwise takes the first
        /// steel material, else the first material, else creates a steel one. Example: preferred 0
        /// with materials indexed 1 (concrete) and 3 (steel) returns 3.
        /// </summary>
        public static int ResolveMaterialId(IAMSApi api, int preferred, out string note)
        {
            note = null;
            var ed = api as IAMSSectionEditApi;
            if (ed != null)
            {
                try
                {
                    var mats = ed.GetMaterials();
                    if (preferred > 0 && mats.Any(m => m.Index == preferred)) return preferred;
                    MaterialInfo steel = null, first = null;
                    foreach (var m in mats)
                    {
                        if (first == null) first = m;
                        if (m.IsSteel) { steel = m; break; }
                    }
                    var pick = steel ?? first;
                    if (pick != null) return pick.Index;
                    // Empty model - create Steel S355 in model so part can build.
                    return ed.EnsureMaterial("Steel S355", 210e9, 0.3, 7850, 355e6, 510e6);
                }
                catch (Exception ex) { note = ex.Message; }
            }
            // Reached when the interface is not castable or a call threw: no lookup is done, so a
            // positive preferred is returned unchecked and anything else becomes 1.
            return preferred > 0 ? preferred : 1;
        }

        /// <summary>
        /// The first case-insensitive name match wins; a null api or a blank name gives null.
        /// </summary>
        public static int? FindExistingSection(IAMSApi api, string name)
        {
            if (api == null || string.IsNullOrWhiteSpace(name)) return null;
            foreach (var s in api.GetSectionList())
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    return s.Index;
            return null;
        }

        /// <summary>
        /// A section already carrying this name is returned without comparing its shape, dimensions
        /// or material; only a missing name creates a rectangle, and any failure gives null with
        /// error set.
        /// </summary>
        public static int? EnsureRect(IAMSApi api, string name, double depth, double width, int materialId, out string error)
        {
            error = null;
            var existing = FindExistingSection(api, name);
            if (existing.HasValue) return existing.Value;

            var ed = api as IAMSSectionEditApi;
            if (ed != null)
            {
                try
                {
                    return ed.EnsureFrameSection(name, FrameSectionShape.Rect,
                        FrameSectionDimensions.Rect(depth, width), materialId);
                }
                catch (Exception ex) { error = ex.Message; return null; }
            }

            var it = GetEditInterface(api);
            if (it == null) { error = "IAMSSectionEditApi not available (need AMS API 2.9+)"; return null; }
            try
            {
                // Both types are taken from the interface's own assembly so the arguments match
                // the parameter types the reflected method expects.
                var shapeType = it.Assembly.GetType("AMSPRO.FrameSectionShape");
                var dimsType = it.Assembly.GetType("AMSPRO.FrameSectionDimensions");
                var rect = Enum.Parse(shapeType, "Rect");
                var dims = dimsType.GetMethod("Rect", new[] { typeof(double), typeof(double) })
                    .Invoke(null, new object[] { depth, width });
                var m = it.GetMethods().FirstOrDefault(x =>
                    x.Name == "EnsureFrameSection" && x.GetParameters().Length == 4);
                if (m == null) { error = "EnsureFrameSection missing"; return null; }
                return Convert.ToInt32(m.Invoke(api, new object[] { name, rect, dims, materialId }));
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Invoke wraps exceptions thrown inside the AMS method; the inner message carries
                // the API's own error text.
                error = tie.InnerException != null ? tie.InnerException.Message : tie.Message;
                return null;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// As in EnsureRect, an existing section with this name is returned as is; materialId is
        /// passed only when positive.
        /// </summary>
        public static int? ImportFromLibrary(IAMSApi api, string libraryName, string sectionName, int materialId, out string error)
        {
            error = null;
            var existing = FindExistingSection(api, sectionName);
            if (existing.HasValue) return existing.Value;

            var ed = api as IAMSSectionEditApi;
            if (ed != null)
            {
                try
                {
                    return materialId > 0
                        ? ed.ImportSectionFromLibrary(libraryName, sectionName, materialId)
                        : ed.ImportSectionFromLibrary(libraryName, sectionName);
                }
                catch (Exception ex) { error = ex.Message; return null; }
            }

            var it = GetEditInterface(api);
            if (it == null) { error = "IAMSSectionEditApi not available (need AMS API 2.9+)"; return null; }
            try
            {
                System.Reflection.MethodInfo best = null;
                foreach (var x in it.GetMethods())
                {
                    if (x.Name != "ImportSectionFromLibrary") continue;
                    var p = x.GetParameters();
                    // An overload whose parameter count fits materialId wins at once; failing
                    // that, the first overload seen is kept, and the arguments below follow its
                    // count. Example: materialId 5 with only a two-parameter overload imports
                    // without a material.
                    if (materialId > 0 && p.Length == 3) { best = x; break; }
                    if (materialId <= 0 && p.Length == 2) { best = x; break; }
                    if (best == null) best = x;
                }
                if (best == null) { error = "ImportSectionFromLibrary missing"; return null; }
                var args = best.GetParameters().Length == 3
                    ? new object[] { libraryName, sectionName, materialId }
                    : new object[] { libraryName, sectionName };
                return Convert.ToInt32(best.Invoke(api, args));
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                error = tie.InnerException != null ? tie.InnerException.Message : tie.Message;
                return null;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Returns an empty array when the interface is not castable or the call throws.
        /// </summary>
        public static IReadOnlyList<string> GetLibraries(IAMSApi api)
        {
            var ed = api as IAMSSectionEditApi;
            if (ed != null)
            {
                try { return ed.GetSectionLibraries(); }
                catch { }
            }
            return new string[0];
        }
    }
}
