using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Solriria.Core;
using Solriria.UI;

namespace Solriria.Windows;

/// <summary>
/// A window, sized by whoever turns it out. Nothing rides over someone's head while they are in a
/// meeting — only when they ask to see it.
/// </summary>
sealed class CalendarWindow : Window
{
	/// <summary>
	/// Only one calendar window exists at a time, and Show brings this one forward instead of
	/// building a second.
	/// </summary>
	static CalendarWindow? open;

	public static void Show(WinCalendar calendar, Action<string> join, Action settings)
	{
		if (open is { } shown)
		{
			if (shown.WindowState == WindowState.Minimized) shown.WindowState = WindowState.Normal;
			shown.Refresh();
			shown.Activate();
			return;
		}
		open = new CalendarWindow(calendar, join, settings);
		Log.Write("calendar window: opened");
		open.Topmost = true; // pull it to the front once, then let everything else go over it
		open.Show();
		open.Activate();
		open.Topmost = false;
	}

	readonly WinCalendar calendar;
	readonly CalendarListView view;
	readonly DispatcherTimer change = new();
	readonly Action changed;
	bool shut;
	(FeedState, string, List<Meeting>)? shown;

	CalendarWindow(WinCalendar calendar, Action<string> join, Action settings)
	{
		this.calendar = calendar;
		Title = "Calendar";
		Width = 460;
		Height = 640;
		MinWidth = 400;
		MinHeight = 360;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = new SolidColorBrush(CalendarListView.Ivory, 1);
		FontFamily = UI.Theme.Brand;
		try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png"))); } catch { }

		view = new CalendarListView(join, settings, ReadNow);
		Content = new ScrollViewer { Content = view };

		// Kept in a field so Shut can unsubscribe this same delegate. Post runs Refresh on the UI
		// thread, whichever thread raises Changed.
		changed = () => Dispatcher.UIThread.Post(Refresh);
		calendar.Changed += changed;
		// The timer fires once per arming. Stopping it here leaves the Refresh below as the only
		// place that arms the next wake.
		change.Tick += (_, _) => { change.Stop(); Refresh(); };
		Activated += (_, _) => Refresh(onlyIfChanged: true);
		Closed += (_, _) => Shut();
		Refresh();
	}

	void Shut()
	{
		// Any Refresh posted before closing sees this flag and returns without drawing.
		shut = true;
		calendar.Changed -= changed;
		change.Stop();
		// A window that never became the open one, such as the probe's, leaves the open one in
		// place.
		if (ReferenceEquals(open, this)) open = null;
	}

	/// <summary>Build one, put it through what the machine does with it, and say what came out.</summary>
	public static string Probe()
	{
		var window = new CalendarWindow(new WinCalendar(), _ => { }, () => { });
		try
		{
			// Infinite height, as inside the ScrollViewer, so every row is laid out.
			window.view.Measure(new Size(460, double.PositiveInfinity));
			window.view.Arrange(new Rect(window.view.DesiredSize));
			var words = Words(window.view);
			if (!words.Contains("No calendar yet") || !words.Contains("Open Settings"))
				throw new Exception("it says: " + string.Join(" | ", words));
			if (!window.change.IsEnabled) throw new Exception("no wake armed for the next change");
			// its midnight: by the machine's clock, in its zone, never earlier than now — DST included
			var now = DateTimeOffset.Now;
			var start = CalendarDay.Midnight(now, TimeZoneInfo.Local);
			// A day runs 25 hours when clocks fall back, so midnight can be at most that far
			// behind now.
			if (start > now || now - start > TimeSpan.FromHours(25))
				throw new Exception($"today starts {start:o} for {now:o}");
			var wait = CalendarDay.NextChange([], now, TimeZoneInfo.Local) - now;
			window.Shut();
			if (window.change.IsEnabled) throw new Exception("its wake still armed once shut");
			return $"built, \u201cNo calendar yet\u201d and Open Settings, its one wake in {(int)wait.TotalHours} h {wait.Minutes:00} " +
				$"(local midnight); {TimeZoneInfo.Local.Id}: today from {start:yyyy-MM-dd HH:mm zzz}";
		}
		finally
		{
			window.Shut();
			window.Close();
		}
	}

	static List<string> Words(Avalonia.LogicalTree.ILogical root)
	{
		var words = new List<string>();
		if (root is TextBlock text && text.Text is { Length: > 0 } word) words.Add(word);
		foreach (var child in root.LogicalChildren) words.AddRange(Words(child));
		return words;
	}

	/// <summary>A read you asked for: the states it records everywhere belong to it too.</summary>
	void ReadNow()
	{
		calendar.Tick(now: true);
		Refresh();
	}

	void Refresh() => Refresh(onlyIfChanged: false);

	/// <summary>
	/// With onlyIfChanged, nothing is redrawn while the feed, its status and its meetings are the
	/// ones already shown.
	/// </summary>
	void Refresh(bool onlyIfChanged)
	{
		if (shut) return;
		var now = DateTimeOffset.Now;
		var zone = TimeZoneInfo.Local;
		var found = calendar.Meetings;
		var status = calendar.Status;
		var hasAddress = calendar.Address is not null;
		var feed = CalendarDay.Feed(hasAddress, hasAddress && calendar.NextRead is null, status);

		// Meetings compare by reference, so a list changed in place counts as already shown.
		if (onlyIfChanged && shown is (var shownFeed, var shownStatus, var shownMeetings) && shownFeed == feed && shownStatus == status && ReferenceEquals(shownMeetings, found)) return;
		shown = (feed, status, found);

		view.Set(new CalendarFeed(feed, status, found), now, zone);
		// Stopping first restarts the countdown from now instead of the time of the last arming.
		change.Stop();
		change.Interval = CalendarDay.NextChange(found, now, zone) - now;
		change.Start();
	}
}
