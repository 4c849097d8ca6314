/*
 * Immutable value record pairing a name and hours text with a numeric percent.
 */
namespace LanriVio.UI.ViewModels
{
    public record TopGame(string Name, string Hours, double Percent);
}
