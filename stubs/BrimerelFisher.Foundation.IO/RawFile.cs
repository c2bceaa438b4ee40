// Stand-in for the vendor's raw-file reader (see README.md). It reads a plain-text format of its
// own: UTF-8, a record a line, fields separated by tabs, numbers in the invariant culture; blank
// lines and lines starting with '#' are skipped. "InAcquisition<TAB>true|false" sets
// InAcquisition; a scan is "<number><TAB><retention time, minutes><TAB><scan filter><TAB><peaks>",
// the peaks being space-separated "mass:intensity" pairs, possibly none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BrimerelFisher.Foundation.IO
{
	public class RawFile : IDisposable
	{
		private class Scan
		{
			public int Number;
			public double RetentionTime;
			public ScanFilter Filter;
			public List<double> Masses = new List<double>();
			public List<double> Intensities = new List<double>();
		}

		private List<Scan> m_scans = new List<Scan>();

		public string FileName { get; private set; }

		public bool IsError { get; private set; }

		public bool InAcquisition { get; private set; }

		public bool IsThereMSData
		{
			get { return m_scans.Count > 0; }
		}

		public int FirstSpectrum
		{
			get { return m_scans.Count > 0 ? m_scans[0].Number : 0; }
		}

		/// <summary>
		/// The lowest low of the scans' [low-high] ranges; 0 without any.
		/// </summary>
		public double LowMass
		{
			get { return ScanRanges.Select(range => range.Low).DefaultIfEmpty(0).Min(); }
		}

		/// <summary>
		/// The highest high of the scans' [low-high] ranges; 0 without any.
		/// </summary>
		public double HighMass
		{
			get { return ScanRanges.Select(range => range.High).DefaultIfEmpty(0).Max(); }
		}

		private IEnumerable<Range> ScanRanges
		{
			get { return m_scans.SelectMany(scan => scan.Filter.MassRanges); }
		}

		/// <summary>
		/// Reads the whole file; false, with IsError set, when it can't be read or a line doesn't
		/// parse.
		/// </summary>
		public bool Open(string fileName, OpenFlag flag)
		{
			Close();
			FileName = fileName;
			try
			{
				foreach (string line in File.ReadAllLines(fileName, Encoding.UTF8))
				{
					ReadLine(line);
				}
				IsError = false;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
				|| ex is NotSupportedException || ex is FormatException || ex is OverflowException)
			{
				Close();
				IsError = true;
			}
			return !IsError;
		}

		private void ReadLine(string line)
		{
			if (line.Trim().Length == 0 || line.StartsWith("#"))
			{
				return;
			}
			string[] fields = line.Split('\t');
			if (fields.Length == 2 && fields[0] == "InAcquisition")
			{
				InAcquisition = bool.Parse(fields[1]);
				return;
			}
			if (fields.Length != 3 && fields.Length != 4)
			{
				throw new FormatException("Not a scan: " + line);
			}
			var scan = new Scan
			{
				Number = int.Parse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture),
				RetentionTime = double.Parse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture),
				Filter = ScanFilter.FromString(fields[2]),
			};
			string peaks = fields.Length == 4 ? fields[3] : "";
			foreach (string peak in peaks.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = peak.IndexOf(':');
				if (colon < 0)
				{
					throw new FormatException("Not a mass:intensity pair: " + peak);
				}
				scan.Masses.Add(double.Parse(peak.Substring(0, colon), NumberStyles.Float, CultureInfo.InvariantCulture));
				scan.Intensities.Add(double.Parse(peak.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture));
			}
			m_scans.Add(scan);
		}

		public void Close()
		{
			m_scans = new List<Scan>();
			InAcquisition = false;
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// True for the first mass spectrometer when the file has scans.
		/// </summary>
		public bool SelectInstrument(InstrumentType type, int number)
		{
			return type == InstrumentType.MassSpec && number == 1 && m_scans.Count > 0;
		}

		/// <summary>
		/// One trace per settings, over the scans matching its filter, in file order: retention
		/// times and the intensities that its trace type picks.
		/// </summary>
		public ChromatogramData GetChromatogramData(ChromatogramSettings[] settings)
		{
			var positions = new double[settings.Length][];
			var intensities = new double[settings.Length][];
			for (int index = 0; index < settings.Length; ++index)
			{
				ChromatogramSettings trace = settings[index];
				List<Scan> scans = m_scans.FindAll(scan => trace.Filter == null || trace.Filter.Matches(scan.Filter));
				positions[index] = scans.ConvertAll(scan => scan.RetentionTime).ToArray();
				intensities[index] = scans.ConvertAll(scan => Intensity(trace, scan)).ToArray();
			}
			return new ChromatogramData(positions, intensities);
		}

		/// <summary>
		/// TIC: the sum of the scan's intensities; BasePeak: the largest; MassRange: the sum of
		/// those within any range; Fragment: the sum of those within 0.5 of the fragment mass.
		/// </summary>
		private static double Intensity(ChromatogramSettings settings, Scan scan)
		{
			double result = 0;
			for (int index = 0; index < scan.Masses.Count; ++index)
			{
				double mass = scan.Masses[index], intensity = scan.Intensities[index];
				switch (settings.Trace)
				{
					case ChromatogramSettings.TraceType.TIC:
						result += intensity;
						break;
					case ChromatogramSettings.TraceType.BasePeak:
						result = Math.Max(result, intensity);
						break;
					case ChromatogramSettings.TraceType.MassRange:
						if (Array.Exists(settings.MassRanges, range => range != null && range.Low <= mass && mass <= range.High))
						{
							result += intensity;
						}
						break;
					case ChromatogramSettings.TraceType.Fragment:
						if (Math.Abs(mass - settings.FragmentMass) <= 0.5)
						{
							result += intensity;
						}
						break;
					default:
						throw new ArgumentOutOfRangeException("settings", "Unknown trace type " + settings.Trace);
				}
			}
			return result;
		}

		/// <summary>
		/// The distinct filters of the scans, in order of first appearance.
		/// </summary>
		public ScanFilter[] GetAutoFilter()
		{
			var filters = new List<ScanFilter>();
			foreach (Scan scan in m_scans)
			{
				if (!filters.Exists(filter => filter.ToString() == scan.Filter.ToString()))
				{
					filters.Add(scan.Filter);
				}
			}
			return filters.ToArray();
		}

		public ScanFilter GetFilterForScanNumber(int scanNumber)
		{
			Scan found = m_scans.Find(scan => scan.Number == scanNumber);
			if (found == null)
			{
				throw new ArgumentOutOfRangeException("scanNumber", scanNumber, "The file has no such scan");
			}
			return found.Filter;
		}
	}
}
