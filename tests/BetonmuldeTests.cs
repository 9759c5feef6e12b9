/*
 * Runs Host.exe as a separate process in a fresh temporary folder holding the host, the
 * subassembly and the proxy template, then checks its exit code and printed text. A first run in a
 * folder is expected to build the proxy DLL from the template. Later runs check when that proxy is
 * rebuilt, what a template that fails to compile leaves behind, and that a proxy with no template
 * beside it still loads.
 */
using Xunit;

namespace Tests
{
    public class BetonmuldeTests
    {
        /// <summary>
        /// Each call is expected to print its name, a colon, a space and this text; the proxy file
        /// name repeats its middle token.
        /// </summary>
        const string Values = "Betonmulde 8be670a2b30a4b7aabac1198412d6963 10.5.604.0";

        // A new folder holding Host.exe, Betonmulde.dll and the template, as the host lays them out.
        static string NewFolder()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            foreach (string file in new[] { "Host.exe", "Betonmulde.dll", "ProxyDllTemplate.tpl" })
                System.IO.File.Copy(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, file), System.IO.Path.Combine(folder, file));
            return folder;
        }

        // Starts Host.exe in the folder with the given calls; returns its exit code and all it printed.
        static System.Tuple<int, string> Start(string folder, params string[] calls)
        {
            // Call names are joined with spaces, so each name must be a single word to arrive as
            // one argument.
            var startInfo = new System.Diagnostics.ProcessStartInfo("mono", System.IO.Path.Combine(folder, "Host.exe") + " " + string.Join(" ", calls))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                // The output is all of stdout followed by all of stderr, not interleaved, so tests
                // can only search or trim the whole text.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return System.Tuple.Create(process.ExitCode, output);
            }
        }

        static string Template(string folder)
        {
            return System.IO.Path.Combine(folder, "ProxyDllTemplate.tpl");
        }

        static string ProxyDll(string folder)
        {
            return System.IO.Path.Combine(folder, "8be670a2b30a4b7aabac1198412d6963_Proxy.dll");
        }

        [Theory]
        [InlineData("Draw")]
        [InlineData("GetLogicalNames")]
        [InlineData("GetInputParameters")]
        [InlineData("GetOutputParameters")]
        public void EachCallReachesTheProxyBuiltFromTheTemplate(string call)
        {
            // A new folder means the proxy is built from the template during this very run.
            var result = Start(NewFolder(), call);

            Assert.Equal(0, result.Item1);
            Assert.Equal(call + ": " + Values, result.Item2.Trim());
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(60, true)]
        public void OnlyATemplateWrittenAfterTheProxyRebuildsIt(int secondsAfterProxy, bool rebuilt)
        {
            string folder = NewFolder();
            // A run with no calls only loads the subassembly, which is expected to leave a built
            // proxy for the next run.
            Start(folder);
            // Only a proxy rebuilt from this edited template prints Values followed by " changed".
            System.IO.File.WriteAllText(Template(folder), System.IO.File.ReadAllText(Template(folder)).Replace("%Version_Proxy%", "%Version_Proxy% changed"));
            System.DateTime proxyTime = new System.DateTime(2020, 1, 1);
            System.IO.File.SetLastWriteTime(ProxyDll(folder), proxyTime);
            // With 0 the two times are equal and no rebuild is expected; with 60 the template is
            // newer and the proxy is rebuilt, so equal times count as not newer.
            System.IO.File.SetLastWriteTime(Template(folder), proxyTime.AddSeconds(secondsAfterProxy));

            var result = Start(folder, "Draw");

            Assert.Equal(0, result.Item1);
            Assert.Equal(rebuilt, result.Item2.Contains(Values + " changed"));
        }

        [Fact]
        public void ATemplateThatDoesNotCompileFailsAndLeavesNoProxy()
        {
            string folder = NewFolder();
            Start(folder);
            System.IO.File.WriteAllText(Template(folder), "not C#");
            // Dating the template after the proxy forces the next run to compile it.
            System.IO.File.SetLastWriteTime(Template(folder), System.IO.File.GetLastWriteTime(ProxyDll(folder)).AddSeconds(60));

            var result = Start(folder, "Draw");

            Assert.NotEqual(0, result.Item1);
            Assert.Contains("TypeInitializationException", result.Item2);
            // The failed build must delete the old proxy rather than leave it in place.
            Assert.False(System.IO.File.Exists(ProxyDll(folder)));
        }

        [Fact]
        public void AProxyWithoutTemplateIsLoadedAsItIs()
        {
            string folder = NewFolder();
            Start(folder);
            // With no template there is nothing to compare or rebuild from, so the output still
            // matches Values unchanged.
            System.IO.File.Delete(Template(folder));

            var result = Start(folder, "Draw");

            Assert.Equal(0, result.Item1);
            Assert.Equal("Draw: " + Values, result.Item2.Trim());
        }
    }
}
