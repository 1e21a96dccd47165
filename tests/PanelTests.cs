/*
 * Drives the extension the way a user would, through the host window. Each test writes a
 * plain-text project into its own temp folder, starts the host, loads the assembly holding PIForm
 * and clicks its View command. It then reads the docked panel's grid by the code in each row. Grid
 * clicks go through DataGridView's protected handlers by reflection. Application.DoEvents runs
 * queued messages, such as the edit reports UndoBlock posts, before each assertion. The .config
 * file beside that assembly is deleted before and after each test, so a test starts from the
 * defaults unless it writes its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sony.Vegas;
using Xunit;

namespace ProjectInspector.Tests
{
	public class PanelTests : IDisposable
	{
		/// <summary>
		/// Path.ChangeExtension swaps the assembly's extension, so X.dll becomes X.config;
		/// SetConfig writes here, and the tests below show the panel following what it holds.
		/// </summary>
		static readonly string configFile = Path.ChangeExtension(typeof(PIForm).Assembly.Location, ".config");

		// Rows, in CheckProject's order: 1001, 1002, 2002 2003 2004 2006, 2010 2005 2008, 2010 2001 2007 2012, 2011, 2013, 2009.
		static readonly string[] videoProject = {
			"video Level level=0.95",
			"video Low level=0.05",
			"event start=00:00:00:00 length=00:00:02:00 media=v1.mp4",
			"video Events",
			"event start=00:00:00:00 length=00:00:02:00 fadein=00:00:00:05 fadeout=00:00:00:05 gain=0.95 rate=1.02 media=media.mp4",
			"event start=00:00:02:10 length=00:00:01:00 gain=0.05 media=missing.mp4",
			"event start=3420 length=00:00:00:10 media=clipS01.mp4",
			"event start=00:00:05:00 length=00:00:02:00",
			"event start=00:00:05:10 length=00:00:00:20 media=media.mp4 offset=00:00:01:00 medialength=00:00:01:00" };

		// Rows: 5001 5003, 5002, 6002 6003 6004 6006, 6010 6005 6008 (its 10 ms fade-in is a quick fade), 6007 6011, 6007 6013, 6009.
		static readonly string[] audioProject = {
			"audio Near volume=0.95 pan=0.05",
			"audio Low volume=0.05",
			"audio Events",
			"event start=00:00:00:00 length=00:00:02:00 fadein=00:00:00:05 fadeout=00:00:00:05 gain=0.95 rate=1.02 media=media.wav",
			"event start=00:00:02:10 length=00:00:01:00 fadein=10 gain=0.05 media=missing.wav",
			"event start=00:00:03:10 length=00:00:00:10",
			"event start=00:00:03:15 length=00:00:00:05 media=media.wav offset=00:00:01:00 medialength=00:00:01:00" };

		/// <summary>
		/// xUnit builds one instance per test, so each test gets its own random folder for project
		/// and media files.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Set by Open; Dispose calls window.Dispose, so each test has to call Open before it ends.
		/// </summary>
		Vegas vegas;
		Form window;
		PIForm panel;
		DataGridView grid;

		public PanelTests()
		{
			File.Delete(configFile);
			Directory.CreateDirectory(folder);
			// Empty files are enough, since Media.IsOffline checks only that the path exists;
			// missing.mp4 and missing.wav are never created, so events naming them are offline.
			foreach(string media in new string[] { "media.mp4", "v1.mp4", "clipS01.mp4", "media.wav" })
				File.WriteAllText(Path.Combine(folder, media), "");
		}

		public void Dispose()
		{
			window.Dispose();
			Directory.Delete(folder, true);
			File.Delete(configFile);
		}

		// As a user does: starts the host on the project and chooses View > Project Inspector.
		void Open(params string[] projectLines)
		{
			// Relative media paths in the lines resolve against this folder, where the constructor
			// put the media files.
			string project = Path.Combine(folder, "project.txt");
			File.WriteAllLines(project, projectLines);
			// The constructor also sets Vegas.current, which UndoBlock reports to, so Edit reaches
			// this test's host.
			vegas = new Vegas(project);
			window = (Form)vegas.MainWindow;
			// Showing the window creates its handle, which the BeginInvoke in ReportEdit needs
			// before any Edit can post a report.
			window.Show();
			vegas.LoadExtension(typeof(PIForm).Assembly.Location);
			ViewCommand().PerformClick();
			Application.DoEvents();
			// LoadDockView adds a DockableControl whose constructor gave it this name, and the
			// panel is its first child.
			panel = (PIForm)window.Controls["ProjectInspector"].Controls[0];
			grid = (DataGridView)panel.Controls["grdRes"];
		}

		ToolStripItem ViewCommand()
		{
			return ((ToolStripMenuItem)window.MainMenuStrip.Items[0]).DropDownItems[0];
		}

		List<int> Codes()
		{
			// The placeholder new row is skipped; column 4 holds each row's numeric code, so the
			// result reads like the lists above the projects.
			return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToInt32(r.Cells[4].Value)).ToList();
		}

		// Raises the grid's CellClick or CellDoubleClick, as a click on that cell does.
		void Click(string onEvent, int column, int row)
		{
			// These handlers are protected, hence reflection; they raise the events for the given
			// column and row with no mouse input.
			typeof(DataGridView).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
			Application.DoEvents();
		}

		void Press(string button)
		{
			((Button)panel.Controls[button]).PerformClick();
			Application.DoEvents();
		}

		// Presses Preferences and, once the dialog is up, lets edit work on it and press OK or Cancel.
		void EditPreferences(Action<Form> edit)
		{
			// A Forms timer ticks on this thread's message loop, so it can still fire while Press
			// runs the dialog; every 50 ms it looks for an open Preferences form.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form dialog = Application.OpenForms.OfType<Preferences>().FirstOrDefault();
				if(dialog == null)
					return;
				// Stopped before edit runs, so a later tick cannot run edit a second time.
				timer.Stop();
				edit(dialog);
			};
			timer.Start();
			Press("btnPrefs");
			timer.Dispose();
		}

		static void SetConfig(string key, string value)
		{
			Config config = new Config();
			config.cfgFile = configFile;
			config.SetValue(key, value);
		}

		static void Edit(Action edit)
		{
			// Disposing the block posts ReportEdit with BeginInvoke; DoEvents then runs that
			// report and the TrackEventStateChanged it raises before the caller asserts.
			using(new UndoBlock("Test edit"))
				edit();
			Application.DoEvents();
		}

		[Fact]
		public void ViewCommandDocksThePanelListingTheProjectsRows()
		{
			// Rows follow project order: level 0.95; start 1020 ms, which is 10,200,000 units or
			// 25.5 frames of 400,000, so not on a frame; the offline media; pan 0.05.
			Open("video Video level=0.95", "event start=1020 length=00:00:02:00 media=missing.mp4", "audio Audio pan=0.05");

			Assert.Equal("Project Inspector", ViewCommand().Text);
			Assert.Equal(DockStyle.Fill, panel.Parent.Dock);
			Assert.Equal(new string[] { "Level is slightly below 100% - set to 95.00%", "Event does not start on a frame boundry.",
					"Video Event Offline", "Audio Pan is slightly left or right of Center" },
				grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells[0].Value));

			// A second click must not dock another panel.
			ViewCommand().PerformClick();
			Assert.Single(window.Controls.OfType<DockableControl>());

			window.Width += 200;
			Assert.Equal(panel.Width - 2 * grid.Left, grid.Width);
		}

		[Fact]
		public void VideoTracksAndEventsGiveTheirCodes()
		{
			Open(videoProject);
			Assert.Equal(new int[] { 1001, 1002, 2002, 2003, 2004, 2006, 2010, 2005, 2008, 2010, 2001, 2007, 2012, 2011, 2013, 2009 }, Codes());
		}

		[Fact]
		public void AudioTracksAndEventsGiveTheirCodes()
		{
			Open(audioProject);
			Assert.Equal(new int[] { 5001, 5003, 5002, 6002, 6003, 6004, 6006, 6010, 6005, 6008, 6007, 6011, 6007, 6013, 6009 }, Codes());
		}

		[Fact]
		public void UpdateNowRechecksTheProject()
		{
			Open(videoProject);
			((VideoTrack)vegas.Project.Tracks[0]).CompositeLevel = 1;
			// The level was set directly, with no UndoBlock, so no edit is reported and the old
			// row stays until Update Now.
			Assert.Contains(1001, Codes());
			Press("btnUpdate");
			Assert.DoesNotContain(1001, Codes());
		}

		[Fact]
		public void PreferencesOkSavesSettingsThatChangeTheList()
		{
			Open("video Video", "event start=0 length=00:00:00:10 media=media.mp4",
				"audio Audio", "event start=0 length=00:00:01:00 fadein=10 media=media.wav");
			Assert.Equal(new int[] { 2007 }, Codes());

			EditPreferences(delegate(Form dialog)
			{
				Assert.Equal("00:00:00:15", dialog.Controls["vShortEvent"].Text);
				// The 10-frame event is under the default of 00:00:00:15 but not under 5 frames;
				// with the box unchecked the 10 ms fade-in is no longer ignored, so after Update
				// only 6002 is left.
				dialog.Controls["vShortEvent"].Text = "00:00:00:05";
				((CheckBox)dialog.Controls["aIgnoreQuickFade"]).Checked = false;
				dialog.AcceptButton.PerformClick();
			});
			Press("btnUpdate");
			Assert.Equal(new int[] { 6002 }, Codes());

			string shown = null;
			EditPreferences(delegate(Form dialog)
			{
				shown = dialog.Controls["vShortEvent"].Text;
				dialog.CancelButton.PerformClick();
			});
			// Reopening the dialog shows the value OK saved.
			Assert.Equal("00:00:00:05", shown);
		}

		[Fact]
		public void PreferencesCancelWritesNothing()
		{
			Open("video Video", "event start=0 length=00:00:00:10 media=media.mp4");
			EditPreferences(delegate(Form dialog)
			{
				dialog.Controls["vShortEvent"].Text = "00:00:00:05";
				dialog.CancelButton.PerformClick();
			});
			Press("btnUpdate");
			Assert.False(File.Exists(configFile));
			Assert.Equal(new int[] { 2007 }, Codes());
		}

		[Fact]
		public void MissingFileAndEmptiedValueFallBackToDefaults()
		{
			Open("video Video", "event start=0 length=00:00:00:10 media=media.mp4");
			Assert.Equal(new int[] { 2007 }, Codes());

			EditPreferences(delegate(Form dialog)
			{
				dialog.Controls["vShortEvent"].Text = "";
				dialog.AcceptButton.PerformClick();
			});
			Config config = new Config();
			config.cfgFile = configFile;
			// OK keeps the key with an empty value; the 2007 row after Update shows an empty value
			// counts as the default.
			Assert.Equal("", config.GetValue("//appSettings//add[@key='vShortEvent']"));
			Press("btnUpdate");
			Assert.Equal(new int[] { 2007 }, Codes());
		}

		[Fact]
		public void ClickWithClickJumpMovesTheCursorAndSelects()
		{
			SetConfig("ClickJump", "True");
			Open("video Video", "event start=0 length=00:00:02:00 fadeout=00:00:00:05 media=media.mp4",
				"event start=00:00:02:00 length=00:00:02:00 media=media.mp4", "audio Audio pan=0.05",
				"event start=0 length=00:00:02:00 media=media.wav");
			Track video = vegas.Project.Tracks[0];
			Track audio = vegas.Project.Tracks[1];
			// Pre-selected audio items show that a jump clears other selections.
			audio.Selected = true;
			audio.Events[0].Selected = true;

			Click("OnCellClick", 0, Codes().IndexOf(2003));
			Assert.Equal("00:00:02:00", vegas.Transport.CursorPosition.ToString());
			Assert.True(video.Selected && video.Events[0].Selected);
			Assert.False(video.Events[1].Selected || audio.Selected || audio.Events[0].Selected);

			// Row 5003 is a track row: it selects the audio track and deselects the video track,
			// but leaves the cursor and the video event's selection alone.
			Click("OnCellClick", 0, Codes().IndexOf(5003));
			Assert.Equal("00:00:02:00", vegas.Transport.CursorPosition.ToString());
			Assert.True(audio.Selected && video.Events[0].Selected);
			Assert.False(video.Selected);
		}

		[Fact]
		public void DoubleClickOnTimecodeJumpsWithClickJumpOff()
		{
			Open("video Video", "event start=0 length=00:00:01:00 media=media.mp4",
				"event start=00:00:02:00 length=00:00:00:10 media=media.mp4");
			Track video = vegas.Project.Tracks[0];

			// With ClickJump unset, a single click changes neither cursor nor selection.
			Click("OnCellClick", 0, 0);
			Assert.Equal(0, vegas.Transport.CursorPosition.Nanos);
			Assert.False(video.Selected);

			// Column 2 of row 0, the 10-frame event at 00:00:02:00, jumps even without ClickJump.
			Click("OnCellDoubleClick", 2, 0);
			Assert.Equal("00:00:02:00", vegas.Transport.CursorPosition.ToString());
			Assert.True(video.Selected && video.Events[1].Selected);
			Assert.False(video.Events[0].Selected);
		}

		[Fact]
		public void DoubleClickFixesTrackRows()
		{
			Open("video Level level=0.95", "video Low level=0.05", "audio Near volume=0.95 pan=0.05", "audio Low volume=0.05");
			// The index is looked up again each time because each fix removes a row and shifts the
			// rows after it.
			foreach(int code in new int[] { 1001, 1002, 5001, 5003, 5002 })
				Click("OnCellDoubleClick", 0, Codes().IndexOf(code));

			Assert.Empty(Codes());
			// Values of 0.95 go up to 1 and 0.05 down to 0, for levels and volumes alike, and the
			// pan of 0.05 goes back to 0.
			Assert.Equal(1, ((VideoTrack)vegas.Project.Tracks[0]).CompositeLevel);
			Assert.Equal(0, ((VideoTrack)vegas.Project.Tracks[1]).CompositeLevel);
			Assert.Equal(1, ((AudioTrack)vegas.Project.Tracks[2]).Volume);
			Assert.Equal(0, ((AudioTrack)vegas.Project.Tracks[2]).PanX);
			Assert.Equal(0, ((AudioTrack)vegas.Project.Tracks[3]).Volume);
		}

		[Fact]
		public void DoubleClickFixesEventRowsAndLeavesTheOthers()
		{
			Open(videoProject.Concat(audioProject).ToArray());
			foreach(int code in new int[] { 2001, 2002, 2003, 2004, 2005, 2006, 6002, 6003, 6004, 6005, 6006 })
			{
				Click("OnCellDoubleClick", 0, Codes().IndexOf(code));
				Assert.DoesNotContain(code, Codes());
			}
			// Tracks[2] is the Events track; its second event's gain of 0.05 is now 0.
			Assert.Equal(0, vegas.Project.Tracks[2].Events[1].FadeIn.Gain);
			List<int> left = Codes();

			Click("OnCellDoubleClick", 0, left.IndexOf(2008));
			Assert.Equal(left, Codes());
		}

		[Fact]
		public void DoubleClickMovesAnEmptyEventOntoAFrame()
		{
			Open("video Video", "event start=20 length=00:00:01:00");
			// 20 ms is 200,000 units, half a frame, so 2001; after the move the event, having no
			// media, still gives 2011.
			Click("OnCellDoubleClick", 0, Codes().IndexOf(2001));
			Assert.Equal(new int[] { 2011 }, Codes());
		}

		[Fact]
		public void EditsRecheckTheListOnlyWhileActiveAndWithAutoUpdate()
		{
			Open("video Video level=0.95", "event start=0 length=00:00:02:00 fadeout=00:00:00:05 media=media.mp4");
			VideoTrack video = (VideoTrack)vegas.Project.Tracks[0];

			// AutoUpdate is on by default, so the reported edit rechecks and 1001 drops out.
			Edit(delegate { video.CompositeLevel = 1; });
			Assert.Equal(new int[] { 2003 }, Codes());

			Edit(delegate { video.CompositeLevel = 0.95f; });
			Click("OnCellDoubleClick", 2, 1);
			Assert.True(grid[0, 1].Selected);
			Assert.False(grid[0, 0].Selected);

			// OnDeactivate raises Deactivate, which the host passes on as AppDeactivate; after it
			// an edit leaves 1001 shown.
			typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { EventArgs.Empty });
			Edit(delegate { video.CompositeLevel = 1; });
			Assert.Equal(new int[] { 1001, 2003 }, Codes());

			// After AppActivated, even an empty edit rechecks the list.
			typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { EventArgs.Empty });
			Edit(delegate { });
			Assert.Equal(new int[] { 2003 }, Codes());

			// After a jump to the last row, edits leave fewer rows than the row kept for selecting.
			Edit(delegate { video.CompositeLevel = 0.95f; });
			Click("OnCellDoubleClick", 2, 1);
			// Both rows' causes are removed, so the recheck and Update must rebuild an empty list.
			Edit(delegate { video.CompositeLevel = 1; video.Events[0].FadeOut.Length = new Timecode(); });
			Press("btnUpdate");
			Assert.Empty(Codes());
		}

		[Fact]
		public void AutoUpdateFalseLeavesTheList()
		{
			// With AutoUpdate off a reported edit does not recheck, so 1001 stays after the level
			// is set to 1.
			SetConfig("AutoUpdate", "False");
			Open("video Video level=0.95");
			Edit(delegate { ((VideoTrack)vegas.Project.Tracks[0]).CompositeLevel = 1; });
			Assert.Equal(new int[] { 1001 }, Codes());
		}
	}
}
