/*
 * Holds the state of one game process, keyed by a lowercase executable name without its directory
 * or extension, and copies that state through Clone.
 */
namespace InGameService
{
  using System;
  using System.Diagnostics;
  using System.IO;

  public class GameProcessStatus
  {
    public string ProcName { get; set; }
    public int ProcId { get; set; }
    public Process Proc { get; set; }
    public IntPtr TempWndHandle { get; set; }
    public string FilePath { get; set; }
    public bool IsInjected { get; set; }
    public bool IsExisted { get; set; }
    public int DirectXVersion { get; set; }
    public int GameWidth { get; set; }
    public int GameHeight { get; set; }

    public GameProcessStatus(string name)
    {
      // Drops directory and extension and lowercases, so "C:\Games\Foo.EXE" becomes "foo".
      ProcName = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
      ProcId = 0;
      TempWndHandle = IntPtr.Zero;
      Proc = null;
      FilePath = null;
      IsInjected = false;
      IsExisted = false;
      DirectXVersion = 0;
      GameWidth = 0;
      GameHeight = 0;
    }

    public GameProcessStatus Clone()
    {
      // IsInjected and IsExisted are not copied and stay false, and the clone refers to the same
      // Process object.
      return new GameProcessStatus(ProcName + ".exe") { ProcName = ProcName, ProcId = ProcId, Proc = Proc, TempWndHandle = TempWndHandle, FilePath = FilePath, DirectXVersion = DirectXVersion, GameWidth = GameWidth, GameHeight = GameHeight };
    }
  }
}
