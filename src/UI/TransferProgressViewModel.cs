/*
 * Turns TransferProgressInfo snapshots into display text, percentages and visibility for a
 * progress view. Apply rebuilds every field from one snapshot, shows the view on the Begin phase
 * and hides it on End. Cancel only raises CancelRequested for a subscriber to act on.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CALVEDEX.Core;

namespace CALVEDEX.UI;

public sealed class TransferProgressViewModel : INotifyPropertyChanged
{
    public event Action? CancelRequested;

    private bool _isVisible;
    private string _title = "";
    private string _details = "";
    private string _fileDetails = "";
    private double _percent;
    private double _filePercent;
    private string _currentId = "";

    public TransferProgressViewModel()
    {
        // There is no can-execute predicate, so cancel stays enabled; this view model does not
        // stop the transfer itself.
        CancelCommand = new RelayCommand(() => CancelRequested?.Invoke());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsVisible
    {
        get => _isVisible;
        // Unlike the license view model, these setters notify on every assignment, even when the
        // value is unchanged.
        set { _isVisible = value; OnPropertyChanged(); }
    }

    public string CurrentId
    {
        get => _currentId;
        private set { _currentId = value ?? ""; OnPropertyChanged(); }
    }

    public ICommand CancelCommand { get; }

    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    public string Details
    {
        get => _details;
        set { _details = value; OnPropertyChanged(); }
    }

    public string FileDetails
    {
        get => _fileDetails;
        set { _fileDetails = value; OnPropertyChanged(); }
    }

    public double Percent
    {
        get => _percent;
        set
        {
            _percent = value;
            OnPropertyChanged();
        }
    }

    public double FilePercent
    {
        get => _filePercent;
        set
        {
            _filePercent = value;
            OnPropertyChanged();
        }
    }

    public void Apply(TransferProgressInfo p)
    {
        if (p == null) return;

        CurrentId = p.Id ?? "";

        var dir = p.Direction == TransferDirection.Sending ? "Отправка" : "Получение";
        var kind = p.Kind == TransferKind.Files ? "файлов" : "текста";
        Title = $"{dir} {kind}";

        var itemName = string.IsNullOrWhiteSpace(p.CurrentItem) ? "" : p.CurrentItem;
        // Without a known total, only the done count is shown, for example 1.5 KB instead of 1.5
        // KB / 3 MB.
        var bytes = p.TotalBytes > 0
            ? $"{FormatBytes(p.DoneBytes)} / {FormatBytes(p.TotalBytes)}"
            : $"{FormatBytes(p.DoneBytes)}";

        var fileBytes = p.FileTotalBytes > 0
            ? $"{FormatBytes(p.FileDoneBytes)} / {FormatBytes(p.FileTotalBytes)}"
            : "";

        // ItemIndex is zero-based, so index 0 of 3 items shows as 1/3; no counter appears when
        // ItemCount is zero.
        var batch = p.ItemCount > 0 ? $"{p.ItemIndex + 1}/{p.ItemCount}" : "";

        Details = string.Join(" • ", new[] { batch, itemName, bytes }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Without a file total, FileDetails is just the file label on its own.
        FileDetails = string.Join(" • ", new[] { "Файл", fileBytes }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Percentages fall back to 0 when the matching total is unknown, whatever the snapshot
        // reports.
        Percent = p.TotalBytes > 0 ? p.Percent : 0;
        FilePercent = p.FileTotalBytes > 0 ? p.FilePercent : 0;

        // показ при старте передачи
        if (p.Phase == TransferPhase.Begin)
        {
            // Phases other than Begin and End leave visibility unchanged.
            IsVisible = true;
        }
        else if (p.Phase == TransferPhase.End)
        {
            // скрываем сразу
            IsVisible = false;
        }
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) bytes = 0;
        double b = bytes;
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB: 1536 gives 1.5 KB,
        // while 1023 stays 1023 B.
        while (b >= 1024 && i < u.Length - 1)
        {
            b /= 1024;
            i++;
        }
        // Plain bytes print as whole numbers; larger units keep up to two decimals.
        return i == 0 ? $"{bytes} {u[i]}" : $"{b:0.##} {u[i]}";
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
