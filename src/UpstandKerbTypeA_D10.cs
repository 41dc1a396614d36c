/*
 * Wraps a proxy assembly that is loaded by reflection and built first when needed. The static
 * constructor looks for the proxy DLL beside this assembly and for a template file beside the host
 * executable. If the proxy is missing or older than the template, it fills placeholders in the
 * template text and compiles the result with CodeDom to that path. It then loads the proxy,
 * caching four of the proxy type's methods and one instance of it in static fields. The public
 * instance methods invoke those cached methods with no arguments, so every instance of this class
 * drives the same proxy object.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;

using Microsoft.CSharp;

namespace Subassembly
{
  internal class UpstandKerbTypeA_D10
  {
    /// <summary>
    /// Single proxy object shared by every instance of this class, set once by InitializeMethods.
    /// </summary>
    private static object _subassemblyProxy;
    private static MethodInfo _DrawMethod;
    private static MethodInfo _GetLogicalNamesMethod;
    private static MethodInfo _GetInputParametersMethod;
    private static MethodInfo _GetOutputParametersMethod;

    static UpstandKerbTypeA_D10( )
    {
      _subassemblyProxy = null;
      _DrawMethod = null;
      _GetLogicalNamesMethod = null;
      _GetInputParametersMethod = null;
      _GetOutputParametersMethod = null;
      // The proxy lives next to this assembly, but the template is looked up beside the running
      // executable, so the two can sit in different folders.
      string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string proxyDllPath = Path.Combine(assemblyDirectory, "cba72060334e472fa739e5a4d707b002_Proxy.dll");
      string executableDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      string templatePath = Path.Combine(executableDirectory, "ProxyDllTemplate.tpl");
      bool needsRebuild = false;
      if (!File.Exists(proxyDllPath))
      {
        needsRebuild = true;
      }
      else
      {
        if (!File.Exists(templatePath))
        {
          // With a proxy present but no template, the existing proxy is loaded as it is.
          InitializeMethods(proxyDllPath);
          return;
        }
        DateTime proxyWriteTime = File.GetLastWriteTime(proxyDllPath);
        DateTime templateWriteTime = File.GetLastWriteTime(templatePath);
        // Only a strictly older proxy is rebuilt, so equal timestamps keep it; a template saved
        // after the proxy was last written forces recompilation.
        if (proxyWriteTime < templateWriteTime)
        {
          needsRebuild = true;
        }
      }
      if (needsRebuild)
      {
        string template = File.ReadAllText(templatePath);
        // Replace substitutes every occurrence of each placeholder, and a placeholder absent from
        // the template leaves the text unchanged.
        string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "UpstandKerbTypeA_D10");
        sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "cba72060334e472fa739e5a4d707b002");
        sourceCode = sourceCode.Replace("%Version_Proxy%", "13.4.1358.0");
        string[] references = new string[3];
        references[0] = "System.Windows.Forms.dll";
        references[1] = "Microsoft.CSharp.dll";
        references[2] = "System.dll";
        // The old proxy is deleted before compiling, so if compilation throws, no proxy is left
        // and the next load finds it missing and rebuilds.
        if (File.Exists(proxyDllPath))
        {
          File.Delete(proxyDllPath);
        }
        CompileCodes(sourceCode, references, proxyDllPath);
      }
      InitializeMethods(proxyDllPath);
    }

    private static void InitializeMethods(string dllFile)
    {
      // Any load or reflection failure is thrown on with the proxy's path, so the type
      // initializer fails with it.
      try
      {
        Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
        // The type name must match what the template declares after substitution, or GetType
        // throws.
        Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.UpstandKerbTypeA_D10", true);
        _DrawMethod = proxyType.GetMethod("Draw");
        _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
        _subassemblyProxy = Activator.CreateInstance(proxyType);
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Failed to load proxy assembly " + dllFile, ex);
      }
    }

    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      // The third argument requests debug information, and GenerateExecutable set to false makes
      // the output a library.
      CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
      parameters.GenerateExecutable = false;
      using (CSharpCodeProvider provider = new CSharpCodeProvider())
      {
        CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
        if (results.Errors.HasErrors)
        {
          string message = "Failed to compile assembly from source!";
          // Every entry in the collection is appended on its own line, warnings included, so the
          // exception lists all the compiler's messages.
          foreach (CompilerError error in results.Errors)
          {
            message += Environment.NewLine + error.ToString();
          }
          throw new ApplicationException(message);
        }
      }
    }

    public void Draw( )
    {
      // Invoke passes no arguments, so the proxy method must take none, and any exception it
      // throws arrives wrapped in a TargetInvocationException.
      _DrawMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetLogicalNames( )
    {
      // Any value the proxy method returns is discarded, as in the other three wrappers.
      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetOutputParameters( )
    {
      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetInputParameters( )
    {
      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Nothing happens here; the first use of the type runs the static constructor, which does all
    /// the loading.
    /// </summary>
    public UpstandKerbTypeA_D10( )
    {
    }
  }
}
