// Stand-in for Vegas Pro, Sony's video editor: a Windows program that can't be had here. It holds only the members
// of the Vegas scripting API (namespace Sony.Vegas) that Project Inspector calls, and a plain host window,
// `Sony.Vegas.exe EXTENSION.dll PROJECT.txt`, that opens a plain-text project file, loads the extension as Vegas
// loads application extensions and shows its commands in a View menu. Own code, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Sony.Vegas
{
	public class Timecode
	{
		private const long FramesPerSecond = 25;
		private const long NanosPerFrame = 10000000 / FramesPerSecond;	// 100-ns units

		public long Nanos { get; set; }

		public long FrameCount
		{
			get { return (long)Math.Floor((double)Nanos / NanosPerFrame); }
			set { Nanos = value * NanosPerFrame; }
		}

		public Timecode() { }

		public Timecode(double milliseconds)
		{
			Nanos = (long)Math.Round(milliseconds * 10000);
		}

		public Timecode(string timecode)
		{
			string[] parts = timecode.Split(':');
			FrameCount = ((long.Parse(parts[0]) * 60 + long.Parse(parts[1])) * 60 + long.Parse(parts[2])) * FramesPerSecond
				+ long.Parse(parts[3]);
		}

		public static Timecode FromFrames(long frames)
		{
			Timecode timecode = new Timecode();
			timecode.FrameCount = frames;
			return timecode;
		}

		public static Timecode FromMilliseconds(double milliseconds)
		{
			return new Timecode(milliseconds);
		}

		public double ToMilliseconds()
		{
			return Nanos / 10000.0;
		}

		public override string ToString()
		{
			long frames = FrameCount;
			return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", frames / (3600 * FramesPerSecond),
				frames / (60 * FramesPerSecond) % 60, frames / FramesPerSecond % 60, frames % FramesPerSecond);
		}

		public static Timecode operator +(Timecode a, Timecode b) { return new Timecode { Nanos = a.Nanos + b.Nanos }; }
		public static Timecode operator -(Timecode a, Timecode b) { return new Timecode { Nanos = a.Nanos - b.Nanos }; }
		public static bool operator <(Timecode a, Timecode b) { return a.Nanos < b.Nanos; }
		public static bool operator >(Timecode a, Timecode b) { return a.Nanos > b.Nanos; }
		public static bool operator <=(Timecode a, Timecode b) { return a.Nanos <= b.Nanos; }
		public static bool operator >=(Timecode a, Timecode b) { return a.Nanos >= b.Nanos; }
		public static bool operator ==(Timecode a, Timecode b) { return a.Nanos == b.Nanos; }
		public static bool operator !=(Timecode a, Timecode b) { return a.Nanos != b.Nanos; }
	}

	public class Media
	{
		public string FilePath;
		public Timecode Length;

		public bool IsOffline()
		{
			return !File.Exists(FilePath);
		}
	}

	public class Take
	{
		public Media Media;
		public string MediaPath { get { return Media.FilePath; } }
		public Timecode Offset = new Timecode();
	}

	public class Fade
	{
		public Timecode Length = new Timecode();
		public float Gain = 1;
	}

	public class TrackEvent
	{
		public int Index;
		public Timecode Start;
		public Timecode Length;
		public Fade FadeIn = new Fade();
		public Fade FadeOut = new Fade();
		public double PlaybackRate = 1;
		public List<Take> Takes = new List<Take>();
		public bool Selected;

		public Take ActiveTake { get { return Takes.Count > 0 ? Takes[0] : null; } }
	}

	public abstract class Track
	{
		public int Index;
		public string Name;
		public List<TrackEvent> Events = new List<TrackEvent>();
		public bool Selected;

		public bool IsVideo() { return this is VideoTrack; }
		public bool IsAudio() { return this is AudioTrack; }
	}

	public class VideoTrack : Track
	{
		public float CompositeLevel = 1;
	}

	public class AudioTrack : Track
	{
		public float Volume = 1;
		public float PanX = 0;
	}

	public class Project
	{
		public List<Track> Tracks = new List<Track>();

		// One line a track or an event, the event belonging to the track above it:
		// video NAME level=L | audio NAME volume=V pan=P |
		// event start=T length=T fadein=T fadeout=T gain=G rate=R media=PATH medialength=T offset=T
		// T is hh:mm:ss:ff or milliseconds; a field left out keeps the neutral value; a relative media path is
		// taken from the project file's folder, and an event with no media has no take.
		public Project(string projectFile)
		{
			foreach(string line in File.ReadAllLines(projectFile))
			{
				string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if(words.Length == 0)
					continue;
				Dictionary<string, string> fields = new Dictionary<string, string>();
				foreach(string word in words)
				{
					int equals = word.IndexOf('=');
					if(equals > 0)
						fields[word.Substring(0, equals)] = word.Substring(equals + 1);
				}

				if(words[0] == "event")
				{
					Track track = Tracks[Tracks.Count - 1];
					TrackEvent evnt = new TrackEvent();
					evnt.Index = track.Events.Count;
					evnt.Start = Time(fields, "start");
					evnt.Length = Time(fields, "length");
					evnt.FadeIn.Length = Time(fields, "fadein");
					evnt.FadeOut.Length = Time(fields, "fadeout");
					evnt.FadeIn.Gain = (float)Number(fields, "gain", 1);
					evnt.PlaybackRate = Number(fields, "rate", 1);
					if(fields.ContainsKey("media"))
					{
						Take take = new Take();
						take.Offset = Time(fields, "offset");
						take.Media = new Media();
						take.Media.FilePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectFile)), fields["media"]);
						take.Media.Length = fields.ContainsKey("medialength") ? Time(fields, "medialength") : take.Offset + evnt.Length;
						evnt.Takes.Add(take);
					}
					track.Events.Add(evnt);
				}
				else
				{
					Track track;
					if(words[0] == "video")
					{
						VideoTrack videoTrack = new VideoTrack();
						videoTrack.CompositeLevel = (float)Number(fields, "level", 1);
						track = videoTrack;
					}
					else
					{
						AudioTrack audioTrack = new AudioTrack();
						audioTrack.Volume = (float)Number(fields, "volume", 1);
						audioTrack.PanX = (float)Number(fields, "pan", 0);
						track = audioTrack;
					}
					track.Index = Tracks.Count;
					track.Name = words.Length > 1 ? words[1] : "";
					Tracks.Add(track);
				}
			}
		}

		private static double Number(Dictionary<string, string> fields, string name, double neutral)
		{
			return fields.ContainsKey(name) ? double.Parse(fields[name], CultureInfo.InvariantCulture) : neutral;
		}

		private static Timecode Time(Dictionary<string, string> fields, string name)
		{
			if(!fields.ContainsKey(name))
				return new Timecode();
			string value = fields[name];
			return value.Contains(":") ? new Timecode(value) : new Timecode(double.Parse(value, CultureInfo.InvariantCulture));
		}
	}

	public class Transport
	{
		internal Vegas vegas;
		public Timecode CursorPosition = new Timecode();

		public void ViewCursor(bool center)
		{
			vegas.ShowState();
		}
	}

	// Vegas keeps an undo step for the edits made inside the block; when it closes, Vegas reports the change.
	// Here the report is posted to the host window, so that it arrives after the handler that made the edit returns.
	public class UndoBlock : IDisposable
	{
		public UndoBlock(string name) { }

		public void Dispose()
		{
			Vegas.current.ReportEdit();
		}
	}

	public class DockableControl : UserControl
	{
		public DockableControl(string name)
		{
			Name = name;
		}
	}

	public enum CommandCategory { View }

	public class CustomCommand
	{
		public string DisplayName;
		public event EventHandler Invoked;

		public CustomCommand(CommandCategory category, string name)
		{
			DisplayName = name;
		}

		internal void Invoke()
		{
			if(Invoked != null)
				Invoked(this, EventArgs.Empty);
		}
	}

	public interface ICustomCommandModule
	{
		void InitializeModule(Vegas vegas);
		ICollection GetCustomCommands();
	}

	public class Vegas
	{
		internal static Vegas current;
		internal Form window = new Form();
		private ToolStripMenuItem viewMenu = new ToolStripMenuItem("View");

		public Project Project;
		public Transport Transport = new Transport();
		public IWin32Window MainWindow { get { return window; } }

		public event EventHandler TrackCountChanged;
		public event EventHandler TrackStateChanged;
		public event EventHandler TrackEventCountChanged;
		public event EventHandler TrackEventStateChanged;
		public event EventHandler AppActivated;
		public event EventHandler AppDeactivate;

		public Vegas(string projectFile)
		{
			current = this;
			Project = new Project(projectFile);
			Transport.vegas = this;
			window.Text = "Vegas Pro stand-in - " + Path.GetFileName(projectFile);
			window.Size = new System.Drawing.Size(800, 400);
			window.MainMenuStrip = new MenuStrip();
			window.MainMenuStrip.Items.Add(viewMenu);
			window.Controls.Add(window.MainMenuStrip);
			window.Activated += delegate { if(AppActivated != null) AppActivated(this, EventArgs.Empty); };
			window.Deactivate += delegate { if(AppDeactivate != null) AppDeactivate(this, EventArgs.Empty); };
		}

		// Creates each ICustomCommandModule in the extension and puts its commands in the View menu.
		public void LoadExtension(string extensionFile)
		{
			foreach(Type type in Assembly.LoadFrom(extensionFile).GetTypes())
			{
				if(!type.IsClass || !typeof(ICustomCommandModule).IsAssignableFrom(type))
					continue;
				ICustomCommandModule module = (ICustomCommandModule)Activator.CreateInstance(type);
				module.InitializeModule(this);
				foreach(CustomCommand command in module.GetCustomCommands())
					viewMenu.DropDownItems.Add(command.DisplayName, null, delegate { command.Invoke(); });
			}
		}

		public bool ActivateDockView(string name)
		{
			foreach(Control control in window.Controls)
			{
				if(control is DockableControl && control.Name == name)
				{
					control.BringToFront();
					return true;
				}
			}
			return false;
		}

		public void LoadDockView(DockableControl dock)
		{
			dock.Dock = DockStyle.Fill;
			window.Controls.Add(dock);
			dock.BringToFront();
		}

		internal void ReportEdit()
		{
			window.BeginInvoke((MethodInvoker)delegate
			{
				ShowState();
				if(TrackEventStateChanged != null)
					TrackEventStateChanged(this, EventArgs.Empty);
			});
		}

		// There is no timeline to show: the window's title shows the cursor and what is selected.
		internal void ShowState()
		{
			List<string> selected = new List<string>();
			foreach(Track track in Project.Tracks)
			{
				if(track.Selected)
					selected.Add("track " + (track.Index + 1));
				foreach(TrackEvent evnt in track.Events)
					if(evnt.Selected)
						selected.Add("event " + (track.Index + 1) + "." + (evnt.Index + 1));
			}
			window.Text = "Vegas Pro stand-in - cursor " + Transport.CursorPosition + " - selected: " + string.Join(", ", selected);
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Vegas vegas = new Vegas(args[1]);
			vegas.LoadExtension(args[0]);
			Application.Run(vegas.window);
		}
	}
}
