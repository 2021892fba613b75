/*
 * Starts the Avalonia desktop app. XAML is loaded in Initialize. Once the framework is ready, the
 * code waits three seconds, drops the DataAnnotations binding validators and shows MainWindow
 * bound to a new MainWindowViewModel. It then runs process and database cleanup on a background
 * task, so showing the window never waits for that cleanup.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Norrebex.Core;
using Norrebex.Plugins;
using Norrebex.Database;
using LiteDB;
using Velopack;
using Velopack.Sources;
using System.Diagnostics;

namespace Norrebex.UI
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Feature 136 diagnostic: add 3s delay before initializing anything heavy.
            // If the update window disappears during this period, the issue is not in our Initialize.
            Thread.Sleep(3000);

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Avalonia's DataAnnotations plugin disabled entirely
                var dataAnnotationPlugins = Avalonia.Data.Core.Plugins.BindingPlugins.DataValidators
                    .OfType<Avalonia.Data.Core.Plugins.DataAnnotationsValidationPlugin>().ToArray();
                // The matches are copied with ToArray first, because removing items from
                // DataValidators while enumerating that same list would throw.
                foreach (var plugin in dataAnnotationPlugins)
                    Avalonia.Data.Core.Plugins.BindingPlugins.DataValidators.Remove(plugin);

                var vm = new MainWindowViewModel();
                desktop.MainWindow = new MainWindow { DataContext = vm };

                // Feature 054: Update 2/3 — Velopack startup cleanup.
                // Only run in production installs — never in dev or test runs.
                var vdir = Environment.GetEnvironmentVariable("NORREBEX_DATA_DIR");
                // Only the exact value test-verify counts as a dev run; an unset variable or any
                // other value lets the stale-process step run.
                bool isDevRun = vdir == "test-verify";
                _ = Task.Run(() => {
                    if (!isDevRun)
                    {
                        try { VelopackHelper.KillStaleProcesses(); } catch (Exception ex) { Debug.WriteLine($"Norrebex.UI startup failed: {ex.Message}"); }
                    }
                    // Document repair runs in every mode, after the process step. Each step has
                    // its own catch, so a failure in one never skips the other and shows up only
                    // as a Debug line.
                    try { LiteDBHelper.RepairCorruptedDocuments(); } catch (Exception ex) { Debug.WriteLine($"Norrebex.UI startup failed: {ex.Message}"); }
                });
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
