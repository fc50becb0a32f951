/*
 * Backs the license dialog by showing the stored license's status, expiry and key, and accepting a
 * new key. Refresh copies LicenseManager state into the bound properties. Apply checks the key's
 * format locally, runs LicenseManager.SaveKey on a background thread, then returns to the UI
 * dispatcher to clear IsBusy, report the result and refresh. IsBusy gates ApplyCommand so only one
 * check runs at a time.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CALVEDEX.Core;
using LicenseManager = CALVEDEX.Core.LicenseManager;

namespace CALVEDEX.UI;

public sealed class LicenseWindowViewModel : INotifyPropertyChanged
{
    private string _status = "";
    private string _expiry = "";
    private string _currentKey = "";
    private string _inputKey = "";
    private bool _isBusy;

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseWindowViewModel()
    {
        // ApplyCommand is disabled while a check runs; IsBusy's setter raises CanExecuteChanged so
        // bound buttons re-query this predicate.
        ApplyCommand = new RelayCommand(Apply, () => !IsBusy);
        CloseCommand = new RelayCommand(Close);
        Refresh();
    }

    public string Status
    {
        get => _status;
        private set { if (_status == value) return; _status = value; OnPropertyChanged(); }
    }

    public string Expiry
    {
        get => _expiry;
        private set { if (_expiry == value) return; _expiry = value; OnPropertyChanged(); }
    }

    public string CurrentKey
    {
        get => _currentKey;
        private set { if (_currentKey == value) return; _currentKey = value; OnPropertyChanged(); }
    }

    public string InputKey
    {
        get => _inputKey;
        set { if (_inputKey == value) return; _inputKey = value; OnPropertyChanged(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            // The relay command does not re-query on its own, so the can-execute change must be
            // pushed here.
            ApplyCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand ApplyCommand { get; }
    public RelayCommand CloseCommand { get; }

    private void Refresh()
    {
        var st = LicenseManager.GetState();
        Status = st.StatusText;
        // Expiry is shown as a local-time day.month.year string, or as a dash when the state has
        // no expiry.
        Expiry = st.ExpiryUtc.HasValue ? st.ExpiryUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "-";
        CurrentKey = string.IsNullOrWhiteSpace(st.LicenseKey) ? "-" : st.LicenseKey;
    }

    private void Apply()
    {
        if (IsBusy) return;

        var key = (InputKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("Вставьте лицензионный ключ.", "Лицензия", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A local format check rejects malformed keys before any background work starts or the
        // status changes.
        if (!LicenseKeyV1.TryDecode(key, out _, out _))
        {
            MessageBox.Show("Лицензия некорректна (формат).", "Лицензия", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        // Saved so the finally block can restore it if the refresh leaves Status blank.
        var prevStatus = Status;
        Status = "Проверка на MasterHub…";

        // Validate (and save) on background thread.
        System.Threading.Tasks.Task.Run(() =>
        {
            bool ok = false;
            try
            {
                // SaveKey runs off the UI thread; any exception it throws is treated the same as a
                // rejected key.
                ok = LicenseManager.SaveKey(key);
            }
            catch
            {
                ok = false;
            }

            // Property setters, command notifications and message boxes must run on the UI thread,
            // so the result is marshalled back through the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    IsBusy = false;

                    if (!ok)
                    {
                        MessageBox.Show(
                            "Лицензия отклонена MasterHub (нет/истекла/не совпадает/нет связи).",
                            "Лицензия",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        Refresh();
                        return;
                    }

                    // The input box is cleared only after a successful save; on rejection the
                    // typed key stays so it can be edited.
                    InputKey = "";
                    Refresh();
                    MessageBox.Show("Лицензия применена (проверено MasterHub).", "Лицензия", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                finally
                {
                    // If Refresh already set status, don't overwrite. Otherwise restore previous status.
                    if (string.IsNullOrWhiteSpace(Status))
                    {
                        Status = prevStatus;
                    }
                }
            }));
        });
    }

    private void Close()
    {
        foreach (Window w in Application.Current.Windows)
        {
            // Finds the window hosting this instance by its DataContext; if none matches, nothing
            // is closed.
            if (ReferenceEquals(w.DataContext, this))
            {
                w.Close();
                return;
            }
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
