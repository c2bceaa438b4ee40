/*
 * Creates and edits a ChromatogramSettings object from the IO assembly through reflection.
 * LoadType resolves the type and its property accessors once into static fields, and the
 * constructor then builds the foreign object with its parameterless constructor. Public setters
 * log when DebugMsg.Collecting is set and forward to Internal properties. These invoke the foreign
 * accessors, converting the enum to int and ScanFilter or Range wrappers to the objects they hold.
 * The nested MassRangesArray exposes the foreign mass range array, fetched anew on every access.
 */
using System;
using System.Reflection;

namespace Brimerel.MethodEditor.Framework.Platform
{
	public class ChromatogramSettings
	{
		/// <summary>
		/// Values cross to the foreign enum by their numeric value, so this member order has to
		/// stay aligned with it.
		/// </summary>
		public enum TraceType
		{
			MassRange,
			TIC,
			BasePeak,
			Fragment
		}

		/// <summary>
		/// Holds only its parent. The indexer reads and writes elements of the array returned by
		/// the foreign MassRanges getter through Array.GetValue and SetValue, which throw
		/// IndexOutOfRangeException for an index outside that array.
		/// </summary>
		public class MassRangesArray
		{
			private ChromatogramSettings m_parent;

			internal MassRangesArray(ChromatogramSettings parent)
			{
				this.m_parent = parent;
			}

			public int Length
			{
				get
				{
					return ((Array)m_methodGetMassRanges.Invoke(m_parent.GetChromatogramSettings(), null)).Length;
				}
			}

			public Range this[int index]
			{
				get
				{
					// Each element is wrapped in a new Range, so two reads of one index give
					// different wrapper objects.
					return new Range(((Array)m_methodGetMassRanges.Invoke(m_parent.GetChromatogramSettings(), null)).GetValue(index));
				}
				set
				{
					((Array)m_methodGetMassRanges.Invoke(m_parent.GetChromatogramSettings(), null)).SetValue(value.GetRange(), index);
				}
			}
		}

		/// <summary>
		/// Set last in LoadType as the loaded flag, only after every accessor below has resolved.
		/// </summary>
		private static Assembly m_asm;
		private static Type m_chromatogramSettingsType;
		private static Type m_traceTypeType;
		private static MethodInfo m_methodGetTrace;
		private static MethodInfo m_methodSetTrace;
		private static MethodInfo m_methodGetMassRangeCount;
		private static MethodInfo m_methodSetMassRangeCount;
		private static MethodInfo m_methodGetFragmentMass;
		private static MethodInfo m_methodSetFragmentMass;
		private static MethodInfo m_methodGetFilter;
		private static MethodInfo m_methodSetFilter;
		private static MethodInfo m_methodGetMassRanges;

		private object m_internalChromatogramSettings;

		internal static void LoadType()
		{
			if (m_asm == null)
			{
				Assembly asm = AssemblyHelper.IoAssembly;
				m_chromatogramSettingsType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".ChromatogramSettings");
				// ChromatogramSettings+TraceType is the reflection form of a nested type name.
				m_traceTypeType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".ChromatogramSettings+TraceType");
				// Preload methods
				m_chromatogramSettingsType.GetMethods();
				m_methodGetTrace = m_chromatogramSettingsType.GetMethod("get_Trace");
				m_methodGetMassRangeCount = m_chromatogramSettingsType.GetMethod("get_MassRangeCount");
				m_methodGetFragmentMass = m_chromatogramSettingsType.GetMethod("get_FragmentMass");
				m_methodGetFilter = m_chromatogramSettingsType.GetMethod("get_Filter");

				m_methodSetTrace = m_chromatogramSettingsType.GetMethod("set_Trace");
				m_methodSetMassRangeCount = m_chromatogramSettingsType.GetMethod("set_MassRangeCount");
				m_methodSetFragmentMass = m_chromatogramSettingsType.GetMethod("set_FragmentMass");
				m_methodSetFilter = m_chromatogramSettingsType.GetMethod("set_Filter");

				m_methodGetMassRanges = m_chromatogramSettingsType.GetMethod("get_MassRanges");

