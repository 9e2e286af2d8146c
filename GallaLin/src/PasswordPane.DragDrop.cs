/*
 * Handles drag and drop in the password pane: sites are reordered within the row list or dropped
 * onto a folder to move them, and folders and accounts are reordered within their own lists. Each
 * press stores a new dragScope Guid. The transfer object is built only once the pointer passes the
 * system drag threshold, and it carries that scope and the current epoch. AcceptTransfer and
 * AcceptOrder refuse a transfer once either value has changed, or when the vault is closed or
 * locking. A drop first saves pending edits, then runs the vault call inside RunAsync, and
 * installs the returned snapshot only if the session has not moved on during the await.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GallaLin.Passwords;

namespace GallaLin;

public partial class PasswordPane
{
    /// <summary>
    /// Sites, folders and accounts drag through their scopes. The presses go on the Preview mouse
    /// events and take no capture, so a click still selects the row or clicks the header button.
    /// </summary>
    void SetupDragScopes()
    {
        // A single site scope, with its own insertion hint, handles both the row list and the
        // group button.
        var site = new SiteDragScope { pane = this, siteHint = new MainWindow.InsertionHint() };
        Rows.AllowDrop = GroupButton.AllowDrop = true;
        Rows.PreviewMouseLeftButtonDown += site.SiteMouseDown;
        Rows.PreviewMouseLeftButtonUp += site.SiteMouseUp;
        Rows.PreviewMouseMove += site.SiteMouseMove;
        Rows.DragOver += site.SiteDragOver;
        Rows.Drop += site.SiteDrop;
        Rows.DragLeave += site.SiteDragLeave;
        GroupButton.DragOver += site.GroupButtonDragOver;
        // The folder and account lists each get a separate order scope; the boolean records which
        // list a transfer belongs to.
        foreach (var (list, folder) in new[] { (Folders, true), (Accounts, false) })
        {
            var order = new OrderDragScope { list = list, folder = folder, pane = this, hint = new MainWindow.InsertionHint() };
            list.AllowDrop = true;
            list.PreviewMouseLeftButtonDown += order.ListMouseDown;
            list.PreviewMouseLeftButtonUp += order.ListMouseUp;
            list.PreviewMouseMove += order.ListMouseMove;
            list.DragOver += order.ListDragOver;
            list.Drop += order.ListDrop;
            list.DragLeave += order.ListDragLeave;
        }
    }

    /// <summary>
    /// Wires site dragging straight onto Rows with lambdas and hands folder and account reordering
    /// to SetupVaultReordering.
    /// </summary>
    void SetupVaultDragDrop()
    {
        SetupVaultReordering(Folders, true);
        SetupVaultReordering(Accounts, false);
        Rows.AllowDrop = true;
        // The over, drop and leave handlers share this one hint, so each of them moves or clears
        // the same inline marker.
        var siteHint = new MainWindow.InsertionHint();

        Rows.PreviewDragOver += (_, e) =>
        {
            // The drag is accepted only for Move with a VaultSiteTransfer; for any other data the
            // "as" yields null, and AcceptTransfer rejects null.
            bool allowed = e.AllowedEffects.HasFlag(DragDropEffects.Move) && AcceptTransfer(e.Data.GetData(typeof(VaultSiteTransfer)) as VaultSiteTransfer);
            // Setting Handled with an effect of None shows the no-drop cursor for foreign or stale
            // payloads.
            e.Handled = true; e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
            if (allowed && TargetCard(e.OriginalSource as DependencyObject) is { } target)
            {
                var resolved = VaultDragVisuals.Resolve(Rows, target, e.GetPosition(Rows), false, 0);
                VaultDragVisuals.ApplyInline(siteHint, resolved);
            }
            else VaultDragVisuals.ApplyInline(siteHint, null);
        };
        Rows.PreviewDrop += (_, e) =>
        {
            // The hint is cleared first, so it disappears even when the drop is then refused.
            VaultDragVisuals.ApplyInline(siteHint, null);
            e.Handled = true; e.Effects = DragDropEffects.None;
            // Every condition is checked again because the vault may have locked, or the epoch
            // advanced, since the last DragOver.
            if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) || TargetCard(e.OriginalSource as DependencyObject) is not { } target
                || e.Data.GetData(typeof(VaultSiteTransfer)) is not VaultSiteTransfer transfer || !AcceptTransfer(transfer)) return;
            var point = e.GetPosition(Rows);
            var layout = VaultDragVisuals.Resolve(Rows, target, point, false, 0);
            // The upper half of the target card inserts before it and the lower half after it. For
            // a card at Y 100 with height 60, a drop at Y 135 gives 35 > 30, so after is true.
            bool after = point.Y - layout.TargetBounds.Y > layout.TargetBounds.Height / 2;
            e.Effects = DragDropEffects.Move;
            // The reorder is not awaited; it runs on after the drop handler returns, and Move has
            // already been reported to the source.
            _ = ReorderSiteAsync(transfer, target.Key, after);
        };
        Rows.PreviewDragLeave += (_, e) =>
        {
            VaultDragVisuals.ApplyInline(siteHint, null);
            if (TargetCard(e.OriginalSource as DependencyObject) is not { } card) return;
            // Resets the card's own before and after markers as the pointer leaves it.
            card.DropBefore = card.DropAfter = false;
        };
        Rows.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Each press starts a new scope, so a transfer left over from an earlier press no
            // longer passes AcceptTransfer.
            dragScope = Guid.NewGuid();
            if (TargetCard(e.OriginalSource as DependencyObject) is not { } card) return;
            // Capturing the mouse keeps move events on Rows even if the pointer leaves the list
            // before the drag starts.
            dragStart = e.GetPosition(Rows); dragSite = card; Rows.CaptureMouse();
        };
        Rows.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // This is computed before dragSite is cleared on the next line, because it depends on
            // dragSite.
            var wasClicking = VaultDragVisuals.PointerIsNearDragStart(dragSite is not null, Mouse.LeftButton);
            Rows.ReleaseMouseCapture(); dragSite = null;
            // Only a press that stayed a click refreshes the rows.
            if (wasClicking) UpdateRows();
        };
        Rows.PreviewMouseMove += (_, e) =>
        {
            // A drag starts only while the button is held and the pointer has moved past the
            // system minimum drag distance; smaller moves leave the press a click.
            if (dragSite is null || e.LeftButton != MouseButtonState.Pressed || !VaultDragVisuals.ExceedsThreshold(dragStart, e.GetPosition(Rows), SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance)) return;
            var data = new DataObject(typeof(VaultSiteTransfer), new VaultSiteTransfer(dragScope, epoch, dragSite.Key));
            // The press is dropped and capture released before the drag begins, so further moves
            // cannot start a second drag and drop targets receive the events.
            dragSite = null; Rows.ReleaseMouseCapture();
            // The false passed here takes the place that the folder flag fills for list drags.
            VaultDragVisuals.BeginTimelineBoundDrag(this, false, () => DragDrop.DoDragDrop(Rows, data, DragDropEffects.Move));
        };

        GroupButton.AllowDrop = true;
        // Over the folder picker an acceptable site transfer shows the Move cursor; no hint is
        // drawn here.
        GroupButton.DragOver += (_, e) =>
        {
            bool allowed = e.AllowedEffects.HasFlag(DragDropEffects.Move) && AcceptTransfer(e.Data.GetData(typeof(VaultSiteTransfer)) as VaultSiteTransfer);
            e.Handled = true; e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
        };
    }

    /// <summary>
    /// Flushes the editor first. If it is still dirty, another operation is busy, or the transfer
    /// went stale during the save, the reorder is skipped.
    /// </summary>
    async Task ReorderSiteAsync(VaultSiteTransfer transfer, string target, bool after)
    {
        await SaveAsync(true);
        if (dirty || busy || !AcceptTransfer(transfer)) return;
        await RunAsync(async () =>
        {
            var updated = await vault.ReorderSitesAsync(transfer.Domain, target, after);
            // Checked again after the vault call, since a lock or a new session may have begun
            // during the await.
            if (!AcceptTransfer(transfer)) return;
            snapshot = updated; UpdateLists();
            SaveStatus.Text = "Порядок сайтов сохранён";
        }, false);
    }

    /// <summary>
    /// Matches AcceptTransfer but also requires the folder flag to match this list and the pane to
    /// be neither busy nor disposed, so a folder transfer is refused by the account list.
    /// </summary>
    bool AcceptOrder(VaultOrderTransfer transfer, bool folder)
        => transfer.Scope == dragScope && transfer.Epoch == epoch && transfer.Folder == folder && vault.IsOpen && !locking && !busy && !disposed;

    /// <summary>
    /// The closures keep per-list state: the pending press, the pressed row id, the press point and
    /// the time of the last auto-scroll.
    /// </summary>
    void SetupVaultReordering(ListBox list, bool folder)
    {
        list.AllowDrop = true;
        var hint = new MainWindow.InsertionHint();
        VaultDragEvent? pending = null;
        string pressed = "";
        Point start = default;
        long lastScroll = 0;

        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            dragScope = Guid.NewGuid();
            // In the folder list, a press on any button or inside any item may start a drag. In
            // the account list, only a press on a button whose Tag is one of the listed strings
            // may.
            bool owned = list == Folders
                ? e.OriginalSource is Button || MainWindow.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not null
                : MainWindow.FindAncestor<Button>(e.OriginalSource as DependencyObject) is { Tag: string reason }
                  && reason is "collapse" or "favorite" or "add-account" or "select" or "drag-handle";
            // The transfer carries the id of the pressed folder or account.
            if (!owned || MainWindow.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not { } item || RowId(item) is not { } id) { pending = null; return; }
            pressed = id;
            // The pending event records the scope, epoch, folder flag and press X so later moves
            // and DragOver can check them.
            start = e.GetPosition(list); pending = new VaultDragEvent(dragScope, epoch, folder, start.X); list.CaptureMouse();
        };
        // Releasing the button cancels the pending press, so a later move cannot start a drag.
        list.PreviewMouseLeftButtonUp += (_, _) => { pending = null; list.ReleaseMouseCapture(); };
        list.PreviewMouseMove += (_, e) =>
        {
            // As for sites, a move within the system drag threshold stays a click.
            if (pending is null || e.LeftButton != MouseButtonState.Pressed || !AcceptOrder(new(pending.Scope, pending.Epoch, pending.Folder, ""), folder)
                || !VaultDragVisuals.ExceedsThreshold(start, e.GetPosition(list), SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance)) return;
            var point = e.GetPosition(list);
            var scroll = list.Template?.FindName("ListScroll", list) as ScrollViewer;
            if (scroll is not null)
            {
                // The scroll steps by intent * 28 at most once per ScrollIntervalTicks of
                // TickCount64 milliseconds; with intent 1 and offset 100, the next offset is 128.
                // Intent is forced to zero for accounts, so only the folder list auto-scrolls.
                var intent = VaultDragVisuals.AutoScrollIntent(new(0, 0, scroll.ActualWidth, scroll.ActualHeight), point, VaultDragVisuals.ScrollZone);
                if (!folder) intent = 0;
                long now = Environment.TickCount64;
                if (intent != 0 && now - lastScroll >= VaultDragVisuals.ScrollIntervalTicks)
                {
                    lastScroll = now;
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset + intent * 28);
                }
            }
            // The transfer carries the list's folder flag and the id captured at press time.
            var transfer = new VaultOrderTransfer(dragScope, epoch, folder, pressed);
            // The press stays pending through the modal drag, so this list's DragOver accepts it.
            list.ReleaseMouseCapture();
            VaultDragVisuals.BeginTimelineBoundDrag(this, folder, () => DragDrop.DoDragDrop(list, transfer, DragDropEffects.Move));
            pending = null;
        };
        // Leaving the list hides the horizontal hint.
        list.PreviewDragLeave += (_, _) => VaultDragVisuals.ApplyHorizontal(hint, null);
        list.PreviewDragOver += (_, e) =>
        {
            // Other data (a site dragged onto a folder) is left to the folder items' handlers.
            if (e.Data.GetData(typeof(VaultOrderTransfer)) is not VaultOrderTransfer transfer) return;
            // The press is pending only in the list where it began, so a transfer arriving
            // anywhere else, or a stale one, shows no-drop.
            if (!AcceptOrder(transfer, folder) || pending is null)
            {
                VaultDragVisuals.ApplyHorizontal(hint, null); e.Effects = DragDropEffects.None; e.Handled = true; return;
            }
            // The correction comes from the press X and the pointer X, and places the hint on the
            // item under the pointer within the -80 to 80 bounds.
            double correction = VaultDragVisuals.HorizontalCorrection(start.X, e.GetPosition(list).X);
            var resolved = VaultDragVisuals.ResolveHorizontal(MainWindow.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject), correction, -80, 80);
            VaultDragVisuals.ApplyHorizontal(hint, resolved);
            e.Effects = DragDropEffects.Move; e.Handled = true;
        };
        list.PreviewDrop += async (_, e) =>
        {
            VaultDragVisuals.ApplyHorizontal(hint, null);
            if (e.Data.GetData(typeof(VaultOrderTransfer)) is not VaultOrderTransfer transfer) return;
            // Handled is set only for order transfers; other payloads pass through to the item
            // handlers.
            e.Handled = true; e.Effects = DragDropEffects.None;
            if (!AcceptOrder(transfer, folder)) return;
            double dx = VaultDragVisuals.HorizontalCorrection(start.X, e.GetPosition(list).X);
            // The move applies only when the drop lands on an item of the list and the dragged
            // folder, or the owning folder of the dragged account, still exists in the snapshot.
            if (MainWindow.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is { } row && RowId(row) is { } target
                && (folder ? snapshot.Groups.Cast<VaultGroup?>().FirstOrDefault(g => g?.Id == transfer.Id)
                    : snapshot.Entries.Cast<VaultRow?>().FirstOrDefault(r => r?.Id == transfer.Id)?.GroupId is { } owner
                        ? snapshot.Groups.Cast<VaultGroup?>().FirstOrDefault(g => g?.Id == owner) : null) is { } owned)
            {
                e.Effects = DragDropEffects.Move;
                // after is true when dx is below 88. For example, dx 40 passes true and dx 120
                // passes false.
                await ReorderVaultAsync(transfer, target, dx < 88);
                return;
            }
        };
    }

    /// <summary>
    /// Saves pending edits, then reorders groups or accounts depending on the transfer's folder
    /// flag.
    /// </summary>
    async Task ReorderVaultAsync(VaultOrderTransfer transfer, string target, bool after)
    {
        await SaveAsync(true);
        if (dirty || !AcceptOrder(transfer, transfer.Folder)) return;
        await RunAsync(async () =>
        {
            var updated = transfer.Folder
                ? await vault.ReorderGroupsAsync(transfer.Id, target, after)
                : await vault.ReorderAccountsAsync(transfer.Id, target, after);
            // Epoch, open and locking are compared directly rather than through AcceptOrder. A
            // newer press creates a new dragScope, and that alone does not discard the saved
            // order.
            if (transfer.Epoch != epoch || !vault.IsOpen || locking) return;
            snapshot = updated; UpdateLists(); SaveStatus.Text = "Порядок сохранён";
        }, false);
    }

    /// <summary>
    /// The site card whose row holds the element, or null outside the rows.
    /// </summary>
    VaultSiteCard? TargetCard(DependencyObject? source)
        => source is null ? null : (ItemsControl.ContainerFromElement(Rows, source) as ListBoxItem)?.Content as VaultSiteCard;

    /// <summary>
    /// The id a folder or account row stands for; null for any other row.
    /// </summary>
    static string? RowId(ListBoxItem item) => item.Content switch { VaultGroup group => group.Id, VaultAccountRow account => account.Id, _ => null };

    /// <summary>
    /// Null-safe. The scope must match the latest press and the epoch must match the current
    /// session.
    /// </summary>
    bool AcceptTransfer(VaultSiteTransfer transfer) => transfer != null && transfer.Scope == dragScope && transfer.Epoch == epoch && vault.IsOpen && !locking;

    /// <summary>
    /// Menu items carry their group in Tag; other elements carry it in DataContext.
    /// </summary>
    static VaultGroup? TargetGroup(object sender)
    {
        if (sender is not FrameworkElement element) return null;
        return (element is MenuItem item ? item.Tag : element.DataContext) as VaultGroup;
    }

    void FolderDragOver(object sender, DragEventArgs e)
    {
        bool allowed = e.AllowedEffects.HasFlag(DragDropEffects.Move) && TargetGroup(sender) is not null && AcceptTransfer(e.Data.GetData(typeof(VaultSiteTransfer)) as VaultSiteTransfer);
        e.Handled = true;
        e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
        // Tints an accepting folder light blue. FolderDragLeave removes the tint, and FolderDrop
        // calls it too.
        if (allowed && sender is Control target) target.SetCurrentValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xDD, 0xEB, 0xFF)));
    }

    void FolderDragLeave(object sender, DragEventArgs e)
    {
        if (sender is Control target) target.ClearValue(Control.BackgroundProperty);
    }

    async void FolderDrop(object sender, DragEventArgs e)
    {
        FolderDragLeave(sender, e);
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        var group = TargetGroup(sender);
        if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) || group is null || e.Data.GetData(typeof(VaultSiteTransfer)) is not VaultSiteTransfer transfer || !AcceptTransfer(transfer)) return;
        // Closes the folder drop menu once a site is accepted.
        folderDropMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        e.Effects = DragDropEffects.Move;
        await MoveSiteAsync(transfer, group.Id);
    }

    async Task MoveSiteAsync(VaultSiteTransfer transfer, string groupId)
    {
        await SaveAsync(true);
        if (dirty || busy || !AcceptTransfer(transfer)) return;
        // Every entry sharing the dragged site's domain key moves together.
        string[] ids = snapshot.Entries.Where(row => row.DomainKey == transfer.Domain).Select(row => row.Id).ToArray();
        // Nothing happens when the site has no entries, or when all of them are already in the
        // target group; for example, two accounts both in groupId return here.
        if (ids.Length == 0 || ids.All(id => snapshot.Entries.First(row => row.Id == id).GroupId == groupId)) return;
        await RunAsync(async () =>
        {
            // The epoch is captured before the await, so a lock or reopen during the move discards
            // the result.
            int current = epoch;
            var updated = await vault.MoveEntriesAsync(ids, groupId);
            if (current != epoch || !vault.IsOpen) return;
            snapshot = updated;
            // If the selected entry moved, the editor's group follows it to the new folder.
            if (ids.Contains(selectedId)) editingGroupId = groupId;
            UpdateLists(); SaveStatus.Text = "Сайт со всеми аккаунтами перемещён";
        }, false);
    }
}
