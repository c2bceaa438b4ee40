/*
 * Enumerates the Global Assembly Cache through the Fusion COM interfaces. The constructor turns an
 * optional name into an IAssemblyName filter and opens an IAssemblyEnum on the GAC. The object is
 * its own enumerator, so MoveNext wraps each returned name in an Entry that reads the name,
 * display name and version. Callers dispose the Gac and each Entry to release COM references, and
 * a single instance supports one pass unless Reset is called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Brimerel.MethodEditor.Framework.Platform
{
	/// <summary>
	/// Wrapper functions for accessing GAC content
	/// </summary>
	public class Gac : IDisposable, IEnumerator<Gac.IEntry>, IEnumerable<Gac.IEntry>
	{
		#region Variables

		/// <summary>
		/// Null when no name was given, which makes the enumeration cover the whole GAC.
		/// </summary>
		private IAssemblyName m_search;
		/// <summary>
		/// Null before the first MoveNext and after the last, which Current reports as an error.
		/// </summary>
		private IEntry m_current;
		private IAssemblyEnum m_enum;

		#endregion

		#region Structs, enums and interfaces

		[Flags]
		public enum AsmDisplayFlags
		{
			Version = 0x00000001,
			Culture = 0x00000002,
			PublicKeyToken = 0x00000004,
			PublicKey = 0x00000008,
			Custom = 0x00000010,
			ProcessorArchitecture = 0x00000020,
			LanguageId = 0x00000040,
			Retarget = 0x00000080,
			ConfigMask = 0x00000100,
			MvId = 0x00000200,
			Full = Version | Culture | PublicKeyToken | ProcessorArchitecture | Retarget
		}

		[Flags]
		private enum AsmCacheFlags
		{
			Zap = 0x00000001,
			Gac = 0x00000002,
			Download = 0x00000004,
			Root = 0x00000008,
			RootEx = 0x00000080,
		}

		/// <summary>
		/// Method order must match the native vtable, so Reserved and other unused slots stay
		/// declared.
		/// </summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		 Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
		private interface IAssemblyName
		{
			[PreserveSig]
			int SetProperty(uint propertyId, IntPtr property, uint propertySize);

			[PreserveSig]
			int GetProperty(uint propertyId, IntPtr property, ref uint propertySize);

			[PreserveSig]
			int Finalize();

			[PreserveSig]
			int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder displayName, ref uint displayNameSize, [MarshalAs(UnmanagedType.U4)]AsmDisplayFlags displayFlags);

			[PreserveSig]
			int Reserved(IntPtr refIid, IntPtr reserved1, IntPtr reserved2, StringBuilder reserved3, Int64 reserved4, IntPtr reserved5, uint reserved6, out IntPtr reserved7);

			[PreserveSig]
			int GetName(ref uint size, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer);

			[PreserveSig]
			int GetVersion(out uint high, out uint low);

			[PreserveSig]
			int IsEqual(IAssemblyName name, uint cmpFlags);

			[PreserveSig]
			int Clone(out IAssemblyName name);
		}

		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		 Guid("21B8916C-F28E-11D2-A473-00C04F8EF448")]
		private interface IAssemblyEnum
		{
			[PreserveSig()]
			int GetNextAssembly(IntPtr reserved, out IAssemblyName asmName, uint dwFlags);

			[PreserveSig()]
			int Reset();

			[PreserveSig()]
			int Clone(out IAssemblyEnum asmEnum);
		}

		/// <summary>
		/// Single assembly in GAC
		/// </summary>
		public interface IEntry : IDisposable
		{
			string Name { get; }

			string DisplayName { get; }

			string ArbitraryName(AsmDisplayFlags flags);

			/// <summary>
			/// MS .NET version
			/// </summary>
			ulong Version { get; }
		}

		private class Entry : IEntry
		{
			private IAssemblyName m_name;

			internal Entry(IAssemblyName name)
			{
				m_name = name;
			}

			/// <summary>
			/// The finalizer releases the COM name if Dispose was not called; Dispose nulls the
			/// field, so a second call does nothing.
			/// </summary>
			~Entry()
			{
				Dispose();
			}

			public void Dispose()
			{
				if (m_name != null)
				{
					Marshal.ReleaseComObject(m_name);
					m_name = null;
				}
			}

			public string Name
			{
				get
				{
					uint buflen = 512;
					var buf = new StringBuilder((int)buflen);
					int hr = m_name.GetName(ref buflen, buf);
					if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }
					// The code treats the returned length as including a terminating null and
					// trims one character from the buffer.
					buf.Length = (int)buflen - 1;

					return buf.ToString();
				}
			}

			public string DisplayName
			{
				get
				{
					return ArbitraryName(AsmDisplayFlags.Full);
				}
			}

			public string ArbitraryName(AsmDisplayFlags flags)
			{
				uint buflen = 512;
				var buf = new StringBuilder((int)buflen);
				int hr = m_name.GetDisplayName(buf, ref buflen, flags);
				if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }
				buf.Length = (int)buflen - 1;

				return buf.ToString();
			}

			public ulong Version
			{
				get
				{
					uint high;
					uint low;
					int hr = m_name.GetVersion(out high, out low);
					if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }

					// Packs the two halves into one comparable number: high 0x00010002 and low
					// 0x00030004 give 0x0001000200030004, so larger versions sort higher.
					return ((ulong)high << 32) | low;
				}
			}
		}

		#endregion

		#region Functions

		[DllImport("Fusion.dll", CharSet = CharSet.Auto)]
		static private extern int CreateAssemblyEnum(out IAssemblyEnum asmEnum, IntPtr reserved, IAssemblyName name, [MarshalAs(UnmanagedType.U4)]AsmCacheFlags flags, IntPtr reserved2);

		[DllImport("Fusion.dll", CharSet = CharSet.Auto)]
		static private extern int CreateAssemblyNameObject(out IAssemblyName asmName, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, IntPtr reserved);

		#endregion

		#region Constructor and destructor

		public Gac() : this(null)
		{
		}

		public Gac(string name)
		{
			name = (name ?? "").Trim();

			int hr;
			if (name != "")
			{
				// Flag 1 is passed only for names containing a comma, which carry attributes after
				// the simple name.
				hr = CreateAssemblyNameObject(out m_search, name, (uint)(name.Contains(",") ? 1 : 0), IntPtr.Zero);

				if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }
			}

			hr = CreateAssemblyEnum(out m_enum, IntPtr.Zero, m_search, AsmCacheFlags.Gac, IntPtr.Zero);

			// On failure the search name is released before throwing, because a constructor that
			// throws leaves no object for the caller to dispose.
			if (hr != 0)
			{
				if (m_search != null) { Marshal.ReleaseComObject(m_search); }
				Marshal.ThrowExceptionForHR(hr);
			}
		}

		~Gac()
		{
			Dispose();
		}

		#endregion

		#region IDisposable implementation

		/// <summary>
		/// Releases all resources before object is released
		/// </summary>
		public void Dispose()
		{
			if (m_enum != null)
			{
				Marshal.ReleaseComObject(m_enum);
				m_enum = null;
			}
			if (m_search != null)
			{
				Marshal.ReleaseComObject(m_search);
				m_search = null;
			}
		}

		#endregion

		#region IEnumerator<Gac.IEntry> implementation

		public IEntry Current
		{
			get
			{
				if (m_current == null)
				{
					throw new InvalidOperationException("Enumeration not started or at the end");
				}

				return m_current;
			}
		}

		object System.Collections.IEnumerator.Current
		{
			get
			{
				return Current;
			}
		}

		public bool MoveNext()
		{
			IAssemblyName name;
			int hr = m_enum.GetNextAssembly(IntPtr.Zero, out name, 0);
			// hr 1 marks the end of the enumeration; any other non-zero value throws.
			if (hr == 1)
			{
				m_current = null;
				return false;
			}
			if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }

			// A new Entry for each step; the caller owns it and disposes it.
			m_current = new Entry(name);

			return true;
		}

		public void Reset()
		{
			int hr = m_enum.Reset();
			if (hr != 0) { Marshal.ThrowExceptionForHR(hr); }
		}

		public IEnumerator<IEntry> GetEnumerator()
		{
			// Returns this without Reset, so a second foreach over the same instance continues
			// where the first ended.
			return this;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this;
		}

		#endregion
	}
}
