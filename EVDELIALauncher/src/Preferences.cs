/*
 * Immutable record of the chosen game folder and player nickname.
 */
namespace EVDELIA.Launcher
{
    public sealed record Preferences(string GameFolder, string Nickname);
}
