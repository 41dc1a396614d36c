/*
 * Runs Host.exe under mono as a separate process, in a fresh temporary folder for each test, and
 * checks its exit code, its combined output and the proxy DLL it writes. NewHost copies the built
 * files but leaves out any proxy DLL, so the first Run in a folder must build the proxy from
 * ProxyDllTemplate.tpl. The later tests control rebuilding through the template's content and
 * write time. An equal time keeps the proxy, a later time rebuilds it, a template that does not
 * compile fails, and a missing template works only while a proxy exists.
 */
using System.Diagnostics;
using Xunit;

// Each test starts the host stand-in in a fresh folder, as the subassembly's state is static.
public class HostTests
{
  private const string Proxy = "cba72060334e472fa739e5a4d707b002_Proxy.dll";

  private static string NewHost( )
  {
    // The relative path climbs four levels from the test output folder to the stubs project's
    // net48 build output.
    string built = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin/Debug/net48");
    string dir = Directory.CreateTempSubdirectory().FullName;
    // Skipping proxy DLLs makes the first Run in each folder build one from the template.
    foreach (string file in Directory.GetFiles(built).Where(f => !f.Contains("_Proxy.dll")))
    {
      File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
    }
    return dir;
  }

  private static (int, string) Run(string dir)
  {
    ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
    using Process process = Process.Start(start)!;
    // Reading stderr asynchronously while stdout is read synchronously avoids a deadlock when
    // either pipe buffer fills.
    Task<string> error = process.StandardError.ReadToEndAsync();
    string output = process.StandardOutput.ReadToEnd() + error.Result;
    process.WaitForExit();
    return (process.ExitCode, output);
  }

  [Fact]
  public void FirstStartBuildsProxyAndForwardsTheFourCalls( )
  {
    string dir = NewHost();
    (int code, string output) = Run(dir);
    Assert.Equal(0, code);
    string[] calls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
    // Trim drops the trailing newline, so splitting gives exactly four lines, one per forwarded
    // call, in call order.
    Assert.Equal(calls.Select(c => c + " UpstandKerbTypeA_D10 cba72060334e472fa739e5a4d707b002 13.4.1358.0"), output.Trim().Split('\n'));
    Assert.True(File.Exists(Path.Combine(dir, Proxy)));
  }

  [Fact]
  public void CurrentProxyIsKeptAndNewerTemplateRebuildsIt( )
  {
    string dir = NewHost();
    string proxy = Path.Combine(dir, Proxy), template = Path.Combine(dir, "ProxyDllTemplate.tpl");
    Run(dir);
    DateTime built = File.GetLastWriteTime(proxy);
    // An equal write time must not count as newer, so the next Run keeps the proxy untouched.
    File.SetLastWriteTime(template, built);
    Assert.Equal(0, Run(dir).Item1);
    Assert.Equal(built, File.GetLastWriteTime(proxy));
    // Prefixing "v2 " to the template's printed text makes a rebuilt proxy visible in the output
    // alone.
    File.WriteAllText(template, File.ReadAllText(template).Replace("(call + \" ", "(\"v2 \" + call + \" "));
    File.SetLastWriteTime(template, built.AddMinutes(1));
    Assert.Contains("v2 Draw UpstandKerbTypeA_D10", Run(dir).Item2);
  }

  [Fact]
  public void TemplateThatDoesNotCompileFailsAndLeavesNoProxy( )
  {
    string dir = NewHost(), template = Path.Combine(dir, "ProxyDllTemplate.tpl");
    Run(dir);
    File.WriteAllText(template, "public class %SubassemblyClassName_Proxy% { int }");
    File.SetLastWriteTime(template, DateTime.Now.AddMinutes(1));
    (int code, string output) = Run(dir);
    Assert.NotEqual(0, code);
    Assert.Contains("Failed to compile assembly from source!", output);
    Assert.Contains("error CS", output);
    Assert.False(File.Exists(Path.Combine(dir, Proxy)));
  }

  [Fact]
  public void MissingTemplateKeepsProxyAndFailsWithoutOne( )
  {
    string dir = NewHost();
    Run(dir);
    File.Delete(Path.Combine(dir, "ProxyDllTemplate.tpl"));
    (int code, string output) = Run(dir);
    Assert.Equal(0, code);
    Assert.Contains("Draw UpstandKerbTypeA_D10", output);
    // With neither template nor proxy present, nothing can be built, so this Run must fail.
    File.Delete(Path.Combine(dir, Proxy));
    (code, output) = Run(dir);
    Assert.NotEqual(0, code);
    Assert.Contains("FileNotFoundException", output);
  }
}
