/*
 * Defines two positional records holding display strings and an Avalonia brush, one for detection
 * rows and one for finding rows.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Every field except the brush is a string, so times and actions are formatted before a row is
/// built.
/// </summary>
public sealed record DetectionRow(string When, string Path, string Threat,
                                  string Action, Avalonia.Media.IBrush Brush);

public sealed record FindingRow(string Severity, string Title, string Detail,
                                string Path, Avalonia.Media.IBrush Brush);
