/*
 * Builds the CPU temperature page as a DockPanel. The top holds a readout with taskbar and startup
 * options, then stacked cards for the direct-sensor setup, fan level, lid-close action and hot
 * programs, then a history graph and a list of thermal zones. The constructor wires everything and
 * subscribes Update to the shared monitor's Temperature event, replaying the last snapshot if
 * there is one. Each snapshot goes through Update, which refreshes the fan card (including the
 * auto-return timer), feeds the heat guard, switches the graph between temperature and CPU usage,
 * and picks what the sensor card offers. Button handlers change cooling, lid or held programs,
 * then redraw their own card.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ventfreedom.Core;

namespace Ventfreedom.Views;

public class TemperatureView : DockPanel
{
    /// <summary>
    /// True while the graph is set up for CPU usage (percent, fixed 0–100 range); Update checks it
    /// so unit, range and colors are only reconfigured when the mode changes.
    /// </summary>
    private bool _showingCpu;

    /// <summary>
    /// Big readout: °C when a temperature exists, CPU usage in % otherwise; shows a dash until the
    /// first snapshot arrives.
    /// </summary>
    private readonly TextBlock _big = Ui.Label("—", 52, FontWeights.SemiBold);
    private readonly Pill _status = new("Lendo sensores…", Theme.Gray);
    private readonly TextBlock _source = Ui.Label("", 12, color: "TextSecondaryBrush");
    private readonly TextBlock _stats = Ui.Label("", 12, color: "TextSecondaryBrush");
    private readonly TextBlock _cpu = Ui.Label("", 13, FontWeights.SemiBold);
    private readonly TextBlock _note = Ui.Label("", 11, color: "TextTertiaryBrush", wrap: true);
    private readonly GraphView _graph = new() { Height = 170, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// Bound to _list as ItemsSource in the constructor; Update clears and refills it on each
    /// snapshot.
    /// </summary>
    private readonly ObservableCollection<ThermalZone> _zones = [];
    private readonly ListBox _list = Ui.List("ZoneTemplate");
    private readonly TextBlock _listTitle = Ui.Label("Sensores térmicos informados pelo Windows", 13, FontWeights.SemiBold);

    private readonly TextBlock _fanValue = Ui.Label("Automático", 26, FontWeights.SemiBold);
    private readonly TextBlock _fanDetail = Ui.Label("", 12, color: "TextSecondaryBrush", wrap: true);
    private readonly TextBlock _fanAlert = Ui.Label("", 12, FontWeights.SemiBold, "OrangeBrush", true);
    private readonly CheckBox _autoReturn = new()
    {
        Content = Localization.T("Voltar ao automático quando esfriar (abaixo de 75 °C por 2 minutos)")
    };
    private readonly Button _minus;
    private readonly Button _plus;
    private readonly Button _auto;
    private readonly Border _fanCard;
    /// <summary>
    /// When the CPU first read below 75 °C under a manual level with auto-return on; cleared when
    /// it warms again or the level changes, so the two-minute countdown restarts from zero.
    /// </summary>
    private DateTime? _coolSince;

    /// <summary>
    /// Last fan speed from Cooling.FanRpm, null when this PC doesn't report it; kept between
    /// rereads.
    /// </summary>
    private int? _rpm;
    /// <summary>
    /// Counts UpdateFanCard calls; the speed is reread only when the count before incrementing is a
    /// multiple of 5 (calls 0, 5, 10, ...).
    /// </summary>
    private int _rpmTick;

    // quando o número vem de fora do Windows, a gente avisa e pode instalar o driver aqui mesmo
    private readonly TextBlock _fixText = Ui.Label("", 12, color: "TextSecondaryBrush", wrap: true);
    private readonly Button _fixHow;
    private readonly Button _fixAgain;
    private readonly Border _fixCard;
    /// <summary>
    /// Action of the sensor card's main button, set by AjustarCard and read by AcaoPrincipal; until
    /// set it holds the enum default, PassoAPasso.
    /// </summary>
    private AcaoDoCard _acao;

    private readonly TextBlock _lidValue = Ui.Label("", 20, FontWeights.SemiBold);
    private readonly TextBlock _lidDetail = Ui.Label("", 12, color: "TextSecondaryBrush", wrap: true);
    private readonly Button _lidSleep;
    private readonly Button _lidHibernate;
    private readonly Button _lidDefault;
    private readonly Border _lidCard;

    private readonly TextBlock _heatText = Ui.Label("", 12, color: "TextSecondaryBrush", wrap: true);
    private readonly Button _heatButton;
    private readonly Border _heatCard;

    /// <summary>
    /// The window is used only for its Tray, whose enabled state seeds the checkboxes and is
    /// changed by them.
    /// </summary>
    public TemperatureView(MainWindow window)
    {
        var header = Ui.V([
            Ui.Label("Temperatura da CPU", 13, FontWeights.SemiBold, "TextSecondaryBrush"),
            Ui.H(_big, _status),
            _source,
            _stats,
            _cpu
        ]);

        var tray = new CheckBox
        {
            Content = Localization.T("Mostrar a temperatura na barra de tarefas"),
            IsChecked = window.Tray.Enabled
        };
        // IsChecked is nullable, so only an explicit true turns the tray icon on.
        tray.Click += (_, _) => window.Tray.SetEnabled(tray.IsChecked == true);

        var pinButton = Ui.Button("Fixar ao lado do relógio", (_, _) =>
        {
            // Pinning needs the tray icon, so it is switched on first and the checkbox kept in
            // sync with it.
            if (!window.Tray.Enabled)
            {
                window.Tray.SetEnabled(true);
                tray.IsChecked = true;
            }

            // PinToTaskbar is only tried on Windows 11; if it isn't tried or fails, the dialog
            // gives manual steps, with a different settings path for Windows 11 and older
            // versions.
            var consegue = SystemInfo.Current.IsWindows11 && Tray.PinToTaskbar();
            Dialog.Show(Window.GetWindow(this), consegue ? "Pronto" : "Fixe o ícone na barra de tarefas",
                consegue
                    ? "A temperatura agora fica sempre visível ao lado do relógio."
                    : SystemInfo.Current.IsWindows11
                        ? "Abra Configurações › Personalização › Barra de tarefas › Outros ícones da bandeja do sistema e ligue o Ventfreedom."
                        : "Abra Configurações › Personalização › Barra de tarefas › Selecionar quais ícones aparecem na barra de tarefas e ligue o Ventfreedom.");
        });

        var startup = new CheckBox
        {
            Content = Localization.T("Abrir junto com o Windows, perto do relógio"),
            IsChecked = Startup.Enabled
        };
        startup.Click += (_, _) =>
        {
            try
            {
                // Turning startup on also turns the tray icon on, since starting near the clock
                // needs it; if setting Startup.Enabled throws, the box is reset to the real
                // startup state.
                Startup.Enabled = startup.IsChecked == true;
                if (startup.IsChecked == true && !window.Tray.Enabled)
                {
                    window.Tray.SetEnabled(true);
                    tray.IsChecked = true;
                }
            }
            catch { startup.IsChecked = Startup.Enabled; }
        };

        var opcoes = Ui.V([
            tray,
            Ui.M(startup, 0, 6, 0, 0),
            Ui.M(pinButton, 0, 8, 0, 0),
            Ui.M(Ui.Label("Temperatura do processador, pelo caminho mais exato que este PC permitir", 11, color: "TextTertiaryBrush"), 0, 8, 0, 0)
        ]);
        // Right-aligns the options added so far; _note is added after this loop, so its alignment
        // is set on its own below.
        foreach (UIElement item in opcoes.Children) ((FrameworkElement)item).HorizontalAlignment = HorizontalAlignment.Right;
        _note.MaxWidth = 460;
        _note.HorizontalAlignment = HorizontalAlignment.Right;
        opcoes.Children.Add(_note);

        var medidor = new DockPanel();
        DockPanel.SetDock(opcoes, Dock.Right);
        medidor.Children.Add(opcoes);
        // The header goes in last, so it fills whatever the right-docked options leave, as a
        // DockPanel's last child fills by default.
        medidor.Children.Add(header);

        // The − and + buttons move one level through Step; Automatic jumps straight to that level
        // through Change.
        _minus = Ui.Button("−", (_, _) => Step(-1));
        _plus = Ui.Button("+", (_, _) => Step(1), "AccentButton");
        _auto = Ui.Button("Automático", (_, _) => Change(Cooling.Level.Automatic));
        foreach (var b in new[] { _minus, _plus }) { b.Width = 44; b.FontSize = 18; b.Padding = new Thickness(0, 2, 0, 4); }
        _autoReturn.IsChecked = Cooling.AutoReturn;
        _autoReturn.Click += (_, _) => Cooling.AutoReturn = _autoReturn.IsChecked == true;

        var fanInfo = Ui.V([
            Ui.Label("Ventoinha e resfriamento", 13, FontWeights.SemiBold, "TextSecondaryBrush"),
            _fanValue,
            _fanDetail,
            _fanAlert
        ]);
        _fanDetail.MaxWidth = 520;

        var botoes = Ui.V([
            Ui.H(_minus, _plus, Ui.M(_auto, 8, 0, 0, 0)),
            Ui.M(_autoReturn, 0, 10, 0, 0)
        ]);
        botoes.HorizontalAlignment = HorizontalAlignment.Right;

        var fanRow = new DockPanel();
        DockPanel.SetDock(botoes, Dock.Right);
        fanRow.Children.Add(botoes);
        fanRow.Children.Add(fanInfo);
        _fanCard = Ui.Card(fanRow, new Thickness(18, 14, 18, 14));
        _fanCard.Margin = new Thickness(0, 12, 0, 0);
        // First draw before any snapshot: with null there is no CPU reading, so no alert and no
        // auto-return check, but the call still reads the RPM (tick 0).
        UpdateFanCard(null);

        _heatButton = Ui.Button("Esfriar", (_, _) => HeatClicked());
        _heatText.MaxWidth = 620;
        var heatRow = Ui.Row(
            [Ui.V([Ui.Label("O que está esquentando o PC", 13, FontWeights.SemiBold, "TextSecondaryBrush"), _heatText])],
            _heatButton);
        _heatCard = Ui.Card(heatRow, new Thickness(18, 14, 18, 14));
        _heatCard.Margin = new Thickness(0, 12, 0, 0);
        UpdateHeatCard();

        _fixHow = Ui.Button("Como fazer", (_, _) => AcaoPrincipal(), "AccentButton");
        _fixAgain = Ui.Button("Já instalei", (_, _) => ProcurarDeNovo());
        _fixText.MaxWidth = 620;
        var fixRow = Ui.Row(
            [Ui.V([Ui.Label("Medir a temperatura de verdade", 13, FontWeights.SemiBold, "TextSecondaryBrush"), _fixText])],
            _fixAgain, Ui.M(_fixHow, 8, 0, 0, 0));
        _fixCard = Ui.Card(fixRow, new Thickness(18, 14, 18, 14));
        _fixCard.Margin = new Thickness(0, 12, 0, 0);
        // Hidden until Update gets a reading that isn't verified.
        _fixCard.Visibility = Visibility.Collapsed;

        _lidSleep = Ui.Button("Suspender", (_, _) => ChangeLid(Lid.Action.Sleep));
        _lidHibernate = Ui.Button("Hibernar", (_, _) => ChangeLid(Lid.Action.Hibernate), "AccentButton");
        _lidDefault = Ui.Button("Padrão do Windows", (_, _) => ChangeLid(null));
        _lidDetail.MaxWidth = 560;
        var lidRow = Ui.Row(
            [Ui.V([
                Ui.Label("Ao fechar a tampa", 13, FontWeights.SemiBold, "TextSecondaryBrush"),
                _lidValue,
                _lidDetail
            ])],
            _lidDefault,
            Ui.M(_lidSleep, 8, 0, 0, 0),
            Ui.M(_lidHibernate, 8, 0, 0, 0));
        _lidCard = Ui.Card(lidRow, new Thickness(18, 14, 18, 14));
        _lidCard.Margin = new Thickness(0, 12, 0, 0);
        // Shown only on laptops, or when VENTFREEDOM_DEMO_NOTEBOOK is "1".
        _lidCard.Visibility = SystemInfo.Current.IsLaptop || DemoNotebook ? Visibility.Visible : Visibility.Collapsed;
        UpdateLidCard();

        // Top stack order is readout, sensor card, fan, lid, heat, graph, list title; the zone
        // list added after it fills the rest of the DockPanel.
        var top = Ui.V([medidor, _fixCard, _fanCard, _lidCard, _heatCard, _graph, Ui.M(_listTitle, 0, 0, 0, 8)]);
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);

        _list.ItemsSource = _zones;
        Children.Add(_list);

        SystemMonitor.Shared.Temperature += Update;
        // If the monitor already has a snapshot it is applied now, so the page doesn't wait empty
        // for the next event.
        if (SystemMonitor.Shared.LastThermal is { } t)
            Update(t);
    }

    // ----- medidor direto no processador --------------------------------------

    private enum AcaoDoCard { PassoAPasso, Elevar, InstalarDriver }

    /// <summary>
    /// Dispatches on _acao: elevate, install the driver, or by default show the step-by-step
    /// dialog.
    /// </summary>
    private void AcaoPrincipal()
    {
        if (_acao == AcaoDoCard.Elevar) { AbrirComoAdministrador(); return; }
        if (_acao == AcaoDoCard.InstalarDriver) { InstalarDriver(); return; }
        ComoMedir();
    }

    private void AbrirComoAdministrador()
    {
        try
        {
            // Relaunches the entry assembly's file with the runas verb, which needs
            // UseShellExecute, so Windows asks for elevation. This instance shuts down only if
            // Process.Start returned. A declined prompt throws, and the catch leaves this instance
            // running.
            var exe = System.Reflection.Assembly.GetEntryAssembly()!.Location;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            Application.Current.Shutdown();
        }
        catch { /* o Windows pode recusar */ }
    }

    private void InstalarDriver()
    {
        var window = Window.GetWindow(this);
        // Installing needs admin: without it the user may relaunch elevated (answer 0), and the
        // method stops either way.
        if (!SystemInfo.IsAdmin)
        {
            var resp = Dialog.Show(window, "Precisa de administrador",
                "Para instalar o driver de leitura, o Ventfreedom precisa estar aberto como administrador. Posso reabrir agora?",
                ["Abrir como administrador", "Agora não"]);
            if (resp == 0) AbrirComoAdministrador();
            return;
        }

        var escolha = Dialog.Show(window, "Instalar o driver de leitura",
            "O sensor de temperatura fica dentro do processador e só é lido por um driver que trabalha no núcleo do Windows.\n\n" +
            "O Ventfreedom vai instalar o PawnIO, gratuito e assinado, feito só para isso. A instalação acontece uma única vez e pode levar um minuto." +
            " Se aparecer a tela do instalador, é só seguir com Avançar.",
            ["Instalar agora", "Abrir o passo a passo", "Cancelar"]);
        // Answer 0 installs, 1 opens the guide page, and any other answer cancels.
        if (escolha == 1) { Ui.OpenUrl("https://vendor.example/pc/temperatura/"); return; }
        if (escolha != 0) return;

        // Both card buttons stay disabled while the install runs, so it can't start twice or be
        // rechecked halfway; the continuation enables them again.
        _fixHow.IsEnabled = false;
        _fixAgain.IsEnabled = false;
        _fixText.Text = Localization.T("Instalando o driver de leitura. Isso pode levar um minuto.");

        // Filled through the out parameter on the worker thread and read in the continuation,
        // which runs only after the task ends.
        string? detalhe = null;
        // The install runs off the UI thread; the continuation uses the captured UI
        // synchronization context, so it can touch controls and show dialogs.
        System.Threading.Tasks.Task.Run(() => DriverSetup.Instalar(out detalhe)).ContinueWith(t =>
        {
            _fixHow.IsEnabled = true;
            _fixAgain.IsEnabled = true;
            // Both sensor caches are cleared whatever the outcome, so the next reading looks for
            // sources again.
            CoreDireto.Esquecer(); // que o PawnIO acabou de aparecer entra já na próxima leitura
            CoreSensors.Forget();  // o valor de antes da instalação não vale mais
            // Three outcomes: installed, installer opened but no driver found, or anything else,
            // which shows the detail text or a "no detail" fallback.
            if (t.Result == DriverSetup.Resultado.Instalado)
            {
                Dialog.Show(window, "Driver instalado",
                    "Pronto. O Ventfreedom já está lendo o sensor de dentro do processador. Se o número demorar alguns segundos para aparecer, é normal.");
            }
            else if (t.Result == DriverSetup.Resultado.NaoTerminou)
            {
                Dialog.Show(window, "A instalação não terminou",
                    "O instalador foi aberto, mas o driver não apareceu no computador. Se você cancelou, é só clicar em Instalar o driver de novo.");
            }
            else
            {
                Dialog.Show(window, "Não consegui instalar daqui",
                    Localization.T("O passo a passo no site mostra como instalar à mão, em dois cliques. Detalhe técnico: {0}.", detalhe ?? Localization.T("sem detalhe")));
            }
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ComoMedir()
    {
        // Only the first button (answer 0) opens the guide page; any other answer just closes.
        var resp = Dialog.Show(Window.GetWindow(this), "Como medir a temperatura de verdade",
            "1. Clique em Abrir o passo a passo: a página mostra o medidor gratuito que recomendamos e o link para baixar.\n\n" +
            "2. Baixe o arquivo e abra o programa. Ele pede permissão de administrador, porque é ele que instala a leitura do sensor de dentro do processador — o Ventfreedom não instala driver nenhum.\n\n" +
            "3. Deixe o medidor aberto e volte aqui.\n\n" +
            "4. Clique em Já instalei. A partir daí o Ventfreedom mostra a temperatura do processador sozinho, sempre que o medidor estiver aberto.",
            ["Abrir o passo a passo", "Fechar"]);
        if (resp == 0) Ui.OpenUrl("https://vendor.example/pc/temperatura/");
    }

    /// <summary>
    /// Clears both caches, then does one CoreSensors.Read in the background; a non-null result
    /// means a sensor source was found, and its Source is named in the dialog.
    /// </summary>
    private void ProcurarDeNovo()
    {
        var window = Window.GetWindow(this);
        _fixAgain.IsEnabled = false;
        CoreDireto.Esquecer(); // entra na leitura seguinte, que pode já ter o PawnIO instalado
        CoreSensors.Forget();  // e não mostra o que estava medindo de outra fonte antes
        System.Threading.Tasks.Task.Run(() => CoreSensors.Read())
            .ContinueWith(t =>
            {
                _fixAgain.IsEnabled = true;
                if (t.Result is { } acho)
                {
                    Dialog.Show(window, "Achei o sensor do processador",
                        Localization.T("A temperatura agora vem de {0}. Enquanto esse programa estiver aberto, o número aqui é o de dentro do processador.", acho.Source));
                }
                else
                {
                    Dialog.Show(window, "Ainda não achei o sensor",
                        "Nenhum medidor está aberto neste PC. Abra o programa do passo a passo, deixe-o aberto e clique aqui de novo.");
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Shows the card and picks its action from CoreDireto.Estado: no admin means elevate, no
    /// driver means install, and otherwise the guide with the caller's text. Update calls it for
    /// every reading that isn't verified.
    /// </summary>
    private void AjustarCard(string quandoNadaFalta)
    {
        _fixCard.Visibility = Visibility.Visible;
        if (CoreDireto.Estado == CoreDireto.Situacao.SemAdministrador)
        {
            _acao = AcaoDoCard.Elevar;
            _fixText.Text = Localization.T("O sensor de dentro do processador só é lido com permissão de administrador. Abra o Ventfreedom como administrador e o número exato aparece aqui.");
            _fixHow.Content = Localization.T("Abrir como administrador");
        }
        else if (CoreDireto.Estado == CoreDireto.Situacao.SemDriver)
        {
            _acao = AcaoDoCard.InstalarDriver;
            _fixText.Text = Localization.T("Falta o PawnIO, um driver assinado que dá acesso ao sensor de dentro do processador. É gratuito, instala-se uma vez e depois o Ventfreedom mostra o número exato sozinho.");
            _fixHow.Content = Localization.T("Instalar o driver");
        }
        else
        {
            _acao = AcaoDoCard.PassoAPasso;
            _fixText.Text = quandoNadaFalta;
            _fixHow.Content = Localization.T("Como fazer");
        }
    }

    // ----- notebook e tampa --------------------------------------------------

    private static bool DemoNotebook =>
        Environment.GetEnvironmentVariable("VENTFREEDOM_DEMO_NOTEBOOK") == "1";

    private void ChangeLid(Lid.Action? action)
    {
        var window = Window.GetWindow(this);
        // Restoring the Windows default (null) skips the license check; choosing Sleep or
        // Hibernate requires it.
        if (action is not null && !LicenseWindow.Require("Escolher o que acontece ao fechar a tampa", window)) return;

        var (ok, message) = action is { } value ? Lid.Set(value) : Lid.Restore();
        if (!ok)
            Dialog.Show(window, "Não foi possível mudar a tampa", Localization.T(message ?? ""));

        // The card is redrawn even after a failure, so it shows whatever state Lid now reports.
        UpdateLidCard();
    }

    private void UpdateLidCard()
    {
        // Current gives a (plugged in, on battery) pair, or null when Windows doesn't report it;
        // in demo mode a null becomes Sleep for both.
        var now = Lid.Current();
        var chosen = Lid.Chosen;
        if (now is null && DemoNotebook)
            now = (Lid.Action.Sleep, Lid.Action.Sleep);

        if (now is null)
        {
            _lidValue.Text = Localization.T("Não informado por este Windows");
            _lidDetail.Text = "";
        }
        else
        {
            var (power, battery) = now.Value;
            // Equal actions show one name; e.g. Hibernate on power and Sleep on battery show both,
            // labeled by power source.
            _lidValue.Text = power == battery
                ? Localization.T(Lid.Name(power))
                : Localization.T("Na tomada: {0} · Na bateria: {1}", Localization.T(Lid.Name(power)), Localization.T(Lid.Name(battery)));
            // Nothing on either source wins over the app's choice, since the laptop then stays on
            // with the lid closed; after that, Hibernate chosen gets its own text and anything
            // else gets the suspend warning.
            _lidDetail.Text = power == Lid.Action.Nothing || battery == Lid.Action.Nothing
                ? Localization.T("Com a tampa fechada o notebook continua ligado e pode esquentar na mochila. Hibernar desliga de verdade e guarda tudo aberto.")
                : chosen == Lid.Action.Hibernate
                    ? Localization.T("Ao fechar a tampa o notebook hiberna: desliga de verdade, não esquenta na mochila e volta com tudo como estava.")
                    : Localization.T("Suspender volta mais rápido, mas alguns notebooks continuam aquecidos na mochila. Hibernar é o mais seguro.");
        }

        var hibernate = Lid.HibernateAvailable;
        // Hibernate is hidden where Lid reports it unavailable; each choice button is disabled
        // while it is already the app's choice, and the default button only after the app has
        // chosen something.
        _lidHibernate.Visibility = hibernate ? Visibility.Visible : Visibility.Collapsed;
        _lidSleep.IsEnabled = chosen != Lid.Action.Sleep;
        _lidHibernate.IsEnabled = chosen != Lid.Action.Hibernate;
        _lidDefault.IsEnabled = chosen is not null;
    }

    private void Step(int delta)
    {
        // Adds delta to the level's integer value and ignores results below 0 or above Intense;
        // e.g. + at Intense does nothing.
        var level = (int)Cooling.Current + delta;
        if (level < 0 || level > (int)Cooling.Level.Intense) return;
        Change((Cooling.Level)level);
    }

    private void Change(Cooling.Level level)
    {
        var window = Window.GetWindow(this);
        // Going back to Automatic needs no license; any manual level does.
        if (level != Cooling.Level.Automatic && !LicenseWindow.Require("Controlar o resfriamento", window))
            return;

        var (ok, message) = Cooling.SetLevel(level);
        if (!ok)
            Dialog.Show(window, "Não foi possível mudar o resfriamento", Localization.T(message ?? ""));

        // A new level restarts the auto-return countdown, then the card is redrawn with the
        // monitor's last snapshot.
        _coolSince = null;
        UpdateFanCard(SystemMonitor.Shared.LastThermal);
    }

    private void UpdateFanCard(ThermalSnapshot? t)
    {
        var level = Cooling.Current;

        if (_rpmTick++ % 5 == 0) _rpm = Cooling.FanRpm();

        _fanValue.Text = _rpm is null
            ? Cooling.LevelName(level)
            : $"{_rpm:N0} RPM · {Cooling.LevelName(level)}";

        _fanDetail.Text = Localization.T(Cooling.LevelDetail(level)) +
            (_rpm is null ? " " + Localization.T("A velocidade em RPM não é informada por este PC.") : "");

        _minus.IsEnabled = level != Cooling.Level.Automatic;
        _plus.IsEnabled = level != Cooling.Level.Intense;
        _auto.IsEnabled = level != Cooling.Level.Automatic;

        // The alert fires at 90 °C or more; a snapshot without Cpu, or the null first draw, never
        // raises it. E.g. 92.4 shows "Temperatura alta (92 °C)".
        var vaiEsquentar = t?.Cpu is { } c && c >= 90;
        _fanAlert.Text = vaiEsquentar
            ? Localization.T("Temperatura alta ({0:0} °C). Clique em + para reforçar o resfriamento.", t!.Cpu!.Value)
            : "";
        _fanAlert.Visibility = vaiEsquentar ? Visibility.Visible : Visibility.Collapsed;
        _fanCard.BorderBrush = vaiEsquentar ? Theme.Orange : Theme.Border;
        _fanCard.Background = vaiEsquentar ? Theme.Alpha(Theme.Orange, 0.10) : Theme.Surface;

        // voltar ao automático sozinho, só se pediram isso
        if (level != Cooling.Level.Automatic && Cooling.AutoReturn && t?.Cpu is { } cpu)
        {
            // E.g. 74 °C at 10:00 starts the timer; if readings stay below 75, the first snapshot
            // at or after 10:02 restores Automatic, but one reading of 75 or more in between
            // resets it.
            if (cpu < 75) _coolSince ??= DateTime.Now; else _coolSince = null;
            if (_coolSince is { } since && (DateTime.Now - since).TotalMinutes >= 2)
            {
                Cooling.Restore();
                _coolSince = null;
                // Redraws so the card shows the level after Restore.
                UpdateFanCard(t);
            }
        }
    }

    private void HeatClicked()
    {
        var window = Window.GetWindow(this);
        // While programs are held, the button releases them all, with no license check.
        if (HeatGuard.IsHolding)
        {
            HeatGuard.ReleaseAll();
            UpdateHeatCard();
            return;
        }

        if (!LicenseWindow.Require("Segurar programas que esquentam o PC", window)) return;

        // Only the first entry of HeatGuard.Top is held; an empty list does nothing.
        var top = HeatGuard.Top.FirstOrDefault();
        if (top is null) return;

        if (!HeatGuard.Hold(top))
            Dialog.Show(window, Localization.T("Não foi possível segurar {0}", top.Name),
                Localization.T("O Windows não deixou mudar a prioridade desse programa. Feche o programa pela janela dele."));

        UpdateHeatCard();
    }

    private void UpdateHeatCard()
    {
        if (HeatGuard.IsHolding)
        {
            // Three states: holding (orange text and a Liberar button), programs to hold (first
            // one named on the button), or nothing heavy (button hidden).
            _heatText.Text = Localization.T("Segurando {0}. Volta ao normal sozinho quando o PC esfriar.", HeatGuard.HeldNames);
            _heatText.Foreground = Theme.Orange;
            _heatButton.Content = Localization.T("Liberar");
            _heatButton.Visibility = Visibility.Visible;
        }
        else if (HeatGuard.Top.Count > 0)
        {
            // CPU share is rounded to whole numbers; e.g. two entries read "A 42% · B 17%".
            _heatText.Text = string.Join(" · ", HeatGuard.Top.Select(a => $"{a.Name} {a.Cpu:0}%"));
            // Back to the theme-bound brush, replacing the fixed orange set while holding, so
            // theme changes apply again.
            _heatText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            _heatButton.Content = Localization.T("Esfriar: segurar {0}", HeatGuard.Top[0].Name);
            _heatButton.Visibility = Visibility.Visible;
        }
        else
        {
            _heatText.Text = Localization.T("Nenhum programa está pesando no processador agora.");
            _heatText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            _heatButton.Visibility = Visibility.Collapsed;
        }
    }

    private void Update(ThermalSnapshot t)
    {
        // The fan card goes first; HeatGuard gets the new temperature and usage before the heat
        // card redraws, so the card shows any hold or release this reading caused.
        UpdateFanCard(t);
        HeatGuard.TemperatureUpdated(t.Cpu, t.CpuUsage);
        UpdateHeatCard();

        var m = SystemMonitor.Shared;
        _cpu.Text = Localization.T("Uso da CPU: {0:0} %", t.CpuUsage);

        if (t.Cpu is { } c)
        {
            _big.Text = $"{c:0} °C";
            _big.Foreground = Theme.TempBrush(c);
            _status.Set(Theme.TempStatus(c), Theme.TempBrush(c));
            _source.Text = Localization.T("Sensor: ") + t.Source;

            // Stats change only when min, max and history all exist; otherwise the previous text
            // stays.
            if (m.TempMin is { } tMin && m.TempMax is { } tMax && m.TempHistory.Count > 0)
            {
                _stats.Text = Localization.T("Nesta sessão — mín. {0} °C · média {1} °C · máx. {2} °C",
                    tMin.ToString("0"), m.TempHistory.Average().ToString("0"), tMax.ToString("0"));
            }

            // Note order: verified and read by this app's own sensor path, verified and published
            // by another program, the core diode through firmware, or plain ACPI firmware.
            _note.Text = Localization.T(t.Verified && CoreDireto.Estado == CoreDireto.Situacao.Pronto
                ? "Valor do sensor de dentro do processador, lido pelo Ventfreedom."
                : t.Verified
                ? "Valor do sensor de dentro do processador, publicado por um programa já instalado neste PC."
                : t.FromCore
                ? "Valor do diodo térmico do processador, publicado pela BIOS/UEFI deste PC."
                : "O valor vem do firmware (ACPI) e, em alguns PCs, fica parado ou representa a placa-mãe e não o núcleo.");

            // Back to temperature mode when coming from CPU mode, or when the unit isn't "°" yet;
            // a null FixedRange leaves the vertical scale to the graph.
            if (_showingCpu || _graph.Unit != "°")
            {
                _graph.Unit = "°";
                _graph.FixedRange = null;
                _graph.ColorFor = Theme.TempBrush;
                _showingCpu = false;
            }
            _graph.Set(m.TempHistory);

            // Verified readings hide the sensor card; others show it through AjustarCard with the
            // firmware text.
            _fixCard.Visibility = t.Verified ? Visibility.Collapsed : Visibility.Visible;
            if (!t.Verified)
                AjustarCard(Localization.T("Este valor vem do firmware do PC. Com o sensor de dentro do processador, o número fica exato."));
        }
        else
        {
            // nada reportou temperatura: usa o uso da CPU no lugar
            _big.Text = $"{t.CpuUsage:0} %";
            _big.Foreground = Theme.Accent;
            // Board holds the firmware's value that doesn't follow the CPU; a stuck sensor gets
            // its own status, and no board at all reads as no sensor.
            var hasBoard = t.Board is not null;
            _status.Set(Localization.T(hasBoard ? (t.Trust == SensorTrust.Stuck ? "Sensor parado" : "Sensor da placa-mãe") : "Sem sensor exposto"), Theme.Gray);
            _source.Text = hasBoard ? Localization.T("O firmware deste PC informa {0} °C, que não acompanha o processador.", t.Board!.Value.ToString("0")) : Localization.T("Este PC não informa a temperatura ao Windows sem driver do fabricante.");
            _stats.Text = Localization.T("Mostrando o uso da CPU no lugar da temperatura.");
            _note.Text = Localization.T("O sensor de verdade fica dentro do processador e só é lido por driver de kernel, que o Ventfreedom não instala. " +
                "Se o PC já tiver LibreHardwareMonitor, OpenHardwareMonitor ou HWiNFO aberto, o Ventfreedom usa o valor deles.");

            if (!_showingCpu)
            {
                _graph.Unit = "%";
                _graph.FixedRange = (0, 100);
                // Usage colors: below 60 green, 60 to under 85 yellow, 85 and up orange.
                _graph.ColorFor = v => v < 60 ? Theme.Green : (v < 85 ? Theme.Yellow : Theme.Orange);
                _showingCpu = true;
            }
            _graph.Set(m.CpuHistory);

            AjustarCard(Localization.T(hasBoard
                ? "Este PC só informa a placa-mãe ao Windows. Com o sensor de dentro do processador, o número fica exato."
                : "Este PC não informa temperatura nenhuma ao Windows. O sensor de dentro do processador resolve."));
        }

        _zones.Clear();
        // Zones are rebuilt on each snapshot, hottest first.
        foreach (var z in t.Zones.OrderByDescending(z => z.Celsius))
            _zones.Add(z);

        _listTitle.Text = Localization.T("Sensores térmicos informados pelo Windows");
        // The chained assignment hides or shows the title and list together: hidden when the
        // snapshot has no zones.
        _listTitle.Visibility = _list.Visibility = (t.Zones.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
    }
}
