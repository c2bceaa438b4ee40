// What a caller of the library does: load the raw-file reader, open a file, read its header and
// scan filters, and extract chromatograms, all through the wrapper classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MethodEditor.Framework.Platform;

namespace Example
{
	internal static class Program
	{
		/// <summary>
		/// Options come after the raw file path, and each option reads its own values from the
		/// arguments that follow it.
		/// </summary>
		private const string Usage = "usage: Example.exe RAWFILE [--filter TEXT] [--range LOW HIGH] [--fragment MASS]";

		/// <summary>
		/// Returns 1 for bad usage or a file that won't open, 2 for an invalid scan filter, and 0
		/// after printing the header, filters and chromatograms.
		/// </summary>
		private static int Main(string[] args)
		{
			string filterText = null;
			double[] range = null;
			double? fragment = null;
			try
			{
				// Starts at 1 because args[0] is the file path. Each option takes its values with
				// ++index, so "--range 100" reads past the end, and the IndexOutOfRangeException
				// is handled like a bad option.
				for (int index = 1; index < args.Length; ++index)
				{
					switch (args[index])
					{
						case "--filter": filterText = args[++index]; break;
						// Low is read before high. Number throws FormatException on text that
						// isn't a number, which is also treated as bad usage.
						case "--range": range = new[] { Number(args[++index]), Number(args[++index]) }; break;
						case "--fragment": fragment = Number(args[++index]); break;
						default: throw new FormatException(args[index]);
					}
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
			{
				// Emptying args sends any parsing failure to the usage message below, the same way
				// as a call with no arguments.
				args = new string[0];
			}
			if (args.Length == 0)
			{
				Console.Error.WriteLine(Usage);
				return 1;
			}

			LoadCheck.Execute();
			Console.WriteLine("Library: {0} ({1})", AssemblyHelper.IoAssembly.FullName, AssemblyHelper.IoAssembly.Location);
			// The filter is checked before the file is opened, so an invalid filter returns 2
			// without reading the file.
			if (filterText != null && !ScanFilter.ValidateFilterString(filterText))
			{
				Console.Error.WriteLine("Not a valid scan filter: " + filterText);
				return 2;
			}

			using (var rawFile = new RawFile())
			{
				if (!rawFile.Open(args[0], OpenFlag.ReadOnly))
				{
					Console.Error.WriteLine("Could not open " + args[0]);
					return 1;
				}
				Console.WriteLine("FileName: " + rawFile.FileName);
				Console.WriteLine("IsError: " + rawFile.IsError);
				Console.WriteLine("IsThereMSData: " + rawFile.IsThereMSData);
				Console.WriteLine("InAcquisition: " + rawFile.InAcquisition);
				Console.WriteLine("LowMass: " + rawFile.LowMass.ToString(CultureInfo.InvariantCulture));
				Console.WriteLine("HighMass: " + rawFile.HighMass.ToString(CultureInfo.InvariantCulture));
				Console.WriteLine("FirstSpectrum: " + rawFile.FirstSpectrum);
				Console.WriteLine("SelectInstrument(MassSpec, 1): " + rawFile.SelectInstrument(InstrumentType.MassSpec, 1));
				Console.WriteLine("Auto filters:");
				foreach (ScanFilter autoFilter in rawFile.GetAutoFilter())
				{
					Console.WriteLine("  " + autoFilter);
				}
				Console.WriteLine("Filter of scan {0}: {1}", rawFile.FirstSpectrum, rawFile.GetFilterForScanNumber(rawFile.FirstSpectrum));

				ScanFilter filter = filterText == null ? null : ScanFilter.FromString(filterText);
				// names and settings stay parallel: trace i of the result is labelled names[i], so
				// every settings.Add needs a matching names.Add in the same order.
				var names = new List<string> { "TIC", "Base peak" };
				var settings = new List<ChromatogramSettings>
				{
					new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.TIC, Filter = filter },
					new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.BasePeak, Filter = filter },
				};
				if (range != null)
				{
					// MassRangeCount is set first so that MassRanges has a slot at index 0 for the
					// single range.
					var massRange = new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.MassRange, MassRangeCount = 1, Filter = filter };
					massRange.MassRanges[0] = new Range(range[0], range[1]);
					names.Add(string.Format(CultureInfo.InvariantCulture, "Mass range {0}-{1}", range[0], range[1]));
					settings.Add(massRange);
				}
				if (fragment != null)
				{
					names.Add(string.Format(CultureInfo.InvariantCulture, "Fragment {0}", fragment));
					settings.Add(new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.Fragment, FragmentMass = fragment.Value, Filter = filter });
				}

				// All traces are requested in one call, and the result keeps the order of the
				// settings.
				ChromatogramData data = rawFile.GetChromatogramData(settings.ToArray());
				Console.WriteLine("Chromatograms{0} (retention time:intensity):", filter == null ? "" : " of scans matching " + filter);
				for (int trace = 0; trace < data.Length; ++trace)
				{
					// Each position is paired with the intensity at the same index of its trace,
					// giving entries such as "0.50:55".
					Console.WriteLine("  {0}: {1}", names[trace], string.Join(" ", data.PositionsArray[trace].Select((position, index) =>
						string.Format(CultureInfo.InvariantCulture, "{0:0.00}:{1}", position, data.IntensitiesArray[trace][index]))));
				}
				rawFile.Close();
			}
			return 0;
		}

		/// <summary>
		/// The invariant culture makes "0.5" parse the same whatever the machine's locale is.
		/// </summary>
		private static double Number(string text)
		{
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
