/*
 * Reads the disk layout in the background, draws a map of each physical drive, and offers a wizard
 * that either extends a volume into the unallocated space after it or moves free space from a
 * neighbouring volume. The wizard turns the chosen option, gigabyte amount and staging letter into
 * a SpacePlan and rechecks it on every change. Start writes a status file and then relaunches the
 * same executable elevated, with the plan passed as arguments. After that, Update polls the status
 * file, redraws progress only when it changes, and reloads the layout once a move finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Spindle.Core;

namespace Spindle.Ui;

public sealed class SpacePage : PageBase
{
    /// <summary>
    /// Null until a read succeeds, and after a failed read; Options then returns an empty list.
    /// </summary>
    private List<DiskInfo>? _layout;
    /// <summary>
    /// Keeps a second Load from starting while a read is in flight; it is cleared only in the
    /// continuation.
    /// </summary>
    private bool _loading;

    private int _option;          // which of Options is selected
    /// <summary>
    /// The amount in whole GiB; 0 or any out-of-range value makes RenderWizard pick a default.
    /// </summary>
    private long _gb;
    private SpaceStatus? _status; // the last status read from the mover

    public override string Title
    {
        get
        {
            return "Space";
        }
    }

    /// <summary>
    /// _progress, _wizard and _maps are declared further down, but field initializers run before
    /// this body, so they are already created here.
    /// </summary>
    public SpacePage()
    {
        Content = Kit.Stack(14, new UIElement[] { _progress, _wizard, _maps });
    }

    public override void Shown()
    {
        // Read before Load so that Render, which runs when the layout arrives, knows whether a
        // move is still running.
        _status = SpaceMover.ReadStatus();
        Load();
    }

#region reading

/// <summary>
/// Shows a placeholder and reads the layout on the thread pool. A thrown exception becomes a null
/// layout plus its message, which Render shows as the error text.
/// </summary>
private void Load()
{
  if (_loading)
  {
    return;
  }

  _loading = true;
  _maps.Children.Clear();
  _wizard.Children.Clear();
  _wizard.Children.Add(Kit.Card(Kit.T("Reading the drives…", 13, Kit.Dim, false, false), 16));

  // The continuation runs on the caller's synchronization context, so Load must be called on the
  // UI thread for the controls to be touched safely.
  _ = Task.Run(() =>
  {
    try
    {
      return (SpaceMover.ReadLayout(), "");
    }
    catch (Exception ex)
    {
      return (layout: (List<DiskInfo>?)null, ex.Message);
    }
  }).ContinueWith(t =>
  {
    _loading = false;
    (var layout, string error) = t.Result;
    _layout = layout;
    _error = error;
    Render();
  }, TaskScheduler.FromCurrentSynchronizationContext());
}

/// <summary>
/// Recomputed on every read and limited to options on non-virtual disks, so RenderWizard reads it
/// once and keeps the list.
/// </summary>
private List<SpaceOption> Options
{
  get
  {
    if (_layout == null)
    {
      return new List<SpaceOption>();
    }

    return SpaceMover.Options(_layout).Where(o => !SpaceMover.IsVirtual(o.Disk)).ToList();
  }
}

#endregion

#region rendering

private string _error = "";

/// <summary>
/// Draws progress first, then one map per non-virtual disk that has partitions, then the wizard
/// unless a move is running.
/// </summary>
private void Render()
{
  RenderProgress();
  _maps.Children.Clear();
  _wizard.Children.Clear();

  if (_layout == null)
  {
    _wizard.Children.Add(Kit.Card(Kit.T("Could not read the drives: " + _error, 13, Kit.Bad, false, true), 16));
    return;
  }

  foreach (var d in _layout.Where(d => !SpaceMover.IsVirtual(d) && d.Parts.Count > 0))
  {
    var map = new DiskMap(d, null);
    var box = Kit.Titled($"Disk {d.Number}  ·  {d.Name}  ·  {Fmt.Capacity(d.Size)}", map);
    // Only boxes after the first get the 14-pixel gap.
    if (_maps.Children.Count > 0) { box.Margin = new Thickness(0, 14, 0, 0); }
    _maps.Children.Add(box);
  }

  _maps.Children.Add(Kit.T("Solid is used space, pale is free space. Space can only move between volumes that sit side by side on the same physical drive.", 12, Kit.Faint, false, true));
  ((FrameworkElement)_maps.Children[_maps.Children.Count - 1]).Margin = new Thickness(2, 10, 0, 0);

  if (_status != null && SpaceMover.Running(_status))
  {
    return;                       // the running move is shown above; do not start another
  }

  RenderWizard();
}

private string _staging = "";     // letter of the partition holding the safety copy

/// <summary>
/// Rebuilds the whole wizard card for the selected option. The local plan and update functions
/// capture that option, so changing options calls RenderWizard again instead of reusing them.
/// </summary>
private void RenderWizard()
{
    StackPanel body;
    void add(UIElement e, double top = 14)
    {
        // The first child keeps its own margin; later children get only their top margin replaced.
        if (e is FrameworkElement f && body.Children.Count > 0)
        {
            f.Margin = new Thickness(f.Margin.Left, top, f.Margin.Right, f.Margin.Bottom);
        }
        body.Children.Add(e);
    }
  _wizard.Children.Clear();
  var options = Options;

  if (options.Count == 0)
  {
    _wizard.Children.Add(Kit.Titled("Move free space", Kit.T("There is nothing to move on this PC right now. Free space can be given to a volume when the volume right after it on the same drive has room to spare, or when there is unallocated space right after it.", 13, Kit.Dim, false, true)));
    return;
  }

  // The option list can shrink after a reload, so a stale index falls back to the first option.
  if (_option >= options.Count) { _option = 0; }
  var o = options[_option];
  var maxGb = o.MaxBytes / SpaceMover.GiB;
  // Integer division truncates, so 10.7 GiB of room gives maxGb 10 and a default of 5. With maxGb
  // 1 the default is Math.Max(1, 0) = 1.
  if (_gb < 1 || _gb > maxGb) { _gb = Math.Min(maxGb, Math.Max(1, maxGb / 2)); }

  body = new StackPanel();
  if (options.Count > 1)
  {
    // Choosing a pill resets _gb to 0, so the new option gets its own default when the wizard is
    // rebuilt.
    add(Kit.Pills(options.Select((x, i) => (x.Label, i)).ToArray(), _option, i =>
    {
      _option = i;
      _gb = 0;
      RenderWizard();
    }), 14);
  }

  // Any Kind other than "extend" gets the move wording, which reads Source.
  string explanation = o.Kind == "extend"
    ? $"Give {o.Target.Name} the unallocated space that sits right after it on the drive. Nothing is copied or removed."
    : $"Give part of {o.Source!.Name}'s free space to {o.Target.Name}. {o.Source.Name} holds {Fmt.Size(o.Source.Used)} of files, which are copied to a safety copy, checked, and put back.";
  add(Kit.T(explanation, 13, Kit.Fg, false, true), 14);

  var amount = Kit.T("", 22, Kit.Accent, true, false);
  // TickFrequency 1 with snapping keeps the value on whole gigabytes; LargeChange is a tenth of
  // the range, at least 1.
  var slider = new Slider { Minimum = 1, Maximum = Math.Max(1, maxGb), Value = _gb, IsSnapToTickEnabled = true, TickFrequency = 1, SmallChange = 1, LargeChange = Math.Max(1, maxGb / 10), Margin = new Thickness(0, 6, 0, 0) };
  var sliderRow = new DockPanel();
  var range = Kit.T($"1 – {maxGb} GB", 12, Kit.Dim, false, false);
  range.VerticalAlignment = VerticalAlignment.Center;
  range.Margin = new Thickness(12, 4, 0, 0);
  DockPanel.SetDock(range, Dock.Right);
  sliderRow.Children.Add(range);
  sliderRow.Children.Add(slider);
  add(Kit.Stack(0, Kit.T("How much", 12, Kit.Dim, false, false), amount, sliderRow), 14);

  var preview = new StackPanel();
  add(preview, 14);

  var staging = new StackPanel();
  add(staging, 14);

  var problems = new StackPanel();
  add(problems, 14);

  var confirm = new CheckBox { Content = new TextBlock { Text = o.Kind == "extend" ? "I want to extend " + o.Target.Name + "." : $"I have closed every program that uses {o.Source!.Name}. I understand {o.Source.Name} will be unavailable while this runs, and that Windows will ask for permission.", TextWrapping = TextWrapping.Wrap, Foreground = Kit.Fg, FontSize = 13 }, VerticalContentAlignment = VerticalAlignment.Center };
  var start = new Button { Content = o.Kind == "extend" ? "Extend" : "Move the space", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 140, IsEnabled = false };
  var note = Kit.T("", 12.5, Kit.Bad, false, true);
  add(confirm); add(Kit.Inline(start), 12); add(note, 8);

  // Staging is sent only for a move, and Bytes converts whole GiB back to bytes.
  SpacePlan plan()
  {
    return new SpacePlan { Disk = o.Disk.Number, Target = o.Target.Letter, Source = o.Source?.Letter ?? "", Staging = o.Kind == "move" ? _staging : "", Bytes = _gb * SpaceMover.GiB };
  }

  // Refreshes the amount label, the after-map, the staging choice, the problem list and the Start
  // button from the current _gb and _staging.
  void update()
  {
    amount.Text = _gb + " GB";

    // The picture: what each drive will look like afterwards.
    long bytes = _gb * SpaceMover.GiB;
    // Maps partition letters to their new sizes; the empty key holds the size of the unallocated
    // gap left after the target.
    var after = new Dictionary<string, long> { [o.Target.Letter] = o.Target.Size + bytes };
    string summary;
    if (o.Kind == "move")
    {
      after[o.Source!.Letter] = o.Source.Size - bytes;
      summary = o.Target.Name + " " + Fmt.Size(o.Target.Size) + " → " + Fmt.Size(o.Target.Size + bytes) + "     " + o.Source.Name + " " + Fmt.Size(o.Source.Size) + " → " + Fmt.Size(o.Source.Size - bytes) + ", still " + Fmt.Size(o.Source.Size - bytes - o.Source.Used) + " free";
    }
    else
    {
      int i = o.Disk.Parts.IndexOf(o.Target);
      // If the target is the last partition, the gap runs to the end of the disk. Example: the
      // next partition starts at 500 GiB, the target ends at 400 GiB and 60 GiB is added, leaving
      // a 40 GiB gap.
      long nextOffset = i + 1 < o.Disk.Parts.Count ? o.Disk.Parts[i + 1].Offset : o.Disk.Size;
      after[""] = nextOffset - o.Target.End - bytes;
      summary = o.Target.Name + " " + Fmt.Size(o.Target.Size) + " → " + Fmt.Size(o.Target.Size + bytes);
    }
    preview.Children.Clear();
    preview.Children.Add(Kit.T("After", 12, Kit.Dim, false, false));
    var map = new DiskMap(o.Disk, after) { Margin = new Thickness(0, 6, 0, 0) };
    preview.Children.Add(map);
    var what = Kit.T(summary, 12.5, Kit.Fg, false, false);
    what.Margin = new Thickness(0, 6, 0, 0);
    preview.Children.Add(what);

    // Where the safety copy goes.
    staging.Children.Clear();
    if (o.Kind == "move")
    {
      var choices = SpaceMover.StagingChoices(_layout!, o.Source, o.Target);
      // A previous staging choice is kept while it is still offered; otherwise the first choice is
      // used, or "" when there is none.
      if (!choices.Any(c => c.Letter == _staging))
      {
        _staging = choices.FirstOrDefault()?.Letter ?? "";
      }
      staging.Children.Add(Kit.T($"Where the safety copy goes while {o.Source!.Name} is rebuilt (needs {Fmt.Size(SpaceMover.StagingNeed(o.Source.Used))} free)", 12, Kit.Dim, false, false));
      if (choices.Count > 0)
      {
        // FindIndex returns -1 when _staging is "", so Math.Max keeps the highlighted index at 0.
        var pick = Kit.Pills(choices.Select((c, i) => (c.Name + "  " + Fmt.Size(c.Free) + " free" + (c.Disk != o.Source.Disk ? ", another drive" : ""), i)).ToArray(), Math.Max(0, choices.FindIndex(c => c.Letter == _staging)), i => { _staging = choices[i].Letter; update(); });
        pick.Margin = new Thickness(0, 6, 0, 0);
        staging.Children.Add(pick);
      }
    }

    problems.Children.Clear();

    // Problems come from the same check that Start repeats, so Start is enabled only when the list
    // is empty and the box is ticked.
    var found = SpaceMover.Check(plan(), _layout!);
    foreach (string p in found)
    {
      var t = Kit.T("✕  " + p, 12.5, Kit.Bad, false, true);
      t.Margin = new Thickness(0, 0, 0, 4);
      problems.Children.Add(t);
    }
    if (found.Count == 0)
    {
      problems.Children.Add(Kit.T(o.Kind == "extend" ? "✓  Ready." : "✓  Ready. " + o.Source!.Name + "'s files are copied twice, so this can take from minutes to a few hours depending on the drives.", 12.5, Kit.Good, false, true));
    }

    start.IsEnabled = found.Count == 0 && confirm.IsChecked == true;
    start.Opacity = start.IsEnabled ? 1 : 0.45;
  }

  slider.ValueChanged += (_, e) =>
  {
    // The cast truncates, but snapping already keeps NewValue whole.
    _gb = (long)e.NewValue;
    update();
  };
  // Ticking or unticking the box only needs Start to be re-evaluated; update redraws everything
  // anyway.
  confirm.Click += (_, __) => update();

  // Checks the plan again, writes a status with Pid -1 so the progress panel has something to show
  // during the elevation prompt, and then launches the elevated mover without waiting for it.
  start.Click += (_, __) =>
  {
    var p = plan();
    if (SpaceMover.Check(p, _layout!).Count > 0)
    {
      return;
    }

    try
    {
      var s = new SpaceStatus { Plan = p, Started = Fmt.Now, Updated = Fmt.Now, Message = "Waiting for Windows to give permission…", Steps = new List<string>(p.IsMove ? SpaceMover.MoveSteps : SpaceMover.ExtendSteps), Pid = -1 };
      SpaceMover.WriteStatus(s);

      // Administrator rights, asked for once, up front. Everything after this belongs to the mover.
      var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
      {
        ArgumentList = { "--move-space", "--disk", p.Disk.ToString(), "--target", p.Target, "--bytes", p.Bytes.ToString(), "--source", p.Source, "--staging", p.Staging },
        UseShellExecute = true,
        Verb = "runas"
      };
      // Start can return null; only the handle is released here, and the mover keeps running.
      System.Diagnostics.Process.Start(info)?.Dispose();
      Log.Write($"Space move requested: {o.Label}, {_gb} GB, safety copy on {p.Staging}");

      // Reads back the status just written, so RenderProgress shows the waiting message.
      _status = SpaceMover.ReadStatus();
      _wizard.Children.Clear();
      RenderProgress();
    }
    catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
    {
      // Code 1223 means the elevation prompt was declined; the status written before the launch is
      // removed so no stale progress remains.
      ClearStatus();
      note.Text = "Windows did not get permission, so nothing was changed.";
    }
    catch (Exception ex)
    {
      ClearStatus();
      note.Text = "Could not start: " + ex.Message;
    }
  };

  update();
  var card = Kit.Titled("Move free space", body);
  _wizard.Children.Add(card);
}
#endregion

#region progress

private string _shownStatus = "";

/// <summary>
/// A missing or locked file is ignored.
/// </summary>
private static void ClearStatus()
{
  try { File.Delete(SpaceMover.StatusFile); } catch { }
}

/// <summary>
/// Called with live data on each refresh; it uses only the status file. When a status that was not
/// done becomes done, the layout is read again, because the partitions have changed.
/// </summary>
public override void Update(LiveData d)
{
  var now = SpaceMover.ReadStatus();
  // Includes Updated, so a newer timestamp alone forces a redraw.
  string key = now == null ? "" : $"{now.Step}|{now.Percent:0}|{now.Done}|{now.Message}|{now.Updated}";
  if (key == _shownStatus)
  {
    return;
  }
  var was = _status;
  bool finished = was != null && !was.Done && now != null && now.Done;
  _status = now;
  RenderProgress();

  if (finished)
  {
    Load();
  }
}

private readonly StackPanel _progress = new StackPanel();

private void RenderProgress()
{
  var s = _status;
  // Recorded here, so Update skips the next tick unless the file has changed since this draw.
  _shownStatus = s == null ? "" : $"{s.Step}|{s.Percent:0}|{s.Done}|{s.Message}|{s.Updated}";
  _progress.Children.Clear();
  if (s == null)
  {
    return;
  }

  bool running = SpaceMover.Running(s);
  // A status that is not running and not done, and whose last update is more than 60 seconds
  // old, is treated as abandoned and hidden.
  if (!running && !s.Done && Fmt.Now - s.Updated > 60)
  {
    return;                       // something stopped without saying so; do not leave it on screen forever
  }

  var body = new StackPanel();
  string title = s.Plan.IsMove ? "Moving " + Fmt.Size(s.Plan.Bytes) + " from " + s.Plan.Source + ": to " + s.Plan.Target + ":" : "Extending " + s.Plan.Target + ": by " + Fmt.Size(s.Plan.Bytes);
  for (int i = 0; i < s.Steps.Count; i++)
  {
    // Example with four steps and Step 2: while running, steps 0 and 1 get ✓, step 2 gets ●, step
    // 3 gets ○. Done and Ok marks every step ✓. Done and failed marks step 2 ✕.
    bool done = s.Done && s.Ok || i < s.Step;
    bool current = i == s.Step && (!s.Done || !s.Ok);
    bool failed = current && s.Done && !s.Ok;
    var mark = Kit.T(failed ? "✕" : done ? "✓" : current ? "●" : "○", 13, failed ? Kit.Bad : done ? Kit.Good : current ? Kit.Accent : Kit.Faint, true, false);
    mark.Width = 22;
    var row = Kit.Inline(mark, Kit.T(s.Steps[i], 13, current ? Kit.Fg : done ? Kit.Dim : Kit.Faint, current, false));
    row.Margin = new Thickness(0, i == 0 ? 0 : 5, 0, 0);
    body.Children.Add(row);
  }
  var content = Kit.Stack(12, body);
  double p = s.Percent;
  // A negative Percent hides the meter, as does a finished status.
  if (p >= 0 && p < 100 && !s.Done)
  {
    content.Children.Add(new Meter(8).Set(s.Percent, null));
  }

  // A failure with files still in staging is shown in the bad colour; other failures use Watch.
  var line = Kit.T(s.Message, 13.5, s.Done ? (s.Ok ? Kit.Good : (s.FilesInStaging ? Kit.Bad : Kit.Watch)) : Kit.Fg, s.Done, true);
  line.Margin = new Thickness(0, 12, 0, 0);
  content.Children.Add(line);
  // The reason is added only when the message does not already contain it.
  if (s.Done && !s.Ok && s.Error != "" && !s.Message.Contains(s.Error))
  {
    var reason = Kit.T("Reason: " + s.Error, 12, Kit.Dim, false, true);
    reason.Margin = new Thickness(0, 6, 0, 0);
    content.Children.Add(reason);
  }
  if (s.Done)
  {
    var close = Kit.Quiet("Close", () =>
    {
      // Deleting the file and clearing _status lets Render draw the wizard again.
      ClearStatus();
      _status = null;
      Render();
    });
    close.HorizontalAlignment = HorizontalAlignment.Left;
    close.Margin = new Thickness(0, 12, 0, 0);
    // While files remain in staging, Close is not offered, so the status stays on screen.
    if (!s.FilesInStaging) { content.Children.Add(close); }
  }
  else if (running)
  {
    var keep = Kit.T("This keeps going if you close this window. Do not switch the PC off until it finishes.", 12, Kit.Faint, false, true);
    keep.Margin = new Thickness(0, 8, 0, 0);
    content.Children.Add(keep);
  }

  _progress.Children.Add(Kit.Titled(title, content));
}
private readonly StackPanel _maps = new StackPanel();
private readonly StackPanel _wizard = new StackPanel();
#endregion

}
