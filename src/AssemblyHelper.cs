/*
 * Finds and loads an assembly by name. It first checks the assemblies already in the current
 * AppDomain, then the GAC with the highest version first, then a list of folders, and shows a
 * message box on the first failure only. The GAC lookup goes through GacResolve. Two small
 * reflection helpers look up a type by name and invoke the constructor that matches an exact
 * parameter signature.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Brimerel.MethodEditor.Framework.Platform
{
	public static partial class AssemblyHelper
	{
		/// <summary>
		/// Static for the process: it is cleared after the first failed load, so later failures
		/// return null without another message box.
		/// </summary>
		private static bool m_first = true;

		// Load the assembly from the GAC, return null if not found
		private static Assembly GetGacAssembly(string assemblyName)
		{
			// Display names arrive newest first; one that fails to load is skipped and the next
			// older one is tried.
			foreach (string an in GacResolve(assemblyName))
			{
				Assembly loadedGacAssembly;
				try
				{
					loadedGacAssembly = Assembly.Load(an);
				}
				catch
				{
					continue;
				}
				return loadedGacAssembly;
			}

			return null;
		}

		public static Assembly GetAssembly(string assemblyName)
		{
			// Remove ", Version=..." for search
			int pos = 0;
			string justName = assemblyName;
			// Example: "BrimerelFisher.Foundation.IO_x64, Version=..." gives justName
			// "BrimerelFisher.Foundation.IO_x64", which is matched case-insensitively below and
			// probed as the file "BrimerelFisher.Foundation.IO_x64.DLL".
			if ((pos = assemblyName.IndexOf(',')) >= 0)
			{
				justName = assemblyName.Substring(0, pos);
			}

			var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			if (loadedAssemblies != null && loadedAssemblies.Length > 0)
			{
				foreach (var loadedAssembly in loadedAssemblies)
				{
					if (loadedAssembly.GetName().Name.Equals(justName, StringComparison.InvariantCultureIgnoreCase))
					{
						return loadedAssembly;
					}
				}
			}

			// Reached only when no loaded assembly has the short name; the GAC lookup gets the
			// full string, not justName.
			Assembly assembly = GetGacAssembly(assemblyName);
			if (assembly != null)
			{
				return assembly;
			}

			string oldPath = Environment.GetEnvironmentVariable("PATH");
			List<string> oldPathElements = new List<string>(oldPath.Split(new char[] { ';' }));
			List<string> newDllPath = new List<string>(oldPathElements);

			// Check the process folder first, then the Foundation folder, our own folder and the fallback subfolders.
			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			string ptmScriptsDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string processDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string brimerelDir = Path.Combine(Path.Combine(programFiles, "Brimerel"), "Foundation");

			// Search order is the process folder, every existing PATH entry, the Foundation folder
			// under Program Files, this assembly's folder, then the two Fallback subfolders; a
			// folder listed twice is probed twice.
			newDllPath.Insert(0, processDir);
			newDllPath.Add(brimerelDir);
			newDllPath.Add(ptmScriptsDir);
			newDllPath.Add(Path.Combine(processDir, "Fallback"));
			newDllPath.Add(Path.Combine(ptmScriptsDir, "Fallback"));

			string firstError = null;
			foreach (string path in newDllPath)
			{
				try
				{
					string filepath = Path.GetFullPath(Path.Combine(path, justName + ".DLL"));
					if (File.Exists(filepath))
					{
						// Temporarily put the folder on the PATH while loading
						try
						{
							// Only folders not already on PATH are appended, and the finally block
							// restores the original PATH whether LoadFrom succeeds or throws.
							if (!oldPathElements.Contains(path))
							{
								Environment.SetEnvironmentVariable("PATH", oldPath + ';' + path);
							}
							assembly = Assembly.LoadFrom(filepath);
							if (assembly != null)
							{
								break;
							}
						}
						finally
						{
							Environment.SetEnvironmentVariable("PATH", oldPath);
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception for a folder, including one from LoadFrom, moves on to the
					// next folder; only the first is kept for the failure message.
					if (firstError == null)
					{
						firstError = ex.ToString();
					}
				}
			}

			string msg;
			if (assembly != null)
			{
				msg = "Loaded assembly " + assembly.FullName;
			}
			else
			{
				msg = "Can not load assembly " + justName + ":\n\n" + firstError;
				if (m_first)
				{
					m_first = false;
					MessageBox.Show(msg, Process.GetCurrentProcess().MainModule.ModuleName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				}
			}

			return assembly;
		}

		public static Type GetAssemblyType(Assembly asm, string className)
		{
			return asm.GetType(className);
		}

		public static object CreateAssemblyTypeObject(Type type, Type[] signature, object[] parameters)
		{
			ConstructorInfo constructor = type.GetConstructor(signature);

			return constructor.Invoke(parameters);
		}
	}
}
