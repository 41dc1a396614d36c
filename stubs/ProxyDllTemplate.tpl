// Stand-in for the host CAD program's proxy template. In the host its runtime would run the
// subassembly's flowchart; here each call prints its name and the substituted values.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
  public class %SubassemblyClassName_Proxy%
  {
    private void Write(string call)
    {
      System.Console.WriteLine(call + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
    }

    public void Draw( ) { Write("Draw"); }
    public void GetLogicalNames( ) { Write("GetLogicalNames"); }
    public void GetInputParameters( ) { Write("GetInputParameters"); }
    public void GetOutputParameters( ) { Write("GetOutputParameters"); }
  }
}
