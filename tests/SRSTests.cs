/*
 * Exercises the SRS rotation form against a device layout on disk, where registry keys are
 * directories under /registry/HKEY_LOCAL_MACHINE and installed files sit in /windows with temp
 * names in /temp. Each test begins with the constructor's driver file of a set size and may lay a
 * full install. It sets the orientation through SRS.MakeRotation, opens the form and checks the
 * checked radio buttons, the display mode or what is left on disk. Message boxes are answered from
 * a timer while the action that opens them runs. Dispose removes everything the tests can create,
 * so that tests running one at a time start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share the screen, the display state and the device's folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rotator.Tests
{
	public class SRSTests : IDisposable
	{
		/// <summary>
		/// Deleted in Dispose so that no test starts with the orientation a previous test stored.
		/// </summary>
		const string DisplayFile = "/var/tmp/SRSWrapper.display";
		const string Driver = "/windows/ace_ddi.dll";
		const string Shortcut = "/Windows/Startup/SRSKeys.lnk";
		static readonly string[] Keys = { "SOFTWARE/Apps/XD: SRS2k3SE", "SOFTWARE/Microsoft/Today/Items/SRS", "Services/ScreenRotate", "ControlPanel/SRS" };
		// In the order of their temp names, tmp000.me to tmp006.me.
		static readonly string[] Files = { "ace_ddi.dll", "ScreenRotateService.dll", "SRSWrapper.dll", "SRS.cpl", "Rotator.exe", "SRSKeys.exe", "cprog.exe" };

		public SRSTests()
		{
			Directory.CreateDirectory("/windows");
			Directory.CreateDirectory("/temp");
			// At 307712 bytes no improper-installation box opens in these tests;
			// WrongSizedDriverIsCleanedAway overwrites the file with 100 bytes.
			LayDriver(307712);
		}

		public void Dispose()
		{
			// Takes up the quit that Application.Exit leaves, which would end the next message box.
			Application.DoEvents();
			File.Delete(DisplayFile);
			if(Directory.Exists("/Windows"))
				Directory.Delete("/Windows", true);
			// File.Delete does not throw on a missing file, so this covers files a test never
			// made; "tmp00" + i gives tmp000 to tmp006 for the seven files.
			for(int i = 0; i < Files.Length; i++){
				File.Delete("/windows/" + Files[i]);
				File.Delete("/temp/tmp00" + i + ".me");
			}
			foreach(string key in Keys)
				if(Directory.Exists(Reg(key)))
					Directory.Delete(Reg(key), true);
		}

		static void LayDriver(long size)
		{
			using(FileStream fs = File.Create(Driver))
				fs.SetLength(size);
		}

		/// <summary>
		/// Maps a key to the directory that holds it, for example "ControlPanel/SRS" to
		/// /registry/HKEY_LOCAL_MACHINE/ControlPanel/SRS.
		/// </summary>
		static string Reg(string key)
		{
			return "/registry/HKEY_LOCAL_MACHINE/" + key;
		}

		// The shortcut goes last: once /Windows is there, Mono's MONO_IOMAP may create files for
		// /windows in it.
		static void LayInstall()
		{
			foreach(string key in Keys)
				Directory.CreateDirectory(Reg(key) + "/Sub");
			// The driver is skipped because the constructor lays it; each file holds its own name,
			// so a test can tell which temp name it was moved to.
			foreach(string file in Files.Skip(1))
				File.WriteAllText("/windows/" + file, file);
			// A stale copy at the wrapper's temp name, which the uninstall test expects to be
			// replaced by the text "SRSWrapper.dll".
			File.WriteAllText("/temp/tmp002.me", "old copy");
			Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
			File.WriteAllText(Shortcut, "");
		}

		static SRS Start(SRS.DISPLAY_MODE mode)
		{
			// The orientation is set before the form exists, so the form reads it on opening.
			SRS.MakeRotation(true, mode);
			SRS form = new SRS();
			form.Show();
			return form;
		}

		static SRS.DISPLAY_MODE Display()
		{
			return SRS.MakeRotation(false, SRS.DISPLAY_MODE.DMDO_0);
		}

		static T Find<T>(Form form, string text) where T : Control
		{
			// Single throws unless exactly one control of type T has this text.
			return form.Controls.OfType<T>().Single(c => c.Text == text);
		}

		// Runs act, answering each message box with this caption as it opens; returns how many opened.
		static int Answer(string caption, DialogResult answer, Action act)
		{
			List<Form> answered = new List<Form>();
			// A Windows Forms timer ticks on the UI thread, so it runs inside the modal loop of a
			// box that act opens; the answered list keeps a box that is still open at the next
			// tick from being counted twice.
			using(Timer timer = new Timer()){
				timer.Interval = 100;
				timer.Tick += delegate {
					foreach(Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == caption && !answered.Contains(f)).ToList()){
						answered.Add(box);
						box.DialogResult = answer;
					}
				};
				timer.Start();
				act();
			}
			return answered.Count;
		}

		[Theory]
		[InlineData(SRS.DISPLAY_MODE.DMDO_180, "Portrait (Reversed)")]
		[InlineData((SRS.DISPLAY_MODE)3, "Portrait (Default)")]
		public void StartChecksTheDisplaysOrientation(SRS.DISPLAY_MODE mode, string expected)
		{
			using(SRS form = Start(mode))
				Assert.Equal(new[] { expected }, form.Controls.OfType<RadioButton>().Where(b => b.Checked).Select(b => b.Text));
		}

		[Fact]
		public void ApplySettingsAppliesThePick()
		{
			SRS form = Start(SRS.DISPLAY_MODE.DMDO_0);
			Find<RadioButton>(form, "Landscape (Left)").Checked = true;
			// Checking a button alone leaves the display unrotated.
			Assert.Equal(SRS.DISPLAY_MODE.DMDO_0, Display());
			Find<Button>(form, "Apply Settings").PerformClick();
			Assert.Equal(SRS.DISPLAY_MODE.DMDO_270, Display());
		}

		[Fact]
		public void ClosingAppliesThePick()
		{
			SRS form = Start(SRS.DISPLAY_MODE.DMDO_0);
			Find<RadioButton>(form, "Landscape (Right)").Checked = true;
			form.Close();
			Assert.Equal(SRS.DISPLAY_MODE.DMDO_90, Display());
		}

		[Fact]
		public void UninstallYesRemovesKeysAndFiles()
		{
			LayInstall();
			SRS form = Start(SRS.DISPLAY_MODE.DMDO_0);
			// A Yes answer leads to a second box with the same caption, while a No answer leads to
			// just one.
			Assert.Equal(2, Answer(":: SRS ::", DialogResult.Yes, Find<Button>(form, "Uninstall").PerformClick));
			Assert.All(Keys, key => Assert.False(Directory.Exists(Reg(key))));
			Assert.All(Files, file => Assert.False(File.Exists("/windows/" + file)));
			// The driver is checked by its length, because the constructor writes no text into it.
			Assert.Equal(307712, new FileInfo("/temp/tmp000.me").Length);
			for(int i = 1; i < Files.Length; i++)
				Assert.Equal(Files[i], File.ReadAllText("/temp/tmp00" + i + ".me"));
			Assert.False(File.Exists(Shortcut));
		}

		[Fact]
		public void UninstallNoKeepsEverything()
		{
			LayInstall();
			using(SRS form = Start(SRS.DISPLAY_MODE.DMDO_0))
				Assert.Equal(1, Answer(":: SRS ::", DialogResult.No, Find<Button>(form, "Uninstall").PerformClick));
			Assert.All(Keys, key => Assert.True(Directory.Exists(Reg(key))));
			Assert.All(Files, file => Assert.True(File.Exists("/windows/" + file)));
			Assert.True(File.Exists(Shortcut));
		}

		[Fact]
		public void WrongSizedDriverIsCleanedAway()
		{
			LayDriver(100);
			LayInstall();
			SRS form = null;
			// The form is built inside the action, because the constructor itself opens the box.
			Assert.Equal(1, Answer("Improper SRS Installation", DialogResult.OK, () => form = new SRS()));
			// The wrapper, moved away with the rest, is not asked for the orientation.
			using(form)
				Assert.DoesNotContain(form.Controls.OfType<RadioButton>(), b => b.Checked);
			// A length of 100 shows that the wrong-sized driver was moved to the temp folder as
			// well.
			Assert.Equal(100, new FileInfo("/temp/tmp000.me").Length);
			Assert.All(Files, file => Assert.False(File.Exists("/windows/" + file)));
			Assert.All(Keys, key => Assert.False(Directory.Exists(Reg(key))));
		}

		[Fact]
		public void MissingDriverRemovesNothing()
		{
			LayInstall();
			File.Delete(Driver);
			Assert.Equal(1, Answer("Improper SRS Installation", DialogResult.OK, () => new SRS().Dispose()));
			// The driver is skipped because it was deleted above.
			Assert.All(Files.Skip(1), file => Assert.True(File.Exists("/windows/" + file)));
			Assert.All(Keys, key => Assert.True(Directory.Exists(Reg(key))));
		}
	}
}