				// A missing getter or setter throws and leaves m_asm null, so the next LoadType
				// call repeats the lookups.
				if (m_methodGetTrace == null || m_methodSetTrace == null
					|| m_methodGetMassRangeCount == null || m_methodSetMassRangeCount == null
					|| m_methodGetFragmentMass == null || m_methodSetFragmentMass == null
					|| m_methodGetFilter == null || m_methodSetFilter == null
					|| m_methodGetMassRanges == null)
				{
					throw new ReflectionTypeLoadException(new Type[] { }, new Exception[] { }, "Error loading all properties of ChromatogramSettings from " + asm.GetName());
				}
				m_asm = asm;
			}
		}

		internal static Type Type
		{
			get
			{
				LoadType();

				return m_chromatogramSettingsType;
			}
		}

		public ChromatogramSettings()
		{
			LoadType();
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg("Creating ChromatogramSettings()");
			}

			// Constructor
			m_internalChromatogramSettings = AssemblyHelper.CreateAssemblyTypeObject(m_chromatogramSettingsType, new Type[] { }, new object[] { });
		}

		/// <summary>
		/// Hands out the foreign object itself, so other wrappers can pass it to foreign methods,
		/// and changes made through it show in this wrapper.
		/// </summary>
		public object GetChromatogramSettings()
		{
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg("ChromatogramSettings FOUNDATION ACCESS");
			}
			return m_internalChromatogramSettings;
		}

		//
		// Getters & Setters
		//

		private TraceType TraceInternal
		{
			get
			{
				return (TraceType)m_methodGetTrace.Invoke(m_internalChromatogramSettings, null);
			}
			set
			{
				// Passed as int, matching the numeric conversion used on the getter side.
				m_methodSetTrace.Invoke(m_internalChromatogramSettings, new object[] { (int)value });
			}
		}

		public TraceType Trace
		{
			set
			{
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("ChromatogramSettings.Trace = {0}", value));
				}
				TraceInternal = value;
			}
		}

		public int MassRangeCountInternal
		{
			get
			{
				return (int)m_methodGetMassRangeCount.Invoke(m_internalChromatogramSettings, null);
			}
			set
			{
				m_methodSetMassRangeCount.Invoke(m_internalChromatogramSettings, new object[] { value });
			}
		}

		public int MassRangeCount
		{
			set
			{
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("ChromatogramSettings.MassRangeCount = {0}", value));
				}
				MassRangeCountInternal = value;
			}
		}

		public double FragmentMassInternal
		{
			get
			{
				return (double)m_methodGetFragmentMass.Invoke(m_internalChromatogramSettings, null);
			}
			set
			{
				m_methodSetFragmentMass.Invoke(m_internalChromatogramSettings, new object[] { value });
			}
		}

		public double FragmentMass
		{
			set
			{
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("ChromatogramSettings.FragmentMass = {0}", value));
				}
				FragmentMassInternal = value;
			}
		}

		/// <summary>
		/// Null maps to null in both directions; otherwise the foreign filter is wrapped in, or
		/// unwrapped from, a ScanFilter.
		/// </summary>
		public ScanFilter FilterInternal
		{
			get
			{
				object filter = m_methodGetFilter.Invoke(m_internalChromatogramSettings, null);
				if (filter == null)
				{
					return null;
				}
				else
				{
					return new ScanFilter(filter);
				}
			}
			set
			{
				m_methodSetFilter.Invoke(m_internalChromatogramSettings, new object[] { value == null ? null : value.GetScanFilter() });
			}
		}

		public ScanFilter Filter
		{
			set
			{
				if (DebugMsg.Collecting)
				{
					if (value == null)
					{
						DebugMsg.Msg("ChromatogramSettings.Filter = <null>");
					}
					else
					{
						DebugMsg.Msg(string.Format("ChromatogramSettings.Filter = {0}", value.ToStringInternal()));
					}
				}
				FilterInternal = value;
			}
		}

		public MassRangesArray MassRanges
		{
			get
			{
				MassRangesArray rv = new MassRangesArray(this);
				if (DebugMsg.Collecting)
				{
					// rv has no ToString override, so the message shows its type name.
					DebugMsg.Msg(string.Format("ChromatogramSettings.MassRanges -> {0}", rv));
				}

				return rv;
			}
		}

		//
		// ToString for debugging
		//

		internal string ToStringInternal()
		{
			// Reads through the Internal getters, which do not log themselves.
			ScanFilter filterInternal = FilterInternal;
			string filter = filterInternal == null ? "<null>" : filterInternal.ToStringInternal();
			return string.Format("CS[Trace={0}, MassRangeCount={1}, FragmentMass={2}, Filter={3}]", TraceInternal, MassRangeCountInternal, FragmentMassInternal, filter);
		}
	}
}
