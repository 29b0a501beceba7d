// Stand-in for the game's SE_Stats: a status effect that changes a character's stats.
public class SE_Stats : StatusEffect
{
}
