using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanriVio.Core;
using LanriVio.UI.ViewModels;

namespace LanriVio.UI.Services;

/// <summary>
/// Headless smoke test (--selfcheck): instantiates every page and confirms each one
/// actually produces visual output (its ContentTemplate resolved and rendered something).
/// This exercises exactly what a user hits when they click each nav tab, without
/// showing a window. A blank page is the bug: it means the ContentTemplate / resources
/// are broken (e.g. x:Key mismatch with the shared theme dictionaries).
/// Exit 0 = every page rendered; non-zero = failures. The log is written to the app data folder.
/// </summary>
public static class SelfCheck
{
    public static int Run()
    {
        var log = new StringBuilder();
        int fails = 0;

        void T(string name, Action a)
        {
            // A failing step is logged and counted, and later steps still run, so one run reports
            // every failure.
            try { a(); log.AppendLine("OK   " + name); }
            catch (Exception ex) { fails++; log.AppendLine("FAIL " + name + " — " + ex.GetType().Name + " — " + ex.Message); }
        }

        T("load settings", () => SettingsManager.Load());
        T("WMI probe", () => { WmiCache.Probe(); log.AppendLine("WMI " + WmiCache.Result + " ok=" + WmiCache.Ok); });
        MainWindow? win = null;
        // Later page checks need this window's resources, so if it fails every render check is
        // skipped and not counted.
        T("create MainWindow (shared resources)", () => win = new MainWindow());

        if (win != null)
        {
            string[] pages = MainViewModel.Instance.NavItems.Select(n => n.Key).ToArray();
            foreach (var key in pages)
            {
                T("render " + key, () =>
                {
                    MainViewModel.Instance.Navigate(key);
                    var host = new ContentControl
                    {
                        Content = MainViewModel.Instance.CurrentPage,
                    };
                    // Merge the real MainWindow's resources so the ContentTemplate
                    // sees every theme/icon/resource key a real page gets.
                    host.Resources.MergedDictionaries.Add(win!.Resources);
                    // A fixed window-sized area makes layout actually run; an unmeasured control
                    // would report no children.
                    host.Measure(new Size(1380, 860));
                    host.Arrange(new Rect(0, 0, 1380, 860));
                    host.UpdateLayout();
                    // The host's own template always yields its ContentPresenter, so the page is
                    // looked for under it: a missing DataTemplate leaves the presenter's fallback
                    // TextBlock there, and a page that renders nothing measures to no size.
                    var presenter = ChildCount(host) > 0 ? VisualTreeHelper.GetChild(host, 0) : null;
                    var page = presenter != null && ChildCount(presenter) > 0
                        ? VisualTreeHelper.GetChild(presenter, 0) as FrameworkElement : null;
                    bool produced = page is not null and not TextBlock && page.DesiredSize != default;
                    if (!produced)
                        throw new InvalidOperationException("no visual output (blank page)");
                });
            }
        }

        // The header is inserted once all checks are done, so the total failure count is known
        // when it is written.
        log.Insert(0, $"LanriVio PRO self-check {DateTime.Now:O} — {(fails == 0 ? "ALL PASS" : fails + " FAILED")}{Environment.NewLine}");
        try
        {
            AppPaths.Ensure();
            File.WriteAllText(Path.Combine(AppPaths.DataDir, "selfcheck.log"), log.ToString(), Encoding.UTF8);
        }
        catch { }
        return fails == 0 ? 0 : 1;
    }

    private static int ChildCount(DependencyObject d) => VisualTreeHelper.GetChildrenCount(d);
}
