/*
 * Hooks the AppDomain resolve event while the module is loaded (OnImport adds it, OnRemove removes
 * it). Failed assembly loads are answered first from assemblies already loaded, then from a DLL in
 * this module's folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Management.Automation;

// ReSharper disable MergeConditionalExpression

namespace Cyverex.Graph.PowerShell.BuiltinScripts
{
	public class ModuleAssemblyLoader : IModuleAssemblyInitializer, IModuleAssemblyCleanup
	{
		private static readonly string _moduleDir = Path.GetDirectoryName(typeof(ModuleAssemblyLoader).Assembly.Location);

		public void OnImport()
		{
			AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
		}

		public void OnRemove(PSModuleInfo psModuleInfo)
		{
			AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
		}

		private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			var asmName = new AssemblyName(args.Name).Name;

			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (string.Equals(asm.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase))
				{
					return asm;
				}
			}

			var asmPath = Path.Combine(_moduleDir, asmName + ".dll");

			if (!File.Exists(asmPath))
			{
				return null;
			}

			return Assembly.LoadFrom(asmPath);
		}
	}
}
