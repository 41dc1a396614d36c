// Stand-in for the host CAD program: it loads the subassembly by reflection and makes the
// host's four calls on it.
using System;
using System.Reflection;

internal static class Host
{
  private static void Main( )
  {
    Type type = Assembly.Load("UpstandKerbTypeA_D10").GetType("Subassembly.UpstandKerbTypeA_D10", true);
    object subassembly = Activator.CreateInstance(type);
    foreach (string name in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
    {
      type.GetMethod(name).Invoke(subassembly, null);
    }
  }
}
