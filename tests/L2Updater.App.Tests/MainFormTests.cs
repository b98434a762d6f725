using L2Updater.App;

namespace L2Updater.App.Tests;

/// <summary>
/// Runs the window under the X display (DISPLAY) against the stand-in update server, which serves a
/// manifest signed by a key the program does not pin.
/// </summary>
public sealed class MainFormTests
{
    private const string StandInManifest = "https://updates.example/updater/manifest.json";
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "updater.ini");

    /// <summary>
    /// The address comes from the setting: the stand-in manifest is refused as tampered, and an
    /// address with nothing behind it (which the built-in one is not) fails as an update error.
    /// </summary>
    [Theory]
    [InlineData(StandInManifest, "err_tampered")]
    [InlineData("https://updates.example/updater/test/missing/manifest.json", "err_update")]
    public void StartsAndShowsWhatTheManifestFromTheSettingGives(string url, string message)
    {
        WriteSettings(url);
        string expected = Strings.Get("ru", message).Replace("{0}", "");

        Assert.True(RunWindow(form => Controls(form).Any(c => c.Visible && c.Text.StartsWith(expected, StringComparison.Ordinal))));
    }

    [Fact]
    public void LanguageSwitchRerendersTextsAndIsSaved()
    {
        WriteSettings();
        bool clicked = false;

        Assert.True(RunWindow(form =>
        {
            if (!clicked && Shows(form, Strings.Get("ru", "err_tampered")))
            {
                Controls(form).OfType<GoldButton>().Single(b => b.Text == Strings.Get("ru", "lang_button")).PerformClick();
                clicked = true;
            }
            return clicked
                && Shows(form, Strings.Get("en", "err_tampered"))
                && Shows(form, Strings.Get("en", "btn_check_all"))
                && Shows(form, Strings.Get("en", "news_title"));
        }));
        Assert.Equal("en", UpdaterSettings.Load(SettingsFile).Language);
    }

    private static void WriteSettings(string url = StandInManifest) =>
        new UpdaterSettings { Language = "ru", ManifestUrl = url }.Save(SettingsFile);

    private static bool Shows(Control root, string text) => Controls(root).Any(c => c.Visible && c.Text == text);

    private static IEnumerable<Control> Controls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    /// <summary>
    /// Shows the window on the one thread that runs every window of these tests (Mono's Windows Forms
    /// serves a single UI thread) and polls <paramref name="done"/> on it until it returns true (then
    /// closes the window and returns true) or 30 seconds pass.
    /// </summary>
    private static bool RunWindow(Func<MainForm, bool> done)
    {
        bool finished = false;
        Exception? error = null;
        using ManualResetEventSlim ended = new();
        UiThread.Value.Add(() =>
        {
            try
            {
                using MainForm form = new();
                using System.Windows.Forms.Timer timer = new() { Interval = 100 };
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                timer.Tick += (_, _) =>
                {
                    finished = done(form);
                    if (finished || DateTime.UtcNow > deadline)
                    {
                        timer.Stop();
                        form.Close();
                    }
                };
                timer.Start();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            ended.Set();
        });
        ended.Wait();
        return error is null ? finished : throw new InvalidOperationException("The window failed.", error);
    }

    private static readonly Lazy<System.Collections.Concurrent.BlockingCollection<Action>> UiThread = new(() =>
    {
        System.Collections.Concurrent.BlockingCollection<Action> work = new();
        Thread thread = new(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    });
}
