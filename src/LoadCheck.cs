/*
 * Runs every wrapper's LoadType once; a throw leaves m_first set, so the next Execute retries.
 */
namespace Brimerel.MethodEditor.Framework.Platform
{
	public static class LoadCheck
	{
		private static bool m_first = true;

		public static void Execute()
		{
			if (m_first)
			{
				Range.LoadType();
				RawFile.LoadType();
				ScanFilter.LoadType();
				ChromatogramSettings.LoadType();
				ChromatogramData.LoadType();
				m_first = false;
			}
		}
	}
}
