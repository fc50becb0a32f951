/*
 * Exercises the transfer progress chain: TransferProgressInfo factories that build one event per
 * phase, TransferProgressViewModel.Apply that turns events into title, detail text, percentages
 * and visibility, and CompositeTransferProgressSource that merges several sources' Progress events
 * and passes cancellation to each. FakeSource raises events on demand and counts cancel calls,
 * optionally throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CALVEDEX.Core;
using CALVEDEX.UI;
using Xunit;

namespace CALVEDEX.Tests
{
    public class TransferProgressTests
    {
        [Fact]
        public void Factories_SetPhaseDirectionKindAndIndexes()
        {
            // Start maps the kind string text to Text and begins with 0 done bytes.
            var start = TransferProgressInfo.Start("t", true, "text", 1, 10);
            Assert.Equal((TransferPhase.Begin, TransferDirection.Sending, TransferKind.Text, 0L, "text"), (start.Phase, start.Direction, start.Kind, start.DoneBytes, start.CurrentItem));

            // "Text" with a capital gives Files, not Text; the percent is 512 of 2048, or 25.
            var item = TransferProgressInfo.Item("t", false, "Text", 2, 5, "a\\b.txt", 512, 2048);
            Assert.Equal((TransferPhase.Item, TransferDirection.Receiving, TransferKind.Files, 2, "a\\b.txt"), (item.Phase, item.Direction, item.Kind, item.ItemIndex, item.CurrentItem));
            Assert.Equal(25, item.Percent);

            // A total of 0 gives percent 0 instead of dividing by zero.
            Assert.Equal(TransferPhase.Progress, TransferProgressInfo.Update("t", false, "files", 0, 1, "x", 1, 0).Phase);
            Assert.Equal(0, TransferProgressInfo.Update("t", false, "files", 0, 1, "x", 1, 0).Percent);

            // Finish with 5 items reports the last zero-based index, 4, and 3000 of 2000 gives
            // 150, so the percent is not capped at 100.
            var end = TransferProgressInfo.Finish("t", false, "files", 5, 3000, 2000);
            Assert.Equal((TransferPhase.End, 4, "files"), (end.Phase, end.ItemIndex, end.CurrentItem));
            Assert.Equal(150, end.Percent);
            // With no items the index stays 0 instead of becoming -1.
            Assert.Equal(0, TransferProgressInfo.Finish("t", false, "files", 0, 0, 0).ItemIndex);
        }

        [Fact]
        public void Apply_TitlesEachDirectionAndKind()
        {
            var vm = new TransferProgressViewModel();
            vm.Apply(TransferProgressInfo.Start("a", true, "text", 1, 1));
            Assert.Equal("Отправка текста", vm.Title);
            vm.Apply(TransferProgressInfo.Start("a", true, "files", 1, 1));
            Assert.Equal("Отправка файлов", vm.Title);
            vm.Apply(TransferProgressInfo.Start("a", false, "text", 1, 1));
            Assert.Equal("Получение текста", vm.Title);
            vm.Apply(TransferProgressInfo.Start("a", false, "files", 1, 1));
            Assert.Equal("Получение файлов", vm.Title);
        }

        [Fact]
        public void Apply_ShowsDetailsAndPercent_WithAndWithoutTotals()
        {
            // Invariant culture makes sizes print with a decimal point, as in 1.5 KB.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var vm = new TransferProgressViewModel();
            var p = TransferProgressInfo.Item("a", false, "files", 2, 5, "docs\\a.txt", 1536, 3072);
            p.FileDoneBytes = 512;
            p.FileTotalBytes = 2048;
            vm.Apply(p);
            // Index 2 shows as 3/5; 1536 and 3072 bytes print as 1.5 KB and 3 KB, giving 50
            // percent overall, while 512 of 2048 gives 25 percent for the file.
            Assert.Equal("3/5 • docs\\a.txt • 1.5 KB / 3 KB", vm.Details);
            Assert.Equal("Файл • 512 B / 2 KB", vm.FileDetails);
            Assert.Equal(50, vm.Percent);
            Assert.Equal(25, vm.FilePercent);

            // Without totals the details show only the done bytes, the file line only its label,
            // and both percents are 0.
            vm.Apply(TransferProgressInfo.Update("a", false, "files", 0, 0, "", 700, 0));
            Assert.Equal("700 B", vm.Details);
            Assert.Equal("Файл", vm.FileDetails);
            Assert.Equal(0, vm.Percent);
            Assert.Equal(0, vm.FilePercent);
        }

        [Fact]
        public void Apply_ShowsOnBegin_KeepsThroughItems_HidesOnEnd()
        {
            var vm = new TransferProgressViewModel();
            // An item arriving before any Start does not show the panel; Start shows it, later
            // events keep it shown and Finish hides it.
            vm.Apply(TransferProgressInfo.Item("a", true, "files", 0, 1, "x", 0, 1));
            Assert.False(vm.IsVisible);
            vm.Apply(TransferProgressInfo.Start("a", true, "files", 1, 1));
            Assert.True(vm.IsVisible);
            Assert.Equal("a", vm.CurrentId);
            vm.Apply(TransferProgressInfo.Update("a", true, "files", 0, 1, "x", 1, 1));
            Assert.True(vm.IsVisible);
            vm.Apply(TransferProgressInfo.Finish("a", true, "files", 1, 1, 1));
            Assert.False(vm.IsVisible);
        }

        private sealed class FakeSource : ITransferProgressSource
        {
            public event Action<TransferProgressInfo> Progress;
            public int Cancels;
            public bool Throw;
            public void Raise(TransferProgressInfo p) => Progress?.Invoke(p);
            public void CancelActiveTransfer()
            {
                Cancels++;
                if (Throw) throw new InvalidOperationException("source failed");
            }
        }

        [Fact]
        public void Composite_ForwardsEverySource_AndCancelsAllOfThem()
        {
            var a = new FakeSource { Throw = true };
            var b = new FakeSource();
            // The null source is skipped, and source a, which throws on cancel, must not stop b
            // from being cancelled or let its exception out of the command.
            var composite = new CompositeTransferProgressSource(a, null, b);
            var seen = new List<string>();
            composite.Progress += p => seen.Add(p.Id);
            a.Raise(TransferProgressInfo.Start("from-a", true, "text", 1, 1));
            b.Raise(TransferProgressInfo.Start("from-b", false, "files", 1, 1));
            Assert.Equal(new[] { "from-a", "from-b" }, seen);

            // The cancel button reaches the composite through the view model.
            var vm = new TransferProgressViewModel();
            vm.CancelRequested += composite.CancelActiveTransfer;
            vm.CancelCommand.Execute(null);
            Assert.Equal((1, 1), (a.Cancels, b.Cancels));
        }
    }
}
