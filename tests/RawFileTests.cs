/*
 * Each test writes scan text into its own temporary folder, opens the file through RawFile, and
 * checks the header, the chromatograms and the normal form of scan filters. Dispose deletes the
 * folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Brimerel.MethodEditor.Framework.Platform.Tests
{
	/// <summary>
	/// Loading the library, raw-file headers, chromatograms and scan filters through the wrapper
	/// classes, on files in the stand-in reader's format.
	/// </summary>
	public class RawFileTests : IDisposable
	{
		/// <summary>
		/// The comment, the blank line and the InAcquisition line exercise the lines that aren't
		/// scans. Scan 14 ends in an empty peak field, so it contributes zero intensity, and the
		/// mass ranges are written in several forms so that normalizing them can be checked.
		/// </summary>
		private const string Scans =
			"# four scans, two full MS and two ms2\n" +
			"InAcquisition\ttrue\n" +
			"11\t0.50\tFTMS + p ESI Full ms [100-1000]\t150:10 300.2:40 500:5\n" +
			"\n" +
			"12\t0.75\tFTMS + p ESI d Full ms2 300.2@cid35 [80-310]\t120:8 150.3:2\n" +
			"13\t1.00\tFTMS + p ESI Full ms [100.00-1000.00]\t150.4:20 300:30\n" +
			"14\t1.25\tFTMS + p ESI d Full ms2 500.00@cid35.00 [135-510]\t\n";

		/// <summary>
		/// A new GUID gives each test instance a folder that no other test touches.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public RawFileTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		private RawFile Open(string text)
		{
			string path = Path.Combine(m_folder, "scans.raw");
			File.WriteAllText(path, text);
			var rawFile = new RawFile();
			Assert.True(rawFile.Open(path, OpenFlag.ReadOnly));
			return rawFile;
		}

		[Fact]
		public void LoadCheckLoadsTheLibraryBesideTheWrapper()
		{
			LoadCheck.Execute();

			string folder = Path.GetDirectoryName(typeof(RawFile).Assembly.Location);
			Assert.Equal(Path.Combine(folder, "BrimerelFisher.Foundation.IO_x64.DLL"), AssemblyHelper.IoAssembly.Location);
		}

		[Fact]
		public void OpenReadsTheHeader()
		{
			using (RawFile rawFile = Open(Scans))
			{
				Assert.Equal(Path.Combine(m_folder, "scans.raw"), rawFile.FileName);
				Assert.False(rawFile.IsError);
				Assert.True(rawFile.IsThereMSData);
				Assert.True(rawFile.InAcquisition);
				// 80 comes from scan 12's [80-310] and 1000 from the [100-1000] of scans 11 and
				// 13.
				Assert.Equal(80.0, rawFile.LowMass);
				Assert.Equal(1000.0, rawFile.HighMass);
				Assert.Equal(11, rawFile.FirstSpectrum);
				Assert.True(rawFile.SelectInstrument(InstrumentType.MassSpec, 1));

				// Close clears the scans inside the using block, before Dispose runs.
				rawFile.Close();
				Assert.False(rawFile.IsThereMSData);
			}
		}

		[Fact]
		public void OpenFailsOnAMissingFile()
		{
			using (var rawFile = new RawFile())
			{
				Assert.False(rawFile.Open(Path.Combine(m_folder, "missing.raw"), OpenFlag.ReadOnly));
				Assert.True(rawFile.IsError);
			}
		}

		[Fact]
		public void GetChromatogramDataGivesOneTracePerSettings()
		{
			var tic = new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.TIC };
			var basePeak = new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.BasePeak, Filter = ScanFilter.FromString("Full ms") };
			var massRange = new ChromatogramSettings { Trace = ChromatogramSettings.TraceType.MassRange, MassRangeCount = 2 };
			massRange.MassRanges[0] = new Range(140, 160);
			massRange.MassRanges[1] = new Range(299.5, 300.2);
			var fragment = new ChromatogramSettings
			{
				Trace = ChromatogramSettings.TraceType.Fragment,
				FragmentMass = 150,
				Filter = ScanFilter.FromString("ms2 300.2@cid35"),
			};

			ChromatogramData data;
			using (RawFile rawFile = Open(Scans))
			{
				data = rawFile.GetChromatogramData(new[] { tic, basePeak, massRange, fragment });
			}

			Assert.Equal(4, data.Length);
			Assert.Equal(new[] { 0.5, 0.75, 1.0, 1.25 }, data.PositionsArray[0]);
			// TIC sums each scan: 10+40+5=55, 8+2=10, 20+30=50, and 0 for scan 14.
			Assert.Equal(new[] { 55.0, 10.0, 50.0, 0.0 }, data.IntensitiesArray[0]);
			Assert.Equal(new[] { 0.5, 1.0 }, data.PositionsArray[1]);
			// "Full ms" matches only scans 11 and 13, because ms2 is a different word. Their
			// largest intensities are 40 and 30.
			Assert.Equal(new[] { 40.0, 30.0 }, data.IntensitiesArray[1]);
			Assert.Equal(new[] { 0.5, 0.75, 1.0, 1.25 }, data.PositionsArray[2]);
			// Within [140-160] or [299.5-300.2]: scan 11 gives 10+40=50, scan 12 gives 2 from
			// 150.3, and scan 13 gives 20+30=50.
			Assert.Equal(new[] { 50.0, 2.0, 50.0, 0.0 }, data.IntensitiesArray[2]);
			Assert.Equal(new[] { 0.75 }, data.PositionsArray[3]);
			// "300.2@cid35" normalizes to "300.20@cid35", which matches scan 12 only. In that scan
			// only 150.3 lies within 0.5 of 150, giving 2.
			Assert.Equal(new[] { 2.0 }, data.IntensitiesArray[3]);
		}

		[Fact]
		public void ScanFiltersComeInNormalForm()
		{
			using (RawFile rawFile = Open(Scans))
			{
				// Scan 13's filter normalizes to the same text as scan 11's, so it is listed once.
				Assert.Equal(new[]
				{
					"FTMS + p ESI Full ms [100.00-1000.00]",
					"FTMS + p ESI d Full ms2 300.20@cid35 [80.00-310.00]",
					"FTMS + p ESI d Full ms2 500.00@cid35.00 [135.00-510.00]",
				}, rawFile.GetAutoFilter().Select(filter => filter.ToString()));
				Assert.Equal("FTMS + p ESI d Full ms2 300.20@cid35 [80.00-310.00]", rawFile.GetFilterForScanNumber(12).ToString());
			}

			// Runs of white space collapse to single spaces, and numbers gain two decimals.
			Assert.Equal("ITMS - c NSI Full ms2 445.10@hcd30 [50.00-900.50]", ScanFilter.FromString("  ITMS -  c NSI Full ms2 445.1@hcd30 [50-900.5] ").ToString());
			Assert.False(ScanFilter.ValidateFilterString("Full ms [1000-100]"));
		}
	}
}
