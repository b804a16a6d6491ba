using CarrierSIM.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace CarrierSIM;

/// <summary>
/// The program's window, built in code: it shows every screen of AppModel and is redrawn whole each
/// time the model changes.
/// </summary>
public sealed class MainWindow : Window
{
    readonly AppModel model = new();
    readonly StackPanel root = new() { Padding = new Thickness(24), Spacing = 12, MaxWidth = 760 };
    // What the user typed into each SIM's catalog search, kept across redraws.
    readonly Dictionary<string, string> searches = new();
    /// <summary>
    /// allFeaturesOnly is shared by every SIM's filter. journalOpen survives redraws, and
    /// renderQueued merges pending redraws into one.
    /// </summary>
    bool allFeaturesOnly, journalOpen, renderQueued;

    public MainWindow()
    {
        Title = "CarrierSIM";
        Content = new ScrollViewer { Content = root };
        model.Changed += QueueRender;
        Closed += (_, _) => model.Stop();
        model.Start();
        // The first draw is made directly. Changes raised during Start only queue a later redraw.
        Render();
    }

    void QueueRender()
    {
        // Any number of changes before the queued redraw runs produce a single redraw.
        if (renderQueued) return;
        renderQueued = true;
        // The flag is cleared before drawing, so a change raised during Render queues one more
        // redraw.
        DispatcherQueue.TryEnqueue(() => { renderQueued = false; Render(); });
    }

    void Render()
    {
        // The whole tree is rebuilt each time, so only the fields above carry view state across
        // redraws.
        root.Children.Clear();
        if (model.AvailableUpdate is { } update)
            Add(new InfoBar
            {
                IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational,
                Title = $"Доступна новая версия {update.Version}",
                ActionButton = new HyperlinkButton { Content = "Скачать", NavigateUri = new Uri(update.Url) },
            });
        switch (model.Screen)
        {
            case Screen.Prerequisites:
                Add(Line(model.PrerequisiteMessage));
                Add(Act("Проверить снова", true, model.CheckPrerequisites));
                break;
            case Screen.Waiting:
                Add(Line(model.ServiceDown
                    ? "Служба Apple Mobile Device не отвечает. Перезапустите её или переустановите «Устройства Apple»."
                    : "Подключите iPhone или iPad кабелем и разблокируйте его."));
                break;
            case Screen.Reading:
                Add(new ProgressRing { IsActive = true, HorizontalAlignment = HorizontalAlignment.Left });
                Add(Line(model.ReadingMessage));
                break;
            case Screen.Error:
                Add(Line(model.ErrorMessage));
                Add(Row(Act("Повторить", true, () => _ = model.Retry()), Act("Закрыть", true, model.DismissError)));
                break;
            // Ready with no device draws nothing for the screen itself.
            case Screen.Ready when model.Device is { } device:
                RenderDevice(device);
                RenderDiagnosis();
                break;
        }
        if (model.MultipleDevices) Add(Line("Подключено несколько устройств. Оставьте подключённым только одно."));
        RenderJournal();
    }

