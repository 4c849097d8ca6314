/*
 * Holds one server entry's fixed host details and its measured latency, jitter, loss and testing
 * state for data binding. Each measured setter raises its own change notification, and when the
 * value changed Notify raises five more. The computed text, quality and bar properties derive only
 * from these four values.
 */
using System.Net.NetworkInformation;
using LanriVio.Models;

namespace LanriVio.Core.Tools;

public sealed class ServerTarget : UI.ViewModels.ObservableObject
{
    public required string Group { get; init; }

    public required string Name { get; init; }

    public required string Host { get; init; }

    public int TcpPort { get; init; }

    public string Note { get; init; } = c.lj.dei();

    public double? Ms
    {
        get => _ms;
        set
        {
            // Notify runs only when Set returns true, so it is skipped when Set reports no change.
            if (Set(
            ref _ms,
            value,
            c.lj.fzx()))
            {
                Notify();
            }
        }
    }

    public double? Jitter
    {
        get => _jitter;
        set
        {
            if (Set(
            ref _jitter,
            value,
            c.lj.fzy()))
            {
                Notify();
            }
        }
    }

    public double? Loss
    {
        get => _loss;
        set
        {
            if (Set(
            ref _loss,
            value,
            c.lj.fzz()))
            {
                Notify();
            }
        }
    }

    public bool Testing
    {
        get => _testing;
        set
        {
            if (Set(
            ref _testing,
            value,
            c.lj.gaa()))
            {
                Notify();
            }
        }
    }

    void Notify()
    {
        OnPropertyChanged(c.lj.gab());
        OnPropertyChanged(c.lj.gac());
        OnPropertyChanged(c.lj.gad());
        OnPropertyChanged(c.lj.gae());
        OnPropertyChanged(c.lj.gaf());
    }

    double? _ms;

    double? _jitter;

    double? _loss;

    bool _testing;

    /// <summary>
    /// Testing wins over any value. With no latency, a null Loss compares false against 100 and
    /// gives the second text.
    /// </summary>
    public string MsText
        => Testing
           ? c.lj.dnm()
           : Ms is null
               ? Loss >= 100 ? c.lj.fol() : c.lj.diy()
               : $"{Ms.Value.ToString(c.lj.dkt())}{c.lj.elh()}";

    /// <summary>
    /// A null Jitter or Loss inserts nothing into the interpolated text.
    /// </summary>
    public string DetailText
        => Ms is null
           ? Loss >= 100 ? c.lj.gah() : c.lj.gag()
           : $"{c.lj.gai()}{Jitter?.ToString(c.lj.dku())}{c.lj.gaj()}{Loss?.ToString(c.lj.dkt())}{c.lj.dje()}";

    /// <summary>
    /// Loss above 5 forces grade 4 whatever the latency: Ms 30 with Loss 8 gives 4, Ms 55 with Loss
    /// 2 gives 2, and no latency gives 0.
    /// </summary>
    public int Quality
        => Ms is null ? 0 : Loss > 5 ? 4 : Ms < 40 ? 1 : Ms < 70 ? 2 : Ms < 110 ? 3 : 4;

    public string QualityText
        => Quality switch
        {
            1 => c.lj.gak(),
            2 => c.lj.gal(),
            3 => c.lj.gam(),
            4 => c.lj.gan(),
            _ => c.lj.dei()
        };

    /// <summary>
    /// Scales 200 ms to a full bar: Ms 50 gives 25, Ms 2 is raised to 3, and Ms 500 is capped at
    /// 100.
    /// </summary>
    public double Bar =>
        Ms is null ? 0 : Math.Clamp(
            Ms.Value / 200 * 100,
            3,
            100);
}
