/*
 * Creates the view model on the window's dispatcher and binds to it. The first close request is
 * held open until the settings are saved and the view model has disconnected and been disposed.
 */
using System.ComponentModel;
using System.Windows;
using SkySwitchPro_V1.ViewModels;

namespace SkySwitchPro_V1;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private bool _disposing;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel(Dispatcher);
        DataContext = _vm;
    }

    // Disposing waits for work queued onto this dispatcher: the close is held until it is done.
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The second pass, which is queued below, finds the flag set and lets the close go
        // through.
        if (_disposing) return;

        // Cancelling keeps the window alive while the asynchronous teardown awaits work on this
        // same dispatcher.
        e.Cancel = true;
        _disposing = true;
        _vm.SaveSettingsNow();
        await _vm.DisposeAsync();
        // The close is queued rather than called directly so that it runs outside this handler.
        _ = Dispatcher.InvokeAsync(Close);
    }
}
