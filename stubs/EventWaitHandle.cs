// Stand-in for the named EventWaitHandle, which Mono keeps inside one process: the event is a file in the temp
// folder that holds the id of the process that created it, followed by " set" once it is set. OpenExisting
// throws WaitHandleCannotBeOpenedException while that process is gone or there is no file.
using System.Diagnostics;
using System.IO;

namespace System.Threading {
  internal sealed class EventWaitHandle : IDisposable {
    private readonly string path;
    private readonly bool owner;

    private EventWaitHandle(string name, bool owner) {
      path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".event");
      this.owner = owner;
    }

    /// <summary>
    /// A manual-reset event: once set, it stays set.
    /// </summary>
    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : this(name, true) {
      if (mode != EventResetMode.ManualReset) throw new NotSupportedException("Only manual-reset events cross processes here.");
      File.WriteAllText(path, Process.GetCurrentProcess().Id + (initialState ? " set" : ""));
    }

    public static EventWaitHandle OpenExisting(string name) {
      EventWaitHandle handle = new EventWaitHandle(name, false);
      int owner;
      if (!int.TryParse(handle.State().Split(' ')[0], out owner) || !Directory.Exists("/proc/" + owner)) throw new WaitHandleCannotBeOpenedException();
      return handle;
    }

    /// <summary>
    /// What the file holds, or nothing once its owner has disposed of it.
    /// </summary>
    private string State() {
      try { return File.ReadAllText(path); } catch (FileNotFoundException) { return ""; }
    }

    public bool Set() {
      File.AppendAllText(path, " set");
      return true;
    }

    public bool WaitOne() {
      while (!State().EndsWith(" set")) Thread.Sleep(100);
      return true;
    }

    public void Dispose() {
      if (owner) File.Delete(path);
    }
  }
}
