// Stand-in for the game's AnimalAI: the brain of an animal; it walks like any BaseAI and is told apart by its kind.
public class AnimalAI : BaseAI
{
}
