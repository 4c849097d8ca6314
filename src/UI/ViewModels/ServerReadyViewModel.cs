/*
 * Drives a page that loads a list of server targets once, tests each one with at most six tests
 * running at a time, and then reports the fastest results. Opening the page and running
 * TestAllCommand both go through RunTestAllAsync, which fills Targets only while it is empty, so
 * later runs re-test the same entries. Targets feeds a grouped View, and Best and Status are the
 * text outputs set at the end of each run.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using LanriVio.Core.Tools;

namespace LanriVio.UI.ViewModels
{
    public sealed class ServerReadyViewModel : ObservableObject, IPage
    {
        public ObservableCollection<ServerTarget> Targets { get; } = new();

        public ICollectionView View { get; }
        public AsyncRelayCommand TestAllCommand { get; }

        private string _best = "";
        private string _status = "";

        public ServerReadyViewModel()
        {
            // The default view wraps Targets itself, so entries added later appear grouped by
            // their Group value without rebuilding the view.
            View = CollectionViewSource.GetDefaultView(Targets);
            View.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ServerTarget.Group)));

            TestAllCommand = new AsyncRelayCommand(RunTestAllAsync);
        }

        public async Task OnNavigatedToAsync()
        {
            // auto-populate + auto-test on first open
            if (Targets.Count == 0)
                await RunTestAllAsync();
        }

        public string Best
        {
            get => _best;
            private set => Set(ref _best, value);
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);
        }

        private async Task RunTestAllAsync()
        {
            if (Targets.Count == 0)
            {
                Status = "Loading servers...";

                var targets = await ServerPing.BuildTargetsAsync();
                // A run started while this one was fetching may have filled the list already.
                if (Targets.Count == 0)
                    foreach (var t in targets)
                        Targets.Add(t);
            }

            Status = "Testing...";

            // Caps concurrent tests at six; the using disposes the semaphore only after WhenAll
            // below has awaited every task, so each Release runs before disposal.
            using var sem = new System.Threading.SemaphoreSlim(6);

            // Select is lazy, so the tasks start only when WhenAll enumerates them.
            var tasks = Targets.Select(async t =>
            {
                await sem.WaitAsync();
                try
                {
                    await ServerPing.TestAsync(t, 8);
                }
                finally
                {
                    sem.Release();
                }
            });

            await Task.WhenAll(tasks);

            // Entries with no value in Ms are skipped, so if none in a group passed the result is
            // null and that part of Best stays empty.
            var bestGameServer = Targets
                .Where(t => t.Ms.HasValue && t.Group.StartsWith(I18n.QOS_GROUP_CONNECTIVITY))
                .OrderBy(t => t.Ms)
                .FirstOrDefault();

            var bestReference = Targets
                .Where(t => t.Ms.HasValue && t.Group.StartsWith(I18n.QOS_GROUP_QOS))
                .OrderBy(t => t.Ms)
                .FirstOrDefault();

            var bestGameServerText = bestGameServer != null ? $"Best: {bestGameServer.Name} ({bestGameServer.Ms:0} ms)" : "";
            // The separator is added only when a best game-server entry exists, so a reference-only
            // result carries no leading bar.
            var bestReferenceText = bestReference != null ? $"{(bestGameServer != null ? " | " : "")}{bestReference.Name} ({bestReference.Ms:0} ms)" : "";
            Best = bestGameServerText + bestReferenceText;
            // With 10 targets of which 7 got a value in Ms, the text ends in (7/10 passing).
            Status = $"Last test: {DateTime.Now:T}  ({Targets.Count(t => t.Ms.HasValue)}/{Targets.Count} passing)";
        }
    }
}
