/*
 * Sets up the power page to follow lock status changes and to refresh plans and lock controls once
 * loaded; LevelItem displays as its Label.
 */
using System.Windows;
using System.Windows.Controls;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class PowerPage : UserControl
{
    public PowerPage()
    {
        InitializeComponent();
        PowerLock.StatusChanged += OnLockStatus;
        Loaded += (_, _) => { RefreshAsync(); RefreshLockUi(); };
    }
}

public class LevelItem
{
    public override string ToString() => Label;
    public int Value { get; set; }
    public string Label { get; set; } = "";
}
