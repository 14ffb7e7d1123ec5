// A stand-in for the Windows Script Host object model (IWshRuntimeLibrary), written for this project
// because no registry serves it. It is compiled into the program, beside the program's own IWshShortcut.
// There is no COM here: a shortcut is saved as a small ini-style text file holding its properties.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        /// <summary>Returns an IWshShortcut for the file at path; nothing is written until Save.</summary>
        public object CreateShortcut(string path) => new WshShortcut(path);

        class WshShortcut : IWshShortcut
        {
            public WshShortcut(string path) { FullName = Path.GetFullPath(path); }

            public string FullName { get; }
            public string Description { get; set; } = "";
            public string IconLocation { get; set; } = "";
            public string TargetPath { get; set; } = "";

            public void Save()
            {
                var text = new StringBuilder("[InternetShortcut]\r\n");
                if (TargetPath != "") text.Append("URL=" + new Uri(Path.GetFullPath(TargetPath)).AbsoluteUri + "\r\n");
                if (IconLocation != "") text.Append("IconFile=" + IconLocation + "\r\n");
                if (Description != "") text.Append("Description=" + Description + "\r\n");
                File.WriteAllText(FullName, text.ToString());
            }
        }
    }
}
