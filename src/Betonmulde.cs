/*
 * Builds a proxy assembly from a template file on first use of the class, by filling in
 * placeholders and compiling it with the C# CodeDOM compiler. It then loads that assembly and
 * forwards four public calls to an instance of its type by reflection. The static constructor
 * decides whether to rebuild, compiles if needed, and then calls InitializeMethods.
 * InitializeMethods fills the shared static method handles and the single proxy instance that
 * every Draw and Get call uses. The DLL sits beside this assembly, while the template sits beside
 * the host executable.
 */
using System;

namespace Subassembly
{
    class Betonmulde
    {
        /// <summary>
        /// One instance shared by all Betonmulde objects; every wrapper method invokes its handle
        /// on this same object.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        static Betonmulde()
        {
            string currentAssemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string proxyDLLPath = System.IO.Path.Combine(currentAssemblyPath, "8be670a2b30a4b7aabac1198412d6963_Proxy.dll");
            string appPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templatePath = System.IO.Path.Combine(appPath, "ProxyDllTemplate.tpl");

            // Rebuild when the DLL is absent, or when the template's last write time is later than
            // the DLL's, so edits to the template reach the compiled proxy.
            bool shouldRecreate = false;
            if (!System.IO.File.Exists(proxyDLLPath))
                shouldRecreate = true;
            else
            {
                // With an existing DLL but no template, the existing DLL is loaded as it is.
                if (System.IO.File.Exists(templatePath))
                {
                    System.DateTime proxyLTW = System.IO.File.GetLastWriteTime(proxyDLLPath);
                    System.DateTime templateLTW = System.IO.File.GetLastWriteTime(templatePath);
                    if (proxyLTW < templateLTW)
                        shouldRecreate = true;
                }
            }

            if (shouldRecreate)
            {
                // This is also reached when the DLL is absent and the template is absent too, so
                // ReadAllText then throws FileNotFoundException out of the static constructor.
                string proxyCodesTemplate = System.IO.File.ReadAllText(templatePath);
                // Plain text substitution: each placeholder token is replaced everywhere it
                // appears in the template.
                string proxyCodes = proxyCodesTemplate.Replace("%SubassemblyClassName_Proxy%", "Betonmulde");
                proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "8be670a2b30a4b7aabac1198412d6963");
                proxyCodes = proxyCodes.Replace("%Version_Proxy%", "10.5.604.0");
                
                string win_forms = "System.Windows.Forms.dll";
                string csharpLib = "Microsoft.CSharp.dll";
                string systemLib = "System.dll";
                string[] assemblyReferences = { win_forms, csharpLib, systemLib };

                // The old DLL is removed first, so if compilation then fails no DLL remains and
                // the next run tries to rebuild.
                if (System.IO.File.Exists(proxyDLLPath))
                    System.IO.File.Delete(proxyDLLPath);

                CompileCodes(proxyCodes, assemblyReferences, proxyDLLPath);
            }

            InitializeMethods(proxyDLLPath);
        }

        static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown on out of the static constructor,
            // so later use of this class raises TypeInitializationException that holds the cause.
            System.Reflection.Assembly proxyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
            // Passing true makes GetType throw TypeLoadException instead of returning null when
            // the type name is not in the assembly.
            Type proxyClass = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Betonmulde", true);

            // GetMethod by name alone throws AmbiguousMatchException if the proxy type has
            // overloads with that name.
            _DrawMethod = proxyClass.GetMethod("Draw");
            _GetLogicalNamesMethod = proxyClass.GetMethod("GetLogicalNames");
            _GetInputParametersMethod = proxyClass.GetMethod("GetInputParameters");
            _GetOutputParametersMethod = proxyClass.GetMethod("GetOutputParameters");

            _subassemblyProxy = System.Activator.CreateInstance(proxyClass);
        }

        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and the compiled library is written
            // directly to outputDLLPath.
            var codeCompilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            codeCompilerParams.GenerateExecutable = false;

            using (var csProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                var compilerResult = csProvider.CompileAssemblyFromSource(codeCompilerParams, sourceCodes);
                if (compilerResult.Errors.HasErrors)
                {
                    // The message lists every entry in Errors, warnings included, one per line,
                    // but only the presence of real errors triggers the throw.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + System.Environment.NewLine + string.Join(System.Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(compilerResult.Errors)));
                }
            }
        }

        /// <summary>
        /// The method is invoked with no arguments and its return value is discarded; an exception
        /// raised inside the proxy method arrives wrapped in TargetInvocationException.
        /// </summary>
        public void Draw()
        {
            // If the template has no such method, the null method handle makes this throw
            // NullReferenceException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            // Same pattern as Draw: no arguments, and the result is discarded.
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
