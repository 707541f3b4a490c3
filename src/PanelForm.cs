/*
 * A Revit-hosted WinForms panel that signs the user in through a device-link flow, exports the
 * active model view to a GLB file and publishes it as a new or existing tour; a second tab browses
 * a material catalog and adds entries to the document. Build lays out every control once,
 * Retranslate sets texts and mirroring, and Sync recomputes what is visible and enabled from the
 * shared fields link, tours, last, catalog and busy. Connect starts the link and the poll timer
 * drives PollLink until a token arrives, after which LoadTours fills the tour, space and style
 * cascade. The filling flag mutes combo change handlers while Fill repopulates a list, so each
 * level refreshes the next one explicitly. Publish exports into a temporary folder, uploads, and
 * remembers the chosen target per document so it is preselected next time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;

namespace Pritanex.Revit;

public class PanelForm : Form
{
    private readonly Document doc;
    private readonly View activeView;
    /// <summary>
    /// Holds the LinkStart response while sign-in is pending; non-null shows the code screen, and
    /// PollLink compares it by reference to detect cancellation.
    /// </summary>
    private Dictionary<string, object>? link;      // pending sign-in
    /// <summary>
    /// Set by Publish, or lazily by Sync from the stored target; the open and copy buttons show
    /// only when it has a non-empty share link.
    /// </summary>
    private Dictionary<string, object>? last;      // last published, for "Open tour"
    /// <summary>
    /// Stays null until LoadLibrary succeeds; its presence switches the Library tab from the intro
    /// to the browser.
    /// </summary>
    private Dictionary<string, object>? catalog;   // catalog library
    /// <summary>
    /// Null until tours load; cleared on sign-out and on a token error, which makes Sync fall back
    /// to the new-tour fields.
    /// </summary>
    private List<object>? tours;
    /// <summary>
    /// UTC deadline for the pending link, after which PollLink gives up.
    /// </summary>
    private DateTime linkUntil;
    /// <summary>
    /// busy disables actions during network or export steps; filling suppresses combo change
    /// handlers while Fill rebuilds their items.
    /// </summary>
    private bool busy, filling;

    public PanelForm(Document doc, View activeView)
    {
        this.doc = doc;
        this.activeView = activeView;
        // The language is read before Build so the language combo starts on the stored choice.
        Strings.Lang = Store.Setting("lang", "en");
        Text = "vr-tecture";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(384, 640);
        Font = new Font("Segoe UI", 9f);
        // Build must run before Retranslate, which writes texts into the built controls and calls
        // FillTours and Sync on them.
        Build();
        Retranslate();
        poll.Tick += async (s, e) => await PollLink();
        // With a stored token, tours load on open with preset true so the target remembered for
        // this document is reselected.
        Load += async (s, e) => { if (Store.Token != null) await LoadTours(true); };
    }

    private const int W = 360;
    /// <summary>
    /// Makes a vertical, non-wrapping panel that grows with its children but keeps a fixed width.
    /// </summary>
    private static FlowLayoutPanel Column(FlowLayoutPanel p, int width)
    { p.FlowDirection = FlowDirection.TopDown; p.WrapContents = false; p.AutoSize = true;
      p.AutoSizeMode = AutoSizeMode.GrowAndShrink; p.Width = width; p.Margin = new Padding(0); return p; }
    /// <summary>
    /// Labels keep AutoSize but wrap at the given width, since a maximum height of 0 leaves height
    /// unlimited.
    /// </summary>
    private static T Wide<T>(T c, int width, int height = 0) where T : Control
    { c.Width = width; if (height > 0) c.Height = height; c.Margin = new Padding(0, 3, 0, 3);
      if (c is Label l) { l.AutoSize = true; l.MaximumSize = new Size(width, 0); } return c; }
    private static void Primary(Button b)
    { b.BackColor = Color.FromArgb(247, 148, 29); b.ForeColor = Color.FromArgb(26, 18, 6);
      b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
      b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.Height = 32; }

    private readonly Label who = new(), note = new(), intro = new(), approve = new(),
        code = new(), replaces = new(), check = new(), libIntro = new(), itemInfo = new(), texLabel = new();
    private readonly Button connect = new(), disconnect = new(), again = new(), cancel = new(),
        publish = new(), checkBtn = new(), openTour = new(), copyLink = new(), refresh = new(),
        loadLib = new(), use = new();
    private readonly ComboBox lang = new();
    private readonly ComboBox tour = new(), space = new(), style = new(), tex = new(), cat = new();
    private readonly RadioButton rNew = new(), rOld = new();
    private readonly TextBox title = new(), spaceName = new(), styleName = new(), find = new();
    private readonly CheckBox useView = new(), useStops = new();
    private readonly Label lTitle = new(), lTour = new(), lSpace = new(),
        lSpaceName = new(), lStyle = new(), lStyleName = new();
    private readonly ListBox list = new();
    private readonly TabControl tabs = new();
    private readonly TabPage pagePublish = new(), pageLibrary = new();
    private readonly ProgressBar bar = new();
    private readonly FlowLayoutPanel root = new(), accOut = new(), accLink = new(),
        pub = new(), lib = new(), done = new();
    private readonly Timer poll = new();

    /// <summary>
    /// Builds a two-column line with a fixed 110 px label and a field filling the rest.
    /// </summary>
    private static Control Row(Label label, Control field)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Width = 344, Height = 28,
            Margin = new Padding(0, 2, 0, 2) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));     // RTL swaps them
        label.AutoSize = false; label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft;
        field.Dock = DockStyle.Fill;
        row.Controls.Add(label, 0, 0); row.Controls.Add(field, 1, 0);
        label.Tag = row; field.Tag = row;   // Sync shows or hides the whole line
        return row;
    }

    private void Build()
    {
        // Root is turned back to a fixed size after Column so the tabs have a stable area.
        Column(root, W); root.Location = new Point(12, 10); root.AutoSize = false; root.Size = new Size(W, 620);
        Controls.Add(root);

        // Header
        var header = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Width = W, Height = 30, Margin = new Padding(0) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        who.Dock = DockStyle.Fill; who.TextAlign = ContentAlignment.MiddleLeft; who.AutoEllipsis = true;
        disconnect.AutoSize = true;
        lang.DropDownStyle = ComboBoxStyle.DropDownList; lang.Dock = DockStyle.Fill;
        lang.Items.Add("English"); lang.Items.Add("فارسی");
        lang.SelectedIndex = Strings.Lang == "fa" ? 1 : 0;
        // The note and check results hold text built in the previous language, so they are cleared
        // before everything is retranslated.
        lang.SelectedIndexChanged += (s, e) => { Strings.Lang = lang.SelectedIndex == 1 ? "fa" : "en"; Store.SetSetting("lang", Strings.Lang); Say(""); check.Visible = false; Retranslate(); };
        header.Controls.Add(who, 0, 0); header.Controls.Add(disconnect, 1, 0); header.Controls.Add(lang, 2, 0);
        root.Controls.Add(header);

        note.BorderStyle = BorderStyle.FixedSingle; note.Padding = new Padding(6); note.Visible = false;
        root.Controls.Add(Wide(note, W));
        bar.Style = ProgressBarStyle.Marquee; bar.Visible = false;
        root.Controls.Add(Wide(bar, W, 14));

        // Account
        Column(accOut, W);
        accOut.Controls.Add(Wide(intro, W));
        Primary(connect); accOut.Controls.Add(Wide(connect, W, 32));
        root.Controls.Add(accOut);

        Column(accLink, W);
        accLink.Controls.Add(Wide(approve, W));
        code.Font = new Font("Segoe UI", 18f, FontStyle.Bold); code.TextAlign = ContentAlignment.MiddleCenter;
        code.AutoSize = false; code.Size = new Size(W, 48);
        code.RightToLeft = RightToLeft.No;          // letter pair in the order it is typed
        accLink.Controls.Add(code);
        accLink.Controls.Add(Wide(again, W, 28));
        accLink.Controls.Add(Wide(cancel, W, 28));
        root.Controls.Add(accLink);

        // Two screens: Publish (publish one model) and Library (manage the shared catalog).
        tabs.Size = new Size(W, 500); tabs.Margin = new Padding(0, 6, 0, 0);
        tabs.TabPages.Add(pagePublish); tabs.TabPages.Add(pageLibrary);
        root.Controls.Add(tabs);

        int inner = W - 16;                          // inside the tab, minus its padding
        Column(pub, inner); pub.Location = new Point(4, 6); pagePublish.Controls.Add(pub);
        Column(done, inner);
        done.FlowDirection = FlowDirection.LeftToRight;
        // Both buttons take half the inner width minus 3 so they sit side by side in the
        // left-to-right done panel.
        openTour.Width = copyLink.Width = inner / 2 - 3; openTour.Height = copyLink.Height = 28;
        done.Controls.Add(openTour); done.Controls.Add(copyLink);
        pub.Controls.Add(done);

        var mode = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Width = inner, Height = 28, Margin = new Padding(0) };
        // New tour is the default mode; existing mode is chosen by the user or by a remembered
        // target in FillTours.
        rNew.AutoSize = rOld.AutoSize = true; rNew.Checked = true;
        refresh.Text = "↻"; refresh.Width = 30; refresh.Height = 24;
        mode.Controls.Add(rNew); mode.Controls.Add(rOld); mode.Controls.Add(refresh);
        pub.Controls.Add(mode);

        foreach (var c in new[] { tour, space, style, tex, cat }) c.DropDownStyle = ComboBoxStyle.DropDownList;
        title.MaxLength = 120; spaceName.MaxLength = 60; styleName.MaxLength = 60;

        pub.Controls.Add(Row(lTitle, title));
        pub.Controls.Add(Row(lTour, tour));
        pub.Controls.Add(Row(lSpace, space));
        pub.Controls.Add(Row(lSpaceName, spaceName));
        pub.Controls.Add(Row(lStyle, style));
        pub.Controls.Add(Row(lStyleName, styleName));
        pub.Controls.Add(Wide(replaces, inner));

        useView.Checked = useStops.Checked = true; useView.AutoSize = useStops.AutoSize = true;
        pub.Controls.Add(useView); pub.Controls.Add(useStops);

        // Largest texture size kept in the export; 0 keeps the original.
        foreach (var n in new[] { 1024, 2048, 4096, 0 })
            tex.Items.Add(new Item { Label = n > 0 ? n + " px" : "", Id = n.ToString() });
        // Index 1 makes 2048 px the default.
        tex.SelectedIndex = 1;
        pub.Controls.Add(Row(texLabel, tex));
        check.Visible = false; pub.Controls.Add(Wide(check, inner));
        pub.Controls.Add(Wide(checkBtn, inner, 28));
        Primary(publish); pub.Controls.Add(Wide(publish, inner, 32));

        Column(lib, inner); lib.Location = new Point(4, 6); pageLibrary.Controls.Add(lib);
        lib.Controls.Add(Wide(libIntro, inner));
        lib.Controls.Add(Wide(loadLib, inner, 28));
        lib.Controls.Add(Wide(cat, inner));
        lib.Controls.Add(Wide(find, inner));
        list.IntegralHeight = false; lib.Controls.Add(Wide(list, inner, 290));
        lib.Controls.Add(Wide(itemInfo, inner));
        Primary(use); lib.Controls.Add(Wide(use, inner, 32));

        // Wiring
        connect.Click += async (s, e) => await Connect();
        disconnect.Click += async (s, e) => await SignOut();
        again.Click += (s, e) => { if (link != null) Open(Json.Str(link, "url")); };
        // Clearing link also makes any PollLink request already in flight discard its answer.
        cancel.Click += (s, e) => { link = null; poll.Stop(); Sync(); };
        refresh.Click += async (s, e) => await LoadTours(false);
        rNew.CheckedChanged += (s, e) => Sync();
        // Each level of the cascade refreshes the next only on user changes; Fill sets filling so
        // rebuilding does not trigger them.
        tour.SelectedIndexChanged += (s, e) => { if (!filling) FillSpaces(null); };
        space.SelectedIndexChanged += (s, e) => { if (!filling) FillStyles(null); };
        style.SelectedIndexChanged += (s, e) => { if (!filling) Sync(); };
        checkBtn.Click += (s, e) => Check();
        publish.Click += async (s, e) => await Publish();
        openTour.Click += (s, e) => { if (last != null) Open(Json.Str(last, "share")); };
        // Clipboard access can throw when another process holds it; the failure is silently
        // ignored.
        copyLink.Click += (s, e) => { if (last != null) try { Clipboard.SetText(Json.Str(last, "share")); Say(Strings.T("copied")); } catch { } };
        loadLib.Click += async (s, e) => await LoadLibrary();
        cat.SelectedIndexChanged += (s, e) => { if (!filling) FillItems(); };
        find.TextChanged += (s, e) => FillItems();
        list.SelectedIndexChanged += (s, e) => Sync();
        use.Click += (s, e) => UseItem();
    }

    // Links must point at our own site; Process.Start on anything else would run it.
    private static void Open(string url)
    {
        // The trailing slash stops a URL that only shares the same leading characters, with a
        // longer host name, from passing the check.
        if (!url.StartsWith(Api.Base + "/", StringComparison.Ordinal)) return;
        // UseShellExecute hands the URL to the default browser; a launch failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private void Retranslate()
    {
        bool rtl = Strings.Rtl;
        // Mirror the whole form for Persian.
        RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = rtl;
        foreach (var c in new[] { root, accOut, accLink, pub, lib })
            c.RightToLeft = RightToLeft;
        intro.Text = Strings.T("intro"); connect.Text = Strings.T("connect");
        disconnect.Text = Strings.T("disconnect");
        approve.Text = Strings.T("approve"); again.Text = Strings.T("open_again");
        cancel.Text = Strings.T("cancel");
        rNew.Text = Strings.T("new_tour"); rOld.Text = Strings.T("existing_tour");
        replaces.Text = Strings.T("replaces");
        useView.Text = Strings.T("use_view"); useStops.Text = Strings.T("use_stops");
        texLabel.Text = Strings.T("tex_limit");
        checkBtn.Text = Strings.T("check"); publish.Text = Strings.T("publish");
        openTour.Text = Strings.T("open_tour"); copyLink.Text = Strings.T("copy_link");
        libIntro.Text = Strings.T("library_intro"); loadLib.Text = Strings.T("load_library");
        use.Text = Strings.T("add");
        lTitle.Text = Strings.T("tour_title"); lTour.Text = Strings.T("tour");
        lSpace.Text = Strings.T("space"); lSpaceName.Text = Strings.T("space_name");
        lStyle.Text = Strings.T("style"); lStyleName.Text = Strings.T("style_name");
        pagePublish.Text = Strings.T("tab_publish"); pageLibrary.Text = Strings.T("tab_library");
        ((Item)tex.Items[3]!).Label = Strings.T("tex_original");
        var keep = tex.SelectedIndex;       // re-adding the items refreshes their text
        filling = true;
        // The items are copied out and re-added in the same order, so the saved index still points
        // at the same size.
        var items = new object[tex.Items.Count]; tex.Items.CopyTo(items, 0);
        tex.Items.Clear(); tex.Items.AddRange(items);
        tex.SelectedIndex = keep;
        filling = false;
        // Rebuilding tours, spaces, styles and categories refreshes the translated "new space",
        // "new style" and "all" entries, while each combo keeps its current id.
        FillTours(null); FillCats(); Sync();
    }

    /// <summary>
    /// An empty or null text hides the note entirely.
    /// </summary>
    private void Say(string text, bool error = false)
    {
        note.Text = text ?? "";
        note.ForeColor = error ? Color.FromArgb(170, 40, 30) : SystemColors.ControlText;
        note.Visible = !string.IsNullOrEmpty(text);
    }

    private void Busy(bool on)
    { busy = on; bar.Visible = on; Sync(); }

    private void Fail(Dictionary<string, object> res)
    {
        // A response without a code is treated as a network error.
        var code = Json.Str(res, "code", "network");
        // A token error drops the tour list so the form stops offering existing tours.
        if (code == "token") tours = null;
        Busy(false);
        Say(Strings.Error(code), true);
    }

    // The row a field lives in, or the control itself.
    private static void Show(Control c, bool on)
    { (c.Tag as Control ?? c).Visible = on; }

    /// <summary>
    /// Returns an empty string when nothing is selected.
    /// </summary>
    private static string Id(ComboBox c) => (c.SelectedItem as Item)?.Id ?? "";

    /// <summary>
    /// Derives all visibility and enablement from the fields alone, so it can be called after any
    /// change in any order.
    /// </summary>
    private void Sync()
    {
        bool signedIn = Store.Token != null;
        var acc = Store.Account;
        accOut.Visible = !signedIn && link == null;
        accLink.Visible = link != null;
        disconnect.Visible = signedIn;
        tabs.Visible = signedIn;
        string plan = Json.Str(acc, "plan");
        who.Text = !signedIn ? "vr-tecture"
            : Json.Str(acc, "name", Json.Str(acc, "email")) + (plan.Length > 0 ? " · " + Strings.T("plan", plan[..1].ToUpperInvariant() + plan[1..]) : "");

        // New and existing offer the same fields; which ones show depends on what is chosen.
        bool exist = rOld.Checked && tours != null && tours.Count > 0;
        // "+" is the id of the appended "new" entry that FillSpaces and FillStyles add at the end.
        bool newSpace = exist && Id(space) == "+";
        // Example: an existing tour with an existing space and style chosen gives newSpace and
        // newStyle false, so both combos and the replaces note show while both name boxes hide;
        // picking "+" as the space hides the style combo and shows both name boxes.
        bool newStyle = exist && (newSpace || Id(style) == "+");
        Show(title, !exist);
        Show(tour, exist);
        Show(space, exist);
        Show(spaceName, !exist || newSpace);
        Show(style, exist && !newSpace);
        Show(styleName, !exist || newStyle);
        replaces.Visible = exist && !newStyle;

        // Each Sync retries while nothing is stored, so a target saved later is picked up.
        if (last == null) last = Remembered();
        done.Visible = last != null && Json.Str(last, "share").Length > 0;
        publish.Enabled = !busy && signedIn;
        checkBtn.Enabled = !busy;
        // A refresh while busy would clear the busy state of a running step, such as an upload.
        refresh.Enabled = !busy;

        // Library screen
        bool showLib = catalog != null;
        libIntro.Visible = !showLib; loadLib.Visible = !showLib; cat.Visible = find.Visible = list.Visible =
            itemInfo.Visible = use.Visible = showLib;
        var sel = list.SelectedItem as Item;
        use.Enabled = !busy && sel != null;
        // Shows the item's repeat size, defaulting to 1 when the catalog entry has none.
        itemInfo.Text = sel == null ? "" : Strings.T("repeat", Json.Num(sel.Data, "size", 1));
    }

    // ---- sign in --------------------------------------------------------------

    private async Task Connect()
    {
        Busy(true);
        // Sends the machine name and UI language with the link request.
        var res = await Api.LinkStart(Environment.MachineName, Strings.Lang);
        Busy(false);
        if (!Json.Bool(res, "ok")) { Fail(res); return; }
        link = res;
        // The server's lifetime is used when given, otherwise 600 seconds.
        linkUntil = DateTime.UtcNow.AddSeconds(Json.Num(res, "expires", 600));
        code.Text = Json.Str(res, "code");
        Say("");
        // Opens the approval page in the browser; Open ignores URLs outside the API site.
        Open(Json.Str(res, "url"));
        // The poll interval is at least 2 seconds and 3 by default; for example an interval of 1
        // still gives 2000 ms.
        poll.Interval = (int)Math.Max(2, Json.Num(res, "interval", 3)) * 1000;
        poll.Start();
        Sync();
    }

    private async Task PollLink()
    {
        // A tick can still arrive after cancel or close; it just stops the timer.
        if (link == null) { poll.Stop(); return; }
        if (DateTime.UtcNow > linkUntil)
        { link = null; poll.Stop(); Sync(); Say(Strings.Error("link_expired"), true); return; }

        // The timer is stopped during the request so ticks never overlap, and restarts only in the
        // keep-polling branch.
        poll.Stop();
        var mine = link;
        var res = await Api.LinkPoll(Json.Str(mine, "device"));
        // If the link was cancelled or replaced during the request, drop the answer.
        if (!ReferenceEquals(link, mine)) return;
        // Defaults to null so a missing token is told apart from an empty one.
        var token = Json.Str(res, "token", null);
        if (Json.Bool(res, "ok") && token != null)
        {
            link = null;
            try { Store.SignIn(token, Json.Get(res, "account")); }
            catch (StoreException) { Sync(); Say(Strings.Error("store"), true); await Api.SignOut(token); return; }
            Say(Strings.T("connected"));
            await LoadTours(true);
        }
        else if (Json.Bool(res, "ok") || Json.Str(res, "code") == "slow_down" || Json.Str(res, "code") == "network")
        { poll.Start(); }          // keep polling
        else { link = null; Fail(res); }
    }

    private async Task SignOut()
    {
        // The server sign-out runs only with a token, but local state is cleared either way.
        if (Store.Token != null) await Api.SignOut();
        Store.SignOut();
        tours = null; last = null;
        Say(Strings.T("disconnected"));
        Sync();
    }

    // ---- tours ----------------------------------------------------------------

    private async Task LoadTours(bool preset)
    {
        // On failure Fail clears busy and the previous tour list stays as it was.
        Busy(true);
        var res = await Api.Tours();
        if (!Json.Bool(res, "ok")) { Fail(res); return; }
        tours = Json.Arr(Json.Get(res, "tours"));
        // Keep the stored account up to date.
        var t = Store.Token; if (Json.Get(res, "account") != null && t != null)
            try { Store.SignIn(t, Json.Get(res, "account")); } catch (StoreException) { }
        Busy(false);
        // With preset true the remembered target for this document chooses the tour, space and
        // style.
        FillTours(preset ? Remembered() : null);
    }

    // Fills a combo box, choosing the item with this id. Keeps the first when nothing matches.
    private void Fill(ComboBox c, List<Item> items, string keep)
    {
        // Example: keep "b" over items [a, b, +] selects index 1; an id not in the list selects
        // index 0; with duplicate ids the last match wins; an empty list leaves no selection.
        filling = true;
        c.Items.Clear(); int at = 0;
        for (int i = 0; i < items.Count; i++) { c.Items.Add(items[i]); if (items[i].Id == keep) at = i; }
        if (c.Items.Count > 0) c.SelectedIndex = at;
        filling = false;
    }

    private void FillTours(Dictionary<string, object>? target)
    {
        var items = new List<Item>();
        foreach (var t in tours ?? new List<object>())
            items.Add(new Item { Label = Json.Str(t, "title"), Id = Json.Str(t, "id"), Data = t });
        // Without a target the current selection is kept by id across rebuilds.
        var keep = target != null ? Json.Str(target, "tour") : Id(tour);
        Fill(tour, items, keep);
        // A remembered tour that still exists switches to the existing-tour mode.
        if (target != null && items.Exists(i => i.Id == keep)) rOld.Checked = true;
        FillSpaces(target);
    }

    private void FillSpaces(Dictionary<string, object>? target)
    {
        var items = new List<Item>();
        // Spaces come from the selected tour's data; with no tour selected the list is just the
        // "+" entry.
        foreach (var s in Json.Arr(Json.Get((tour.SelectedItem as Item)?.Data, "spaces")))
            items.Add(new Item { Label = Json.Str(s, "title"), Id = Json.Str(s, "id"), Data = s });
        items.Add(new Item { Label = Strings.T("new_space"), Id = "+" });
        Fill(space, items, target != null ? Json.Str(target, "space") : Id(space));
        FillStyles(target);
    }

    private void FillStyles(Dictionary<string, object>? target)
    {
        var items = new List<Item>();
        foreach (var s in Json.Arr(Json.Get((space.SelectedItem as Item)?.Data, "styles")))
            items.Add(new Item { Label = Json.Str(s, "title"), Id = Json.Str(s, "id") });
        items.Add(new Item { Label = Strings.T("new_style"), Id = "+" });
        // Ends the cascade with Sync, so a FillTours call always finishes with an up-to-date form.
        Fill(style, items, target != null ? Json.Str(target, "style") : Id(style));
        Sync();
    }

    // ---- export & publish -----------------------------------------------------

    private string TargetKey => "target:" + (string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName).ToLowerInvariant();

    private Dictionary<string, object>? Remembered()
    {
        // Returns null when nothing is stored or the stored value has no tour id.
        var r = Json.Obj(Json.Read(Store.Setting(TargetKey, "")));
        return r != null && Json.Str(r, "tour").Length > 0 ? r : null;
    }

    private ICollection<string> LibraryIds()
    {
        var set = new HashSet<string>();
        // Uses the loaded catalog, or the copy cached by LoadLibrary, so the export can recognize
        // library materials before the Library tab is opened.
        var items = Json.Arr(Json.Get(Json.Get(catalog ?? CachedCatalog(), "materials"), "items"));
        foreach (var it in items) set.Add(Json.Str(it, "id"));
        return set;
    }

    private Dictionary<string, object>? CachedCatalog()
    {
        // A missing cache file raises a FileNotFoundException, an IOException, and yields null.
        try { return Json.Obj(Json.Read(File.ReadAllText(Store.Cache("catalog.json")))); }
        catch (IOException) { return null; }
    }

    private ExportResult Export(string dir)
    {
        var view = Exporter.ViewOf(doc, activeView)!;
        // The texture limit comes from the selected size id, with 0 keeping original sizes; the
        // model is written as model.glb in the given folder.
        return Exporter.Export(doc, view, Path.Combine(dir, "model.glb"), dir, int.Parse(Id(tex)), LibraryIds(), Api.Host);
    }

    private static string Notes(ExportResult r)
    {
        var parts = new List<string> { Strings.T("view_note", r.ViewName) };
        if (r.MissingTextures.Count > 0)
            parts.Add(Strings.T("n_missing_tex", r.MissingTextures.Count, string.Join(", ", r.MissingTextures.GetRange(0, Math.Min(3, r.MissingTextures.Count)))));
        if (r.TexturesScaled > 0)
            parts.Add(Strings.T("n_tex_scaled", r.TexturesScaled));
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Runs a full export into a throwaway folder only to report statistics; the folder is deleted
    /// whether or not the export succeeds.
    /// </summary>
    private void Check()
    {
        // Eight hex characters from a new GUID give each run its own folder.
        var dir = Path.Combine(Path.GetTempPath(), "pritanex-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            Cursor = Cursors.WaitCursor;
            var r = Export(dir);
            var lines = new List<string>
            {
                Strings.T("check_counts", r.Triangles.ToString("N0"), r.Materials, r.LibraryMaterials),
                Notes(r),
            };
            // Exports over 1,500,000 triangles get an extra heavy-model warning.
            if (r.Triangles > 1_500_000) lines.Add("⚠ " + Strings.T("w_heavy"));
            // Bytes over 1048576 give megabytes; for example 3,145,728 bytes shows as 3.0 MB.
            lines.Add($"{r.Bytes / 1048576.0:0.0} MB");
            check.Text = string.Join("\n", lines);
            check.Visible = true;
        }
        catch (InvalidOperationException e) { Say(ErrorText(e.Message), true); }
        finally { Cursor = Cursors.Default; try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// For example "export:xyz" is shown through err_export with "xyz", since 7 is the length of
    /// "export:"; other codes go to the shared error table.
    /// </summary>
    private static string ErrorText(string code)
        => code.StartsWith("export:", StringComparison.Ordinal)
            ? Strings.T("err_export", code[7..]) : Strings.Error(code);

    private async Task Publish()
    {
        // Guards against a second click or a lost session while a publish is already running.
        if (busy || Store.Token == null) return;
        var dir = Path.Combine(Path.GetTempPath(), "pritanex-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            Busy(true);
            Say(Strings.T("exporting"));
            // Lets the marquee and message paint before the synchronous export holds the UI
            // thread.
            Application.DoEvents();
            ExportResult r;
            try { r = Export(dir); }
            catch (InvalidOperationException e) { Busy(false); Say(ErrorText(e.Message), true); return; }

            var body = new PublishTarget
            {
                Existing = rOld.Checked && tours != null && tours.Count > 0,
                Title = title.Text, Tour = Id(tour), Space = Id(space), Style = Id(style),
                SpaceTitle = spaceName.Text, StyleTitle = styleName.Text,
                UseStart = useView.Checked, UseStops = useStops.Checked,
            }.Body(Json.Str(Store.Account, "lang", Strings.Lang), r.Finishes, r.Start, r.Stops,
                   string.IsNullOrEmpty(doc.Title) ? Strings.T("untitled") : Path.GetFileNameWithoutExtension(doc.Title));

            Say(Strings.T("uploading", r.Bytes / 1048576.0));
            var res = await Api.UploadAndPublish(Path.Combine(dir, "model.glb"), r.FileName, body);
            // On upload failure the finally block still deletes the temporary folder.
            if (!Json.Bool(res, "ok")) { Fail(res); return; }

            var tourId = Json.Str(Json.Get(res, "tour"), "id");
            var spaceId = Json.Str(Json.Get(res, "space"), "id");
            var styleId = Json.Str(Json.Get(res, "style"), "id");
            var target = new Dictionary<string, object> {
                ["tour"] = tourId, ["space"] = spaceId, ["style"] = styleId,
                ["title"] = Json.Str(Json.Get(res, "tour"), "title"),
                ["share"] = Json.Str(Json.Get(res, "tour"), "share"),
            };
            // Saved under this document's key so Remembered and LoadTours preselect the same tour,
            // space and style next time.
            Store.SetSetting(TargetKey, Json.Write(target));
            last = target;
            check.Visible = false;
            Busy(false);
            Say(Strings.T("published") + "\n" + Notes(r));
            await LoadTours(true);  // the new tour and space show up for the next one
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    // ---- library --------------------------------------------------------------

    private async Task LoadLibrary()
    {
        Busy(true);
        var res = await Api.Catalog();
        Busy(false);
        // A response without materials counts as a failure even when ok is set.
        if (!Json.Bool(res, "ok") || Json.Get(res, "materials") == null) { Fail(res); return; }
        catalog = res;
        // The cache is optional; a write failure leaves only the in-memory catalog.
        try { File.WriteAllText(Store.Cache("catalog.json"), Json.Write(res)); } catch (IOException) { }
        FillCats();
    }

    // Category labels follow the picked language, one list of items serves both.
    private void FillCats()
    {
        // The empty id means all categories, which FillItems treats as no filter.
        var items = new List<Item> { new() { Label = Strings.T("all"), Id = "" } };
        var cats = Json.Obj(Json.Get(Json.Get(catalog, "materials"), "cats"));
        if (cats != null) foreach (var kv in cats)
        {
            var c = Json.Arr(kv.Value);
            // Each category value is a list of labels, English first and Persian second; with
            // fewer than two entries the key itself is shown.
            items.Add(new Item { Label = c.Count > 1 ? (string)c[Strings.Rtl ? 1 : 0] : kv.Key, Id = kv.Key });
        }
        // Keeps the current category by id across language changes and reloads.
        Fill(cat, items, Id(cat));
        FillItems();
    }

    private void FillItems()
    {
        list.BeginUpdate(); list.Items.Clear();
        // The search is trimmed and lowercased, matching the lowercased text it is compared
        // against.
        var word = find.Text.Trim().ToLowerInvariant();
        var inCat = Id(cat);
        foreach (var it in Json.Arr(Json.Get(Json.Get(catalog, "materials"), "items")))
        {
            if (inCat.Length > 0 && Json.Str(it, "cat") != inCat) continue;
            // Findable in either language or by id.
            if (word.Length > 0 && (Json.Str(it, "en") + " " + Json.Str(it, "fa") + " " + Json.Str(it, "id")).ToLowerInvariant().IndexOf(word, StringComparison.Ordinal) < 0) continue;
            // The label uses the current language's name, falling back to the id.
            list.Items.Add(new Item { Label = Json.Str(it, Strings.Rtl ? "fa" : "en", Json.Str(it, "id")), Id = Json.Str(it, "id"), Data = it });
        }
        list.EndUpdate();
        Sync();
    }

    private void UseItem()
    {
        if (list.SelectedItem is not Item it) return;
        try
        {
            // Uses the English name, or the id when there is none; the average color is passed
            // only when present.
            bool added = Exporter.CreateLibraryMaterial(doc, Json.Str(it.Data, "en", it.Id), it.Id, Json.Str(it.Data, "avg", null));
            // CreateLibraryMaterial returns false when the material already exists, which shows
            // the "exists" message instead.
            Say(Strings.T(added ? "applied" : "exists", it.Label));
        }
        catch (Exception e) { Say(Strings.T("err_other", e.GetType().Name), true); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    { poll.Stop(); link = null; base.OnFormClosed(e); }

    /// <summary>
    /// ToString returns Label so combos and the list display it; Data keeps the raw JSON entry
    /// behind it.
    /// </summary>
    private class Item
    { public string Label = ""; public string Id = ""; public object? Data; public override string ToString() => Label; }
}
