// Stand-in for the AMS PRO host (a CAD program that can't be had here): the host's part of
// starting an add-in. It reads the model, loads the add-in assembly, creates each IAddInV2
// class, prints what the host's menu would show, calls the add-in and runs its window.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace AMSPRO
{
    sealed class AddInContext : IAddInContext
    {
        public AMSAPI Host { get; set; }
        public AddInSettings Settings { get; set; }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AMSPRO.exe <add-in assembly> <model file> [--lang English|Arabic|Russian]");
                return 2;
            }
            var host = AMSAPI.Load(args[1]);
            int lang = Array.IndexOf(args, "--lang");
            if (lang > 0 && lang + 1 < args.Length)
                host.CurrentLanguage = (AmsLanguage)Enum.Parse(typeof(AmsLanguage), args[lang + 1], true);
            Myglobals.theApplicationData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Application.EnableVisualStyles();

            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            foreach (var type in assembly.GetTypes().Where(t => typeof(IAddInV2).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var addIn = (IAddInV2)Activator.CreateInstance(type);
                var meta = type.GetCustomAttribute<AddInAttribute>();
                if (meta != null)
                    Console.WriteLine("add-in: {0} (id {1}, version {2}, {3}, category {4}, needs API {5}): {6}",
                        meta.Name, meta.Id, meta.Version, meta.Author, meta.Category, meta.MinApiVersion, meta.Description);
                Console.WriteLine("menu: {0} - {1}", addIn.Name, addIn.Description);
                if (addIn is IAddInLocalized localized)
                {
                    var info = localized.GetDisplayInfo(host.CurrentLanguage);
                    Console.WriteLine("menu ({0}): {1} - {2} [{3}]", host.CurrentLanguage, info.Name, info.Description, info.Category);
                }
                addIn.Initialize(host);
                // Settings are kept per add-in beside the model file.
                string settings = Path.ChangeExtension(Path.GetFullPath(args[1]), type.Name + ".settings");
                addIn.OnLoaded(new AddInContext { Host = host, Settings = new AddInSettings(settings) });
                if (!addIn.CanExecute()) { Console.WriteLine("add-in cannot execute"); continue; }
                addIn.Execute();
                if (host.DockedForm != null && !host.DockedForm.IsDisposed) Application.Run(host.DockedForm);
                addIn.Shutdown();
                host.DockedForm = null;
            }
            return 0;
        }
    }
}
