/*
 * Supplies the installer's shared building blocks: localized labels, a spring animator, and small
 * widgets that animate themselves using it. Strings maps a fixed key list onto one text array per
 * language. Motion keeps a single static list of running springs and steps them all from one WPF
 * per-frame Rendering handler. The widgets and the Btn and Switch controls start springs through
 * Motion.Run and get back eased values through setter callbacks, so all animation runs on that one
 * shared clock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Reflection;
using System.Collections.Generic;

namespace Wind
{
    internal static class Strings
    {
        /// <summary>
        /// The position of each key here is the index into every language array, so each array in
        /// Text must list its 30 strings in exactly this order.
        /// </summary>
        private static readonly string[] Keys = {
            "install", "version", "reinstall", "location", "change", "desktop", "installBtn", "terms",
            "installing", "prepare", "copying", "finishing", "ready", "readyBody", "open", "error", "retry", "close", "errOpen", "errFolder", "errRun",
            "removeQ", "keep", "all", "data", "cancel", "remove", "removing", "removed", "removedBody"
        };

        /// <summary>
        /// The "version" entry keeps its {0} placeholder, because Get returns the raw string and
        /// never formats it.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]>
        {
            { "en", new[] { "Install Wind Client", "Version {0}", "Reinstall Wind Client", "Install location", "Change", "Desktop shortcut", "Install", "By installing you agree to the Terms", "Installing Wind Client", "Getting things ready", "Copying files", "Finishing up", "Wind Client is ready", "Everything is installed", "Open Wind Client", "Something went wrong", "Try again", "Close", "Close Wind Client and try again", "This folder can't be used, pick another one", "The installer couldn't finish", "Remove Wind Client?", "Your worlds, instances and settings stay on this PC", "Your worlds, instances and settings go to the Recycle Bin", "Also delete my game data", "Cancel", "Remove", "Removing Wind Client", "Wind Client was removed", "You can install it again any time" } },
            { "de", new[] { "Wind Client installieren", "Version {0}", "Wind Client neu installieren", "Speicherort", "Ändern", "Desktop-Verknüpfung", "Installieren", "Mit der Installation stimmst du den Nutzungsbedingungen zu", "Wind Client wird installiert", "Wird vorbereitet", "Dateien werden kopiert", "Wird abgeschlossen", "Wind Client ist bereit", "Alles ist installiert", "Wind Client öffnen", "Etwas ist schiefgelaufen", "Erneut versuchen", "Schließen", "Schließe Wind Client und versuche es erneut", "Dieser Ordner geht nicht, wähle einen anderen", "Die Installation wurde nicht abgeschlossen", "Wind Client entfernen?", "Deine Welten, Instanzen und Einstellungen bleiben auf diesem PC", "Deine Welten, Instanzen und Einstellungen kommen in den Papierkorb", "Auch meine Spieldaten löschen", "Abbrechen", "Entfernen", "Wind Client wird entfernt", "Wind Client wurde entfernt", "Du kannst es jederzeit wieder installieren" } },
            { "es", new[] { "Instalar Wind Client", "Versión {0}", "Reinstalar Wind Client", "Ubicación", "Cambiar", "Acceso directo en el escritorio", "Instalar", "Al instalar aceptas los Términos", "Instalando Wind Client", "Preparando todo", "Copiando archivos", "Terminando", "Wind Client está listo", "Todo está instalado", "Abrir Wind Client", "Algo salió mal", "Reintentar", "Cerrar", "Cierra Wind Client e inténtalo de nuevo", "Esta carpeta no sirve, elige otra", "El instalador no pudo terminar", "¿Quitar Wind Client?", "Tus mundos, instancias y ajustes se quedan en este PC", "Tus mundos, instancias y ajustes van a la Papelera", "Borrar también mis datos de juego", "Cancelar", "Quitar", "Quitando Wind Client", "Wind Client se ha quitado", "Puedes instalarlo de nuevo cuando quieras" } },
            { "fr", new[] { "Installer Wind Client", "Version {0}", "Réinstaller Wind Client", "Emplacement", "Modifier", "Raccourci sur le bureau", "Installer", "En installant, tu acceptes les Conditions", "Installation de Wind Client", "Préparation", "Copie des fichiers", "Dernières étapes", "Wind Client est prêt", "Tout est installé", "Ouvrir Wind Client", "Un problème est survenu", "Réessayer", "Fermer", "Ferme Wind Client et réessaie", "Ce dossier ne convient pas, choisis-en un autre", "L'installation n'a pas pu se terminer", "Supprimer Wind Client ?", "Tes mondes, instances et réglages restent sur ce PC", "Tes mondes, instances et réglages vont dans la Corbeille", "Supprimer aussi mes données de jeu", "Annuler", "Supprimer", "Suppression de Wind Client", "Wind Client a été supprimé", "Tu peux le réinstaller à tout moment" } },
            { "pl", new[] { "Zainstaluj Wind Client", "Wersja {0}", "Zainstaluj ponownie Wind Client", "Lokalizacja", "Zmień", "Skrót na pulpicie", "Zainstaluj", "Instalując, akceptujesz Warunki", "Instalowanie Wind Client", "Przygotowywanie", "Kopiowanie plików", "Kończenie", "Wind Client jest gotowy", "Wszystko zainstalowane", "Otwórz Wind Client", "Coś poszło nie tak", "Spróbuj ponownie", "Zamknij", "Zamknij Wind Client i spróbuj ponownie", "Tego folderu nie można użyć, wybierz inny", "Instalator nie mógł zakończyć pracy", "Usunąć Wind Client?", "Twoje światy, instancje i ustawienia zostają na tym komputerze", "Twoje światy, instancje i ustawienia trafią do Kosza", "Usuń też moje dane gry", "Anuluj", "Usuń", "Usuwanie Wind Client", "Wind Client został usunięty", "Możesz zainstalować go ponownie w każdej chwili" } },
        };

        public static string Get(string key)
        {
            // The culture is read on every call, so a change to the thread's UI culture takes
            // effect on the next lookup. A culture such as de-AT yields "de", while ja yields "ja"
            // and falls back to English.
            string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string[] set = Text.ContainsKey(lang) ? Text[lang] : Text["en"];
            // A key missing from Keys gives index -1, and the array access then throws
            // IndexOutOfRangeException.
            return set[Array.IndexOf(Keys, key)];
        }
    }

    internal static class Motion
    {
        /// <summary>
        /// The pairs are stiffness and damping for a unit mass. Bouncy's damping ratio is
        /// 20/(2·√300) ≈ 0.58, so it overshoots. Soft's is 26/(2·√170) ≈ 1.0, so it settles with
        /// almost no overshoot.
        /// </summary>
        public const double Bouncy = 300, BouncyD = 20;
        public const double Soft = 170, SoftD = 26;

        private class Item { public double Position, Velocity, To, Stiffness, Damping, Wait; public Action<double> Set; public Action Done; }
        private static readonly List<Item> Items = new List<Item>();
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static double last;
        private static bool hooked;

        public static void Run(double from, double to, Action<double> set, double k = Bouncy, double c = BouncyD,
                               double delay = 0, Action done = null)
        {
            // Tick is attached only once, and hooked is never reset, so the handler stays attached
            // for the rest of the process.
            if (!hooked)
            {
                hooked = true; last = Clock.Elapsed.TotalSeconds;
                CompositionTarget.Rendering += Tick;
            }
            set(from);
            // The setter already received from, so the element shows its start value before the
            // first frame is drawn.
            Items.Add(new Item { Position = from, To = to, Stiffness = k, Damping = c, Wait = delay, Set = set, Done = done });
        }

        private static void Tick(object s, EventArgs e)
        {
            // Clamping the frame time to 0.05 s keeps a stalled or first frame from advancing
            // springs by a large step and throwing them far past their target.
            double now = Clock.Elapsed.TotalSeconds, elapsed = Math.Min(now - last, 0.05);
            last = now;
            // The loop works on a snapshot copy. Removing finished items and Done callbacks that
            // call Run can then change Items without breaking the iteration.
            foreach (Item it in Items.ToArray())
            {
                // A frame that finishes the delay is still spent waiting, so the spring starts
                // moving on the next frame.
                if (it.Wait > 0) { it.Wait -= elapsed; continue; }
                // Six substeps of semi-implicit Euler keep stiff springs stable. Velocity is
                // updated first and the new velocity then moves the position. For example, a 16 ms
                // frame is split into steps of about 2.7 ms.
                for (int i = 0; i < 6; i++)
                {
                    double dt = elapsed / 6;
                    it.Velocity += (-it.Stiffness * (it.Position - it.To) - it.Damping * it.Velocity) * dt;
                    it.Position += it.Velocity * dt;
                }
                // Once the spring is close enough and slow enough, it snaps exactly to To. This
                // way callers always end on the precise target instead of a value just short of
                // it.
                if (Math.Abs(it.Position - it.To) < 0.0015 && Math.Abs(it.Velocity) < 0.02)
                {
                    it.Set(it.To); Items.Remove(it);
                    if (it.Done != null) it.Done();
                }
                else it.Set(it.Position);
            }
        }

        /// <summary>
        /// The element fades in and slides up from `from` pixels below its place. It returns el so
        /// the call can wrap an element inline.
        /// </summary>
        public static T Rise<T>(T el, double delay, double from = 22) where T : UIElement
        {
            var move = new TranslateTransform();
            el.RenderTransform = move; el.Opacity = 0;
            // The opacity value is clamped because springs can overshoot, and opacity is only
            // meaningful from 0 to 1.
            Run(0, 1, v => el.Opacity = Math.Max(0, Math.Min(1, v)), Soft, SoftD, delay);
            Run(from, 0, v => move.Y = v, Bouncy, BouncyD, delay);
            return el;
        }
    }

    internal static class Widgets
    {
        public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Display, Segoe UI");
        /// <summary>
        /// Fill is white at alpha 20 of 255, about 8% opacity, for faint panels and secondary
        /// buttons.
        /// </summary>
        public static readonly Brush Ink = Rgb(255, 255, 255), Muted = Rgb(161, 161, 170), Fill = Rgb(255, 255, 255, 20),
                                     Accent = Rgb(76, 157, 255), Green = Rgb(48, 209, 88), Red = Rgb(255, 107, 96);

        public static SolidColorBrush Rgb(byte r, byte g, byte b, byte a = 255)
        {
            // Frozen brushes are immutable and can be shared by every element that uses these
            // static colors.
            var br = new SolidColorBrush(Color.FromArgb(a, r, g, b)); br.Freeze(); return br;
        }

        public static TextBlock Text(string s, double size, FontWeight weight, Brush color)
        {
            return new TextBlock { Text = s, FontSize = size, FontWeight = weight, Foreground = color,
                                   FontFamily = Font, TextWrapping = TextWrapping.Wrap };
        }

        public static FrameworkElement Logo(double size)
        {
            // The marks are drawn in fixed 100×100 units, and the Viewbox scales them to whatever
            // space the tile leaves. For example, size 80 gives a 19.2 corner radius and 11.2
            // padding.
            var canvas = new Canvas { Width = 100, Height = 100 };
            string[] arcs = { "M18 36 H54 a11 11 0 1 0 -11 -11", "M12 54 H78 a12 12 0 1 0 -12 -12", "M24 72 H62 a10 10 0 1 1 -10 10" };
            foreach (string a in arcs)
                canvas.Children.Add(new Path { Data = Geometry.Parse(a), Stroke = Brushes.White, StrokeThickness = 8,
                                               StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                                               StrokeLineJoin = PenLineJoin.Round });
            return new System.Windows.Controls.Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.24),
                Background = new LinearGradientBrush(Color.FromRgb(92, 170, 255), Color.FromRgb(30, 124, 245), 90),
                Padding = new Thickness(size * 0.14),
                Child = new Viewbox { Child = canvas }
            };
        }

        public static System.Windows.Controls.Image Picture(string name)
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // OnLoad decodes the whole stream during EndInit, and DecodePixelWidth limits the
            // decoded width to 1400 px to cap memory. Freezing lets the image be shared once
            // built.
            src.DecodePixelWidth = 1400; src.CacheOption = BitmapCacheOption.OnLoad; src.EndInit(); src.Freeze();
            return new System.Windows.Controls.Image { Source = src, Stretch = Stretch.UniformToFill,
                                                       HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        }

        public static FrameworkElement Mark(bool ok)
        {
            var grid = new Grid { Width = 92, Height = 92 };
            Brush stroke = ok ? Green : Red;
            grid.Children.Add(new Ellipse { Stroke = stroke, StrokeThickness = 6 });
            var canvas = new Canvas { Width = 92, Height = 92 };
            string[] strokes = ok ? new[] { "M28 47 L41 60 L65 34" } : new[] { "M33 33 L59 59", "M59 33 L33 59" };
            double k = 0;
            foreach (string d in strokes)
            {
                // Dash lengths are multiples of the stroke thickness, so the dash and the gap are
                // each 12×7 = 84 px. The checkmark is about 54 px long and each cross line about
                // 37 px, so every stroke fits inside one gap. An offset of 12 starts the path in
                // that gap, which hides it completely.
                var p = new Path { Data = Geometry.Parse(d), Stroke = stroke, StrokeThickness = 7, StrokeDashArray = new DoubleCollection { 12, 12 },
                                   StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                                   StrokeDashOffset = 12 };
                canvas.Children.Add(p);
                // Moving the offset from 12 to 0 reveals each stroke from its start point onward.
                // Post-increment gives delays of 0.25 s and then 0.37 s, so the cross's second
                // line follows its first.
                Motion.Run(12, 0, v => p.StrokeDashOffset = v, 120, 22, 0.25 + k++ * 0.12);
            }
            grid.Children.Add(canvas);
            var scale = new ScaleTransform();
            grid.RenderTransformOrigin = new System.Windows.Point(.5, .5); grid.RenderTransform = scale;
            // The ring and strokes pop from 40% to full size around the center using the
            // overshooting Bouncy spring.
            Motion.Run(.4, 1, v => scale.ScaleX = scale.ScaleY = v, Motion.Bouncy);
            return grid;
        }
    }

    internal class Btn : System.Windows.Controls.Border
    {
        private readonly ScaleTransform scale = new ScaleTransform();
        /// <summary>
        /// shownScale holds the scale currently shown, so every new spring starts from where the last
        /// one left the button.
        /// </summary>
        private bool down; private double shownScale = 1;

        public event Action Click;

        public Btn(string label, Kind kind)
        {
            Height = 54; CornerRadius = new CornerRadius(15); Cursor = Cursors.Hand;
            // Primary uses the same top-to-bottom blue gradient as the logo tile. Danger gets a
            // faint red tint, and every other kind uses the shared Fill.
            Background = kind == Kind.Danger ? Widgets.Rgb(255, 69, 58, 42) : kind == Kind.Primary ? new LinearGradientBrush(Color.FromRgb(92, 170, 255), Color.FromRgb(30, 124, 245), 90) : Widgets.Fill;
            var text = Widgets.Text(label, 18, FontWeights.SemiBold, kind == Kind.Danger ? Widgets.Red : Widgets.Ink);
            text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; text.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            text.TextWrapping = TextWrapping.NoWrap;
            Child = text;
            RenderTransformOrigin = new System.Windows.Point(.5, .5); RenderTransform = scale;
            MouseEnter += (s, e) => To(1.025);
            // Leaving clears down, so a press that is dragged off the button and released
            // elsewhere never raises Click.
            MouseLeave += (s, e) => { down = false; To(1); };
            MouseLeftButtonDown += (s, e) => { down = true; To(.96); };
            // Click fires only when the press began on this button. The scale then returns to the
            // hover size, because the pointer is still over the button.
            MouseLeftButtonUp += (s, e) => { if (down && Click != null) Click(); down = false; To(1.025); };
        }

        private void To(double v)
        {
            // Stiffness 500 with damping 24 gives a ratio of about 0.54, which makes a quick and
            // springy scale change.
            Motion.Run(shownScale, v, x => { shownScale = x; scale.ScaleX = scale.ScaleY = x; }, 500, 24);
        }
    }

    internal class Switch : System.Windows.Controls.Border
    {
        public bool On;
        public event Action Changed;
        private readonly TranslateTransform knob = new TranslateTransform();
        private double mix;
        private int run;

        public Switch(bool on)
        {
            On = on; Width = 54; Height = 32; CornerRadius = new CornerRadius(16); Cursor = Cursors.Hand;
            Child = new Ellipse { Width = 26, Height = 26, Fill = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(3, 0, 0, 0), RenderTransform = knob };
            // mix holds the animated position from 0 to 1. A click during a transition starts the
            // new spring from that point instead of jumping, and the earlier spring stops painting.
            mix = on ? 1 : 0;
            Paint(mix);
            MouseLeftButtonUp += (s, e) => {
                // On flips and Changed fires at once, before the animation finishes, so listeners
                // read the new state without waiting.
                On = !On;
                int mine = ++run;
                Motion.Run(mix, On ? 1 : 0, v => { if (mine == run) Paint(v); }, 420, 26);
                if (Changed != null) Changed();
            };
        }

        // Knob travels and the track warms together: one gesture, read as one.
        private void Paint(double v)
        {
            // The travel of 22 is 54 track width minus the 26 knob minus 3 margin on each side. v
            // is not clamped here, so the knob can overshoot slightly.
            mix = v; knob.X = v * 22;
            double t = Math.Max(0, Math.Min(1, v));
            // Each channel blends from the grey (58,58,60) to the green (48,209,88). t is clamped
            // so that spring overshoot cannot push the byte casts out of range. For example, t =
            // 0.5 gives (53,133,74).
            Background = new SolidColorBrush(Color.FromRgb((byte)(58 + (48 - 58) * t), (byte)(58 + (209 - 58) * t), (byte)(60 + (88 - 60) * t)));
        }
    }

    /// <summary>
    /// Plain field holder with no logic. Dir and Uninstaller start as null and AllUsers as false
    /// until callers set them.
    /// </summary>
    internal class Existing { public string Dir, Uninstaller; public bool AllUsers; }
}
