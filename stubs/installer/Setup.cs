// Stand-in for the vendor's installer: it carries the built program's files, and "/S /D=<folder>" writes them
// and installed.marker into that folder and exits 0.
using System;
using System.IO;
using System.Reflection;

static class Setup {
  static int Main(string[] args) {
    // As in NSIS, /D= comes last and is not quoted, so the folder is the rest of the command line.
    string line = string.Join(" ", args);
    int folderAt = line.IndexOf("/D=");
    if (Array.IndexOf(args, "/S") < 0 || folderAt < 0) { Console.Error.WriteLine("Usage: PLATESPEC-Setup /S /D=<folder>"); return 2; }
    string folder = Directory.CreateDirectory(line.Substring(folderAt + 3)).FullName;
    Assembly self = Assembly.GetExecutingAssembly();
    foreach (string name in self.GetManifestResourceNames()) {
      // A new file in place of the old one, so a program that is still closing keeps the one it runs.
      File.Delete(Path.Combine(folder, name));
      using (Stream source = self.GetManifestResourceStream(name), target = File.Create(Path.Combine(folder, name))) source.CopyTo(target);
    }
    File.WriteAllText(Path.Combine(folder, "installed.marker"), "");
    return 0;
  }
}