    void RenderDevice(Device device)
    {
        Add(Line($"{device.Name} · iOS {device.Ios} ({device.Build}) · {device.RegionName}", bold: true));
        var (level, message) = PatchAnalysis.SupportFor(device);
        // Any other level reads as the patch not being needed.
        Add(Line(level switch
        {
            PatchAnalysis.Support.Supported => "Патч поддерживается на этой модели.",
            PatchAnalysis.Support.Unverified => "Патч на этой модели ещё не проверен.",
            PatchAnalysis.Support.Unsupported => "Патч не поддерживается.",
            _ => "Патч не нужен.",
        } + (message.Length > 0 ? " " + message : "")));
        if (device.Pending) Add(Line("Устройство ещё не применило прежние изменения: перезагрузите его и подключите снова."));
        if (device.CloudBackupEnabled) Add(Line("Включено резервное копирование в iCloud."));
        if (device.Problem is { } problem) Add(Line(problem));
        var (ok, failed) = model.Confidence;
        if (ok + failed > 0) Add(Line($"Известные исходы на таких же устройствах: успешно {ok}, с ошибкой {failed}."));

        foreach (var sim in device.Sims) RenderSim(device, sim);

        // Recovery is disabled while the model is busy and while an IPCC run is active.
        var actions = Row(Act("Восстановить из копии", !model.Busy && !model.IpccActive, () => _ = model.RunRecovery()));
        // The main action goes first in the row: the IPCC step in IPCC mode, and Apply otherwise.
        actions.Children.Insert(0, model.UseIpcc
            ? Act(model.IpccActionTitle, model.IpccActionEnabled, () => _ = model.RunIpcc())
            : Act("Применить", model.ApplyEnabled, () => _ = model.RunApply()));
        Add(actions);
        if (model.UseIpcc && model.IpccAction == "return")
            Add(Line("Чтобы вернуть исходный профиль, выберите «Оригинал» для всех SIM и нажмите «Применить»."));
        else if (!model.UseIpcc && !model.HasChanges)
            Add(Line("Выберите другой профиль для SIM, чтобы его можно было применить."));
        if (model.IpccMessage.Length > 0) Add(Line(model.IpccMessage));
        if (model.CurrentStep.Length > 0)
            Add(Row(new ProgressRing { IsActive = true, Width = 20, Height = 20 }, Line(model.CurrentStep)));
        if (model.ResultSummary.Length > 0)
            Add(new InfoBar
            {
                IsOpen = true, IsClosable = false, Title = model.ResultSummary, Message = model.ResultHint,
                Severity = model.ResultIsWarning ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
            });
        if (model.ShareOffered)
            Add(Act("Скопировать итог, чтобы поделиться", true, () =>
            {
                var data = new DataPackage();
                data.SetText($"CarrierSIM: {device.Name}, iOS {device.Ios}, {device.RegionName}. {model.ResultSummary}");
                Clipboard.SetContent(data);
            }));
    }

    void RenderSim(Device device, Sim sim)
    {
        var desired = model.DesiredProfile(sim.Slot);
        var panel = new StackPanel { Spacing = 6 };
        void Show(UIElement e) => panel.Children.Add(e);
        // The arrow and the desired profile appear only when IsChanged says the SIM would change.
        Show(Line($"{sim.Label} · {Operators.Name(sim.Plmn)} · сейчас: {Profiles.Label(Profiles.Current(sim))}"
                  + (model.IsChanged(sim) ? " → " + Profiles.Label(desired) : ""), bold: true));

        var options = new ComboBox { IsEnabled = !model.Busy };
        // The desired name is appended as its own option, so a catalog or typed pick outside
        // Options can still be shown. DistinctBy keeps the first entry, so a name already listed
        // keeps its label.
        foreach (var (name, label) in Profiles.Options.Append((desired, desired)).DistinctBy(o => o.Item1))
            options.Items.Add(new ComboBoxItem { Content = label, Tag = name });
        // First cannot fail, because desired is always among the items. The selection is set
        // before subscribing, so setting it does not call Choose.
        options.SelectedItem = options.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == desired);
        options.SelectionChanged += (_, _) =>
        {
            if (options.SelectedItem is ComboBoxItem { Tag: string name } && name != desired) Choose(sim.Slot, name);
        };
        Show(options);

        // The query is restored per slot because the box is rebuilt on every redraw.
        var query = new TextBox { PlaceholderText = "Поиск в каталоге: пакет или PLMN", Text = searches.GetValueOrDefault(sim.Slot, "") };
        var allFeatures = new CheckBox { Content = "Только с Wi‑Fi-звонками, 5G и EVS", IsChecked = allFeaturesOnly };
        var found = new StackPanel();
        void Search()
        {
            searches[sim.Slot] = query.Text;
            // There is one flag for all SIMs, so ticking it on one affects every SIM's search on
            // the next redraw.
            allFeaturesOnly = allFeatures.IsChecked == true;
            found.Children.Clear();
            // Nothing is listed for an empty query with the filter off. Otherwise at most 10
            // results are shown.
            if (query.Text.Trim().Length == 0 && !allFeaturesOnly) return;
            foreach (var bundle in BundleCatalog.Search(query.Text, allFeaturesOnly).Take(10))
            {
                var pick = new HyperlinkButton { Content = $"{bundle.Name} · {bundle.Country}", IsEnabled = !model.Busy };
                pick.Click += (_, _) => Choose(sim.Slot, bundle.Name);
                found.Children.Add(pick);
            }
        }
        query.TextChanged += (_, _) => Search();
        allFeatures.Click += (_, _) => Search();
        // The search runs once now so a restored query shows its results without new typing.
        Search();
        Show(Row(query, allFeatures));
        Show(found);

