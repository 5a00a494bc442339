/*
 * Shows the license state, lets the user buy or paste and activate a key, and gates paid commands.
 * Require returns true at once when licensed; otherwise it asks through Dialog and may open this
 * window, but still returns false, so the caller has to retry after activation. ShowFor keeps at
 * most one instance in a static field that the Closed handler clears. Activation and removal
 * change Licensing first and then call Refresh, which rebuilds the header and toggles the buy box
 * and remove button from Licensing.Current.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ventfreedom.Core;

namespace Ventfreedom.Views
{
    // Free/paid boundary, buying and activation. One instance at a time.
    public class LicenseWindow : Window
    {
        /// <summary>
        /// Set by ShowFor and reset to null when the window closes.
        /// </summary>
        private static LicenseWindow _open;
        private readonly TextBlock _title = Ui.Label("", 17, FontWeights.SemiBold, "TextBrush", false);
        private readonly TextBlock _detail = Ui.Label("", 12, null, "TextSecondaryBrush", true);
        private readonly TextBlock _icon = new TextBlock { FontSize = 30, Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center };
        private readonly Border _buyBox;
        private readonly TextBox _key = new TextBox { Height = 70, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false, FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        private readonly TextBlock _feedback = Ui.Label("", 12, FontWeights.SemiBold, "TextBrush", true);
        private readonly Button _deactivate;

        // Gate for the paid commands; offers buying or activating when unlicensed.
        public static bool Require(string action, Window owner)
        {
            if (Licensing.State == LicenseState.Licensed) return true;
            // Index 0 is the buy-or-activate choice; "Agora não" returns 1 and closing the dialog
            // returns -1, and both leave the window unopened.
            if (Dialog.Show(owner, Localization.T("{0} faz parte da versão completa", action),
                Localization.T("A temperatura é grátis. Para controlar o resfriamento, a tampa fechada e o programa que esquenta, ative a licença vitalícia por {0}.", "R$ 29,90"),
                new[] { "Comprar ou ativar…", "Agora não" }) == 0)
                ShowFor(owner);
            return false;
        }

        public static void ShowFor(Window owner)
        {
            // A second request only brings the existing window to the front.
            if (_open != null) { _open.Activate(); return; }
            _open = new LicenseWindow();
            if (owner != null && owner.IsVisible) _open.Owner = owner;
            // Clearing the field lets the next call create a fresh window.
            _open.Closed += (s, e) => _open = null;
            _open.Show();
        }

        private LicenseWindow()
        {
            Title = Localization.T("Licença do Ventfreedom");
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            SourceInitialized += (s, e) => Ui.DarkTitleBar(this);

            var head = Ui.H(_icon, Ui.V(_title, _detail));
            // Caps the width so long detail text wraps instead of widening the window.
            _detail.MaxWidth = 420;

            // Purchase steps and buttons, visible only while no license is present, as set by
            // Refresh.
            _buyBox = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 14, 0, 0),
                Background = Theme.Alpha(Theme.Accent, 0.10),
                Child = Ui.V(
                    Ui.Label(Localization.T("Comprar licença vitalícia por {0}", "R$ 29,90"), 13, FontWeights.SemiBold, "TextBrush", false),
                    Ui.M(Ui.Label("1. Clique em Comprar agora e pague por Pix, cartão, PicPay, Apple Pay ou Google Pay.\n2. A licença chega no seu e-mail logo depois do pagamento.\n3. Cole abaixo e clique em Ativar. A mesma licença vale nos seus outros computadores.", 12, null, "TextSecondaryBrush", true), 0, 6, 0, 10),
                    Ui.H(Ui.Button("Comprar agora", (s, e) => Ui.OpenUrl("https://store.example/ventfreedom/?os=win&utm_source=app#preco"), "AccentButton"),
                        Ui.Button("Ajuda pelo WhatsApp", (s, e) => Ui.OpenUrl("https://wa.me/5500000000000?text=Ol%C3%A1!%20Preciso%20de%20ajuda%20com%20a%20licen%C3%A7a%20do%20Ventfreedom%20para%20Windows."))))
            };

            // Removal clears old feedback and refreshes the view back to the free state.
            _deactivate = Ui.Button("Remover licença deste computador",
                (s, e) => { Licensing.Deactivate(); _feedback.Text = ""; Refresh(); });
            var activate = Ui.Button("Ativar", (s, e) => ActivateClicked(), "AccentButton");
            // The key box does not accept returns, so Enter in it activates.
            activate.IsDefault = true;
            var actions = Ui.Row(new UIElement[] { _feedback }, new UIElement[] { _deactivate, Ui.Button("Colar", (s, e) =>
            {
                // Replaces the whole box with clipboard text and ignores non-text content.
                if (Clipboard.ContainsText()) _key.Text = Clipboard.GetText();
            }), Ui.M(activate, 0, 0, 0, 0) });
            actions.Margin = new Thickness(0, 10, 0, 0);
            _feedback.MaxWidth = 250;

            var stack = Ui.V(head, _buyBox,
                Ui.M(Ui.Label("Já tem uma licença?", 13, FontWeights.SemiBold, "TextBrush", false), 0, 16, 0, 6),
                _key, actions);
            stack.Margin = new Thickness(22, 18, 22, 18);
            Content = stack;
            // Must run last, since it touches _buyBox and _deactivate, which are assigned above.
            Refresh();
        }

        private void Refresh()
        {
            // A non-null Current is what the view treats as licensed.
            var lic = Licensing.Current;
            if (lic != null)
            {
                _icon.Text = "✅";
                // The "dono" type gets a fixed title; any other type shows the licensee's name.
                _title.Text = lic.Type == "dono" ? Localization.T("Licença vitalícia do dono")
                    : Localization.T("Licenciado para {0}", lic.Name);
                _detail.Text = Localization.T("{0} · {1} · emitida em {2}", lic.TypeLabel, lic.Email, lic.Date);
                _buyBox.Visibility = Visibility.Collapsed;
                _deactivate.Visibility = Visibility.Visible;
            }
            else
            {
                _icon.Text = "🔒";
                _title.Text = Localization.T("Versão grátis");
                _detail.Text = Localization.T("A temperatura é grátis. Resfriamento, tampa fechada e segurar o programa que esquenta exigem licença.");
                _buyBox.Visibility = Visibility.Visible;
                _deactivate.Visibility = Visibility.Collapsed;
            }
        }

        // On failure the message explains why the key was rejected.
        private void ActivateClicked()
        {
            // A null result means rejection; Explain then examines the same text to give the
            // reason.
            var lic = Licensing.Activate(_key.Text);
            if (lic != null)
            {
                // Greets with the first space-separated word of the licensee's name.
                Feedback(Localization.T("Ativada! Obrigado, {0}.", lic.Name.Split(' ')[0]), Theme.Green);
                // Only a successful key is cleared, so a rejected one stays in the box to be
                // corrected.
                _key.Text = "";
            }
            else
            {
                Feedback(Licensing.Explain(_key.Text), Theme.Red);
                SystemSounds.Beep.Play();
            }
            // Runs after both outcomes so the header and buttons match the new license state.
            Refresh();
        }

        /// <summary>
        /// One shared label shows both success and error messages, told apart by color.
        /// </summary>
        private void Feedback(string text, Brush color)
        {
            _feedback.Text = text;
            _feedback.Foreground = color;
        }
    }
}
