// A .NET process for ClrmdFinder to read: known instances, a static field, a struct field,
// a string field and a NaN. It prints "ready" and lives until a line arrives on standard input.
namespace Demo;

public struct Stats
{
    public int Level;
    public double Speed;
}

public sealed class Player
{
    public string Name = "hero";
}

public sealed class Game
{
    public static Game? Instance;
    public static string Motto = "static-text";

    public string Title = "";
    public int Score;
    public double Ratio = double.NaN;
    public Stats Stats;
    public Player? Player;

    public static void Main()
    {
        Game[] games = new Game[3];
        for (int i = 0; i < games.Length; i++)
        {
            games[i] = new Game { Title = "Game" + i, Score = 40 + i, Stats = new Stats { Level = 7, Speed = 1.5 } };
        }

        games[0].Player = new Player();
        Instance = games[0];
        Console.WriteLine("ready");
        Console.ReadLine();
        GC.KeepAlive(games);
    }
}
