using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using MelvoBex.Models;
using MelvoBex.Services;
using MelvoBex.ViewModels;
using System;
using System.Text.Json;
using Avalonia.Collections;

namespace MelvoBex.Views;

public partial class MainWindow : Window
{
    // Gesehene Import-Benachrichtigungen (in-memory, ueberlebt Zustandswechsel)
    private readonly HashSet<string> _seenNotifications =
        new(StringComparer.OrdinalIgnoreCase);
}