        // Unlike the search text, a typed name is not kept across redraws.
        var typed = new TextBox { PlaceholderText = "Имя пакета вручную" };
        var invalid = Line("");
        Show(Row(typed, Act("Выбрать", !model.Busy, () =>
        {
            // Only a valid name reaches the model. The error message stays until the next redraw
            // clears it.
            if (BundleCatalog.IsValidName(typed.Text)) Choose(sim.Slot, typed.Text);
            else invalid.Text = "Имя пакета — от 1 до 40 латинских букв, цифр или знаков «_».";
        })));
        Show(invalid);

        // Capabilities are shown for the desired profile, not the current one.
        var caps = PatchAnalysis.CapabilityFor(sim, device, desired);
        Show(Line($"Wi‑Fi-звонки: {YesNo(caps.VoWiFi)} · 5G: {YesNo(caps.FiveG)}"
                  + (caps.NrBands.Count > 0 ? $" ({string.Join(", ", caps.NrBands)})" : "") + $" · EVS: {YesNo(caps.Evs)}"));
        if (BundleCatalog.Find(desired) is { } chosen)
            foreach (var line in chosen.PassportLines(device.IsPad)) Show(Line(line));
        Add(new Border { Child = panel, Padding = new Thickness(12), BorderThickness = new Thickness(1),
                         CornerRadius = new CornerRadius(6), BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray) });
    }

    void RenderDiagnosis()
    {
        // Stopping is possible only while a diagnosis runs, and clearing only when none runs and
        // something is shown.
        var running = model.DiagRunning.Length > 0;
        Add(Line("Диагностика", bold: true));
        Add(Row(Act("Проверить сеть", !model.Busy, () => _ = model.RunDiagnosis("diagnose")),
                Act("Проверить звонок", !model.Busy, () => _ = model.RunDiagnosis("call")),
                Act("Завершить", running, model.StopDiagnosis),
                Act("Очистить", !running && (model.HasDiagnosis || model.DiagCalls.Count > 0), model.ClearDiagnosis)));
        if (model.DiagStatus.Length > 0) Add(Line(model.DiagStatus));
        if (model.DiagError.Length > 0) Add(Line(model.DiagError));
        foreach (var block in model.DiagBlocks)
        {
            Add(Line(block.Title, bold: true));
            foreach (var (name, value) in block.Items) Add(Line($"{name}: {value}"));
        }
        foreach (var call in model.DiagCalls) Add(Line(call));
        if (model.DiagCodecs.Length > 0) Add(Line("Кодеки: " + model.DiagCodecs));
    }

    void RenderJournal()
    {
        var journal = new Expander { Header = "Журнал", IsExpanded = journalOpen,
                                     HorizontalAlignment = HorizontalAlignment.Stretch };
        // The journal file is read only while the journal is open, not on every redraw.
        if (journalOpen)
        {
            var list = new StackPanel { Spacing = 6 };
            // At most the 50 newest entries are shown, because Entries returns the newest first.
            foreach (var e in RunLog.Entries.Take(50))
                list.Children.Add(Line($"{e.Time} · {e.Device}, iOS {e.Ios}, {e.Region} · {(e.Ok ? "✓" : "✗")} {e.Note}"
                                       + (e.Slots.Length > 0 ? "\n" + e.Slots : "")));
            if (list.Children.Count == 0) list.Children.Add(Line("Записей пока нет."));
            journal.Content = list;
        }
        // The collapsed journal has no content, so expanding marks it open and redraws to fill it.
        journal.Expanding += (_, _) => { journalOpen = true; QueueRender(); };
        // Collapsing only clears the flag, and the next redraw leaves the content out.
        journal.Collapsed += (_, _) => journalOpen = false;
        Add(journal);
    }

    void Choose(string slot, string name)
    {
        model.SetProfile(slot, name);
        // A choice the model refuses leaves it unchanged, so the controls are redrawn from it.
        QueueRender();
    }

    void Add(UIElement element) => root.Children.Add(element);

    static string YesNo(bool value) => value ? "да" : "нет";

    static TextBlock Line(string text, bool bold = false) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
    };

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    static Button Act(string title, bool enabled, Action click)
    {
        var button = new Button { Content = title, IsEnabled = enabled };
        button.Click += (_, _) => click();
        return button;
    }
}
