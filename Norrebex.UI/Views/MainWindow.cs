/*
 * Handles the main window's navigation, fullscreen, Markdown sync and search box events by passing
 * them to helpers of this partial class. Back and forward events are posted to the UI dispatcher
 * and run only if the window is active at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Norrebex.Core;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using System;
using Norrebex.UI.Services;
using Velopack;
using Velopack.Sources;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Microsoft.Win32;
using System.Runtime.Versioning;
using Avalonia.Media;
using System.Net.Http;
using Norrebex.UI.ViewModels;
using System.Collections.ObjectModel;

namespace Norrebex.UI.Views;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Machine-wide EdgeUpdate client key paths for WebView2, with the WOW6432Node view listed
    /// before the native one.
    /// </summary>
    private static readonly string[] WebView2MachineRegistryKeys =
    {
        @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
    };

    private void OnNavBackClick(object? sender, RoutedEventArgs e)
    {
        NavGoBack();
    }

    private void OnNavForwardClick(object? sender, RoutedEventArgs e)
    {
        NavGoForward();
    }

    private void OnFullscreenBtnClick(object? sender, RoutedEventArgs e)
    {
        // The null-conditional call makes this do nothing while no project detail view is set.
        _projectDetail?.TriggerFullscreen();
    }


    private async void OnSyncMdFilesClick(object? sender, RoutedEventArgs e)
    {
        await SyncMdAsync();
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ClearProjectSearch();
            // Marking Escape handled keeps it from bubbling further up.
            e.Handled = true;
        }
    }

    private void OnSearchBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        SearchClearBtn.IsVisible = !string.IsNullOrEmpty(SearchBox.Text);
        // Emptying the box leaves search mode and swaps in a fresh empty results collection.
        if (string.IsNullOrEmpty(SearchBox.Text))
        {
            _vm!.IsSearchMode = false;
            _vm.SearchResults = new ObservableCollection<SearchResultViewModel>();
        }
    }

    private void OnSearchClearClick(object? sender, RoutedEventArgs e)
    {
        ClearProjectSearch();
    }

    private void OnBackNav(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // IsActive is checked when the posted callback runs, not when the event was raised.
            if (IsActive) NavGoBack();
        });
    }

    private void OnForwardNav(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (IsActive) NavGoForward();
        });
    }
}
