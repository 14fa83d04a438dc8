/*
 * Links the host to one dockable rib window. Initialize or OnLoaded stores the host API, and
 * Execute then docks a new window built from the context settings. A close handler clears the
 * window field, so the next Execute builds a fresh one. Menu name and description follow the host
 * language, with English as fallback.
 */
using DRADEREX.AddIns.JoistRibs.Ui;
using System;
using System.Drawing;
using System.Windows.Forms;
using AMSPRO;
namespace DRADEREX.AddIns.JoistRibs;
/// <summary>Dynamically loaded AMS PRO add-in that opens the joist rib window as a docked form.</summary>
[AddIn("Joist Ribs", Id = "AMS.AddIns.JoistRibs", Version = "1.9.9", Author = "SoltaVel", Category = "Modeling", Order = 45, Description = "Place joist ribs and hollow-block outlines on a slab shell (API 2.12/2.13)", MinApiVersion = "2.12")]
public sealed class JoistRibsAddIn : IAddInV2, IAddInLocalized
{
    AMSAPI? host; IAddInContext? context; RibForm? form;
    public string Name => MenuText("Meta_Name");
    public string Description => MenuText("Meta_Description");
    public string Version => "1.9.9.0";
    public string Author => "SoltaVel";
    public Image? Icon => null;
    public AddInDisplayInfo GetDisplayInfo(AmsLanguage language)
        => new() { Name = Strings.GetFor(language, "Meta_Name"), Description = Strings.GetFor(language, "Meta_Description"), Category = Strings.GetFor(language, "Meta_Category") };
    internal AmsLanguage MenuLanguage()
    {
        // If reading the host language throws, the add-in's own language setting is used instead.
        try { if (host is not null) return Strings.Normalize(host.CurrentLanguage); } catch (Exception) { }
        return Strings.Normalize(Strings.Language);
    }
    private string MenuText(string key)
    {
        string text = Strings.GetFor(MenuLanguage(), key);
        // A blank result, or one equal to the key, counts as a missing translation and falls back
        // to English.
        return string.IsNullOrWhiteSpace(text) || text == key ? Strings.GetFor(AmsLanguage.English, key) : text;
    }
    public void Initialize(AMSAPI api) => host = api;
    /// <summary>
    /// The context's host is taken only when Initialize has not already supplied one.
    /// </summary>
    public void OnLoaded(IAddInContext addInContext) { context = addInContext; if (host is null && addInContext is not null) host = addInContext.Host; }
    public bool CanExecute() => host is not null;
    public void Execute()
    {
        if (host is null) throw new InvalidOperationException("The add-in has not been initialized by AMS.");
        // Only one window is kept, so a live window is brought forward instead of a second one
        // being created.
        if (form is not null && !form.IsDisposed) { form.Activate(); return; }
        form = new RibForm(host, context?.Settings);
        form.FormClosed += (_, _) => form = null;
        host.ShowDock(form);
    }
    public void Shutdown()
    {
        if (form is not null && !form.IsDisposed)
        {
            // Errors while closing are swallowed so that Shutdown still clears its references.
            // The close handler clears the field, so the window is held in a local.
            var closing = form;
            try { closing.Close(); closing.Dispose(); } catch (Exception) { }
            form = null;
        }
        // After this, CanExecute returns false until a host is supplied again.
        host = null; context = null;
    }
}
