// Stand-in for the vendor's raw-file reader (see README.md): the small value types that the
// wrapper in src/ reaches through reflection, with only the members it calls.
using System;

namespace BrimerelFisher.Foundation.IO
{
	public enum OpenFlag
	{
		ReadOnly = 0,
	}

	public enum InstrumentType
	{
		MassSpec = 0,
	}

	public class Range
	{
		public Range(double low, double high)
		{
			Low = low;
			High = high;
		}

		public double Low { get; private set; }

		public double High { get; private set; }
	}

	public class ChromatogramSettings
	{
		public enum TraceType
		{
			MassRange,
			TIC,
			BasePeak,
			Fragment
		}

		private Range[] m_massRanges = new Range[0];

		public TraceType Trace { get; set; }

		/// <summary>
		/// Setting it resizes MassRanges, keeping the ranges already there.
		/// </summary>
		public int MassRangeCount
		{
			get { return m_massRanges.Length; }
			set { Array.Resize(ref m_massRanges, value); }
		}

		public double FragmentMass { get; set; }

		/// <summary>
		/// Null means every scan.
		/// </summary>
		public ScanFilter Filter { get; set; }

		/// <summary>
		/// The live array: the wrapper writes ranges into it.
		/// </summary>
		public Range[] MassRanges
		{
			get { return m_massRanges; }
		}
	}

	public class ChromatogramData
	{
		internal ChromatogramData(double[][] positions, double[][] intensities)
		{
			PositionsArray = positions;
			IntensitiesArray = intensities;
		}

		/// <summary>
		/// The number of traces.
		/// </summary>
		public int Length
		{
			get { return PositionsArray.Length; }
		}

		public double[][] PositionsArray { get; private set; }

		public double[][] IntensitiesArray { get; private set; }
	}
}
