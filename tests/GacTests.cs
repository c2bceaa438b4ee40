/*
 * Checks that Gac enumerates the GAC entries matching a name, or all entries when the name is
 * null, and that AssemblyHelper.GetAssembly loads the highest version found there. The expected
 * entries are those of the host's Mono GAC.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Brimerel.MethodEditor.Framework.Platform.Tests
{
	/// <summary>
	/// GAC lookups, and the GAC step of AssemblyHelper.GetAssembly, over Mono's GAC through the
	/// Fusion.dll stand-in.
	/// </summary>
	public class GacTests
	{
		[Fact]
		public void GacListsTheEntriesOfAName()
		{
			var entries = new List<string>();
			using (var gac = new Gac("System.Xml"))
			{
				foreach (Gac.IEntry entry in gac)
				{
					Assert.Equal("System.Xml", entry.Name);
					Assert.Equal(0x0004000000000000UL, entry.Version);
					Assert.Equal("System.Xml, Version=4.0.0.0", entry.ArbitraryName(Gac.AsmDisplayFlags.Version));
					entries.Add(entry.DisplayName);
				}
			}
			Assert.Equal(new[] { "System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" }, entries);
		}

		[Fact]
		public void GacFiltersOnTheGivenParts()
		{
			var all = new List<string>();
			// A null name places no restriction, so every entry is listed.
			using (var gac = new Gac(null))
			{
				foreach (Gac.IEntry entry in gac)
				{
					all.Add(entry.DisplayName);
				}
			}
			Assert.Contains("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", all);
			Assert.Contains("Mono.Cecil, Version=0.9.5.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", all);

			// The name and the key token match without regard to case, and every part that is
			// given must match.
			Assert.Single(new Gac("system.xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089"));
			// A version the GAC doesn't hold gives no entries rather than an error.
			Assert.Empty(new Gac("System.Xml, Version=2.0.0.0"));
		}

		[Fact]
		public void GetAssemblyLoadsTheNewestGacEntry()
		{
			// Mono's GAC holds Mono.Cecil 0.9.5.0 and 0.11.0.0; nothing here loads it before.
			Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Mono.Cecil");

			Assembly cecil = AssemblyHelper.GetAssembly("Mono.Cecil");

			Assert.Equal(new Version(0, 11, 0, 0), cecil.GetName().Version);
			Assert.StartsWith("/usr/lib/mono/gac/Mono.Cecil/0.11.0.0__", cecil.Location);
		}
	}
}
