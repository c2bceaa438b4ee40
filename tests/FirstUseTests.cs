using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using Xunit;

namespace Brimerel.MethodEditor.Framework.Platform.Tests
{
	/// <summary>
	/// What happens on the first use in a process, each run in an AppDomain of its own so that the
	/// wrapper's static state starts empty.
	/// </summary>
	public class FirstUseTests
	{
		private static void InFreshDomain(CrossAppDomainDelegate test)
		{
			AppDomain domain = AppDomain.CreateDomain("first use", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(test);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void ScanFilterStaticsWorkAsTheFirstCall()
		{
			InFreshDomain(() =>
			{
				Assert.True(ScanFilter.ValidateFilterString("Full ms"));
				Assert.Equal("Full ms2 300.20@cid35", ScanFilter.FromString("Full ms2 300.2@cid35").ToString());
			});
		}

		[Fact]
		public void LoadCheckFailsAgainWhileTheLibraryLacksAMember()
		{
			InFreshDomain(() =>
			{
				// A library of the wanted name whose Range has no Low or High.
				AssemblyBuilder library = AppDomain.CurrentDomain.DefineDynamicAssembly(
					new AssemblyName(AssemblyHelper.IoFileName64), AssemblyBuilderAccess.Run);
				library.DefineDynamicModule("IO").DefineType(AssemblyHelper.IoName + ".Range", TypeAttributes.Public).CreateType();

				Assert.Contains("Range", Assert.Throws<ReflectionTypeLoadException>(() => LoadCheck.Execute()).Message);
				Assert.Contains("Range", Assert.Throws<ReflectionTypeLoadException>(() => LoadCheck.Execute()).Message);
			});
		}

		[Fact]
		public void OnlyTheFirstMissingAssemblyShowsAMessageBox()
		{
			InFreshDomain(() =>
			{
				int boxes = 0;
				// Ticks inside the box's modal loop on this thread and closes it, as a user would.
				var closer = new Timer { Interval = 100 };
				closer.Tick += (sender, e) =>
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
					{
						boxes++;
						box.Close();
					}
				};
				closer.Start();

				Assert.Null(AssemblyHelper.GetAssembly("No.Such.Assembly"));
				Assert.Null(AssemblyHelper.GetAssembly("No.Such.Assembly, Version=1.0.0.0"));

				closer.Dispose();
				Assert.Equal(1, boxes);
			});
		}
	}
}
