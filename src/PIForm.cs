/*
 * Scans the project's tracks and events for values that sit just off a round setting (level, pan,
 * playback rate), for short fades, gaps and events, off-frame starts, and for offline, empty,
 * proxy, looping and overlapped events, and lists each finding as a row in a grid. Thresholds come
 * from a .config file beside the assembly, read by readParms at construction and again after the
 * Preferences dialog closes. Each row stores a numeric code in hidden column 4, and
 * double-clicking the issue cell sends that code to a repair method that edits inside an undo
 * block and then rescans. Rows find their target by a 1-based track number parsed from column 1
 * and by the event start text in column 2, so the repair methods match events by comparing
 * Start.ToString() values. currTopRow and gridRowUpdate carry the scroll position and the selected
 * row across each rebuild in CheckProject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using System.Reflection;
using System.Runtime.InteropServices;

using Sony.Vegas;

namespace ProjectInspector
{
	public partial class PIForm : System.Windows.Forms.UserControl
	{

		/// <summary>
		/// Win32 SetFocus, used after button and grid clicks to return keyboard focus to the host's
		/// main window.
		/// </summary>
		[DllImport("USER32.DLL")]
		public static extern IntPtr SetFocus(HandleRef hWnd);


		private System.Windows.Forms.Button btnUpdate;
		private System.Windows.Forms.Button btnPrefs;
		/// <summary>
		/// Result grid with columns 0 issue text, 1 "number: name" track, 2 event start timecode, 3
		/// file name, 4 error code, 5 media directory.
		/// </summary>
		private System.Windows.Forms.DataGridView grdRes;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column1;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column2;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column3;
		private System.Windows.Forms.DataGridViewTextBoxColumn Column4;
		/// <summary>
		/// Holds the error code; hidden in the constructor but read back by JumpToTimecode and the
		/// double-click handler to choose a repair.
		/// </summary>
		private System.Windows.Forms.DataGridViewTextBoxColumn ErrorType;
		private System.Windows.Forms.DataGridViewTextBoxColumn MediaPath;
		private Vegas myVegas;

		/// <summary>
		/// When true, a single click on the issue cell moves the cursor and selection to the row's
		/// target; otherwise only a double-click on the timecode cell does.
		/// </summary>
		public bool clickJump = false;

		/// <summary>
		/// These four options drive JumpToTimecode; if all are false it changes no selection and
		/// leaves gridRowUpdate alone.
		/// </summary>
		public bool SelectTrack = true;
		public bool DeselectOtherTracks = true;
		public bool SelectEvent = true;
		public bool DeselectOtherEvents = true;
		/// <summary>
		/// Set and cleared by the activate and deactivate handlers; together with autoUpdate it
		/// decides whether HandlePIChanges rescans.
		/// </summary>
		public bool appActive = true;
		public bool autoUpdate = true;

        /// <summary>
        /// First visible grid row, saved on each click and restored after the grid is rebuilt.
        /// </summary>
        public int currTopRow;

		/// <summary>
		/// Tolerances are in percentage points: with 10, a level in (0.90, 1) or in (0, 0.10) is
		/// reported.
		/// </summary>
		public double vtOpac = 10f;
		public double veOpac = 10f;

		public double atOpac = 10f;
		public double aeOpac = 10f;
		/// <summary>
		/// With 10, a pan in (-0.10, 0.10) other than exactly 0 is reported.
		/// </summary>
		public double atPan = 10f;

		/// <summary>
		/// With 10, a playback rate in (0.90, 1.10) other than exactly 1.0 is reported.
		/// </summary>
		public double vPlayBack = 10f;
		public double aPlayBack = 10f;

		/// <summary>
		/// Field defaults only; readParms overwrites every threshold in the constructor.
		/// </summary>
		public Timecode vShortEvent = Timecode.FromFrames(15);
		public Timecode aShortEvent = Timecode.FromFrames(15);

		public Timecode vShortFade = Timecode.FromFrames(15);
		public Timecode aShortFade = Timecode.FromFrames(15);

		/// <summary>
		/// When true, audio fades no longer than aQuickFade are not reported even though they are
		/// shorter than aShortFade.
		/// </summary>
		public bool aIgnoreQuickFade = true;
		public Timecode aQuickFade = Timecode.FromMilliseconds(15);

		public Timecode vShortGap = Timecode.FromFrames(15);
		public Timecode aShortGap = Timecode.FromFrames(15);

		/// <summary>
		/// Full path of the settings file, built in the constructor and also handed to the
		/// Preferences dialog.
		/// </summary>
		private string parmFile = "";
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Row to reselect after the next rebuild; -1 means none. JumpToTimecode sets it and clicks
		/// clear it.
		/// </summary>
		public int gridRowUpdate = -1;

		public PIForm(Vegas vegas)
		{
			InitializeComponent();

			// CodeBase is a URI, so LocalPath turns it into a file path; for Inspector.dll the
			// settings file is Inspector.config in the same folder.
			String exePath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
			parmFile = Path.GetDirectoryName(exePath) + Path.DirectorySeparatorChar
			           + Path.GetFileNameWithoutExtension(exePath) + ".config";

			// Thresholds must be loaded and myVegas assigned before CheckProject, which reads
			// both.
			readParms();
			this.ErrorType.Visible = false;
			myVegas = vegas;
			this.CheckProject(false);
		}

		private void form_Resize(object sender, EventArgs e)
		{
			// Width keeps a right margin equal to the left one; height leaves a bottom margin
			// equal to btnUpdate.Top.
			this.grdRes.Width = this.Width - this.grdRes.Left - this.grdRes.Left;
			this.grdRes.Height = this.Height - this.grdRes.Top - this.btnUpdate.Top;
		}

		private void readParms()
		{
			Config myConfig = new Config();
			myConfig.cfgFile = this.parmFile;
			// Appending a key such as "'AutoUpdate']" gives the selector
			// //appSettings//add[@key='AutoUpdate'].
			string sPref = "//appSettings//add[@key=";

			autoUpdate = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'AutoUpdate']", "True"));
			clickJump = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'ClickJump']", "False"));
			SelectTrack = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'SelectTrack']", "True"));
			DeselectOtherTracks = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'DeSelectOtherTracks']", "True"));
			SelectEvent = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'SelectEvent']", "True"));
			DeselectOtherEvents = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'DeSelectOtherEvents']", "True"));

			vtOpac = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'vtOpac']", "10"));
			veOpac = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'veOpac']", "10"));
			vPlayBack = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'vPlayback']", "10"));
			vShortEvent = new Timecode(ReadParam(myConfig, sPref + "'vShortEvent']", "00:00:00:15"));
			vShortFade = new Timecode(ReadParam(myConfig, sPref + "'vShortFade']", "00:00:00:15"));
			vShortGap = new Timecode(ReadParam(myConfig, sPref + "'vShortGap']", "00:00:00:15"));

			atOpac = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'atOpac']", "10"));
			atPan = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'atPan']", "10"));
			aeOpac = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'aeOpac']", "10"));
			aPlayBack = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'aPlayback']", "10"));
			aShortEvent = new Timecode(ReadParam(myConfig, sPref + "'aShortEvent']", "00:00:00:15"));
			aShortFade = new Timecode(ReadParam(myConfig, sPref + "'aShortFade']", "00:00:00:15"));
			aIgnoreQuickFade = System.Convert.ToBoolean(ReadParam(myConfig, sPref + "'aIgnoreQuickFade']", "True"));
			// The quick-fade limit is stored as a bare number rather than timecode text and is
			// converted with the double constructor.
			double tmpQFade = System.Convert.ToDouble(ReadParam(myConfig, sPref + "'aQuickFade']", "15"));

			aQuickFade = new Timecode(tmpQFade);

			aShortGap   = new Timecode(ReadParam(myConfig, sPref + "'aShortGap']", "00:00:00:15"));
		}
		/// <summary>
		/// Returns Default when the lookup yields null or an empty string, so a blank entry counts
		/// as missing.
		/// </summary>
		string ReadParam(Config config,string Parm, string Default)
		{
			string csRet = config.GetValue(Parm);

			if(csRet==null || csRet=="")
				csRet=Default;
			return csRet;
		}

		/// <summary>
		/// Copies the position into posFrameBnd and writes its FrameCount back so it sits on a
		/// frame, then takes the frame one past it. Returns true only when the original position
		/// lies strictly after currTC and before nextTC; a position equal to currTC gives false.
		/// </summary>
		bool checkBadBoundry(Timecode timecode)
		{
			Timecode posFrameBnd = new Timecode();
			posFrameBnd.Nanos = timecode.Nanos;
			posFrameBnd.FrameCount = posFrameBnd.FrameCount;
			long tc = timecode.Nanos;
			long currTC = posFrameBnd.Nanos;

			posFrameBnd.FrameCount = posFrameBnd.FrameCount + 1;
			long nextTC = posFrameBnd.Nanos;

			if((tc>currTC) && (tc<nextTC))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Track-level findings pass a null event and leave the timecode and media cells null. The
		/// track cell shows the 1-based index, for example "3: Music" for index 2, which the click
		/// handlers parse back.
		/// </summary>
		private void AddGridRow(string problem, Track track, TrackEvent evnt, int errCode)
		{
			string media="";
			string fileName = "";
			Color tColor = Color.White;
			if(evnt==null)
			{
				grdRes.Rows.Add(new object[] { problem, (track.Index+1).ToString() + ": " + track.Name, null, null, errCode});
			}				

			else
			{
				// An event without takes has no ActiveTake, so its file name and directory stay
				// empty.
				if(evnt.Takes.Count>0)
				{
					string fullName = evnt.ActiveTake.MediaPath;
					fileName = System.IO.Path.GetFileName(fullName);
					media = System.IO.Path.GetDirectoryName(fullName);
				}
				grdRes.Rows.Add(new object[] { problem, (track.Index+1).ToString() + ": " + track.Name, evnt.Start.ToString(), fileName, errCode, media});
				// The grid keeps its new-row placeholder as the last row, so the row just added is
				// at RowCount-2; the file-name cell gets the directory as a tooltip.
				this.grdRes[3,grdRes.RowCount-2].ToolTipText=media;
			}				

			// Codes below 5000 (video track and video event findings) get Aquamarine; codes of
			// 5000 and above (audio) get Fuchsia.
			if(errCode < 2000 )
		  		tColor = Color.Aquamarine;
		  	else if(errCode < 5000)
		  		tColor = Color.Aquamarine;
		  	else if(errCode < 6000)
		  		tColor = Color.Fuchsia;
		  	else
		  		tColor = Color.Fuchsia;

		  	this.SetColor(grdRes.RowCount-2,tColor);

		}
		/// <summary>
		/// Colors columns 0 to 3 and 5 of the row, skipping hidden column 4.
		/// </summary>
		void SetColor(int gRow, Color color)
		{
	        this.grdRes[0, gRow].Style.BackColor = color;
	        this.grdRes[1, gRow].Style.BackColor = color;
	        this.grdRes[2, gRow].Style.BackColor = color;
	        this.grdRes[3, gRow].Style.BackColor = color;
	        this.grdRes[5, gRow].Style.BackColor = color;
		}

		/// <summary>
		/// Clears the grid and rebuilds it from every track. showdebug shows numbered message boxes
		/// at checkpoints, and every call here passes false. Afterwards it restores the saved
		/// selection and scroll position.
		/// </summary>
		void CheckProject(bool showdebug)
		{
			this.grdRes.Rows.Clear();

			if(showdebug)
				MessageBox.Show("1");

			foreach(Track atrack in myVegas.Project.Tracks)
			{
				if(atrack.IsVideo())
				{
					if(showdebug)
						MessageBox.Show("2");
					VideoTrack vTrack = (VideoTrack)atrack;
					// Composite level runs 0 to 1, so it is scaled by 100 for the message; 0.95
					// prints as "95.00%".
					double tCompLevel = vTrack.CompositeLevel*100;
					if(vTrack.CompositeLevel > (100.0-vtOpac)/100 && vTrack.CompositeLevel < 1)
					{
						AddGridRow("Level is slightly below 100% - set to " + tCompLevel.ToString("F2") + "%",atrack,null,1001);
					}

					if(vTrack.CompositeLevel < (0.0+vtOpac)/100 && vTrack.CompositeLevel > 0)
					{
						AddGridRow("Level is slightly above 0% - set to " + tCompLevel.ToString("F2") + "%",atrack,null,1002);
					}

					// Start and end of each event stored from index 1 upward, because eIndex is
					// incremented before use; slot 0 is never written.
					Timecode[] evntMin = new Timecode[99999];
					Timecode[] evntMax = new Timecode[99999];

					int eIndex = 0;
					TrackEvent prevEvent = null;
					foreach(TrackEvent aevnt in atrack.Events)
					{
						eIndex++;
						evntMin[eIndex] = aevnt.Start;
						evntMax[eIndex] = (aevnt.Start+aevnt.Length);
						if(showdebug)
							MessageBox.Show("Vid: 1");

						if(prevEvent != null)
						{
							// Gap is this event's start minus the end of the event enumerated just
							// before it; only gaps above zero and up to vShortGap are reported, so
							// touching or overlapping events are not.
							Timecode prevB =  aevnt.Start-(prevEvent.Start+prevEvent.Length);

							if(prevB <= vShortGap && prevB > new Timecode(0))
								AddGridRow("Video Event short gap between previous event"	,atrack,aevnt,2010);
						}
						prevEvent = aevnt;

						if(showdebug)
							MessageBox.Show("Vid: 2");
						if(this.checkBadBoundry(aevnt.Start))
							AddGridRow("Event does not start on a frame boundry."	,atrack,aevnt,2001);

						if(showdebug)
							MessageBox.Show("Vid: 3");
						// A zero-length fade means no fade, so it is excluded from the short-fade
						// check.
						if(aevnt.FadeIn.Length < vShortFade && aevnt.FadeIn.Length > new Timecode(0))
							AddGridRow("Short Video Fade-In Length " + aevnt.FadeIn.Length.ToMilliseconds().ToString("F2") + " ms"	,atrack,aevnt,2002);

						if(showdebug)
							MessageBox.Show("Vid: 4");
						if(aevnt.FadeOut.Length < vShortFade && aevnt.FadeOut.Length > new Timecode(0))
							AddGridRow("Short Video Fade-Out Length " + aevnt.FadeOut.Length.ToMilliseconds().ToString("F2") + " ms",atrack,aevnt,2003);

						if(showdebug)
							MessageBox.Show("Vid: 5");
						// The event level is read from FadeIn.Gain; with veOpac 10, a gain of 0.93
						// reports "93.00%".
						if(aevnt.FadeIn.Gain > (100.0-veOpac)/100 && aevnt.FadeIn.Gain < 1)
						{
							double tGain = aevnt.FadeIn.Gain * 100;
							AddGridRow("Level is slightly below 100% - set to " + tGain.ToString("F2") + "%",atrack,aevnt,2004);
						}

						if(showdebug)
							MessageBox.Show("Vid: 6");
						if(aevnt.FadeIn.Gain < (0.0+veOpac)/100 && aevnt.FadeIn.Gain > 0)
						{
							double tGain = aevnt.FadeIn.Gain * 100;
							AddGridRow("Level is slightly above 0% - set to " + tGain.ToString("F2") + "%",atrack,aevnt,2005);
						}

						if(showdebug)
							MessageBox.Show("Vid: 7");
						// Exactly 1.0 is excluded first, so only rates near 100% but not equal to
						// it are reported.
						if(aevnt.PlaybackRate!=1.0 &&
							aevnt.PlaybackRate > (100.0-vPlayBack)/100 && aevnt.PlaybackRate < (100.0+vPlayBack)/100)
						{
							double tPlbck = aevnt.PlaybackRate * 100;
							AddGridRow("Video Playback Rate is slightly above or below 100% - set to " 	+ tPlbck.ToString("F2") + "%",		atrack,aevnt,2006);
						}

						if(showdebug)
							MessageBox.Show("Vid: 8");
						if(aevnt.Length < vShortEvent)
							AddGridRow("Short Video Event - Length is " + aevnt.Length,atrack,aevnt,2007);

						if(showdebug)
							MessageBox.Show("Vid: 9 - " + aevnt.Takes.Count);
						if(aevnt.Takes.Count>0)
						{
							if(showdebug)
								MessageBox.Show("Vid: 10");

							// ActiveTake is touched only inside this branch, where the event has
							// at least one take.
							if(aevnt.ActiveTake.Media.IsOffline())
								AddGridRow("Video Event Offline",atrack,aevnt,2008);

							string fName = System.IO.Path.GetFileNameWithoutExtension(aevnt.ActiveTake.Media.FilePath);

							// A media file whose name without extension ends in S01, in any letter
							// case, is reported as a proxy.
							if(fName.ToUpper().EndsWith("S01"))
								AddGridRow("Proxy Video Event",atrack,aevnt,2012);

						}
						else
						{
							if(showdebug)
								MessageBox.Show("Vid: 11");
							AddGridRow("Empty Video Event",atrack,aevnt,2011);
						}

						// Take offset plus event length past the media length means the event
						// plays beyond the end of its source.
						if(aevnt.Takes.Count>0 && aevnt.ActiveTake.Offset+aevnt.Length > aevnt.ActiveTake.Media.Length)
							AddGridRow("Video Event is Looping",atrack,aevnt,2013);
					}

					// Compares every pair of events on the track: when event lIndex's span
					// contains event eIndex's span, eIndex is reported, using Events[eIndex-1]
					// because the arrays start at 1. Two events with identical spans are both
					// reported, and an event inside two others is reported twice.
					for(eIndex=1;eIndex <= atrack.Events.Count;eIndex++)
					{
						for(int lIndex=1; lIndex <= atrack.Events.Count;lIndex++)
						{
							if(eIndex!=lIndex && evntMin[lIndex]<=evntMin[eIndex] && evntMax[lIndex] >= evntMax[eIndex] )
							{
								AddGridRow("Video Event overlapped by another event"	,atrack,atrack.Events[eIndex-1],2009);
							}
						}
					}
				}
				if(atrack.IsAudio())
				{
					if(showdebug)
						MessageBox.Show("3");
					AudioTrack aTrack = (AudioTrack)atrack;
					// Volume is linear, so 20·log10 gives decibels: 0.5 becomes -6.02 dB. A volume
					// of 0 gives negative infinity, but both checks below exclude 0.
					double tVol = 20.0 * Math.Log10(aTrack.Volume);
					// With atOpac 10, a volume in (0.90, 1.10) other than exactly 1 is reported.
					if(aTrack.Volume > (100.0-atOpac)/100 && aTrack.Volume < (100.0+atOpac)/100 && aTrack.Volume!=1)
					{
						AddGridRow("Level is slightly above or below 0db - set to " + tVol.ToString("F2") + "db",atrack,null,5001);
					}

					if(aTrack.Volume < (0.0+atOpac)/100 && aTrack.Volume > 0)
					{
						AddGridRow("Level is slightly above 'off' - set to " + tVol.ToString("F2") + "db",atrack,null,5002);
					}

					// PanX is centered at 0, so the window is symmetric around center and excludes
					// exact center.
					if(aTrack.PanX > (0.0-atPan)/100 && aTrack.PanX < (0.0+atPan)/100 && aTrack.PanX!=0)
					{
						AddGridRow("Audio Pan is slightly left or right of Center",atrack,null,5003);
					}

					// Same 1-based span arrays as the video branch, filled for the overlap check
					// below.
					Timecode[] evntMin = new Timecode[99999];
					Timecode[] evntMax = new Timecode[99999];

					int eIndex = 0;
					TrackEvent prevEvent = null;

					foreach(TrackEvent aevnt in atrack.Events)
					{
						eIndex++;
						evntMin[eIndex] = aevnt.Start;
						evntMax[eIndex] = (aevnt.Start+aevnt.Length);

						if(prevEvent != null)
						{
							Timecode prevB =  aevnt.Start-(prevEvent.Start+prevEvent.Length);

							if(prevB <= aShortGap && prevB > new Timecode(0))
								AddGridRow("Audio Event short gap between previous event"	,atrack,aevnt,6010);
						}
						prevEvent = aevnt;

						// Event gain in decibels, used only in the messages for codes 6004 and
						// 6005.
						double tGain = 20.0 * Math.Log10(aevnt.FadeIn.Gain);

						if(aevnt.FadeIn.Length < aShortFade && aevnt.FadeIn.Length > new Timecode(0))
						{
							// With the ignore option on, only fades longer than aQuickFade and
							// shorter than aShortFade are reported; with it off, any nonzero fade
							// shorter than aShortFade is.
							if(aIgnoreQuickFade)
							{
								if(aevnt.FadeIn.Length > aQuickFade)
									AddGridRow("Short Audio Fade-In Length " + aevnt.FadeIn.Length.ToMilliseconds().ToString("F2") + " ms"	,atrack,aevnt,6002);
							}
							else
								AddGridRow("Short Audio Fade-In Length " + aevnt.FadeIn.Length.ToMilliseconds().ToString("F2") + " ms"	,atrack,aevnt,6002);
						}

						if(aevnt.FadeOut.Length < aShortFade && aevnt.FadeOut.Length > new Timecode(0))
						{
							if(aIgnoreQuickFade)
							{
								if(aevnt.FadeOut.Length > aQuickFade)
									AddGridRow("Short Audio Fade-Out Length " + aevnt.FadeOut.Length.ToMilliseconds().ToString("F2") + " ms",atrack,aevnt,6003);
							}
							else
								AddGridRow("Short Audio Fade-Out Length " + aevnt.FadeOut.Length.ToMilliseconds().ToString("F2") + " ms",atrack,aevnt,6003);
						}

						// Same gain windows as the video event checks, but the message shows
						// decibels.
						if(aevnt.FadeIn.Gain > (100.0-aeOpac)/100 && aevnt.FadeIn.Gain < 1)
							AddGridRow("Level is slightly below 0db - set to " + tGain.ToString("F2") + "db",			atrack,aevnt,6004);

						if(aevnt.FadeIn.Gain < (0.0+aeOpac)/100 && aevnt.FadeIn.Gain > 0)
							AddGridRow("Level is slightly above 'off' - set to " + tGain.ToString("F2") + "db",			atrack,aevnt,6005);

						if(aevnt.PlaybackRate!=1.0 &&
							aevnt.PlaybackRate > (100.0-aPlayBack)/100 && aevnt.PlaybackRate < (100.0+aPlayBack)/100)
						{
							double tPlbck = aevnt.PlaybackRate * 100;
							AddGridRow("Audio Playback Rate is slightly above or below 100% - set to " 	+ tPlbck.ToString("F2") + "%",		atrack,aevnt,6006);
						}

						if(aevnt.Length < aShortEvent)
							AddGridRow("Short Audio Event - Length is " + aevnt.Length,atrack,aevnt,6007);

						if(aevnt.Takes.Count>0)
						{
							if(aevnt.ActiveTake.Media.IsOffline())
								AddGridRow("Audio Event Offline",atrack,aevnt,6008);
						}
						else
							AddGridRow("Empty Audio Event",atrack,aevnt,6011);

						if(aevnt.Takes.Count>0 && aevnt.ActiveTake.Offset+aevnt.Length > aevnt.ActiveTake.Media.Length)
							AddGridRow("Audio Event is Looping",atrack,aevnt,6013);

					}

					// Same pairwise containment check as the video branch, reporting code 6009.
					for(eIndex=1;eIndex <= atrack.Events.Count;eIndex++)
					{
						for(int lIndex=1; lIndex <= atrack.Events.Count;lIndex++)
						{
							if(eIndex!=lIndex && evntMin[lIndex]<=evntMin[eIndex] && evntMax[lIndex] >= evntMax[eIndex] )
							{
								AddGridRow("Audio Event overlapped by another event"	,atrack,atrack.Events[eIndex-1],6009);
							}
						}
					}
				}
			}
			if(showdebug)
				MessageBox.Show("4");
			// Reselects the remembered row by index after the rebuild, provided it is still within
			// the grid.
			if(gridRowUpdate> -1 && gridRowUpdate < this.grdRes.RowCount)
			{
			    this.grdRes[0, 0].Selected = false;
			    this.grdRes[0, gridRowUpdate].Selected = true;
			    this.grdRes[1, gridRowUpdate].Selected = true;
			    this.grdRes[2, gridRowUpdate].Selected = true;
			    this.grdRes[3, gridRowUpdate].Selected = true;
			    this.grdRes[5, gridRowUpdate].Selected = true;
			}
			if(showdebug)
				MessageBox.Show("5");
			// Restores the saved scroll position, clamped to the last row, which is the
			// placeholder when no findings exist.
			this.grdRes.FirstDisplayedScrollingRowIndex = Math.Min(currTopRow, this.grdRes.RowCount-1);
			if(showdebug)
				MessageBox.Show("6");
		}

		/// <summary>
		/// Rescans on change only when auto update is on and the host application is active.
		/// </summary>
		public void HandlePIChanges(object sender, System.EventArgs e)
		{
			if(this.autoUpdate && appActive)
			{
				this.CheckProject(false);
			}
		}  

		public void HandleAppActivate(object sender, System.EventArgs e)
		{
			this.appActive = true;
		}  

		public void HandleAppDeActivate(object sender, System.EventArgs e)
		{
			this.appActive = false;
		}  

		/// <summary>
		/// Returns focus to the host window, then rescans regardless of autoUpdate.
		/// </summary>
		private void btnUpdate_Click(object sender, EventArgs e)
		{
			SetFocus(new HandleRef(null,myVegas.MainWindow.Handle));
			this.CheckProject(false);
		}

		/// <summary>
		/// ShowDialog blocks until the dialog closes, so readParms then rereads whatever it saved;
		/// no rescan follows here.
		/// </summary>
		private void btnPrefs_Click(object sender, EventArgs e)
		{
			Preferences pref = new Preferences(parmFile);
			pref.ShowDialog();
			readParms();
			SetFocus(new HandleRef(null,myVegas.MainWindow.Handle));
		}

		/// <summary>
		/// Ignores the placeholder row. The track index is the text before the first colon minus
		/// one, so "3: Music" gives 2. Only a non-null timecode cell longer than 9 characters
		/// counts as an event row that moves the cursor and changes event selection.
		/// </summary>
		private void JumpToTimecode(int gRow)
		{
			bool jumpT = false;

			if(gRow > this.grdRes.RowCount-2)
				return;

			int	ErrCode = System.Convert.ToInt16(grdRes[4,gRow].Value);
			string tCell = grdRes[1,gRow].Value.ToString();  // get track number
			int tnum = System.Convert.ToInt16(tCell.Substring(0,tCell.IndexOf(":"))) - 1;

			if(grdRes[2,gRow].Value!=null && grdRes[2,gRow].Value.ToString().Length>9)
			{
				jumpT=true;
				// For fade-out rows the cursor goes to the event's end, where the fade-out sits,
				// found by matching start text on that track.
				if(ErrCode == 2003 || ErrCode == 6003)
				{
					foreach(TrackEvent aevnt in myVegas.Project.Tracks[tnum].Events)
					{
						if(aevnt.Start.ToString()==grdRes[2,gRow].Value.ToString())
						{
							myVegas.Transport.CursorPosition = (aevnt.Start + aevnt.Length);
							myVegas.Transport.ViewCursor(true);
						}
					}
				}
				else
				{
					myVegas.Transport.CursorPosition = new Timecode(grdRes[2,gRow].Value.ToString());
					myVegas.Transport.ViewCursor(true);
				}
			}

			// All selection changes share one undo entry. Deselection runs before selection on
			// each track and event, so with both options on only the target stays selected.
			if(SelectTrack || DeselectOtherTracks || SelectEvent || DeselectOtherEvents)
			{
				using (new UndoBlock("Selecting Tracks/Events"))
				{
					foreach(Track atrack in myVegas.Project.Tracks)
					{
						if(this.DeselectOtherTracks)
							atrack.Selected = false;
						if(this.SelectTrack)
						{
							if(atrack.Index == tnum)
								atrack.Selected = true;
						}

						// Events are deselected or selected only for event rows; track-level rows
						// change track selection alone.
						if(jumpT)
						{
							foreach(TrackEvent aevnt in atrack.Events)
							{
								if(this.DeselectOtherEvents)
									aevnt.Selected = false;
								if(this.SelectEvent && atrack.Index == tnum && aevnt.Start.ToString() == grdRes[2,gRow].Value.ToString())
								{
									aevnt.Selected = true;
								}
							}
						}
					}
				}
	            // Remembered so CheckProject reselects this row after its next rebuild.
	            this.gridRowUpdate = gRow;
			}
		}
		/// <summary>
		/// Saves the scroll position and clears any pending reselection; the jump may set it again.
		/// </summary>
		private void grdRes_CellClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			SetFocus(new HandleRef(null,myVegas.MainWindow.Handle));
			currTopRow = this.grdRes.FirstDisplayedScrollingRowIndex;
			gridRowUpdate = -1;
			if(e.ColumnIndex == 0 && this.clickJump && e.RowIndex >= 0)
			{
				this.JumpToTimecode(e.RowIndex);
			}
		}
		   
		/// <summary>
		/// A double-click on the timecode cell jumps to it; a double-click on the issue cell
		/// applies the repair for the row's code and rescans.
		/// </summary>
		private void grdRes_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			SetFocus(new HandleRef(null,myVegas.MainWindow.Handle));
			currTopRow = this.grdRes.FirstDisplayedScrollingRowIndex;

			if(e.RowIndex > this.grdRes.RowCount-2)
				return;

			if(e.ColumnIndex == 2 && e.RowIndex >= 0)
			{
				this.JumpToTimecode(e.RowIndex);
			}

			if(e.ColumnIndex == 0 && e.RowIndex >= 0)
			{
				int	ErrCode = System.Convert.ToInt16(grdRes[4,e.RowIndex].Value);
				string tCell = grdRes[1,e.RowIndex].Value.ToString();  // get track number
				// Here the track number stays 1-based, so each repair call passes tnum-1.
				int tnum = System.Convert.ToInt16(tCell.Substring(0,tCell.IndexOf(":")));
				string evStart = "";
				if(grdRes[2,e.RowIndex].Value != null)
				{
					evStart =  grdRes[2,e.RowIndex].Value.ToString();
				}
				// Codes without a case, such as short events, offline media or overlaps, get no
				// repair but still trigger the rescan below.
				switch(ErrCode) 
				{
					case 1001:
						this.FixVTrackLevel(1.0f,tnum-1);
						break;
					case 1002:
						this.FixVTrackLevel(0.0f,tnum-1);
						break;
					case 2001:
						this.FrameBoundry(tnum-1,new Timecode(evStart));
						break;
					case 2002:
					case 6002:
						this.FixShortFade(new Timecode(0),tnum-1,new Timecode(evStart),true);
						break;
					case 2003:	
					case 6003:	
						this.FixShortFade(new Timecode(0),tnum-1,new Timecode(evStart),false);
						break;
					case 2004:
						this.SetOpacity(1.0f,tnum-1,new Timecode(evStart));
						break;
					case 2005:
						this.SetOpacity(0.0f,tnum-1,new Timecode(evStart));
						break;
					case 2006:
					case 6006:
						this.SetPlaybackRate(1.0,tnum-1,new Timecode(evStart));
						break;
					case 5001:
						this.FixATrackLevel(1.0f,tnum-1);
						break;
					case 5002:
						this.FixATrackLevel(0.0f,tnum-1);
						break;
					case 5003:
						this.FixATrackPanX(0.0f,tnum-1);
						break;
					case 6004:
						this.SetVolume(1.0f,tnum-1,new Timecode(evStart));
						break;
					case 6005:
						this.SetVolume(0.0f,tnum-1,new Timecode(evStart));
						break;
					default:
						break;
				}
				// Cleared so the rescan does not reselect a row whose index may now point to a
				// different finding.
				gridRowUpdate = -1;
				this.CheckProject(false);
			}
		}
		
		/// <summary>
		/// Sets a video track's composite level, 1.0 or 0.0 from the dispatcher. The cast assumes a
		/// video track, which holds for codes 1001 and 1002 as the scan assigns them.
		/// </summary>
		void FixVTrackLevel(float pct, int trackindex)
		{
			VideoTrack vTrack = (VideoTrack)myVegas.Project.Tracks[trackindex];
			using (new UndoBlock("Correct Video Track Level"))
			{
				vTrack.CompositeLevel = pct;
			}
		} 

		/// <summary>
		/// Sets an audio track's linear volume to 1.0 (0 dB) or 0.0.
		/// </summary>
		void FixATrackLevel(float pct, int trackindex)
		{
			AudioTrack aTrack = (AudioTrack)myVegas.Project.Tracks[trackindex];
			using (new UndoBlock("Correct Audio Track Volume"))
			{
				aTrack.Volume=pct;
			}
		} 

		/// <summary>
		/// Centers pan by setting PanX to 0.
		/// </summary>
		void FixATrackPanX(float pct, int trackindex)
		{
			AudioTrack aTrack = (AudioTrack)myVegas.Project.Tracks[trackindex];
			using (new UndoBlock("Correct Audio Track Pan"))
			{
				aTrack.PanX=pct;
			}
		} 

		/// <summary>
		/// Sets the fade to newLength, which is 0 from every caller. If the fade read back still
		/// differs, the event is trimmed by the remaining fade and the new length is set again. For
		/// a fade-in, the start moves later by the fade and the take offset by the same amount,
		/// keeping the media in place: start 100 frames with a 10-frame fade becomes start 110,
		/// length minus 10, offset plus 10. For a fade-out, the length alone is shortened.
		/// </summary>
		void FixShortFade(Timecode newLength, int trackindex,Timecode evntStart,bool isIn)
		{
			string undoMessage = "Correct Short fade-";
			if(isIn)
				undoMessage += "in";
			else
				undoMessage += "out";
		
			// Every event on the track whose start text matches is changed, each in its own undo
			// entry.
			foreach(TrackEvent aevnt in myVegas.Project.Tracks[trackindex].Events)
			{
				if(aevnt.Start.ToString()==evntStart.ToString())
				{
					using (new UndoBlock(undoMessage))
					{
						if(isIn)
						{
							aevnt.FadeIn.Length=newLength;
							if(aevnt.FadeIn.Length != newLength)
							{
								Timecode fdelta = aevnt.FadeIn.Length;
								Timecode fosave = aevnt.ActiveTake.Offset;

								aevnt.Start = aevnt.Start + fdelta;
								aevnt.Length = aevnt.Length - fdelta;
								aevnt.FadeIn.Length=newLength;
								aevnt.ActiveTake.Offset = fosave+fdelta;
							}
						}
						else
						{
							aevnt.FadeOut.Length=newLength;
							if(aevnt.FadeOut.Length != newLength)
							{
								aevnt.Length = aevnt.Length-aevnt.FadeOut.Length;
								aevnt.FadeOut.Length=newLength;
							}
						}
					}
				}
			}
		} 
		
		/// <summary>
		/// Moves the matching event's start to the frame value from the FrameCount round trip and
		/// adds one frame of length. It also writes back the take offset captured before the move
		/// and restores the saved fade-in length at the end.
		/// </summary>
		void FrameBoundry(int trackindex,Timecode evntStart)
		{
			Track atrack = myVegas.Project.Tracks[trackindex];
			foreach(TrackEvent aevnt in atrack.Events)
			{
				if(aevnt.Start.ToString()==evntStart.ToString())
				{
					using (new UndoBlock("Correct Frame not on Frame Boundry"))
					{
						Timecode posFrameBnd = new Timecode();
						posFrameBnd.Nanos = aevnt.Start.Nanos;
						posFrameBnd.FrameCount = posFrameBnd.FrameCount;
						Timecode tmpOffset = aevnt.Takes.Count>0 ? aevnt.ActiveTake.Offset : new Timecode();

						Timecode tmpFdIn=aevnt.FadeIn.Length;
						
						aevnt.Start = posFrameBnd;
						// Length goes through its text form and is re-parsed before one frame is
						// added.
						aevnt.Length=new Timecode(aevnt.Length.ToString())+new Timecode("00:00:00:01");
						if(aevnt.Takes.Count>0)
							aevnt.ActiveTake.Offset=new Timecode(tmpOffset.ToString());
						aevnt.FadeIn.Length = new Timecode(0.0);

						if(aevnt.FadeIn.Length > Timecode.FromMilliseconds(0.0))
							atrack.Events[aevnt.Index-1].Length-=aevnt.FadeIn.Length;

						aevnt.FadeIn.Length=tmpFdIn;
					}
				}
			}
		}

		/// <summary>
		/// Sets the playback rate of each event whose start text matches, in its own undo entry.
		/// </summary>
		void SetPlaybackRate(double newRate, int trackindex,Timecode evntStart)
		{
			foreach(TrackEvent aevnt in myVegas.Project.Tracks[trackindex].Events)
			{
				if(aevnt.Start.ToString()==evntStart.ToString())
				{
					using (new UndoBlock("Correct Playback Rate"))
					{
						aevnt.PlaybackRate=newRate;
					}
				}
			}
		}

		/// <summary>
		/// Writes FadeIn.Gain, the value the scan reads as the event level.
		/// </summary>
		void SetOpacity(float newLevel, int trackindex,Timecode evntStart)
		{
			foreach(TrackEvent aevnt in myVegas.Project.Tracks[trackindex].Events)
			{
				if(aevnt.Start.ToString()==evntStart.ToString())
				{
					using (new UndoBlock("Correct Event Level"))
					{
						aevnt.FadeIn.Gain=newLevel;
					}
				}
			}
		}

		/// <summary>
		/// Audio event volume uses the same FadeIn.Gain as video event level, so this delegates to
		/// SetOpacity.
		/// </summary>
		void SetVolume(float newLevel, int trackindex,Timecode evntStart)
		{
			this.SetOpacity(newLevel,trackindex,evntStart);
		}

		/// <summary>
		/// Disposes the designer's component container when disposing is true, then lets the base
		/// control dispose the child controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnUpdate = new System.Windows.Forms.Button();
			this.btnPrefs = new System.Windows.Forms.Button();
			this.grdRes = new System.Windows.Forms.DataGridView();
			this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Column3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Column4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ErrorType = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.MediaPath = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.grdRes)).BeginInit();
			this.SuspendLayout();
			// 
			// btnUpdate
			// 
			this.btnUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnUpdate.Location = new System.Drawing.Point(12, 12);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(129, 27);
			this.btnUpdate.TabIndex = 0;
			this.btnUpdate.Text = "Update Now";
			this.btnUpdate.UseVisualStyleBackColor = true;
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// 
			// btnPrefs
			// 
			this.btnPrefs.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnPrefs.Location = new System.Drawing.Point(168, 12);
			this.btnPrefs.Name = "btnPrefs";
			this.btnPrefs.Size = new System.Drawing.Size(129, 27);
			this.btnPrefs.TabIndex = 1;
			this.btnPrefs.Text = "Preferences";
			this.btnPrefs.UseVisualStyleBackColor = true;
			this.btnPrefs.Click += new System.EventHandler(this.btnPrefs_Click);
			// 
			// grdRes
			// 
			this.grdRes.AllowUserToDeleteRows = false;
			this.grdRes.AllowUserToOrderColumns = true;
			this.grdRes.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grdRes.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column1,
            this.Column2,
            this.Column3,
            this.Column4,
            this.ErrorType,
            this.MediaPath});
			this.grdRes.Location = new System.Drawing.Point(14, 58);
			this.grdRes.Name = "grdRes";
			this.grdRes.ReadOnly = true;
			this.grdRes.Size = new System.Drawing.Size(478, 196);
			this.grdRes.TabIndex = 2;
			this.grdRes.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdRes_CellDoubleClick);
			this.grdRes.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdRes_CellClick);
			// 
			// Column1
			// 
			this.Column1.HeaderText = "Possible Issue";
			this.Column1.Name = "Column1";
			this.Column1.ReadOnly = true;
			this.Column1.Width = 200;
			// 
			// Column2
			// 
			this.Column2.HeaderText = "Track";
			this.Column2.MaxInputLength = 2000;
			this.Column2.Name = "Column2";
			this.Column2.ReadOnly = true;
			// 
			// Column3
			// 
			this.Column3.HeaderText = "Timecode";
			this.Column3.MaxInputLength = 50;
			this.Column3.Name = "Column3";
			this.Column3.ReadOnly = true;
			// 
			// Column4
			// 
			this.Column4.HeaderText = "Media";
			this.Column4.Name = "Column4";
			this.Column4.ReadOnly = true;
			// 
			// ErrorType
			// 
			this.ErrorType.HeaderText = "ErrorType";
			this.ErrorType.Name = "ErrorType";
			this.ErrorType.ReadOnly = true;
			// 
			// MediaPath
			// 
			this.MediaPath.HeaderText = "Media Path";
			this.MediaPath.Name = "MediaPath";
			this.MediaPath.ReadOnly = true;
			// 
			// PIForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(504, 266);
			this.Controls.Add(this.grdRes);
			this.Controls.Add(this.btnPrefs);
			this.Controls.Add(this.btnUpdate);
			this.Name = "PIForm";
			this.Text = "PIForm";
			this.Resize += new System.EventHandler(this.form_Resize);
			((System.ComponentModel.ISupportInitialize)(this.grdRes)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

	}
}
