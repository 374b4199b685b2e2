/*
 * Drives a dashboard-style page whose three percentage readouts follow synthetic sine waves, not
 * measured values. A timer is started on Loaded and stopped on Unloaded. Each tick advances a
 * shared counter and redraws the readouts, and the reset button rewinds that counter. The button
 * handlers animate a rake, snapshot the shown readouts into a flash overlay, and set the status
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Obtetec.Views;

public partial class SandTablePage : UserControl
{
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Tick can update controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(1100)
    };

    /// <summary>
    /// Shared phase counter: each increment moves every wave by 0.13 radians.
    /// </summary>
    private int _tick;

    public SandTablePage()
    {
        InitializeComponent();
        _timer.Tick += Tick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateValues();
        _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
    }

    private void Tick(object? sender, EventArgs e)
    {
        _tick++;
        UpdateValues();
    }

    private void UpdateValues()
    {
        // Each wave stays inside the 1–99 clamp. For example, 46 ± 3.2 spans 42.8–49.2. The 1.1
        // and 2.2 offsets keep the three curves out of step.
        var cpu = Math.Clamp(46 + 3.2 * Math.Sin(_tick * 0.13), 1, 99);
        var gpu = Math.Clamp(71 + 2.4 * Math.Sin(_tick * 0.13 + 1.1), 1, 99);
        var mem = Math.Clamp(58 + 2.0 * Math.Sin(_tick * 0.13 + 2.2), 1, 99);

        SetMetric(CpuValue, CpuScale, cpu);
        SetMetric(GpuValue, GpuScale, gpu);
        SetMetric(MemValue, MemScale, mem);
    }

    private static void SetMetric(TextBlock text, System.Windows.Media.ScaleTransform scale, double value)
    {
        // The "0" format rounds, so 46.6 shows as "47%".
        text.Text = $"{value:0}%";
        // Maps the percentage to a 0–1 bar width, so 46 fills 46% of it.
        scale.ScaleX = value / 100.0;
    }

    private void Rake_Click(object sender, RoutedEventArgs e)
    {
        // AutoReverse slides the rake 62 units right and back, taking 560 ms in total.
        var animation = new DoubleAnimation(0, 62, TimeSpan.FromMilliseconds(280))
        {
            AutoReverse = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        RakeMove.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
        StageStatus.Text = "沙面已耙开 / 新的地层";
    }

    private void Sample_Click(object sender, RoutedEventArgs e)
    {
        SampleTime.Text = "最近取样 / " + DateTime.Now.ToString("HH:mm:ss");
        // Copies the text already displayed, so the snapshot matches the screen.
        FlashText.Text = $"CPU {CpuValue.Text}   GPU {GpuValue.Text}   MEM {MemValue.Text}";

        // Fades in over 160 ms, holds until 760 ms, then fades out by 1040 ms.
        var flash = new DoubleAnimationUsingKeyFrames();
        flash.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        flash.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
        flash.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
        flash.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1040))));
        SampleFlash.BeginAnimation(UIElement.OpacityProperty, flash);
        StageStatus.Text = "已取样 / 地层卡已生成";
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Tick zero gives CPU 46, GPU ≈73.1 and MEM ≈59.6.
        _tick = 0;
        UpdateValues();
        StageStatus.Text = "沙面稳定 / 可以取样";
        SampleTime.Text = "尚未取样";
    }
}
