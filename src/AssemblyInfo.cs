using System;
using System.Drawing;
using Grasshopper.Kernel;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ultralight
{
  public class AssemblyInfo : GH_AssemblyInfo
  {
    public override Guid Id => new Guid("c7440487-629e-404f-a612-7363cc28adbb");
    public override string AuthorContact => "hi@welretro.example";
    public override string AuthorName => "Welretro";
    public override string AssemblyDescription => "Global illumination for architecture";
    public override string Description => "Global illumination for architecture";
    public override string AssemblyVersion => "1.5.1";
    public override string Version => "1.5.1";
    public override string AssemblyName => "Welretro Ultralight";
    public override string Name => "Welretro Ultralight";
    public override Bitmap AssemblyIcon => Properties.IconQUL;
    public override Bitmap Icon => Properties.IconQUL;
    public static string VersionInfo
    {
      get
      {
        string versionInfo = "";
        return versionInfo;
      }
    }
    public static string BuildCommit => "5ce45e6";
  }
}
