/*
 * Wraps a Range object from the IO assembly, created from two doubles or taken from a foreign
 * array element. It reads Low and High through cached reflection accessors. Public getters log
 * when DebugMsg.Collecting is set; the Internal ones do not.
 */
using System;
using System.Reflection;

namespace Brimerel.MethodEditor.Framework.Platform
{
	public class Range
	{
		private static Assembly m_asm;
		private static Type m_rangeType;
		private static MethodInfo m_methodGetLow;
		private static MethodInfo m_methodGetHigh;

		private object m_internalRange;

		internal static void LoadType()
		{
			if (m_asm == null)
			{
				Assembly asm = AssemblyHelper.IoAssembly;
				m_rangeType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".Range");
				// Preload methods
				m_rangeType.GetMethods();
				m_methodGetLow = m_rangeType.GetMethod("get_Low");
				m_methodGetHigh = m_rangeType.GetMethod("get_High");
				if (m_methodGetLow == null || m_methodGetHigh == null)
				{
					throw new ReflectionTypeLoadException(new Type[] { }, new Exception[] { }, "Error loading all properties of Range from " + asm.GetName());
				}
				m_asm = asm;
			}
		}

		/// <summary>
		/// Builds the foreign Range through its (double, double) constructor; bounds are passed in
		/// the given order without checking.
		/// </summary>
		public Range(double lowerBound, double upperBound)
		{
			LoadType();
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg(string.Format("Creating Range({0}, {1})", lowerBound, upperBound));
			}

			// Constructor
			m_internalRange = AssemblyHelper.CreateAssemblyTypeObject(m_rangeType, new Type[] { typeof(double), typeof(double) }, new object[] { lowerBound, upperBound });
		}

		/// <summary>
		/// Used by MassRangesArray to wrap an existing element; logging reads both bounds, so a
		/// non-Range object fails here when collecting.
		/// </summary>
		internal Range(object internalRange)
		{
			LoadType();

			m_internalRange = internalRange;
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg(string.Format("Creating Range(({0}, {1}))", LowInternal, HighInternal));
			}
		}

		/// <summary>
		/// Returns the wrapped object, which MassRangesArray stores into the foreign array.
		/// </summary>
		public object GetRange()
		{
			if (DebugMsg.Collecting)
			{
				DebugMsg.Msg("Range FOUNDATION ACCESS");
			}
			return m_internalRange;
		}

		//
		// Getters & Setters
		//

		public double LowInternal
		{
			get
			{
				return (double)m_methodGetLow.Invoke(m_internalRange, null);
			}
		}

		public double Low
		{
			get
			{
				double low = LowInternal;
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("Range.Low -> {0}", low));
				}

				return low;
			}
		}

		public double HighInternal
		{
			get
			{
				return (double)m_methodGetHigh.Invoke(m_internalRange, null);
			}
		}

		public double High
		{
			get
			{
				double high = HighInternal;
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg(string.Format("Range.High -> {0}", high));
				}

				return high;
			}
		}

		//
		// ToString for debugging
		//

		internal string ToStringInternal()
		{
			// Example: Low 100 and High 200.5 give "R[100, 200.5]", formatted with the current
			// culture.
			return "R[" + LowInternal + ", " + HighInternal + "]";
		}
	}
}
