/*
 * Builds two dialogs on the main window. WhereAsync lets the user browse drives and folders and
 * returns the chosen folder through SetLocation. Its drive menu, folder picker, Up button and list
 * clicks all go through the local Navigate routine, which cancels any listing still running, reads
 * the folder on a background thread and fills the shared list. CheckFirstAsync shows the notes
 * that CheckFirst.For builds for a row. If the user accepts, it confirms the tick with Session and
 * repaints the ticks, and the _checkOpen flag keeps a second copy from opening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace TidyTank;

public sealed partial class MainWindow
{
   private async Task WhereAsync()
   {
      // Starts at the saved location or, failing that, at the root of the system drive, such as
      // "C:\".
      var root = _location ?? Path.GetPathRoot(Environment.SystemDirectory);
      var path = root;
      var drives = new MenuFlyout();
      var drivesButton = new Button { Content = "Choose drive" };
      drivesButton.Flyout = drives;
      var folder = new Button { Content = "Choose folder…" };
      var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      row.Children.Add(drivesButton);
      row.Children.Add(folder);
      var capacity = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
      var up = new Button { Content = "Up one folder" };
      var location = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
      var status = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
      var list = new ListView { Height = 325, IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
      // Cancellation source of the listing in progress, or null when none is running; a new
      // navigation or the dialog closing cancels it.
      CancellationTokenSource? active = null;
      // Maps a plain directory name to its full path. Only directories are added, so clicking a
      // file, link or inaccessible row finds nothing and does nothing. Assigning by indexer means
      // a repeated label keeps the last path instead of throwing.
      Dictionary<string, string> targets = new();
      async Task Navigate(string folder, bool showCapacity = false)
      {
         active?.Cancel();
         using var session = new CancellationTokenSource();
         var token = session.Token;
         // The finally block clears active only if it still holds this session, so an older call
         // that finishes late does not drop a newer call's source.
         active = session;
         path = folder;
         location.Text = folder;
         // Up is disabled at the chosen root, so the user can only climb back to the drive or
         // folder picked last.
         up.IsEnabled = folder != root;
         list.ItemsSource = null;
         targets.Clear();
         status.Text = "Reading folders…";
         try
         {
            if (showCapacity)
            {
               capacity.Text = "";
               var driveRoot = Path.GetPathRoot(folder)!;
               var summary = await Task.Run(() =>
               {
                  try
                  {
                     var drive = new DriveInfo(driveRoot);
                     return $"{driveRoot} · {FinderSize.Format(drive.TotalSize)} total · {FinderSize.Format(drive.AvailableFreeSpace)} free";
                  }
                  catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                  {
                     return driveRoot + " · Capacity unavailable";
                  }
               }, token);
               // A newer navigation may have started during the await; stopping here keeps stale
               // results out of the shared controls.
               token.ThrowIfCancellationRequested();
               capacity.Text = summary;
            }
            // Entries are read off the UI thread and sorted by name without regard to case. A
            // token that is already cancelled stops the task before it runs.
            var entries = await Task.Run(() => new DirectoryInfo(folder).GetFileSystemInfos()
               .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray(), token);
            token.ThrowIfCancellationRequested();
            var labels = new ObservableCollection<string>();
            var skipped = 0;
            foreach (var entry in entries)
            {
               var label = entry.Name;
               try
               {
                  // Links and junctions are labelled but not added to targets, so they are never
                  // followed.
                  if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                  {
                     label += "  ·  Link (not followed)";
                     skipped++;
                  }
                  else if (entry is DirectoryInfo directory) targets[label] = directory.FullName;
                  else if (entry is FileInfo file) label += $"  ·  {file.Length:N0} bytes";
               }
               catch (Exception e) when (e is IOException or UnauthorizedAccessException)
               {
                  label += "  ·  Inaccessible";
                  skipped++;
               }
               labels.Add(label);
            }
            list.ItemsSource = labels;
            // entries.Length counts every entry, skipped ones included. For example, 10 entries
            // with 2 links and 1 unreadable entry show "10 entries · 3 inaccessible or linked
            // entries skipped".
            status.Text = $"{entries.Length} entries · {skipped} inaccessible or linked entries skipped";
         }
         catch (OperationCanceledException) { }
         catch (Exception e) when (e is IOException or UnauthorizedAccessException)
         {
            // Errors from a navigation that has since been cancelled are dropped, so they do not
            // overwrite the status of the newer one.
            if (!token.IsCancellationRequested) status.Text = e.Message;
         }
         finally { if (ReferenceEquals(active, session)) active = null; }
      }
      // Picking a drive or folder makes it the new root, so Up stops there. The capacity line is
      // also refreshed because the volume may have changed.
      async Task Choose(string selected)
      {
         root = selected;
         await Navigate(root, true);
      }
      drives.Opening += (_, _) =>
      {
         // The menu is rebuilt on every opening, so drives attached since the last opening appear.
         drives.Items.Clear();
         foreach (var drive in DriveInfo.GetDrives())
         {
            var item = new MenuFlyoutItem { Text = drive.Name };
            item.Click += async (_, _) => await Choose(drive.Name);
            drives.Items.Add(item);
         }
      };
      folder.Click += async (_, _) =>
      {
         var picker = new Windows.Storage.Pickers.FolderPicker
         {
            FileTypeFilter = { "*" },
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder
         };
         // A desktop WinUI window must give its handle to the picker before it is shown.
         WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
         var selected = await picker.PickSingleFolderAsync();
         // A cancelled picker returns null, which fails this check, so nothing changes.
         if (!string.IsNullOrWhiteSpace(selected?.Path)) await Choose(selected.Path);
      };
      up.Click += async (_, _) =>
      {
         // Up and list clicks stay on the same volume, so they keep the capacity line.
         var parent = Directory.GetParent(path)?.FullName;
         if (parent is not null) await Navigate(parent);
      };
      list.ItemClick += async (_, e) =>
      {
         if (e.ClickedItem is string name && targets.TryGetValue(name, out var target))
            try
            {
               // The attributes are read again at click time, so a folder that became a link after
               // listing is still not followed.
               if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0)
                  await Navigate(target);
            }
            catch (Exception f) when (f is IOException or UnauthorizedAccessException) { status.Text = f.Message; }
      };
      var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
      panel.Children.Add(row);
      panel.Children.Add(new TextBlock { Text = "For a network share, choose a mapped drive or enter \\\\server\\share in Choose folder.", TextWrapping = TextWrapping.WrapWholeWords });
      panel.Children.Add(capacity);
      panel.Children.Add(location);
      panel.Children.Add(up);
      panel.Children.Add(status);
      panel.Children.Add(list);
      var dialog = new ContentDialog
      {
         XamlRoot = Root.XamlRoot,
         Title = "Scan location",
         Content = panel,
         PrimaryButtonText = "Use this location",
         CloseButtonText = "Cancel"
      };
      // The first listing waits until the dialog is open, so its controls are in the tree when
      // they are filled.
      dialog.Opened += async (_, _) => await Navigate(root, true);
      dialog.Closing += (_, _) => active?.Cancel();
      // path is set at the start of every navigation, so it holds the last folder navigated to,
      // even if reading that folder failed.
      if (await dialog.ShowAsync() == ContentDialogResult.Primary) SetLocation(path);
   }

   private async Task CheckFirstAsync(TankRow row)
   {
      // Returns at once if this dialog is already showing or the window has no XamlRoot to host
      // one.
      if (_checkOpen || Root.XamlRoot is null) return;
      _checkOpen = true;
      try
      {
         // The second argument is true when either the DryRun or the Mock option is set.
         var notes = CheckFirst.For(row, _options.DryRun || _options.Mock);
         var preview = new StackPanel { Spacing = 4 };
         // The theme is read once, so every text brush in the dialog uses the same light or dark
         // colours.
         var dark = IsDark;
         foreach (var line in notes.Lines)
            preview.Children.Add(new TextBlock
            {
               Text = line,
               FontFamily = FigureFont,
               FontSize = 12,
               FontWeight = Microsoft.UI.Text.FontWeights.Normal,
               Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(TidePalette.Ink(dark)),
               TextWrapping = TextWrapping.WrapWholeWords,
               IsTextSelectionEnabled = true
            });
         var panel = new StackPanel { Spacing = 10, MaxWidth = 520 };
         panel.Children.Add(new TextBlock
         {
            Text = notes.Body,
            FontFamily = UiFont,
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Normal,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(TidePalette.Ink2(dark)),
            TextWrapping = TextWrapping.WrapWholeWords
         });
         panel.Children.Add(new TextBlock
         {
            Text = notes.Name,
            FontFamily = UiSemiBoldFont,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(TidePalette.Ink(dark)),
            TextWrapping = TextWrapping.WrapWholeWords
         });
         // The preview lines scroll inside a 220-pixel box, so a long preview cannot push the
         // buttons off screen.
         panel.Children.Add(new ScrollViewer { MaxHeight = 220, Content = preview });
         if (!string.IsNullOrWhiteSpace(notes.Why))
            panel.Children.Add(new TextBlock
            {
               Text = notes.Why,
               FontFamily = UiFont,
               FontSize = 13,
               FontWeight = Microsoft.UI.Text.FontWeights.Normal,
               Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(TidePalette.Ink2(dark)),
               TextWrapping = TextWrapping.WrapWholeWords
            });
         // Close is the default button, so pressing Enter keeps the row rather than cleaning it.
         var dialog = new ContentDialog
         {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = notes.Title,
            Content = panel,
            PrimaryButtonText = notes.Clean,
            CloseButtonText = notes.Keep,
            DefaultButton = ContentDialogButton.Close
         };
         var result = await dialog.ShowAsync();
         DebugLog.Write("ui", $"check first {row.Id}: {result}");
         // Ticks are repainted only when Session accepts the confirmation, and errors from any
         // step are logged rather than thrown.
         if (result == ContentDialogResult.Primary && Session.ConfirmTick(row.Id))
            Paint(PaintParts.Ticks, false);
      }
      catch (Exception e) { DebugLog.Error("ui", e); }
      finally { _checkOpen = false; }
   }
}
