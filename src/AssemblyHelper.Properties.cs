using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brimerel.MethodEditor.Framework.Platform
{
	public static partial class AssemblyHelper
	{
		// These are referenced in all the classes

		private static Assembly m_ioAssembly = null;

		/// <summary>
		/// Cached because the bitness cannot change within a process.
		/// </summary>
		private static bool? m_is64bit = null;
		private static bool Is64Bit
		{
			get
			{
				if (!m_is64bit.HasValue)
				{
					// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one.
					m_is64bit = (IntPtr.Size > 4);
				}
				return m_is64bit.Value;
			}
		}

		/// <summary>
		/// Namespace prefix used to build the full type names inside the loaded assembly.
		/// </summary>
		public static string IoName
		{
			get
			{
				return "BrimerelFisher.Foundation.IO";
			}
		}

		public static string IoFileName32
		{
			get { return "BrimerelFisher.Foundation.IO"; }
		}

		public static string IoFileName64
		{
			get { return "BrimerelFisher.Foundation.IO_x64"; }
		}

		/// <summary>
		/// Uses GAC API to fetch full name of given assembly
		/// </summary>
		/// <param name="partial">Short or partial name of the assembly</param>
		/// <returns>Array with found assemblies, sorted from highest version to lowest</returns>
		private static string[] GacResolve(string partial)
		{
			using (var assemblyCache = new Gac(partial))
			{
				var assemblies = new List<Gac.IEntry>(assemblyCache);
				// Negated compare sorts descending, highest version first; Version packs major and
				// minor in the high 32 bits.
				assemblies.Sort((entry1, entry2) => -entry1.Version.CompareTo(entry2.Version));

				var result = new string[assemblies.Count];
				for (int i = 0; i < assemblies.Count; i++)
				{
					result[i] = assemblies[i].DisplayName;
					// Each entry holds a COM object, released as soon as its display name is
					// copied.
					assemblies[i].Dispose();
				}

				return result;
			}
		}

		/// <summary>
		/// Picks the assembly name that matches the bitness of the running process. A failed load
		/// leaves null, so the next access tries again.
		/// </summary>
		public static Assembly IoAssembly
		{
			get
			{
				if (m_ioAssembly == null)
				{
					m_ioAssembly = GetAssembly(Is64Bit ? IoFileName64 : IoFileName32);
				}
				return m_ioAssembly;
			}
		}
	}
}
