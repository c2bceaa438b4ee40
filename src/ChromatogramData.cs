/*
 * Wraps a ChromatogramData object from the IO assembly and reads its properties through MethodInfo
 * handles that LoadType resolves once and stores in static fields shared by all instances. Each
 * public getter invokes the foreign accessor and logs the result when DebugMsg.Collecting is set;
 * the Internal variant skips logging.
 */
using System;
using System.Reflection;

namespace Brimerel.MethodEditor.Framework.Platform
{
	public class ChromatogramData
	{
		private static Assembly m_asm;
		private static Type m_chromatogramDataType;
		private static MethodInfo m_methodGetIntensitiesArray;
		private static MethodInfo m_methodGetLength;
		private static MethodInfo m_methodGetPositionsArray;

		/// <summary>
		/// Foreign instance supplied by the caller; its type is not checked here, so a mismatch
		/// only surfaces when a getter invokes on it.
		/// </summary>
		private object m_internalChromatogramData;

		internal static void LoadType()
		{
			// m_asm doubles as the loaded flag, set only once every lookup has succeeded, so a
			// lookup that throws runs again on the next call.
			if (m_asm == null)
			{
				Assembly asm = AssemblyHelper.IoAssembly;
				m_chromatogramDataType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".ChromatogramData");
				// Preload methods
				m_chromatogramDataType.GetMethods();
				// Property getters are looked up by accessor method name, which is get_ plus the
				// property name.
				m_methodGetIntensitiesArray = m_chromatogramDataType.GetMethod("get_IntensitiesArray");
				m_methodGetLength = m_chromatogramDataType.GetMethod("get_Length");
				m_methodGetPositionsArray = m_chromatogramDataType.GetMethod("get_PositionsArray");
				if (m_methodGetIntensitiesArray == null
					|| m_methodGetLength == null
					|| m_methodGetPositionsArray == null)
				{
					throw new ReflectionTypeLoadException(new Type[] { }, new Exception[] { }, "Error loading all properties of ChromatogramData from " + asm.GetName());
				}
				m_asm = asm;
			}
		}

		internal static Type Type
		{
			get
			{
				LoadType();

				return m_chromatogramDataType;
			}
		}

		public ChromatogramData(object internalChromatogramData)
		{
			LoadType();

			this.m_internalChromatogramData = internalChromatogramData;
			// ToStringInternal reads Length, which logs its own message first, so construction
			// produces two messages while collecting.
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg(string.Format("Creating ChromatogramSettings(({0}))", ToStringInternal()));
			}
		}

		//
		// Getters
		//

		public double[][] IntensitiesArray
		{
			get
			{
				// The result is a jagged array, and the log reports only the outer length, for
				// example [3][] for three inner arrays.
				double[][] intensitiesArray = (double[][])m_methodGetIntensitiesArray.Invoke(m_internalChromatogramData, null);
				if (DebugMsg.Collecting)
				{
					if (intensitiesArray == null)
					{
						DebugMsg.Msg(string.Format("ChromatogramSettings.IntensitiesArray -> <null>"));
					}
					else
					{
						DebugMsg.Msg(string.Format("ChromatogramSettings.IntensitiesArray -> [{0}][]", intensitiesArray.Length));
					}
				}

				return intensitiesArray;
			}
		}

		public int LengthInternal
		{
			get
			{
				// Unboxes the foreign value as int, without logging.
				return (int)m_methodGetLength.Invoke(m_internalChromatogramData, null);
			}
		}

		public int Length
		{
			get
			{
				int length = LengthInternal;
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("ChromatogramSettings.Length -> {0}", length));
				}

				return length;
			}
		}

		public double[][] PositionsArray
		{
			get
			{
				// Same pattern as IntensitiesArray; a null result is passed through and logged as
				// <null>.
				double[][] positionsArray = (double[][])m_methodGetPositionsArray.Invoke(m_internalChromatogramData, null);
				if (DebugMsg.Collecting)
				{
					if (positionsArray == null)
					{
						DebugMsg.Msg(string.Format("ChromatogramSettings.PositionsArray -> <null>"));
					}
					else
					{
						DebugMsg.Msg(string.Format("ChromatogramSettings.PositionsArray -> [{0}][]", positionsArray.Length));
					}
				}

				return positionsArray;
			}
		}

		//
		// ToString for debugging
		//

		public string ToStringInternal()
		{
			// Example: a length of 250 gives "CD[250 elements]".
			return "CD[" + Length + " elements" + "]";
		}
	}
}
