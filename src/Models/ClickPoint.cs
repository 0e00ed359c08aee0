/*
 * Holds one click target's screen position, dwell time, repeat count and enabled flag, and
 * notifies listeners through PropertyChanged each time a setter stores a different value. Dwell
 * and repeat are clamped as they are set, so the stored values stay in range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FreeAutoClicker.App.Models;

public sealed class ClickPoint : INotifyPropertyChanged
{
    public const int MinimumDwellMilliseconds = 5;
    private string _name = "Point";
    private int _x;
    private int _y;
    private int _dwellMilliseconds = 250;
    private int _repeat = 1;
    private bool _enabled = true;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => _name; set => Set(ref _name, value); }
    public int X { get => _x; set => Set(ref _x, value); }
    public int Y { get => _y; set => Set(ref _y, value); }
    /// <summary>
    /// Clamped to 5 through 3600000, so setting 2 stores 5.
    /// </summary>
    public int DwellMilliseconds { get => _dwellMilliseconds; set => Set(ref _dwellMilliseconds, Math.Clamp(value, MinimumDwellMilliseconds, 3600000)); }
    public int Repeat { get => _repeat; set => Set(ref _repeat, Math.Clamp(value, 1, 10000)); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    /// <summary>
    /// The copy keeps the same Id instead of getting a new one, and it starts with no
    /// PropertyChanged handlers.
    /// </summary>
    public ClickPoint Clone() => new() { Id = Id, Name = Name, X = X, Y = Y, DwellMilliseconds = DwellMilliseconds, Repeat = Repeat, Enabled = Enabled };
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
